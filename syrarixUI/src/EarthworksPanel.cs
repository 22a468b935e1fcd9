/*
 * Lays out the earthworks panel as a vertical stack: a title, a geometry block with selection
 * buttons for analysis and context objects, an appearance block with a cut/fill gradient editor,
 * and an expert-only advanced block. Each control is wired straight to the manager's bindings and
 * callbacks, so the panel keeps only references and no state of its own. The advanced sliders are
 * built inside an ExpertSection, which shows or hides them as the settings' expert-mode flag
 * changes.
 */
using System; 
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.UI;

public class EarthworksPanel : StackPanel
{
    private readonly IEarthworksManager _manager;
    private readonly IGlobalSettings _settings;
    private readonly ExpertSection _expertSection;

    public EarthworksPanel(IGlobalSettings globalSettings, IEarthworksManager manager, IClipboardService clipboardService)
    {
        _settings = globalSettings;
        _manager = manager;
        // Every documentation id given to the controls below starts with this slug.
        DocumentationModuleSlug = "earthworks";

        Orientation = Orientation.Vertical;
        Spacing = Settings.ContentSpacing; 

        this.AddHeader(Strings.Earthworks_Label.ToUpperInvariant())
            .AddVerticalSpace(Settings.SpaceDouble);

        this.AddHeaderSecondary(Strings.Geometry_Label);

        // Each selection button gets the current object count plus three handlers, passed in
        // remove, add, clear order; the handlers ignore their argument and forward to the manager.
        var analysisSelection = ButtonExtensions.CreateSelectionButton("analysis", manager.AnalysisObjectCount, 
            _ => manager.RemoveAnalysisObjects(), _ => manager.AddAnalysisObjects(), _ => manager.ClearAnalysisObjects())
            .WithDocumentationId("earthworks.selection.analysis")
            .WithExtendedTooltip();

        var contextSelection = ButtonExtensions.CreateSelectionButton("context", manager.ContextObjectCount, 
            _ => manager.RemoveContextObjects(), _ => manager.AddContextObjects(), _ => manager.ClearContextObjects())
            .WithDocumentationId("earthworks.selection.context")
            .WithExtendedTooltip();

        // Edits the manager's gradient in place; editing a single stop is handed to the global
        // settings' colour editor, and presets come from the cut/fill preset list.
        var gradient = new GradientControl(_manager.Gradient)
        {
            FixedHeight = Settings.SliderHeight,
            CornerRadius = 4f, 
            OnRequestEdit = stop => _settings.EditColor(stop),
            PresetProvider = GradientPresets.GetCutFillPresets
        };

        // Children appear in the order they are added, so the buttons sit under the Geometry
        // header and above the Appearance block.
        this.AddChild(analysisSelection);
        this.AddChild(contextSelection);

        this.AddVerticalSpace(Settings.SpaceSingle)
            .AddHeaderSecondary(Strings.Appearance_Label)
            .AddDocumentedLabelAndControlsExtended("earthworks.gradient.earthworks", Strings.Earthworks_Label, gradient);

        // The callback runs once inside the ExpertSection constructor; each slider gets its own
        // lower bound (0.2, 0.5, 0.1) and no upper bound.
        _expertSection = new ExpertSection(_settings.ExpertMode, (section) =>
        {
            // --- THIRD SECTION: ADVANCED ---
            section.AddVerticalSpace(Settings.SpaceDouble)
                .AddHeaderSecondary(Strings.AdvancedSettings_Label)
                .AddDocumentedLabelAndSliderExtended("earthworks.slider.resolution", Strings.Resolution_Label, 
                    manager.Resolution.WithSliderSettingsLimits(0.2, double.PositiveInfinity, true), 
                    globalSettings.UnitSystem, allowCustomization: true)
                .AddDocumentedLabelAndSliderExtended("earthworks.slider.max-depth", "Max depth", 
                    manager.MaxDepth.WithSliderSettingsLimits(0.5, double.PositiveInfinity, true), 
                    globalSettings.UnitSystem, allowCustomization: true)
                .AddDocumentedLabelAndSliderExtended("earthworks.slider.bin-size", "Bin size", 
                    manager.BinSize.WithSliderSettingsLimits(0.1, double.PositiveInfinity, true), 
                    globalSettings.UnitSystem, allowCustomization: true);
                
        });

        // Added last, so when its height animates, no other control sits below it to move.
        AddChild(_expertSection);
    }
}
