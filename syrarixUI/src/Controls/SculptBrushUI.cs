/*
 * Builds the sculpt brush panel as a vertical stack of labelled controls. Each control is bound
 * directly to a SculptBrushSettings instance, so edits write straight into the settings without
 * any apply step. The caller supplies the undo and done callbacks, and the two bottom buttons
 * invoke them on each click.
 */
using syrarix.Data;
using syrarix.UI.Core;
using System;

namespace syrarix.UI.Controls
{
    public sealed class SculptBrushUI : StackPanel
    {
        public SculptBrushUI(
            SculptBrushSettings settings,
            Action undo,
            Action done)
        {
            Padding = new Padding(12f); Spacing = Settings.ContentSpacing;

            // The list position is the value kept in Mode. The initial selection is Mode cast to
            // int, and a change writes the index back, so the five entries must keep this order.
            var brushDropDown
                = new TextDropDown
                {
                    ItemsProvider = () => ["Sculpt", "Smooth", "Flatten", "Pinch", "Drag"],
                    SelectedIndex = (int)settings.Mode.CurrentValue,
                    FixedHeight = Settings.SliderHeight,
                };

            brushDropDown.SelectionChanged += (_, index) =>
            {
                // A negative index (no selection) is ignored, so Mode keeps its last value.
                if (index >= 0)
                {
                    settings.Mode.CurrentValue = index;
                }
            };

            Extensions.AddLabelAndControls(this, "Brush", brushDropDown);

            Extensions.AddLabelAndControls(
                this,
                "Direction",
                new SegmentedToggle
                {
                    Binding = settings.RemoveMaterial,
                    FixedHeight = Settings.SliderHeight,
                    LeftContent = new Label("Add") { IsEditable = false },
                    RightContent = new Label("Remove") { IsEditable = false }
                });

            Extensions.AddLabelAndSlider(this, "Radius", settings.Radius, new UnitBinding { Unit = Unit.Meter }, 0.1f);
            Extensions.AddLabelAndSlider(this, "Strength", settings.Strength, null, 0.01f);
            Extensions.AddLabelAndSlider(this, "Falloff", settings.Falloff, null, 0.01f);

            var preserveButton = new Button(new Label("Preserve boundary")) { IsToggle = true, FixedHeight = Settings.SliderHeight };
            preserveButton.SetBinding(settings.PreserveBoundary);
            AddChild(preserveButton);

            // These labels only describe shortcut keys; no key handling happens in this panel.
            foreach (var hint in new[]
            {
                "Shift: smooth · Ctrl: reverse",
                "Alt + drag: radius / strength",
                "Esc: cancel stroke / finish"
            })
            {
                AddChild(new Label(hint) { IsEditable = false });
            }

            AddChild(ButtonExtensions.CreateStandardButton("Undo stroke", _ => undo()));
            AddChild(ButtonExtensions.CreateStandardButton("Done", _ => done()));
        }
    }
}
