using System;
using System.Reactive.Linq;
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Provides extension methods.
/// </summary>
public static class Extensions
{
	/// <summary>
	/// Adds a bold header label.
	/// </summary>
	/// <param name="panel">The panel to add the header to.</param>
	/// <param name="label">The label.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddHeader(this Panel panel, string label)
	{
		// The space goes above the header, whereas AddHeaderSecondary puts its space below the
		// label.
		panel.AddVerticalSpace(Settings.SpaceHalf);
		StackPanel headerRow =
			new()
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Start
			};

		headerRow.AddChild
		(
			new Label(label)
			{
				Font = LabelFont.Bold,
				IsEditable = false
			}
		);
		panel.AddChild(headerRow);

		return panel;
	}

	/// <summary>
	/// Adds a secondary header label.
	/// </summary>
	/// <param name="panel">The panel to add the header to.</param>
	/// <param name="label">The label.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddHeaderSecondary(this Panel panel, string label)
	{
		panel.AddChild
		(
			new Label(label)
			{
				Font = LabelFont.Italic,
				IsEditable = false
			}
		);
		panel.AddVerticalSpace(Settings.SpaceHalf);

		return panel;
	}

	/// <summary>
	/// Attaches an explicit tooltip definition to a control and returns the control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <param name="definition">The tooltip definition to attach.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithTooltip<T>(this T control, TooltipDefinition definition)
		where T : Control
	{
		control.TooltipDefinition = definition;
		return control;
	}

	/// <summary>
	/// Attaches an explicit tooltip definition to a split button and returns the split button.
	/// </summary>
	/// <param name="control">The split button.</param>
	/// <param name="definition">The tooltip definition to attach.</param>
	/// <returns>The supplied split button for fluent chaining.</returns>
	public static SplitButton WithTooltip(this SplitButton control, TooltipDefinition definition)
	{
		control.TooltipDefinition = definition;
		return control;
	}

	/// <summary>
	/// Builds and attaches a tooltip definition for a control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <param name="basicContentFactory">The basic tooltip content factory.</param>
	/// <param name="extendedContentFactory">The optional extended tooltip content factory.</param>
	/// <param name="anchor">The optional tooltip anchor.</param>
	/// <param name="offset">The optional tooltip offset.</param>
	/// <param name="showDelay">The optional show delay.</param>
	/// <param name="extendDelay">The extended-tooltip delay.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithTooltip<T>(
		this T control,
		Func<Control> basicContentFactory,
		Func<Control> extendedContentFactory = null,
		Anchor? anchor = null,
		System.Drawing.SizeF? offset = null,
		int? showDelay = null,
		int extendDelay = 2000)
		where T : Control
	{
		// Unspecified anchor, offset and delay are taken from the control's current settings at
		// the time of the call, so set those first if they should be used.
		var definition = new TooltipDefinition()
		{
			BasicContentFactory = basicContentFactory,
			ExtendedContentFactory = extendedContentFactory,
			Anchor = anchor ?? control.TooltipAnchor,
			Offset = offset ?? control.TooltipOffset,
			ShowDelay = showDelay ?? control.TooltipDelay,
			ExtendDelay = extendDelay
		};

		control.TooltipDefinition = definition;
		return control;
	}

	/// <summary>
	/// Builds and attaches a tooltip definition for a split button.
	/// </summary>
	/// <param name="control">The split button.</param>
	/// <param name="basicContentFactory">The basic tooltip content factory.</param>
	/// <param name="extendedContentFactory">The optional extended tooltip content factory.</param>
	/// <param name="anchor">The optional tooltip anchor.</param>
	/// <param name="offset">The optional tooltip offset.</param>
	/// <param name="showDelay">The optional show delay.</param>
	/// <param name="extendDelay">The extended-tooltip delay.</param>
	/// <returns>The supplied split button for fluent chaining.</returns>
	public static SplitButton WithTooltip(
		this SplitButton control,
		Func<Control> basicContentFactory,
		Func<Control> extendedContentFactory = null,
		Anchor? anchor = null,
		System.Drawing.SizeF? offset = null,
		int? showDelay = null,
		int extendDelay = 2000)
	{
		var definition = new TooltipDefinition()
		{
			BasicContentFactory = basicContentFactory,
			ExtendedContentFactory = extendedContentFactory,
			Anchor = anchor ?? control.TooltipAnchor,
			Offset = offset ?? control.TooltipOffset,
			ShowDelay = showDelay ?? control.TooltipDelay,
			ExtendDelay = extendDelay
		};

		control.TooltipDefinition = definition;
		return control;
	}

	/// <summary>
	/// Builds and attaches a text tooltip for a control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <param name="basicText">The basic tooltip text.</param>
	/// <param name="extendedContentFactory">The optional extended tooltip content factory.</param>
	/// <param name="anchor">The optional tooltip anchor.</param>
	/// <param name="offset">The optional tooltip offset.</param>
	/// <param name="showDelay">The optional show delay.</param>
	/// <param name="extendDelay">The extended-tooltip delay.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithTooltip<T>(
		this T control,
		string basicText,
		Func<Control> extendedContentFactory = null,
		Anchor? anchor = null,
		System.Drawing.SizeF? offset = null,
		int? showDelay = null,
		int extendDelay = 2000)
		where T : Control
	{
		return WithTooltip
		(
			control,
			() => TooltipFactory.CreateTextContent(basicText),
			extendedContentFactory,
			anchor,
			offset,
			showDelay,
			extendDelay
		);
	}

	/// <summary>
	/// Builds and attaches a text tooltip for a split button.
	/// </summary>
	/// <param name="control">The split button.</param>
	/// <param name="basicText">The basic tooltip text.</param>
	/// <param name="extendedContentFactory">The optional extended tooltip content factory.</param>
	/// <param name="anchor">The optional tooltip anchor.</param>
	/// <param name="offset">The optional tooltip offset.</param>
	/// <param name="showDelay">The optional show delay.</param>
	/// <param name="extendDelay">The extended-tooltip delay.</param>
	/// <returns>The supplied split button for fluent chaining.</returns>
	public static SplitButton WithTooltip(
		this SplitButton control,
		string basicText,
		Func<Control> extendedContentFactory = null,
		Anchor? anchor = null,
		System.Drawing.SizeF? offset = null,
		int? showDelay = null,
		int extendDelay = 2000)
	{
		return WithTooltip
		(
			control,
			() => TooltipFactory.CreateTextContent(basicText),
			extendedContentFactory,
			anchor,
			offset,
			showDelay,
			extendDelay
		);
	}

	/// <summary>
	/// Attaches a generated documentation identifier to a control and returns the control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithDocumentationId<T>(this T control, string documentationId)
		where T : Control
	{
		control.DocumentationId = documentationId;
		// Documented controls get the top anchor and -5 offset defaults, unless the control
		// already has its own.
		ApplyStandardTooltipPlacement(control);
		return control;
	}

	/// <summary>
	/// Attaches a documentation module slug override to a control and returns the control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <param name="moduleSlug">The documentation module slug.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithDocumentationModule<T>(this T control, string moduleSlug)
		where T : Control
	{
		control.DocumentationModuleSlug = moduleSlug;
		return control;
	}

	/// <summary>
	/// Opts a control into extended documentation tooltips and returns the control.
	/// </summary>
	/// <typeparam name="T">The control type.</typeparam>
	/// <param name="control">The control.</param>
	/// <returns>The supplied control for fluent chaining.</returns>
	public static T WithExtendedTooltip<T>(this T control)
		where T : Control
	{
		control.ShowExtendedDocumentationTooltip = true;
		return control;
	}

	/// <summary>
	/// Adds a slider.
	/// </summary>
	/// <param name="panel">The panel to add the slider to.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddSlider
	(
		this Panel panel,
		NumericalBinding binding,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null
	)
	{
		var slider =
			new Slider(binding)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight
			};

		if(increment > 0)
		{
			slider.AutoAdjustIncrement = false;
			// Round-tripping the float through its shortest "R" text gives a double equal to the
			// decimal the caller wrote, for example 0.1f becomes 0.1 rather than
			// 0.100000001490116; DecimalPlaces -1 is set whenever a fixed increment is given.
			slider.Increment = double.Parse(increment.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
			slider.DecimalPlaces = -1;
		}

		if(unit is not null)
		{
			slider.DisplayUnit = unit;
		}

		if(tooltip is not null)
		{
			slider.TooltipText = tooltip;
		}

		ApplyStandardTooltipPlacement(slider);

		panel.AddChild(slider);

		return panel;
	}

	/// <summary>
	/// Adds vertical space.
	/// </summary>
	/// <param name="panel">The panel to add the vertical space to.</param>
	/// <param name="space">The amount of vertical space in pixels.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddVerticalSpace(this Panel panel, float space)
	{
		panel.AddChild(new Panel() { FixedHeight = space });

		return panel;
	}

	/// <summary>
	/// Adds a horizontal row of controls.
	/// </summary>
	/// <param name="panel">The panel to add the row to.</param>
	/// <param name="controls">The controls to add.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddRow(this Panel panel, params Control[] controls)
	{
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 2f,
			ChildAlignment = LayoutAlignment.Start,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		foreach(var control in controls)
		{
			row.AddChild(control);
		}

		panel.AddChild(row);

		return panel;
	}

	/// <summary>
	/// Adds a slider along with a label.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddLabelAndSlider
	(
		this Panel panel,
		string labelText,
		NumericalBinding binding,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null
	)
	{
		return panel.AddLabelAndSlider(labelText, binding, out _, unit, increment, tooltip);
	}

	/// <summary>
	/// Adds a documented slider along with a label.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndSlider
	(
		this Panel panel,
		string documentationId,
		string labelText,
		NumericalBinding binding,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null
	)
	{
		return panel.AddDocumentedLabelAndSlider(documentationId, labelText, binding, out _, unit, increment, tooltip);
	}

	/// <summary>
	/// Adds a documented slider along with a label and opts both into extended tooltips.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <param name="allowCustomization">Whether customization should be enabled.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndSliderExtended
	(
		this Panel panel,
		string documentationId,
		string labelText,
		NumericalBinding binding,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null,
		bool allowCustomization = true
	)
	{
		return panel.AddDocumentedLabelAndSliderExtended(documentationId, labelText, binding, out _, unit, increment, tooltip, allowCustomization);
	}

	/// <summary>
	/// Adds a slider along with a label and returns a reference to the created slider.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="slider">The created slider.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddLabelAndSlider
	(
		this Panel panel,
		string labelText,
		NumericalBinding binding,
		out Slider slider,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null
	)
	{
		return panel.AddLabelAndSliderCore(labelText, binding, out slider, null, false, unit, increment, tooltip);
	}

	/// <summary>
	/// Adds a documented slider along with a label and returns a reference to the created slider.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="slider">The created slider.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndSlider
	(
		this Panel panel,
		string documentationId,
		string labelText,
		NumericalBinding binding,
		out Slider slider,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null
	)
	{
		return panel.AddLabelAndSliderCore(labelText, binding, out slider, documentationId, false, unit, increment, tooltip);
	}

	/// <summary>
	/// Adds a documented slider along with a label, returns a reference to the created slider, and opts both into extended tooltips.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <param name="slider">The created slider.</param>
	/// <param name="unit">An optional unit used for formatting.</param>
	/// <param name="increment">An optional custom increment.</param>
	/// <param name="tooltip">An optional custom tooltip text.</param>
	/// <param name="allowCustomization">Whether customization should be enabled.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndSliderExtended
	(
		this Panel panel,
		string documentationId,
		string labelText,
		NumericalBinding binding,
		out Slider slider,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null,
		bool allowCustomization = true
	)
	{
		return panel.AddLabelAndSliderCore(labelText, binding, out slider, documentationId, true, unit, increment, tooltip, false, allowCustomization);
	}

	/// <summary>
	/// Adds a documented month slider along with a label and opts both into extended tooltips.
	/// </summary>
	/// <param name="panel">The panel to add the label and slider to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="binding">The binding for the underlying field.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndMonthSliderExtended
	(
		this Panel panel,
		string documentationId,
		string labelText,
		NumericalBinding binding
	)
	{
		return panel.AddLabelAndSliderCore(labelText, binding, out _, documentationId, true, null, -1, null, true);
	}

	private static Panel AddLabelAndSliderCore
	(
		this Panel panel,
		string labelText,
		NumericalBinding binding,
		out Slider slider,
		string documentationId,
		bool extendedTooltip,
		UnitBinding unit = null,
		float increment = -1,
		string tooltip = null,
		bool month = false,
		bool allowCustomization = true
	)
	{
		slider = month ? new MonthSlider(binding) : new Slider(binding);
		// Month sliders never allow customization, whatever allowCustomization says.
		slider.AllowCustomization = !month && allowCustomization;
		slider.HorizontalAlignment = HorizontalAlignment.Stretch;
		slider.FixedHeight = Settings.SliderHeight;

		if(increment > 0)
		{
			slider.AutoAdjustIncrement = false;
			// Same float-to-double round trip as AddSlider, so an increment such as 0.1f steps in
			// exact tenths.
			slider.Increment = double.Parse(increment.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
			slider.DecimalPlaces = -1;
		}

		if(unit is not null)
		{
			slider.DisplayUnit = unit;
		}

		if(tooltip is not null)
		{
			slider.TooltipText = tooltip;
		}

		ApplyStandardTooltipPlacement(slider);

		var row =
			new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Stretch
			};

		var label = CreateOffsetLabel(labelText);
		// The label and slider share one documentation id, so either can open the same help entry.
		ApplyDocumentationTarget(label, documentationId, extendedTooltip);
		ApplyDocumentationTarget(slider, documentationId, extendedTooltip);

		row.AddChild(label);
		row.AddChild(slider);
		panel.AddChild(row);

		return panel;
	}

	/// <summary>
	/// Adds a label and multiple controls to a row.
	/// </summary>
	/// <param name="panel">The panel to add the row to.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="controls">The controls to add to the row.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddLabelAndControls(
		this Panel panel,
		string labelText,
		params Control[] controls
	)
	{
		return panel.AddLabelAndControlsCore(labelText, null, false, controls);
	}

	/// <summary>
	/// Adds a documented label and multiple controls to a row.
	/// </summary>
	/// <param name="panel">The panel to add the row to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="controls">The controls to add to the row.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndControls(
		this Panel panel,
		string documentationId,
		string labelText,
		params Control[] controls
	)
	{
		return panel.AddLabelAndControlsCore(labelText, documentationId, false, controls);
	}

	/// <summary>
	/// Adds a documented label and multiple controls to a row and opts them into extended tooltips.
	/// </summary>
	/// <param name="panel">The panel to add the row to.</param>
	/// <param name="documentationId">The generated documentation identifier.</param>
	/// <param name="labelText">The text for the label.</param>
	/// <param name="controls">The controls to add to the row.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddDocumentedLabelAndControlsExtended(
		this Panel panel,
		string documentationId,
		string labelText,
		params Control[] controls
	)
	{
		return panel.AddLabelAndControlsCore(labelText, documentationId, true, controls);
	}

	private static Panel AddLabelAndControlsCore(
		this Panel panel,
		string labelText,
		string documentationId,
		bool extendedTooltip,
		params Control[] controls)
	{
		var row =
			new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Stretch
			};

		var label = CreateOffsetLabel(labelText);
		ApplyDocumentationTarget(label, documentationId, extendedTooltip);
		row.AddChild(label);

		foreach(var control in controls)
		{
			// With a documentation id, each control gets it through ApplyDocumentationTarget,
			// which also sets tooltip placement; without one, only the placement defaults are
			// applied.
			if(!string.IsNullOrWhiteSpace(documentationId))
			{
				ApplyDocumentationTarget(control, documentationId, extendedTooltip);
			}
			else
			{
				ApplyStandardTooltipPlacement(control);
			}
		}

		// The controls go into a nested row with its own spacing inside the label row, so they
		// stay grouped to the right of the fixed-width label.
		row.AddRow(controls);
		panel.AddChild(row);

		return panel;
	}

	private static void ApplyDocumentationTarget(
		Control control,
		string documentationId,
		bool extendedTooltip = false)
	{
		if(string.IsNullOrWhiteSpace(documentationId))
		{
			return;
		}

		// An empty label is left without a documentation target, so blank spacer labels show no
		// help.
		if(control is Label label && string.IsNullOrWhiteSpace(label.Text))
		{
			return;
		}

		// An id already on the control wins and is never overwritten; the extended flag is only
		// set together with a newly assigned id.
		if(string.IsNullOrWhiteSpace(control.DocumentationId))
		{
			control.DocumentationId = documentationId;

			if(extendedTooltip)
			{
				control.ShowExtendedDocumentationTooltip = true;
			}
		}

		ApplyStandardTooltipPlacement(control);
	}

	private static void ApplyStandardTooltipPlacement(Control control)
	{
		// Only unset values are replaced, so anchors and offsets set by callers are kept.
		if(control.TooltipAnchor == Anchor.None)
		{
			control.TooltipAnchor = Anchor.Top;
		}

		if(control.TooltipOffset == System.Drawing.SizeF.Empty)
		{
			// The default offset lifts the tooltip 5 pixels above the top anchor.
			control.TooltipOffset = new(0, -5);
		}

		// Recursion applies the same defaults to every descendant, so composite controls show
		// tooltips in a consistent place.
		foreach(var child in control.Children)
		{
			ApplyStandardTooltipPlacement(child);
		}
	}

	private static Label CreateOffsetLabel(string text)
	{
		return
			new(text)
			{
				FixedWidth = Settings.LabelWidth,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Left,
				IsEditable = false
			};
	}

	/// <summary>
	/// Adds a section to the panel that can be swapped between showing controls based on a boolean binding.
	/// </summary>
	/// <param name="panel">The panel to add controls to.</param>
	/// <param name="binding">The boolean binding.</param>
	/// <param name="onDefault">Default controls.</param>
	/// <param name="onOption">Option controls.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddSwappableSection(this Panel panel, BooleanBinding binding, Action<Panel> onDefault, Action<Panel> onOption)
	{
		// The builders fill throwaway panels, and their children are then moved one by one into
		// the swap panel; each child is removed before it is added, so no control has two parents.
		var swapPanel = new SwapPanel(binding, 2f);

		var dummyDefault = new StackPanel();
		onDefault(dummyDefault);
		// Always taking index 0 keeps the order the builder produced, because removal shifts the
		// rest down.
		while(dummyDefault.Children.Count > 0)
		{
			var child = dummyDefault.Children[0];
			dummyDefault.Children.RemoveAt(0);
			swapPanel.AddDefaultControl(child);
		}

		var dummyOption = new StackPanel();
		onOption(dummyOption);
		while(dummyOption.Children.Count > 0)
		{
			var child = dummyOption.Children[0];
			dummyOption.Children.RemoveAt(0);
			swapPanel.AddOptionControl(child);
		}

		// The emptied holder panels are handed to the swap panel to dispose, so they go away with
		// it.
		swapPanel.TrackDispose(dummyDefault);
		swapPanel.TrackDispose(dummyOption);

		panel.AddChild(swapPanel);
		return panel;
	}

	/// <summary>
	/// Adds an advanced expander containing advanced controls.
	/// </summary>
	/// <param name="panel">The panel to add to.</param>
	/// <param name="label">The expander header label.</param>
	/// <param name="content">The advanced content.</param>
	/// <returns>The modified panel.</returns>
	public static Panel AddAdvancedExpander(this Panel panel, string label, Control content)
	{
		// The second argument is passed as true to the Expander constructor; header styling is
		// applied after construction because Header exists only then.
		var advancedExpander = new Expander(label, true)
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			ShowArrow = true
		};
		advancedExpander.Header.Padding = new(2f, 4f);
		advancedExpander.Header.OffColor = SKColors.Transparent;
		advancedExpander.Header.OffHoverColor = StyleManager.GetColor(ColorKey.ButtonHover);

		advancedExpander.AddChild(content);
		panel.AddChild(advancedExpander);
		return panel;
	}
}
