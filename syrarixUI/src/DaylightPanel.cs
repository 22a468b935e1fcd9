/*
 * Builds the daylight analysis panel, a vertical stack of toggles, selection buttons, sliders and
 * gradient editors bound to an IDaylightManager and the global settings. The constructor creates
 * local BooleanBindings derived from the manager's Scope, InteriorMetric and InteriorSamples
 * values and keeps them in step through PropertyChanged handlers, which are removed again when the
 * panel is disposed. Those bindings drive AddSwappableSection calls, so facade and interior mode,
 * and within interior mode the factor and autonomy metrics, each show a different set of controls.
 * Expert-only settings go into an ExpertSection gated by the global ExpertMode flag, and the
 * static Daylight.Build creates the panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;

using static syrarix.Data.Strings;

namespace syrarix.UI;

public partial class DaylightPanel : StackPanel
{
        /// <summary>
        /// Source of every bound value and analysis action on the panel; the mode checks below read
        /// it on each property change.
        /// </summary>
        private readonly IDaylightManager _manager;

        private readonly IGlobalSettings _settings;

        private readonly ExpertSection _expertSection;

        /// <summary>
        /// All controls are created first and added to the layout afterwards, so the add order near
        /// the end of the constructor sets the visual order of the panel.
        /// </summary>
        public DaylightPanel(IGlobalSettings globalSettings, IDaylightManager manager, IClipboardService clipboardService)
        {
                // Local alias for the panel; the layout steps further down add their children
                // through it.
                DaylightPanel panel = this;
                this._settings = globalSettings;
                this._manager = manager;
                // Matches the "daylight." prefix on every documentation id passed to
                // WithDocumentationId below.
                this.DocumentationModuleSlug = "daylight";
                this.Orientation = syrarix.UI.Core.Orientation.Vertical;
                this.Spacing = Settings.ContentSpacing;
                // Derived flags start from the manager's current values, and the scope and metric
                // handlers below keep them in step.
                BooleanBinding interiorMode = new BooleanBinding {
                        Active = this.IsInteriorMode()
                };
                BooleanBinding sdaMode = new BooleanBinding {
                        Active = this.IsSdaMode()
                };
                // True only for interior scope with the autonomy metric, so it must be recomputed
                // whenever either source value changes.
                BooleanBinding autonomyAppearanceMode = new BooleanBinding {
                        Active = this.IsInteriorMode() && this.IsSdaMode()
                };
                // Exactly 256 samples means Preview; any other count, for example 1024, shows as
                // Final.
                BooleanBinding finalQuality =
                        new BooleanBinding {
                                Active = manager.InteriorSamples.CurrentValue != 256.0
                        };
                // Set while the samples handler writes finalQuality, so the quality handler can
                // tell that write apart from a user toggle.
                bool syncingQuality = false;
                PropertyChangedEventHandler samplesChangedHandler =
                        (a, e) => {
                                if (e.PropertyName != "CurrentValue") {
                                        return;
                                }
                                // Without this guard, a samples value such as 1024 would flip
                                // finalQuality to true, and the quality handler would then
                                // overwrite 1024 with 16384.
                                syncingQuality = true;
                                try {
                                        finalQuality.Active = manager.InteriorSamples.CurrentValue !=
                                                              256.0;
                                }
                                finally {
                                        // Cleared in finally so an exception raised by a listener
                                        // cannot leave later user toggles ignored.
                                        syncingQuality = false;
                                }
                        };
                PropertyChangedEventHandler qualityChangedHandler =
                        (a, e) => {
                                // Only user changes to Active reach the manager; echoes caused by
                                // the samples handler are skipped.
                                if (syncingQuality || e.PropertyName != "Active") {
                                        return;
                                }
                                // Final writes 16384 samples and Preview writes 256, the value the
                                // samples handler treats as Preview.
                                manager.InteriorSamples.CurrentValue =
                                        finalQuality.Active ? 16384.0 : 256.0;
                        };
                manager.InteriorSamples.PropertyChanged += samplesChangedHandler;
                finalQuality.PropertyChanged += qualityChangedHandler;
                // Detaches both handlers on dispose so the manager's InteriorSamples binding no
                // longer calls into this panel's closures.
                this.TrackDispose(() => {
                        manager.InteriorSamples.PropertyChanged -= samplesChangedHandler;
                        finalQuality.PropertyChanged -= qualityChangedHandler;
                });
                // Binds finalQuality, so the left Preview segment means Active is false and the
                // right Final segment means it is true.
                SegmentedToggle qualityToggle =
                        new SegmentedToggle {
                                Binding = finalQuality,
                                FixedHeight = Settings.SliderHeight,
                                LeftContent = new Label("Preview") {
                                        Font = LabelFont.SegmentedButton,
                                        IsEditable = false
                                },
                                RightContent = new Label("Final") {
                                        Font = LabelFont.SegmentedButton,
                                        IsEditable = false
                                }
                        }.WithDocumentationId("daylight.slider.interior-samples").WithExtendedTooltip();
                // Switches the manager's Scope; the scopeChangedHandler below reacts to the new
                // value and swaps the visible sections.
                SegmentedToggle modeToggle =
                        new SegmentedToggle(manager.Scope, new Label("Facade") {
                                Font = LabelFont.SegmentedButton,
                                IsEditable = false
                        }, new Label("Interior") {
                                Font = LabelFont.SegmentedButton,
                                IsEditable = false
                        }) {
                                FixedHeight = Settings.SliderHeight
                        }.WithDocumentationId("daylight.scope").WithExtendedTooltip();
                SegmentedToggle interiorMetricToggle =
                        new SegmentedToggle(manager.InteriorMetric, new Label("Factor") {
                                Font = LabelFont.SegmentedButton,
                                IsEditable = false
                        }, new Label("Autonomy") {
                                Font = LabelFont.SegmentedButton,
                                IsEditable = false
                        }) {
                                FixedHeight = Settings.SliderHeight
                        }.WithDocumentationId("daylight.interior.metric").WithExtendedTooltip();
                // Scope changes affect interiorMode and also autonomyAppearanceMode, which is why
                // both are refreshed here.
                PropertyChangedEventHandler scopeChangedHandler =
                        (a, e) => {
                                if (e.PropertyName == "CurrentValue") {
                                        interiorMode.Active = this.IsInteriorMode();
                                        autonomyAppearanceMode.Active = this.IsInteriorMode() &&
                                                                        this.IsSdaMode();
                                }
                        };
                // Metric changes affect sdaMode and also autonomyAppearanceMode, which needs both
                // the scope and the metric.
                PropertyChangedEventHandler interiorMetricChangedHandler =
                        (a, e) => {
                                if (e.PropertyName == "CurrentValue") {
                                        sdaMode.Active = this.IsSdaMode();
                                        autonomyAppearanceMode.Active = this.IsInteriorMode() &&
                                                                        this.IsSdaMode();
                                }
                        };
                // Subscribed after all three bindings exist, and the TrackDispose call that
                // follows removes these subscriptions again.
                manager.Scope.PropertyChanged += scopeChangedHandler;
                manager.InteriorMetric.PropertyChanged += interiorMetricChangedHandler;
                this.TrackDispose(() => {
                        manager.Scope.PropertyChanged -= scopeChangedHandler;
                        manager.InteriorMetric.PropertyChanged -= interiorMetricChangedHandler;
                });
                // The facade and interior selection buttons show different object counts but pass
                // the same remove, add and clear manager actions.
                SelectionButton selectFacadeAnalysisMeshes =
                        ButtonExtensions.CreateSelectionButton("analysis",
                                manager.FacadeAnalysisObjectCount,
                                _ => manager.RemoveAnalysisObjects(),
                                _ => manager.AddAnalysisObjects(),
                                _ => manager.ClearAnalysisObjects()
                        ).WithDocumentationId("daylight.selection.facade-analysis").WithExtendedTooltip();
                SelectionButton selectInteriorAnalysisMeshes =
                        ButtonExtensions.CreateSelectionButton("analysis",
                                manager.InteriorAnalysisObjectCount,
                                _ => manager.RemoveAnalysisObjects(),
                                _ => manager.AddAnalysisObjects(),
                                _ => manager.ClearAnalysisObjects()
                        ).WithDocumentationId("daylight.selection.interior-analysis").WithExtendedTooltip();
                SelectionButton selectContextMeshes =
                        ButtonExtensions.CreateSelectionButton("context", manager.ContextObjectCount,
                                _ => manager.RemoveContextObjects(),
                                _ => manager.AddContextObjects(),
                                _ => manager.ClearContextObjects()
                        ).WithDocumentationId("daylight.selection.context").WithExtendedTooltip();
                // Two separate instances over the same manager gradient, because each one is
                // placed in a different swappable branch further down.
                GradientControl resultColor = this.CreateResultColorControl(interiorMode, sdaMode);
                GradientControl spectrumColor = this.CreateResultColorControl(interiorMode, sdaMode);
                // Binds the manager's SdaPassFailMode: the left segment is Spectrum and the right
                // is Threshold.
                SegmentedToggle passFailToggle =
                        new SegmentedToggle {
                                Binding = manager.SdaPassFailMode,
                                FixedHeight = Settings.SliderHeight,
                                LeftContent = new Label("Spectrum") {
                                        Font = LabelFont.SegmentedButton,
                                        IsEditable = false
                                },
                                RightContent = new Label("Threshold") {
                                        Font = LabelFont.SegmentedButton,
                                        IsEditable = false
                                }
                        }.WithDocumentationId("daylight.appearance.sda-pass-fail").WithExtendedTooltip();
                // Edits the separate pass/fail gradient and offers the threshold presets rather
                // than the mode-dependent ones used for the result gradient.
                GradientControl passFailColor =
                        new GradientControl(this._manager.SdaPassFailGradient) {
                                FixedHeight = Settings.SliderHeight,
                                CornerRadius = 4f,
                                OnRequestEdit = stop => this._settings.EditColor(stop),
                                PresetProvider =
                                        GradientPresets.GetSpatialDaylightAutonomyThresholdPresets
                        };
                // Both angle ends are limited to 0 through 180 degrees; the two extra bindings
                // hold the values 0 and 180.
                SliderRange angleRange = new SliderRange(
                        SliderSettingsLimits.WithSliderSettingsLimits(this._manager.MinNormalAngle, 0.0,
                                180.0), SliderSettingsLimits.WithSliderSettingsLimits(
                                this._manager.MaxNormalAngle, 0.0, 180.0),
                        new NumericalBinding {
                                CurrentValue = 0.0,
                                Unit = syrarix.Data.Unit.Degree
                        }, new NumericalBinding {
                                CurrentValue = 180.0,
                                Unit = syrarix.Data.Unit.Degree
                        }) {
                        FixedHeight = Settings.SliderHeight,
                        DisplayUnit = new UnitBinding { Unit = syrarix.Data.Unit.Degree },
                        TooltipAnchor = Anchor.BottomLeftAlignedBelow,
                        TooltipOffset = new SizeF(0.0f, -5f),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                }.WithDocumentationId("daylight.advanced.normal-angle-range").WithExtendedTooltip();
                UnitBinding percentUnit = new UnitBinding { Unit = syrarix.Data.Unit.Percent };
                UnitBinding unit = new UnitBinding { Unit = syrarix.Data.Unit.Hour };
                // Binds the autonomy start and end hours directly, with 0 and 23 as the extra
                // values, and turns off customization of the range.
                SliderRange sdaHourRange = new SliderRange(this._manager.SdaStartHour, this._manager.SdaEndHour,
                        new NumericalBinding {
                                CurrentValue = 0.0,
                                Unit = syrarix.Data.Unit.Hour
                        }, new NumericalBinding {
                                CurrentValue = 23.0,
                                Unit = syrarix.Data.Unit.Hour
                        }) {
                        FixedHeight = Settings.SliderHeight,
                        DisplayUnit = unit,
                        TooltipAnchor = Anchor.BottomLeftAlignedBelow,
                        TooltipOffset = new SizeF(0.0f, -5f),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        AllowCustomization = false
                }.WithDocumentationId("daylight.settings.sda-hours").WithExtendedTooltip();
        // Binds the manager's DoubleSidedAnalysis flag, with the single option on the left and the
        // double option on the right.
        SegmentedToggle sidesToggle =
            new SegmentedToggle
            {
                Binding = this._manager.DoubleSidedAnalysis,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Single_Label)
                {
                    Font = LabelFont.SegmentedButton,
                    IsEditable = false
                },
                RightContent = new Label(Double_Label)
                {
                    Font = LabelFont.SegmentedButton,
                    IsEditable = false
                }
            }.WithDocumentationId("daylight.advanced.sides").WithExtendedTooltip();
        // Layout starts here: a title row, the scope toggle, geometry selection, then settings and
        // appearance, each swapped on the derived flags.
        panel.AddVerticalSpace(Settings.SpaceHalf);
        StackPanel stackPanel = new StackPanel
        {
          Orientation = syrarix.UI.Core.Orientation.Horizontal,
          ChildAlignment = LayoutAlignment.Center,
          Spacing = 6f
        };
        stackPanel.AddChild(new Label(Daylight_Label.ToUpperInvariant())
        {
          Font = LabelFont.SectorTitle,
          IsEditable = false
        });
        // Set on the same row as the title and aligned to the bottom, next to the upper-case
        // section name.
        stackPanel.AddChild(new TextBlock("*(BETA)*")
        {
          Font = LabelFont.SectorTitle,
          VerticalAlignment = VerticalAlignment.Bottom
        });
        panel.AddChild(stackPanel);
        panel.AddVerticalSpace(Settings.SpaceDouble);
        panel.AddChild(modeToggle);
        // Facade scope shows nothing here, and interior scope adds the factor/autonomy metric
        // toggle.
        panel.AddSwappableSection(interiorMode, p => { }, p => p.AddChild(interiorMetricToggle));
        panel.AddVerticalSpace(Settings.SpaceDouble).AddHeaderSecondary(Geometry_Label);
        // Only the selection button that matches the current scope is visible; the context
        // selection after it is always shown.
        panel.AddSwappableSection(interiorMode, p =>
        {
          p.AddChild(selectFacadeAnalysisMeshes);
        }, p =>
        {
          p.AddChild(selectInteriorAnalysisMeshes);
        });
        panel.AddChild(selectContextMeshes);
        // The playback section appears only when autonomyAppearanceMode is active, that is,
        // interior scope with the autonomy metric.
        panel.AddSwappableSection(autonomyAppearanceMode, p => { }, this.AddAutonomySettingsSection);
        // Facade shows the normal-angle range. Interior with the factor metric shows nothing.
        // Interior with autonomy shows target lux, limited from 0 upward with steps of 50, and the
        // hour range.
        panel.AddSwappableSection(interiorMode, p => p.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Settings_Label).AddDocumentedLabelAndControlsExtended("daylight.advanced.normal-angle-range", "Angle range", new Control[] {angleRange}), p => p.AddSwappableSection(sdaMode, q => { }, q => q.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Settings_Label).AddDocumentedLabelAndSliderExtended("daylight.settings.sda-target-illuminance", "Target lux", SliderSettingsLimits.WithSliderSettingsLimits(manager.SdaTargetIlluminance, 0.0, double.PositiveInfinity), increment: 50f).AddDocumentedLabelAndControlsExtended("daylight.settings.sda-hours", Hours_Label, new Control[] {sdaHourRange})));
        // Appearance shows the plain result gradient unless autonomyAppearanceMode is active, in
        // which case the pass/fail toggle and a nested swap appear.
        panel.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Appearance_Label);
        panel.AddSwappableSection(autonomyAppearanceMode, q => q.AddDocumentedLabelAndControlsExtended("daylight.gradient.vsc", "Daylight", new Control[] {resultColor}), q =>
        {
          q.AddChild(passFailToggle);
          q.AddVerticalSpace(Settings.SpaceHalf);
          // In Spectrum mode, the second result gradient is shown. In Threshold mode, the target
          // time from 0 to 100 percent in steps of 1 is shown with the pass/fail gradient.
          q.AddSwappableSection(manager.SdaPassFailMode, q2 => q2.AddDocumentedLabelAndControlsExtended("daylight.gradient.vsc", "Daylight", new Control[] {spectrumColor}), q2 => q2.AddDocumentedLabelAndSliderExtended("daylight.settings.sda-target-time", "Target time", SliderSettingsLimits.WithSliderSettingsLimits(manager.SdaTargetTime, 0.0, 100.0), percentUnit, increment: 1f).AddDocumentedLabelAndControlsExtended("daylight.appearance.sda-pass-fail-gradient", "Daylight", new Control[] {passFailColor}));
        });
        // Everything built in this callback appears only while the global ExpertMode setting is
        // on.
        this._expertSection = new ExpertSection(this._settings.ExpertMode, section =>
        {
          // Resolution is limited from 0.2 upward and shown in the global unit system.
          section.AddVerticalSpace(Settings.SpaceDouble).AddHeaderSecondary(AdvancedSettings_Label).AddDocumentedLabelAndSliderExtended("daylight.advanced.resolution", Strings.Resolution_Label, SliderSettingsLimits.WithSliderSettingsLimits(manager.Resolution, 0.2, double.PositiveInfinity), globalSettings.UnitSystem, increment: -1f);
          section.AddDocumentedLabelAndControlsExtended("daylight.advanced.sides", "Sides", new Control[1] {sidesToggle});
          // Facade gets max gap and sky samples. Interior gets quality and bounces from 0 to 64,
          // plus temporal resolution when the autonomy metric is active.
          section.AddSwappableSection(interiorMode, this.AddDaylightSettingsSection, p =>
          {
            p.AddDocumentedLabelAndControlsExtended("daylight.slider.interior-samples", "Quality", new Control[] {qualityToggle}).AddDocumentedLabelAndSliderExtended("daylight.settings.bounces", "Bounces", SliderSettingsLimits.WithSliderSettingsLimits(manager.Bounces, 0.0, 64.0, true), increment: 1f);
            p.AddSwappableSection(sdaMode, _ => { }, q => q.AddDocumentedLabelAndSliderExtended("daylight.advanced.temporal-resolution", Strings.TemporalResolution_Label, manager.TemporalResolution, increment: 10f));
          });
        });
        this.AddChild(this._expertSection);
        }

        /// <summary>
        /// Facade-only expert settings: the receiver cover distance in the global unit system with
        /// step 0.1, then the sky direction count with step 64.
        /// </summary>
        private void AddDaylightSettingsSection(Panel p)
        {
                p.AddDocumentedLabelAndSliderExtended("daylight.settings.max-gap",
                        "Max gap", this._manager.ReceiverCoverDistance, this._settings.UnitSystem,
                        0.1f, "Exclude samples when another object is closer than this distance. Set to 0 to include all samples.").AddDocumentedLabelAndSliderExtended("daylight.advanced.vsc-direction-count",
                        "Sky samples", this._manager.VscDirectionCount,
                        increment: 64f);
        }

        /// <summary>
        /// The autonomy run plays through the year: play resumes it, pause stops it and restart
        /// begins again from the first step.
        /// </summary>
        private void AddAutonomySettingsSection(Panel p)
        {
                // Starts with a "Simulation" header and then one playback control spanning the
                // panel width.
                p.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary("Simulation");
                // Progress, playing state, duration and running state come from the manager, and
                // the control's three requests go straight to its resume, pause and restart
                // methods.
                p.AddChild(new PlaybackControl(this._manager.AutonomyProgress, this._manager.IsAutonomyPlaying,
                        this._manager.AutonomyDuration, this._manager.IsAutonomyRunning) {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        PlaybackStartRequested = this._manager.ResumeAutonomyAnalysis,
                        PlaybackPaused = this._manager.PauseAutonomyAnalysis,
                        RestartRequested = this._manager.RestartAutonomyAnalysis
                });
        }

        private bool IsInteriorMode()
        {
                // The Scope value cast to int equal to 1 is interior; any other value is treated
                // as facade.
                return (int) this._manager.Scope.CurrentValue == 1;
        }

        private bool IsSdaMode()
        {
                // The InteriorMetric value cast to int equal to 1 is the autonomy metric; other
                // values are treated as the factor metric.
                return (int) this._manager.InteriorMetric.CurrentValue == 1;
        }

        /// <summary>
        /// Both result gradient controls come from here; they edit the manager's main Gradient and
        /// open colour editing through the global settings.
        /// </summary>
        private GradientControl CreateResultColorControl(BooleanBinding interiorMode, BooleanBinding sdaMode)
        {
                return new GradientControl(this._manager.Gradient) {
                        FixedHeight = Settings.SliderHeight,
                        CornerRadius = 4f,
                        OnRequestEdit = stop => this._settings.EditColor(stop),
                        PresetProvider = () => {
                                // The preset list is picked when it is requested, so it follows
                                // the mode at that moment: facade gives daylight presets, interior
                                // factor gives factor presets, and interior autonomy gives
                                // autonomy presets.
                                if (!interiorMode.Active) {
                                        return GradientPresets.GetDaylightPresets();
                                }

                                return !sdaMode.Active
                                        ? GradientPresets.GetDaylightFactorPresets()
                                        : GradientPresets.GetSpatialDaylightAutonomyPresets();
                        }
                };
        }
}

/// <summary>
/// Entry point for callers that only need a Control; it passes all three arguments straight to the
/// DaylightPanel constructor.
/// </summary>
public static class Daylight {
	public static Control Build(IGlobalSettings globalSettings, IDaylightManager manager, IClipboardService clipboardService) {
		return new DaylightPanel(globalSettings, manager, clipboardService);
	}
}
