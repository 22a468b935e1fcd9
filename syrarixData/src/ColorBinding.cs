/*
 * Holds a bindable Color. ReadAllValuesFromBinding overwrites an existing instance, so its
 * subscribers are notified when the color differs.
 */
using System;
using System.Drawing;

namespace syrarix.Data;

[Serializable]
public class ColorBinding : BindableBase
{
	private Color _color;

	public Color Color { get => _color; set => SetProperty(ref _color, value); }

	public ColorBinding()
	{ }

	public ColorBinding(Color color)
	{
		Color = color;
	}

	public ColorBinding(ColorBinding colorBinding)
	{
		Color = colorBinding.Color;
	}

	public void ReadAllValuesFromBinding(ColorBinding colorBinding)
	{
		Color = colorBinding.Color;
	}
}
