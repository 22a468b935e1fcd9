/*
 * Builds the settings panel for a views analysis. Each control is bound to a binding or callback
 * on IViewsManager, and color edits are routed through IGlobalSettings. The constructor creates
 * the controls first and then adds them to the panel in the order they are displayed. Most
 * sections are swappable on MultipleMode, so the single-source setup and the analysis-mesh setup
 * each get their own selection buttons, settings and appearance. Nested swaps on HasCurveSources
 * and LineOfSightMode refine those sections further. Views.Build is the entry point and returns
 * the panel as a plain Control.
 */
using System;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI
{
    /// <summary>
    /// Vertical stack whose whole content is assembled in the constructor, with no later rebuild
    /// logic here, so the visible layout is set by the order of the Add calls below.
    /// </summary>
    public class ViewsPanel : StackPanel
    {
        /// <summary>
        /// Source of every binding, count and add/remove/clear action that the controls use.
        /// </summary>
        private readonly IViewsManager _manager;
        /// <summary>
        /// Provides the color editor callback, the unit system for distance-like sliders and the
        /// ExpertMode flag.
        /// </summary>
        private readonly IGlobalSettings _settings;
        /// <summary>
        /// Held as a field as well as added as a child, so the panel keeps a direct reference to
        /// the expert-only section.
        /// </summary>
        private readonly ExpertSection _expertSection;
        public ViewsPanel(IGlobalSettings globalSettings, IViewsManager manager)
        {
            _settings = globalSettings;
            _manager = manager;

            // Module slug for this panel; the documentation ids given to the controls below all
            // start with this same prefix.
            DocumentationModuleSlug = "views";
            Orientation = Orientation.Vertical;
            Spacing = Settings.ContentSpacing;

	//-------------------
	//-- Parent Selection
	//-------------------
            var selectSourceObjects = ButtonExtensions.CreateSelectionButton("source", manager.SourceObjectCount,
                _ => manager.RemoveSourceObjects(),
                _ => manager.AddSourceObjects(),
                _ => manager.ClearSourceObjects(),
                null
            )
            .WithDocumentationId("views.selection.single-object")
            .WithExtendedTooltip();
	
	//-------------------
	//-- Keyword Selections
	//-------------------
            var selectAnalysisMeshes = ButtonExtensions.CreateSelectionButton("analysis", manager.AnalysisObjectCount,
                _ => manager.RemoveAnalysisObjects(),
                _ => manager.AddAnalysisObjects(),
                _ => manager.ClearAnalysisObjects(),
                null
            )
            .WithDocumentationId("views.selection.analysis")
            .WithExtendedTooltip();
            
            // Follows the same pattern as the other selection buttons: a label, a count binding,
            // then remove, add and clear callbacks that ignore their argument, with null as the
            // last argument.
            var selectFocusMeshes = ButtonExtensions.CreateSelectionButton("focus", manager.FocusObjectCount,
                _ => manager.RemoveFocusObjects(),
                _ => manager.AddFocusObjects(),
                _ => manager.ClearFocusObjects(),
                null
            )
            .WithDocumentationId("views.selection.focus")
            .WithExtendedTooltip();

            // Unlike the source, analysis and focus buttons, this one is added outside any
            // swappable section, so it shows in both modes.
            var selectContextObjects = ButtonExtensions.CreateSelectionButton("context", manager.ContextObjectCount,
                _ => manager.RemoveContextObjects(),
                _ => manager.AddContextObjects(),
                _ => manager.ClearContextObjects(),
                null
            )
            .WithDocumentationId("views.selection.context")
            .WithExtendedTooltip();
	
	//------------
	//-- Appearance
	//------------
            var solidColor = new SolidColor(_manager.SolidColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetViewsPresets
            };

            // Quality gradient used when LineOfSightMode selects the extent side. The edit
            // callback forwards the clicked stop to EditColor, while the solid color passes
            // EditColor directly.
            var multipleColor = new GradientControl(_manager.Gradient)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                OnRequestEdit = stop => _settings.EditColor(stop),
                PresetProvider = GradientPresets.GetViewsPresets
            };

            // Bound to LineOfSightMode. The same binding drives the nested swap that picks between
            // the two gradients further down.
            var lineOfSightToggle = new SegmentedToggle
            {
                Binding = _manager.LineOfSightMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label("Extent")
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                },
                RightContent = new Label("Line of sight")
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                }
            }.WithDocumentationId("views.mode.score")
            .WithExtendedTooltip();

            // Second quality gradient with its own line-of-sight presets, so each mode keeps an
            // independent color scale.
            var lineOfSightColor = new GradientControl(_manager.LineOfSightGradient)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                OnRequestEdit = stop => _settings.EditColor(stop),
                PresetProvider = GradientPresets.GetViewsLineOfSightPresets
            };

	//------------
	//-- Single View Mode
	//------------
            var singleMode = new SegmentedToggle()
            {
                Binding = _manager.MultipleMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label("Viewpoint")
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                },
                RightContent = new Label("Quality")
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                }
            }.WithDocumentationId("views.toggle.single-multiple")
            .WithExtendedTooltip();

	//-------------------
	//-- Geometric Setting
	//-------------------

            var angleRange = new SliderRange(
                _manager.AngleStart.WithSliderSettingsLimits(0.0, 360),
                _manager.AngleEnd.WithSliderSettingsLimits(0.0, 360),
                new NumericalBinding { CurrentValue = 0.0, Unit = Unit.Degree },
                new NumericalBinding { CurrentValue = 360.0, Unit = Unit.Degree })
            {
                // The two manager bindings are limited to 0–360 and the range is given fixed 0°
                // and 360° bounds. Turning off AutoAdjustIncrement keeps dragging in exact 1°
                // steps.
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = HorizontalAlignment.Right,
                DisplayUnit = new UnitBinding { Unit = Unit.Degree },
                AutoAdjustIncrement = false,
                Increment = 1
            };

	//------------
	//-- Advanced Controls
	//------------
            var sidesToggle = new SegmentedToggle
            {
                Binding = _manager.DoubleSidedAnalysis,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Single_Label)
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                },
                RightContent = new Label(Strings.Double_Label)
                {
                    Font = LabelFont.BoldMedium,
                    IsEditable = false
                }
            }.WithDocumentationId("views.advanced.sides")
            .WithExtendedTooltip();

            // Invariant upper-casing keeps the header text the same whatever the current culture
            // is.
            this
            .AddHeader(Strings.Views_Label.ToUpperInvariant())
            .AddVerticalSpace(Settings.SpaceDouble);
            
	    // The mode toggle sits directly under the header, above every section that depends on
	    // MultipleMode.
	    AddChild(singleMode);

            // The Geometry header is added before the swappable sections, so it stays visible in
            // both modes.
            this
            .AddVerticalSpace(Settings.SpaceDouble)
            .AddHeaderSecondary(Strings.Geometry_Label);

            // The first builder gets the single-source button and the second gets the
            // analysis-mesh button; only one of them is shown at a time.
            this
            .AddSwappableSection(_manager.MultipleMode, p => p.AddChild(selectSourceObjects),
                                                        p => p.AddChild(selectAnalysisMeshes));

            // Added between the two swappable sections, so the context button keeps its place in
            // both modes.
            AddChild(selectContextObjects);


            // The first builder is empty, so the focus button appears only in the analysis-mesh
            // state.
            this.AddSwappableSection(_manager.MultipleMode, p => { }, p => p.AddChild(selectFocusMeshes));

            // Settings block whose contents differ by mode: distance, angle, tilt and optional
            // playback on one side, and a single maximum-distance slider on the other.
            this.AddSwappableSection(_manager.MultipleMode,
                                                            p =>
                                                            {
                                                                p.AddVerticalSpace(Settings.SpaceSingle);
                                                                p.AddHeaderSecondary(Strings.Settings_Label);
                                                                // The distance slider gets a lower limit of 0 but no
                                                                // upper limit, and it is shown in the global unit
                                                                // system.
                                                                p.AddDocumentedLabelAndSliderExtended("views.slider.distance", Strings.Distance_Label, _manager.Distance.WithSliderSettingsLimits(minimum: 0.0), globalSettings.UnitSystem, 10);
                                                                p.AddDocumentedLabelAndControlsExtended("views.slider.angle", Strings.Angle_Label, angleRange);
                                                                // Tilt is limited to −90..90 degrees, so it ranges
                                                                // from straight down to straight up.
                                                                p.AddDocumentedLabelAndSliderExtended("views.slider.tilt", Strings.Tilt_Label, _manager.Tilt.WithSliderSettingsLimits(-90, 90), new UnitBinding { Unit = Unit.Degree }, 1);

                                                                // Playback controls are built only when
                                                                // HasCurveSources selects the second builder; the
                                                                // empty first builder adds nothing.
                                                                p.AddSwappableSection(_manager.HasCurveSources,
                                                                    q =>
                                                                    {
                                                                    },
                                                                    q =>
                                                                    {
                                                                        // The play and duration bindings are created inside
                                                                        // the builder, so each playback control it builds
                                                                        // gets its own fresh state that nothing else
                                                                        // references.
                                                                        var play = new BooleanBinding() { };
                                                                        var duration = new NumericalBinding() { CurrentValue = 100 };
                                                                        // Drives CurvePosition. The label clamps the value
                                                                        // and then rounds it, so 42.6 shows "43%", 130 shows
                                                                        // "100%", −5 shows "0%", and 42.5 shows "42%"
                                                                        // because Math.Round rounds halves to even by
                                                                        // default.
                                                                        var playback = new PlaybackControl(_manager.CurvePosition, play, duration, new BooleanBinding())
                                                                        {
                                                                            HorizontalAlignment = HorizontalAlignment.Right,
                                                                            PlaybackDurationSeconds = 10,
                                                                            TimeUnitScale = 0.1,
                                                                            FormatLabel = value =>  $"{Math.Round(Math.Clamp(value, 0.0, 100.0))}%"
                                                                        };
                                                                        q.AddVerticalSpace(Settings.SpaceSingle);
                                                                        q.AddHeaderSecondary("Playback");
                                                                        q.AddChild(playback);
                                                                    }
                                                                );
                                                            },
                                                            p =>
                                                            {
                                                                // Analysis-mesh state: a single distance slider
                                                                // bound to MaxViewDistance, also with a lower limit
                                                                // of 0.
                                                                p.AddVerticalSpace(Settings.SpaceSingle);
                                                                p.AddHeaderSecondary(Strings.Settings_Label);
                                                                p.AddDocumentedLabelAndSliderExtended("views.slider.max-distance", Strings.Distance_Label, _manager.MaxViewDistance.WithSliderSettingsLimits(minimum: 0.0), globalSettings.UnitSystem, 50);
                                                            });

            // Called in static form so that the vertical space and the Appearance header are added
            // first, and the swappable section is then attached to whatever that chain returns.
            Extensions.AddSwappableSection(this
                .AddVerticalSpace(Settings.SpaceSingle)
                .AddHeaderSecondary(Strings.Appearance_Label),

                _manager.MultipleMode,
                p =>
                {
                    // Single-source appearance is one solid color plus an opacity limited to 0–100
                    // percent.
                    p.AddDocumentedLabelAndControls("views.color.single", "Viewpoint", solidColor);
                    p.AddDocumentedLabelAndSliderExtended("views.slider.opacity", Strings.Opacity_Label, _manager.Opacity.WithSliderSettingsLimits(0.0, 100.0), new UnitBinding { Unit = Unit.Percent }, 1);
                },

                p => { p.AddChild(lineOfSightToggle);
                    // Half spacing separates the line-of-sight toggle from the gradient it
                    // selects.
                    p.AddVerticalSpace(Settings.SpaceHalf);

                    // Both sides are labelled "Quality" but edit different gradients with
                    // different documentation ids, so each color scale is changed only on its own
                    // side of the toggle.
                    p.AddSwappableSection(_manager.LineOfSightMode,
                        q => q.AddDocumentedLabelAndControlsExtended("views.gradient.multiple", "Quality", multipleColor),
                        q => q.AddDocumentedLabelAndControlsExtended("views.gradient.line-of-sight", "Quality", lineOfSightColor)
                        );
                }
                );

            // Shared percent unit, used by the Range slider in the expert section.
            var percentUnit = new UnitBinding
            {
                Unit = Unit.Percent
            };
                
            // The expert section is keyed on the ExpertMode setting and holds its own swap on
            // MultipleMode; the first builder is empty, so advanced settings appear only in the
            // analysis-mesh state.
            _expertSection = new ExpertSection(_settings.ExpertMode, section => section.AddSwappableSection(_manager.MultipleMode,
                        p => { },
                        p =>
                        {
                            p.AddVerticalSpace(Settings.SpaceDouble)
                            .AddHeaderSecondary(Strings.AdvancedSettings_Label);

                            // Resolution has a lower limit of 0.2 with no upper limit, and it
                            // follows the global unit system.
                            p.AddDocumentedLabelAndSliderExtended("views.slider.resolution", Strings.Resolution_Label, _manager.Resolution.WithSliderSettingsLimits(minimum: 0.2), globalSettings.UnitSystem, -1);
                                
                            // The "Range" slider is bound to MaxViewScore, limited to 0–100, and
                            // shown in percent.
                            p.AddDocumentedLabelAndSliderExtended("views.slider.max-score", "Range", _manager.MaxViewScore.WithSliderSettingsLimits(0.0, 100.0), percentUnit, 5);
                            // The sides toggle reuses the "views.advanced.sides" documentation id
                            // that was already set on the toggle itself.
                            p.AddDocumentedLabelAndControlsExtended("views.advanced.sides", Strings.Sides_Label, sidesToggle);
                        })
            );
            // Added after Appearance, so the advanced settings always sit at the bottom of the
            // panel.
            AddChild(_expertSection);

            this.AddVerticalSpace(Settings.SpaceDouble);
        }
    }

    /// <summary>
    /// Static entry point that hides the concrete panel type from callers.
    /// </summary>
    public static class Views
    {
        /// <summary>
        /// Both arguments go straight to the panel constructor; every binding is read from them
        /// during construction.
        /// </summary>
        public static Control Build(IGlobalSettings globalSettings, IViewsManager manager)
        {
            return new ViewsPanel(globalSettings, manager);
        }
    }
}
