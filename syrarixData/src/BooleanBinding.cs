/*
 * A single bindable flag; the copy constructor copies Active from another instance.
 */
using System;

namespace syrarix.Data;

[Serializable]
public class BooleanBinding : BindableBase
{
	private bool _active;

	public bool Active { get => _active; set => SetProperty(ref _active, value); }

	public BooleanBinding()
	{ }

	public BooleanBinding(BooleanBinding booleanBinding)
	{
		Active = booleanBinding.Active;
	}
}
