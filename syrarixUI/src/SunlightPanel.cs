/*
 * Builds the sunlight analysis side panel. One constructor creates every control, bound to the
 * ISunlightManager's bindings, and wires property-change handlers that keep the preset highlights,
 * the three-way appearance toggle, the sky drop-down and the hour reference ranges in step with
 * the manager. It then lays everything out in nested swappable sections keyed on ShadowMode,
 * PlantingMode, SeasonMode, EnergyMode, MultipleColorsMode and ShowSunPath. Each subscription is
 * paired with a TrackDispose action that removes it. Preset buttons call the private helpers at
 * the bottom, which turn the hemisphere setting into month/day values for the manager's
 * SetDateRange, and a final recursive pass recentres every tooltip in the finished tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using Unit = System.Reactive.Unit;
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using static syrarix.UI.ButtonExtensions;

namespace syrarix.UI
{
    public partial class SunlightPanel : StackPanel
    {
        /// <summary>
        /// Shared by all three Max gap sliders in the expert section, so the label and tooltip text
        /// stay identical across the sun-hours and both shadow branches.
        /// </summary>
        private const string MaxGapLabel = "Max gap";
        private const string MaxGapTooltip = "Exclude surfaces when another object is closer than this distance. Set to 0 to include all surfaces.";

        /// <summary>
        /// Held in fields because SetSeason, the date preset handlers and the playback callbacks
        /// read the manager and settings on clicks, after the constructor has returned.
        /// </summary>
        private readonly ISunlightManager _manager;
        private readonly IGlobalSettings _settings;
        private readonly ExpertSection _expertSection;
        /// <summary>
        /// The four season preset buttons are taken from the seasonPresets array, which also drives
        /// their highlight. They are kept in fields so the season branch of the layout can place
        /// those same instances.
        /// </summary>
        private readonly Button _springButton;
        private readonly Button _summerSeasonButton;
        private readonly Button _autumnButton;
        private readonly Button _winterSeasonButton;

        public SunlightPanel(IGlobalSettings globalSettings, ISunlightManager manager, IAIService aiService, IClipboardService clipboardService)
        {
            // These fields must be set first: CreateDayPresetButtons and the tooltip factories
            // created below read _settings and _manager.
            _manager = manager;
            _settings = globalSettings;
            DocumentationModuleSlug = "sunlight";
            Orientation = Orientation.Vertical;
            Spacing = Settings.ContentSpacing;

            // Mode toggle
            var shadowToggle = new SegmentedToggle
            {
                Binding = _manager.ShadowMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.SunHours_Label) { Font = LabelFont.Heading2, IsEditable = false },
                RightContent = new Label(Strings.Shadows_Label) { Font = LabelFont.Heading2, IsEditable = false }
            }.WithDocumentationId("sunlight.mode.analysis").WithExtendedTooltip();

            // Analysis geometry
            var removeAnalysisButton = CreateSelectionButton("analysis", manager.AnalysisObjectCount, _ => manager.RemoveAnalysisObjects(), _ => manager.AddAnalysisObjects(), _ => manager.ClearAnalysisObjects())
                .WithDocumentationId("sunlight.geometry.analysis-meshes").WithExtendedTooltip();

            // Context geometry
            var removeContextButton = CreateSelectionButton("context", manager.ContextObjectCount, _ => manager.RemoveContextObjects(), _ => manager.AddContextObjects(), _ => manager.ClearContextObjects())
                .WithDocumentationId("sunlight.geometry.context-meshes").WithExtendedTooltip();

            // DateTime
            var sunHoursDayButtons = CreateDayPresetButtons();
            // Three separate trios are built, one for each date section laid out below (sun-hours
            // day mode, planting, shadow), so each section gets its own Button instances.
            // UpdateDateHighlight keeps all three trios in step.
            var shadowDayButtons = CreateDayPresetButtons();
            var plantingDayButtons = CreateDayPresetButtons();

            // Recomputes the on state of all nine day preset buttons from the manager's StartMonth
            // and StartDay. Both values are cast to int before comparison, so a month of 6.0 with
            // day 21.0 matches the summer preset in the northern hemisphere.
            void UpdateDateHighlight()
            {
                int m = (int)manager.StartMonth.CurrentValue;
                int d = (int)manager.StartDay.CurrentValue;

                UpdateDayPresetHighlight(sunHoursDayButtons, m, d);
                UpdateDayPresetHighlight(shadowDayButtons, m, d);
                UpdateDayPresetHighlight(plantingDayButtons, m, d);
            }

            // Run once now so the buttons reflect the starting date before any change event
            // arrives.
            UpdateDateHighlight();

            // One delegate instance is kept so the same reference can be removed in the
            // TrackDispose action. This handler does not filter on PropertyName, so any property
            // change on either binding triggers a recompute.
            PropertyChangedEventHandler updateDateHighlightHandler = (s, e) => UpdateDateHighlight();

            ((BindableBase)manager.StartMonth).PropertyChanged += updateDateHighlightHandler;
            ((BindableBase)manager.StartDay).PropertyChanged += updateDateHighlightHandler;
            // Until this removal runs, the bindings hold delegates whose closures reference this
            // panel's buttons. The casts to BindableBase throw InvalidCastException if a binding
            // is any other implementation.
            TrackDispose(() =>
            {
                ((BindableBase)manager.StartMonth).PropertyChanged -= updateDateHighlightHandler;
                ((BindableBase)manager.StartDay).PropertyChanged -= updateDateHighlightHandler;
            });

            // Season presets
            var seasonPresets = new (Button Button, int SM, int SD, int EM, int ED)[]
            {
                (CreateStandardButton(Strings.Spring_Label, _ => SetSeason(3, 20, 6, 20))
                    .WithDocumentationId("sunlight.datetime.season-presets.spring"),
                    SM: 3, SD: 20, EM: 6, ED: 20),
                (CreateStandardButton(Strings.Summer_Label, _ => SetSeason(6, 21, 9, 22))
                    .WithDocumentationId("sunlight.datetime.season-presets.summer"),
                    SM: 6, SD: 21, EM: 9, ED: 22),
                (CreateStandardButton(Strings.Autumn_Label, _ => SetSeason(9, 23, 12, 20))
                    .WithDocumentationId("sunlight.datetime.season-presets.autumn"),
                    SM: 9, SD: 23, EM: 12, ED: 20),
                (CreateStandardButton(Strings.Winter_Label, _ => SetSeason(12, 21, 3, 19))
                    .WithDocumentationId("sunlight.datetime.season-presets.winter"),
                    SM: 12, SD: 21, EM: 3, ED: 19)
            };

            // Each tuple keeps the preset's base month/day values. The tooltip lambda captures
            // them and reads IsSouthernHemisphere each time the tooltip is built, so a later
            // hemisphere change shows without rebuilding the buttons.
            foreach (var (btn, sm, sd, em, ed) in seasonPresets)
            {
                // IsToggle lets the button show an on state, which UpdateSeasonHighlight sets. The
                // click action itself is the SetSeason lambda given above.
                btn.IsToggle = true;
                btn.TooltipContentFactory = () => TooltipFactory.CreateTextContent(
                    FormatSeasonRangeTooltip(Strings.Season_Range_Tooltip_Format, _settings.IsSouthernHemisphere, sm, sd, em, ed));
            }

            // The index order matches the array literal above: spring, summer, autumn, winter.
            _springButton = seasonPresets[0].Button;
            _summerSeasonButton = seasonPresets[1].Button;
            _autumnButton = seasonPresets[2].Button;
            _winterSeasonButton = seasonPresets[3].Button;

            // Turns a season preset on only when all four of the manager's season fields match it
            // exactly. Months are compared after ShiftSeasonMonthsForHemisphere maps them for the
            // current hemisphere, while days are compared unchanged. That is the same way
            // SetSeason writes them, so clicking a preset lights that preset. The winter preset
            // runs from month 12 day 21 to month 3 day 19, so its end month is lower than its
            // start month.
            void UpdateSeasonHighlight()
            {
                int sm = (int)manager.SeasonStartMonth.CurrentValue;
                int sd = (int)manager.SeasonStartDay.CurrentValue;
                int em = (int)manager.EndMonth.CurrentValue;
                int ed = (int)manager.EndDay.CurrentValue;

                foreach (var (btn, baseSm, baseSd, baseEm, baseEd) in seasonPresets)
                {
                    var (shiftedSm, shiftedEm) = ShiftSeasonMonthsForHemisphere(_settings.IsSouthernHemisphere, baseSm, baseEm);
                    btn.IsOn = (sm == shiftedSm && sd == baseSd && em == shiftedEm && ed == baseEd);
                }
            }

            // Initial sync, done the same way as for the date presets.
            UpdateSeasonHighlight();

            // Subscribed to all four season fields, since a change to any one of them can turn a
            // preset on or off.
            PropertyChangedEventHandler updateSeasonHighlightHandler = (s, e) => UpdateSeasonHighlight();

            ((BindableBase)manager.SeasonStartMonth).PropertyChanged += updateSeasonHighlightHandler;
            ((BindableBase)manager.SeasonStartDay).PropertyChanged += updateSeasonHighlightHandler;
            ((BindableBase)manager.EndMonth).PropertyChanged += updateSeasonHighlightHandler;
            ((BindableBase)manager.EndDay).PropertyChanged += updateSeasonHighlightHandler;
            TrackDispose(() =>
            {
                ((BindableBase)manager.SeasonStartMonth).PropertyChanged -= updateSeasonHighlightHandler;
                ((BindableBase)manager.SeasonStartDay).PropertyChanged -= updateSeasonHighlightHandler;
                ((BindableBase)manager.EndMonth).PropertyChanged -= updateSeasonHighlightHandler;
                ((BindableBase)manager.EndDay).PropertyChanged -= updateSeasonHighlightHandler;
            });

            // Hour
            var hourRange = new SliderRange(_manager.StartHour, _manager.EndHour, new NumericalBinding { CurrentValue = 0 }, new NumericalBinding { CurrentValue = 23 })
            {
                // The range edits the manager's StartHour and EndHour. Its two reference bindings
                // start at 0 and 23 and are overwritten by UpdateHourDefaults below with the hours
                // the sun is up.
                AllowCustomization = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight
            };

            // Appearance
            var sunlightColor = new GradientControl(_manager.Gradient)
                    {
                        FixedHeight = Settings.SliderHeight,
                        CornerRadius = 4f,
                        OnRequestEdit = stop => _settings.EditColor(stop),
                        PresetProvider = GradientPresets.GetSunlightPresets
                    };

            // The solid color pickers all share the same sizing and route edits through
            // IGlobalSettings.EditColor. They differ only in the bound color and the preset list.
            var shadowColor = new SolidColor(_manager.ShadowColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetShadowPresets
            };

            // This is the color shown under the literal label Focus in the shadow layout below.
            var selectedShadowColor = new SolidColor(_manager.SelectedShadowColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetShadowPresets
            };

            var neutralColor = new SolidColor(_manager.NeutralColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetNeutralPresets
            };

            // Switches MultipleColorsMode. In shadow mode, one side of it shows the shadow, focus
            // and neutral colors and the sun path settings; the other side shows the morning and
            // afternoon colors.
            var multipleToggle = new SegmentedToggle
            {
                Binding = _manager.MultipleColorsMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Single_Label) { Font = LabelFont.Heading2, IsEditable = false },
                RightContent = new Label(Strings.Multiple_Label) { Font = LabelFont.Heading2, IsEditable = false }
            }.WithDocumentationId("sunlight.mode.shadow-colors").WithExtendedTooltip();

            // Bound to ShowSunPath. The radius, arrow and sun path color controls are placed in a
            // section keyed on the same binding, so this toggle decides whether they appear.
            var sunPathToggle = new SegmentedToggle
            {
                Binding = _manager.ShowSunPath,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Hidden_Label) { Font = LabelFont.Paragraph, IsEditable = false },
                RightContent = new Label(Strings.Visible_Label) { Font = LabelFont.Paragraph, IsEditable = false }
            }.WithDocumentationId("sunlight.appearance.sun-path").WithExtendedTooltip();

            var sunPathColor = new SolidColor(_manager.SunPathColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetSunPathPresets
            };

            var sunPathChartColor = new SolidColor(_manager.SunPathChartColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetSunPathChartPresets
            };

            // The morning and afternoon colors reuse the shadow preset list rather than having
            // their own.
            var morningColor = new SolidColor(_manager.MorningColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetShadowPresets
            };

            var afternoonColor = new SolidColor(_manager.AfternoonColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetShadowPresets
            };

            // Three-state view over EnergyMode and PlantingMode: Sunlight(0), Energy(1), Planting(2).
            var appearanceMode = new NumericalBinding { MinValue = 0, MaxValue = 2, Increment = 1, CurrentValue = GetAppearanceModeIndex() };

            // Uses the list constructor rather than LeftContent/RightContent. This gives three
            // segments whose indices 0, 1 and 2 are the values of appearanceMode.
            var appearanceToggle = new SegmentedToggle(appearanceMode, new Control[]
            {
                new Label(Strings.EnergyMode_Sunlight_Label) { Font = LabelFont.Heading2, IsEditable = false },
                new Label(Strings.EnergyMode_Energy_Label) { Font = LabelFont.Heading2, IsEditable = false },
                new Label(Strings.Planting_Label) { Font = LabelFont.Heading2, IsEditable = false }
            })
            {
                FixedHeight = Settings.SliderHeight
            }.WithDocumentationId("sunlight.mode.energy").WithExtendedTooltip();

            // Re-entrancy guard shared by the two handlers below. Each handler sets it while
            // writing to the other side, so its own write is not fed back mid-switch. For example,
            // when switching from Planting to Energy, the moment where both flags are off would
            // otherwise be pushed into the toggle as index 0 before the switch settles.
            var syncingAppearanceMode = false;

            PropertyChangedEventHandler appearanceModeChangedHandler = (s, e) =>
            {
                // Only CurrentValue changes matter; any other notification from this binding is
                // ignored.
                if (e.PropertyName != "CurrentValue" || syncingAppearanceMode)
                {
                    return;
                }

                syncingAppearanceMode = true;
                try
                {
                    // Maps the index to flags: 1 is Energy only, 2 is Planting only, and anything
                    // else clears both. In each case the mode being turned off is cleared before
                    // the other is set, so the two are never active together between the steps.
                    switch ((int)appearanceMode.CurrentValue)
                    {
                        case 1:
                            manager.PlantingMode.Active = false;
                            manager.EnergyMode.Active = true;
                            break;
                        case 2:
                            manager.EnergyMode.Active = false;
                            manager.PlantingMode.Active = true;
                            break;
                        default:
                            manager.PlantingMode.Active = false;
                            manager.EnergyMode.Active = false;
                            break;
                    }
                }
                finally
                {
                    // The finally block resets the guard even if a flag setter throws; otherwise
                    // both handlers would ignore every later change.
                    syncingAppearanceMode = false;
                }
            };

            // Reverse direction: an Active change on EnergyMode or PlantingMode made elsewhere
            // recomputes the toggle index through GetAppearanceModeIndex.
            PropertyChangedEventHandler managerAppearanceChangedHandler = (s, e) =>
            {
                if (e.PropertyName != "Active" || syncingAppearanceMode)
                {
                    return;
                }

                syncingAppearanceMode = true;
                try
                {
                    appearanceMode.CurrentValue = GetAppearanceModeIndex();
                }
                finally
                {
                    syncingAppearanceMode = false;
                }
            };

            ((BindableBase)appearanceMode).PropertyChanged += appearanceModeChangedHandler;
            ((BindableBase)manager.EnergyMode).PropertyChanged += managerAppearanceChangedHandler;
            ((BindableBase)manager.PlantingMode).PropertyChanged += managerAppearanceChangedHandler;
            TrackDispose(() =>
            {
                ((BindableBase)appearanceMode).PropertyChanged -= appearanceModeChangedHandler;
                ((BindableBase)manager.EnergyMode).PropertyChanged -= managerAppearanceChangedHandler;
                ((BindableBase)manager.PlantingMode).PropertyChanged -= managerAppearanceChangedHandler;
            });

            // Local factory for the five planting colors, which differ only in their binding and
            // all use the planting preset list.
            SolidColor CreatePlantingColorControl(ColorBinding binding) => new SolidColor(binding)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = _settings.EditColor,
                PresetProvider = ColorPresets.GetPlantingPresets
            };

            var plantingSunnyColor = CreatePlantingColorControl(_manager.PlantingSunnyColor);
            var plantingPartialShadeColor = CreatePlantingColorControl(_manager.PlantingPartialShadeColor);
            var plantingShadeColor = CreatePlantingColorControl(_manager.PlantingShadeColor);
            var plantingOpenShadeColor = CreatePlantingColorControl(_manager.PlantingOpenShadeColor);
            var plantingMixedColor = CreatePlantingColorControl(_manager.PlantingMixedColor);

            // The item order defines the SkyCondition value: the selected index is written
            // straight to SkyCondition.CurrentValue, so Sunny is 0 and Historical is 3. Reordering
            // this list changes what the stored values mean.
            var skyConditions = new List<string> { "Sunny", "Overcast", "Cloudy", "Historical" };
            var skyDropDown = new TextDropDown
            {
                ItemsProvider = () => skyConditions,
                SelectedIndex = (int)manager.SkyCondition.CurrentValue,
                FixedHeight = Settings.SliderHeight
            };
            // Covers the UI-to-manager direction. The handler below covers manager-to-UI, so an
            // external SkyCondition change moves the drop-down.
            skyDropDown.SelectionChanged += (s, idx) => manager.SkyCondition.CurrentValue = idx;

            PropertyChangedEventHandler skyConditionChangedHandler = (s, e) =>
            {
                // Other property notifications leave the selection alone; only a CurrentValue
                // change re-reads and casts the value.
                if (e.PropertyName == "CurrentValue")
                    skyDropDown.SelectedIndex = (int)manager.SkyCondition.CurrentValue;
            };
            ((BindableBase)manager.SkyCondition).PropertyChanged += skyConditionChangedHandler;
            TrackDispose(() => ((BindableBase)manager.SkyCondition).PropertyChanged -= skyConditionChangedHandler);

            // Shown next to the sky drop-down, in place of the sunlight gradient, when EnergyMode
            // is active.
            var energyColor = new GradientControl(_manager.EnergyGradient)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                OnRequestEdit = stop => _settings.EditColor(stop),
                PresetProvider = GradientPresets.GetEnergyPresets
            };

            // Day/Season
            var seasonToggle = new SegmentedToggle
            {
                Binding = _manager.SeasonMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Day_Label) { Font = LabelFont.Heading2, IsEditable = false },
                RightContent = new Label(Strings.Season_Label) { Font = LabelFont.Heading2, IsEditable = false }
            }.WithDocumentationId("sunlight.mode.day-season").WithExtendedTooltip();

            // Set Objects
            var setSelectedObjectsButton = CreateSelectionButton("focus", manager.SelectedObjectCount, _ => manager.RemoveSelectedObjects(), _ => manager.AddSelectedObjects(), _ => manager.ClearSelectedObjects())
                .WithDocumentationId("sunlight.geometry.selected-objects").WithExtendedTooltip();

            // Advanced
            Control CreateTwoSidedAnalysisToggle() => new SegmentedToggle
            {
                Binding = _manager.DoubleSidedAnalysis,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Single_Label) { Font = LabelFont.Paragraph, IsEditable = false },
                RightContent = new Label(Strings.Double_Label) { Font = LabelFont.Paragraph, IsEditable = false }
            }.WithDocumentationId("sunlight.advanced.sides").WithExtendedTooltip();

            // Each local factory returns a fresh control on every call. The two-sided toggle above
            // is called from three expert branches, and this focus toggle is placed in the shadow
            // branch; its Added/Total labels are literal strings rather than Strings entries.
            Control CreateFocusShadowModeToggle() => new SegmentedToggle
            {
                Binding = _manager.FocusShadowAddedOnly,
                InvertBinding = true,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label("Added") { Font = LabelFont.Paragraph, IsEditable = false },
                RightContent = new Label("Total") { Font = LabelFont.Paragraph, IsEditable = false }
            }.WithDocumentationId("sunlight.advanced.focus-shadow-mode").WithExtendedTooltip();

            // Adds the resolution slider to the given panel, hooks the slider's interaction events
            // and returns the same panel. It is called from two expert branches, creating a new
            // slider each time. Resolution has a minimum of 0.2, no upper bound, and unit
            // conversion is allowed.
            Panel AddResolutionSlider(Panel panel)
            {
                panel.AddDocumentedLabelAndSliderExtended(
                    "sunlight.advanced.resolution",
                    Strings.Resolution_Label,
                    manager.Resolution.WithSliderSettingsLimits(minimum: 0.2, maximum: double.PositiveInfinity, allowUnitConversion: true),
                    out Slider slider,
                    _settings.UnitSystem,
                    -1f,
                    null,
                    true);
                // BeginResolutionEdit and EndResolutionEdit bracket a drag, so the manager is told
                // when a slider interaction starts and when it ends.
                slider.InteractionStarted += (_, _) => manager.BeginResolutionEdit();
                slider.InteractionEnded += (_, _) => manager.EndResolutionEdit();
                return panel;
            }

            // A second range for the shadow layout. It edits the same StartHour and EndHour
            // bindings as hourRange and gets the same reference values.
            var shadowHourRange = new SliderRange(_manager.StartHour, _manager.EndHour, new NumericalBinding { CurrentValue = 0 }, new NumericalBinding { CurrentValue = 23 })
            {
                AllowCustomization = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight
            };

            // Finds the first and last whole hour from 0 to 23 on StartMonth/StartDay at which the
            // sun vector for the current latitude and longitude has a positive Z. It then stores
            // those two hours as the reference values of both hour ranges.
            void UpdateHourDefaults()
            {
                double lat = _settings.Latitude;
                double lon = _settings.Longitude;
                int m = (int)manager.StartMonth.CurrentValue;
                int d = (int)manager.StartDay.CurrentValue;

                // -1 means not found yet. For example, if hours 6 through 19 have Z > 0,
                // firstVisible becomes 6 and lastVisible becomes 19. Only the first and last
                // matches are kept, so the result is a single span even if some hour in between
                // failed the test.
                int firstVisible = -1;
                int lastVisible = -1;

                for (int h = 0; h < 24; h++)
                {
                    var sunVec = Helpers.GenerateSunVectorAtTime(lat, lon, m, d, h, SolarTimeMode.CivilLocalTime);
                    if (sunVec.Z > 0) // Sun is above horizon
                    {
                        if (firstVisible == -1) firstVisible = h;
                        lastVisible = h;
                    }
                }

                // No hour had the sun above the horizon (for instance polar night at high
                // latitude). The code falls back to the full 0 to 23 span rather than leaving -1
                // in the reference values.
                if (firstVisible == -1)
                {
                    firstVisible = 0;
                    lastVisible = 23;
                }

                // Only the reference values change; the manager's StartHour and EndHour are left
                // as they are.
                hourRange.StartReferenceValue = (double)firstVisible;
                hourRange.EndReferenceValue = (double)lastVisible;

                shadowHourRange.StartReferenceValue = (double)firstVisible;
                shadowHourRange.EndReferenceValue = (double)lastVisible;
            }

            // Unlike the highlight handler, this one filters on CurrentValue. Latitude and
            // longitude are read from settings at call time; only the two date bindings are
            // subscribed here.
            PropertyChangedEventHandler updateHourDefaultsHandler = (s, e) =>
            {
                if (e.PropertyName == "CurrentValue") UpdateHourDefaults();
            };

            ((BindableBase)manager.StartMonth).PropertyChanged += updateHourDefaultsHandler;
            ((BindableBase)manager.StartDay).PropertyChanged += updateHourDefaultsHandler;
            TrackDispose(() =>
            {
                ((BindableBase)manager.StartMonth).PropertyChanged -= updateHourDefaultsHandler;
                ((BindableBase)manager.StartDay).PropertyChanged -= updateHourDefaultsHandler;
            });

            // Initial calculation
            UpdateHourDefaults();

            // ===== Layout =====
            this.AddHeader(Strings.Sunlight_Label.ToUpperInvariant()).AddVerticalSpace(Settings.SpaceDouble);

            // From here on, the order of the Add calls is the visual order: header, mode toggle,
            // geometry, date and time, appearance, then expert settings.
            AddChild(shadowToggle);

            this.AddVerticalSpace(Settings.SpaceDouble).AddHeaderSecondary(Strings.Geometry_Label);

            AddChild(removeAnalysisButton);
            AddChild(removeContextButton);

            // Each AddSwappableSection receives two builders that line up with the two sides of
            // the toggle for the same binding. Here the sun-hours side adds nothing, and the
            // shadow side adds the focus objects button on only the first side of
            // MultipleColorsMode.
            this.AddSwappableSection(_manager.ShadowMode, p =>
            {
            }, p =>
            {
                p.AddSwappableSection(_manager.MultipleColorsMode, q =>
                {
                    ((Control)q).AddChild(setSelectedObjectsButton);
                }, q =>
                {
                });
            });

            this.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Strings.DateTime_Label);

            // The Day/Season toggle is placed only in the sun-hours branch, and not in planting
            // mode, which uses the single-day controls below.
            this.AddSwappableSection(_manager.ShadowMode, p =>
            {
                p.AddSwappableSection(_manager.PlantingMode, q =>
                {
                    ((Control)q).AddChild(seasonToggle);
                }, q =>
                {
                });
            }, p =>
            {
            });

            this.AddVerticalSpace(Settings.SpaceHalf);

            // Date / season presets and pickers
            this.AddSwappableSection(_manager.ShadowMode, p =>
            {
                // All three single-date layouts share the StartMonth and StartDay bindings, each
                // with its own preset trio. The sun-hours season side instead shows the four
                // season presets plus start and end sliders bound to
                // SeasonStartMonth/SeasonStartDay and EndMonth/EndDay.
                p.AddSwappableSection(_manager.PlantingMode, q =>
                {
                    q.AddSwappableSection(_manager.SeasonMode, r =>
                    {
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.datetime.date-presets",
                            Strings.Date_Label,
                            sunHoursDayButtons.Item1,
                            sunHoursDayButtons.Item2,
                            sunHoursDayButtons.Item3);
                        r.AddDocumentedLabelAndMonthSliderExtended(
                            "sunlight.datetime.month",
                            Strings.Month_Label,
                            manager.StartMonth);
                        r.AddDocumentedLabelAndSliderExtended(
                            "sunlight.datetime.day",
                            Strings.Day_Label,
                            manager.StartDay);
                    }, r =>
                    {
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.datetime.season-presets",
                            Strings.Season_Label,
                            _springButton,
                            _summerSeasonButton,
                            _autumnButton,
                            _winterSeasonButton);
                        // The start and end labels are composed from Strings entries: the Start or
                        // End text, a space, then the lowercased Month or Day text.
                        r.AddDocumentedLabelAndMonthSliderExtended(
                            "sunlight.datetime.start-month",
                            Strings.Start_Label + " " + Strings.Month_Label.ToLowerInvariant(),
                            manager.SeasonStartMonth);
                        r.AddDocumentedLabelAndSliderExtended(
                            "sunlight.datetime.start-day",
                            Strings.Start_Label + " " + Strings.Day_Label.ToLowerInvariant(),
                            manager.SeasonStartDay);
                        r.AddVerticalSpace(Settings.SpaceSingle);
                        r.AddDocumentedLabelAndMonthSliderExtended(
                            "sunlight.datetime.end-month",
                            Strings.End_Label + " " + Strings.Month_Label.ToLowerInvariant(),
                            manager.EndMonth);
                        r.AddDocumentedLabelAndSliderExtended(
                            "sunlight.datetime.end-day",
                            Strings.End_Label + " " + Strings.Day_Label.ToLowerInvariant(),
                            manager.EndDay);
                    });
                }, q =>
                {
                    q.AddDocumentedLabelAndControlsExtended(
                        "sunlight.datetime.date-presets",
                        Strings.Date_Label,
                        plantingDayButtons.Item1,
                        plantingDayButtons.Item2,
                        plantingDayButtons.Item3);
                    q.AddDocumentedLabelAndMonthSliderExtended(
                        "sunlight.datetime.month",
                        Strings.Month_Label,
                        manager.StartMonth);
                    q.AddDocumentedLabelAndSliderExtended(
                        "sunlight.datetime.day",
                        Strings.Day_Label,
                        manager.StartDay);
                });
            }, p =>
            {
                p.AddDocumentedLabelAndControlsExtended(
                    "sunlight.datetime.date-presets",
                    Strings.Date_Label,
                    shadowDayButtons.Item1,
                    shadowDayButtons.Item2,
                    shadowDayButtons.Item3);
                p.AddDocumentedLabelAndMonthSliderExtended(
                    "sunlight.datetime.month",
                    Strings.Month_Label,
                    manager.StartMonth);
                p.AddDocumentedLabelAndSliderExtended(
                    "sunlight.datetime.day",
                    Strings.Day_Label,
                    manager.StartDay);
            });

            // Hours
            this.AddSwappableSection(_manager.ShadowMode, p =>
            {
                // An hour range is shown in sun-hours mode only for the day side outside planting.
                // Shadow mode shows a single ShadowHour slider with increment 1 on one side of
                // MultipleColorsMode, and shadowHourRange on the other.
                p.AddSwappableSection(_manager.PlantingMode, q =>
                {
                    q.AddSwappableSection(_manager.SeasonMode, r =>
                    {
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.datetime.hours",
                            Strings.Hours_Label,
                            hourRange);
                    }, r =>
                    {
                    });
                }, q =>
                {
                });
            }, p =>
            {
                p.AddSwappableSection(_manager.MultipleColorsMode, q =>
                {
                    q.AddDocumentedLabelAndSliderExtended(
                        "sunlight.datetime.hour",
                        Strings.Hour_Label,
                        manager.ShadowHour,
                        increment: 1);
                }, q =>
                {
                    q.AddDocumentedLabelAndControlsExtended(
                        "sunlight.datetime.hours",
                        Strings.Hours_Label,
                        shadowHourRange);
                });
            });

            // Seasonal playback
            this.AddSwappableSection(_manager.ShadowMode, p =>
            {
                // Playback controls are added only for the sun-hours season side, not for planting
                // or shadow mode.
                p.AddSwappableSection(_manager.PlantingMode, q =>
                {
                    q.AddSwappableSection(_manager.SeasonMode, r =>
                    {
                    }, r => AddSeasonPlaybackControls(r));
                }, q =>
                {
                });
            }, p =>
            {
            });

            // The appearance toggle sits in the sun-hours branch. Inside it, PlantingMode and
            // EnergyMode choose between the sunlight gradient, the sky drop-down with the energy
            // gradient, or the five planting colors.
            this.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Strings.Appearance_Label).AddSwappableSection(_manager.ShadowMode, p =>
            {
                ((Control)p).AddChild(appearanceToggle);
                p.AddVerticalSpace(Settings.SpaceHalf);
                p.AddSwappableSection(_manager.PlantingMode, q =>
                {
                    q.AddSwappableSection(_manager.EnergyMode, r =>
                    {
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.appearance.sunlight-gradient",
                            Strings.Sunlight_Label,
                            sunlightColor);
                    }, r =>
                    {
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.appearance.sky-condition",
                            Strings.Sky_Label,
                            skyDropDown);
                        r.AddDocumentedLabelAndControlsExtended(
                            "sunlight.appearance.energy-gradient",
                            Strings.EnergyMode_Energy_Label,
                            energyColor);
                    });
                }, q =>
                {
                    // The planting colors are listed as sunny, mixed, partial shade, shade, open
                    // shade, which is a different order from the one they were created in above.
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.planting-sunny-color",
                        Strings.PlantingSunny_Label,
                        plantingSunnyColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.planting-mixed-color",
                        Strings.PlantingMixed_Label,
                        plantingMixedColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.planting-partial-shade-color",
                        Strings.PlantingPartialShade_Label,
                        plantingPartialShadeColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.planting-shade-color",
                        Strings.PlantingShade_Label,
                        plantingShadeColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.planting-open-shade-color",
                        Strings.PlantingOpenShade_Label,
                        plantingOpenShadeColor);
                });
            }, p =>
            {
                ((Control)p).AddChild(multipleToggle);
                p.AddVerticalSpace(Settings.SpaceHalf);
                p.AddSwappableSection(_manager.MultipleColorsMode, q =>
                {
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.shadow-color",
                        Strings.Shadows_Label,
                        shadowColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.selected-shadow-color",
                        "Focus",
                        selectedShadowColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.neutral-color",
                        Strings.Neutral_Label,
                        neutralColor);

                    q.AddVerticalSpace(Settings.SpaceHalf);

                    q.AddDocumentedLabelAndControlsExtended(
                        "sunlight.appearance.sun-path",
                        "Sun path",
                        sunPathToggle);

                    // Radius, arrow length and the two sun path colors are placed only on
                    // ShowSunPath's second side. The radius has a minimum of 5 and the arrow
                    // length a minimum of 1, both with no upper bound.
                    q.AddSwappableSection(_manager.ShowSunPath, r =>
                    {
                    }, r =>
                    {
                        r.AddDocumentedLabelAndSliderExtended(
                            "sunlight.appearance.sun-path-radius",
                            "Radius",
                            manager.SunPathRadius.WithSliderSettingsLimits(minimum: 5, maximum: double.PositiveInfinity, allowUnitConversion: true),
                            _settings.UnitSystem,
                            5,
                            null,
                            true)
                            .AddDocumentedLabelAndSliderExtended(
                                "sunlight.appearance.sun-path-arrow",
                                "Arrow",
                                manager.SunPathArrowLength.WithSliderSettingsLimits(minimum: 1, maximum: double.PositiveInfinity, allowUnitConversion: true),
                                _settings.UnitSystem,
                                5,
                                null,
                                true)
                            .AddDocumentedLabelAndControls(
                                "sunlight.appearance.sun-path-color",
                                "Sun color",
                                sunPathColor)
                            .AddDocumentedLabelAndControls(
                                "sunlight.appearance.sun-path-chart-color",
                                "Chart color",
                                sunPathChartColor);
                    });
                }, q =>
                {
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.morning-color",
                        Strings.Morning_Label,
                        morningColor);
                    q.AddDocumentedLabelAndControls(
                        "sunlight.appearance.afternoon-color",
                        Strings.Afternoon_Label,
                        afternoonColor);
                });
            });

            // Advanced settings live in an ExpertSection driven by the ExpertMode setting.
            // Sun-hours mode gets resolution, temporal resolution (minimum 10, steps of 10), a
            // range limit, sides and max gap. Shadow mode's first MultipleColorsMode side gets
            // focus mode, sides and max gap; its second side gets resolution, temporal resolution,
            // sides and max gap. Each branch builds its own controls through the local factories.
            _expertSection = new ExpertSection(_settings.ExpertMode, section =>
            {
                section.AddSwappableSection(_manager.ShadowMode, p =>
                {
                    p.AddVerticalSpace(Settings.SpaceDouble);
                    p.AddHeaderSecondary(Strings.AdvancedSettings_Label);
                    AddResolutionSlider(p);
                    p.AddDocumentedLabelAndSliderExtended(
                        "sunlight.advanced.temporal-resolution",
                        Strings.TemporalResolution_Label,
                        manager.TemporalResolution.WithSliderSettingsLimits(minimum: 10, maximum: double.PositiveInfinity, allowUnitConversion: true),
                        increment: 10,
                        allowCustomization: false);
                    // The range limit depends on the mode. Day sun hours are capped from 0 to 24
                    // in steps of 1, day energy has no upper limit, and seasonal hours and energy
                    // use steps of 50. The planting side adds no range slider.
                    p.AddSwappableSection(_manager.PlantingMode, pp =>
                    {
                        pp.AddSwappableSection(_manager.SeasonMode, q =>
                        {
                            q.AddSwappableSection(_manager.EnergyMode, r =>
                            {
                                r.AddDocumentedLabelAndSliderExtended(
                                    "sunlight.advanced.range",
                                    Strings.MaxSunHours_Label,
                                    manager.MaxSunHours.WithSliderSettingsLimits(minimum: 0, maximum: 24, allowUnitConversion: true),
                                    increment: 1,
                                    allowCustomization: false);
                            }, r =>
                            {
                                r.AddDocumentedLabelAndSliderExtended(
                                    "sunlight.advanced.range",
                                    Strings.MaxSunHours_Label,
                                    manager.MaxDayEnergy.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                                    increment: 1,
                                    allowCustomization: false);
                            });
                        }, q =>
                        {
                            q.AddSwappableSection(_manager.EnergyMode, r =>
                            {
                                r.AddDocumentedLabelAndSliderExtended(
                                    "sunlight.advanced.range",
                                    Strings.MaxSunHours_Label,
                                    manager.MaxSeasonalHours.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                                    increment: 50,
                                    allowCustomization: false);
                            }, r =>
                            {
                                r.AddDocumentedLabelAndSliderExtended(
                                    "sunlight.advanced.range",
                                    Strings.MaxSunHours_Label,
                                    manager.MaxSeasonalEnergy.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                                    increment: 50,
                                    allowCustomization: false);
                            });
                        });
                    }, pp =>
                    {
                    });
                    p.AddDocumentedLabelAndControlsExtended(
                        "sunlight.advanced.sides",
                        Strings.Sides_Label,
                        CreateTwoSidedAnalysisToggle());
                    p.AddDocumentedLabelAndSliderExtended(
                        "sunlight.advanced.receiver-cover-distance",
                        MaxGapLabel,
                        manager.ReceiverCoverDistance.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                        _settings.UnitSystem,
                        0.1f,
                        MaxGapTooltip,
                        true);
                }, p =>
                {
                    p.AddSwappableSection(_manager.MultipleColorsMode, q =>
                    {
                        q.AddVerticalSpace(Settings.SpaceDouble);
                        q.AddHeaderSecondary(Strings.AdvancedSettings_Label);
                        q.AddDocumentedLabelAndControlsExtended(
                            "sunlight.advanced.focus-shadow-mode",
                            "Focus",
                            CreateFocusShadowModeToggle());
                        q.AddDocumentedLabelAndControlsExtended(
                            "sunlight.advanced.sides",
                            Strings.Sides_Label,
                            CreateTwoSidedAnalysisToggle());
                        q.AddDocumentedLabelAndSliderExtended(
                            "sunlight.advanced.receiver-cover-distance",
                            MaxGapLabel,
                            manager.ReceiverCoverDistance.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                            _settings.UnitSystem,
                            0.1f,
                            MaxGapTooltip,
                            true);
                    }, q =>
                    {
                        q.AddVerticalSpace(Settings.SpaceDouble);
                        q.AddHeaderSecondary(Strings.AdvancedSettings_Label);
                        AddResolutionSlider(q);
                        q.AddDocumentedLabelAndSliderExtended(
                            "sunlight.advanced.temporal-resolution",
                            Strings.TemporalResolution_Label,
                            manager.TemporalResolution.WithSliderSettingsLimits(minimum: 10, maximum: double.PositiveInfinity, allowUnitConversion: true),
                            increment: 10,
                            allowCustomization: false);
                        q.AddDocumentedLabelAndControlsExtended(
                            "sunlight.advanced.sides",
                            Strings.Sides_Label,
                            CreateTwoSidedAnalysisToggle());
                        q.AddDocumentedLabelAndSliderExtended(
                            "sunlight.advanced.receiver-cover-distance",
                            MaxGapLabel,
                            manager.ReceiverCoverDistance.WithSliderSettingsLimits(minimum: 0, maximum: double.PositiveInfinity, allowUnitConversion: true),
                            _settings.UnitSystem,
                            0.1f,
                            MaxGapTooltip,
                            true);
                    });
                });
            });
            // Added after the main layout, so the expert settings appear below the appearance
            // section.
            AddChild(_expertSection);

            // Add some space at the bottom
            this.AddVerticalSpace(Settings.SpaceDouble);

            // Runs last, after every child has been added; controls attached to the tree later are
            // not reached by this pass.
            CenterAlignTooltips(this);
        }

        /// <summary>
        /// Maps the two manager flags to the appearance toggle index. Planting is checked first, so
        /// if both flags were active the index would be 2; with neither active it is 0.
        /// </summary>
        private int GetAppearanceModeIndex()
        {
            if (_manager.PlantingMode.Active)
            {
                return 2;
            }
            return _manager.EnergyMode.Active ? 1 : 0;
        }

        /// <summary>
        /// The seasonal run plays day by day: play resumes the analysis, pause stops it, and the
        /// track scrubs through the days already computed.
        /// </summary>
        private void AddSeasonPlaybackControls(Panel panel)
        {
            // The cast throws InvalidCastException unless the manager also implements
            // IPlaybackCapable. The control reads position, live state, duration and running state
            // from those bindings. Starting playback calls ResumeSeasonalAnalysis directly, while
            // pausing goes through the running check below.
            var playback = (IPlaybackCapable)_manager;
            panel.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary("Playback");
            panel.AddChild(new PlaybackControl(playback.TimelinePosition, playback.IsLive, playback.SimulationDuration, playback.IsSimulationRunning)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FormatLabel = FormatSimulationDay,
                PlaybackStartRequested = _manager.ResumeSeasonalAnalysis,
                PlaybackPaused = PauseSeasonalAnalysisIfRunning
            });
        }

        /// <summary>
        /// Pauses only when IsSimulationRunning is active, so a pause request while nothing is
        /// running does not reach the manager.
        /// </summary>
        private void PauseSeasonalAnalysisIfRunning()
        {
            if (((IPlaybackCapable)_manager).IsSimulationRunning.Active)
            {
                _manager.PauseSeasonalAnalysis();
            }
        }

        /// <summary>
        /// Turns a zero-based timeline position into a one-based day label. The position is
        /// rounded, so 4.6 gives day 6, and clamped to at least 1, so 0 or a negative position
        /// shows day 1. The total adds one to the rounded duration, so a duration of 29 shows Day 1
        /// / 30 at the start. Math.Round defaults to rounding half to even, so 2.5 rounds to 2 and
        /// shows day 3.
        /// </summary>
        private string FormatSimulationDay(double value)
        {
            int day = Math.Max(1, (int)Math.Round(value) + 1);
            int totalDays = (int)Math.Round(((IPlaybackCapable)_manager).SimulationDuration.CurrentValue) + 1;
            return $"Day {day} / {totalDays}";
        }

        /// <summary>
        /// Uses month 12 in the northern hemisphere and month 6 in the southern, always on day 21,
        /// and passes only a start date to SetDateRange. UpdateDayPresetHighlight uses the same
        /// month rule, so clicking lights this button.
        /// </summary>
        private void WinterSolsticeButton_clicked(Unit _)
        {
            _manager.SetDateRange(
                startMonth: _settings.IsSouthernHemisphere ? 6 : 12,
                startDay: 21);
        }

        /// <summary>
        /// Month 3 day 20 in both hemispheres, which is also the only date that lights this button.
        /// </summary>
        private void EquinoxButton_clicked(Unit _)
        {
            _manager.SetDateRange(
                startMonth: 3,
                startDay: 20);
        }

        /// <summary>
        /// Mirror of the winter handler: month 6 in the north, month 12 in the south, day 21.
        /// </summary>
        private void SummerSolsticeButton_clicked(Unit _)
        {
            _manager.SetDateRange(
                startMonth: _settings.IsSouthernHemisphere ? 12 : 6,
                startDay: 21);
        }

        /// <summary>
        /// Maps the preset's months for the hemisphere and passes the days unchanged. This matches
        /// the comparison in UpdateSeasonHighlight, so a clicked preset shows as on.
        /// </summary>
        private void SetSeason(int startMonth, int startDay, int endMonth, int endDay)
        {
            var (shiftedStartMonth, shiftedEndMonth) = ShiftSeasonMonthsForHemisphere(_settings.IsSouthernHemisphere, startMonth, endMonth);
            _manager.SetDateRange(shiftedStartMonth, startDay, shiftedEndMonth, endDay);
        }

        /// <summary>
        /// Walks the whole control tree depth first. For each control it sets the tooltip anchor to
        /// center and zeroes the horizontal offset while keeping the vertical one; a
        /// TooltipDefinition, when present, gets the same change.
        /// </summary>
        private static void CenterAlignTooltips(Control control)
        {
            control.TooltipAnchor = Anchor.Center;
            control.TooltipOffset = new System.Drawing.SizeF(0, control.TooltipOffset.Height);

            if (control.TooltipDefinition != null)
            {
                control.TooltipDefinition.Anchor = Anchor.Center;
                control.TooltipDefinition.Offset = new System.Drawing.SizeF(0, control.TooltipDefinition.Offset.Height);
            }

            foreach (var child in control.Children)
            {
                CenterAlignTooltips(child);
            }
        }

        /// <summary>
        /// Builds one Equinox/Summer/Winter trio. The Summer and Winter buttons keep their labels
        /// in both hemispheres but swap tooltips when IsSouthernHemisphere is set, matching the
        /// swapped months in their click handlers. The hemisphere is read once here, so the tooltip
        /// choice is fixed when the panel is built.
        /// </summary>
        private (Button sunHours, Button shadow, Button planting) CreateDayPresetButtons()
        {
            var startButton = CreateStandardButton(Strings.Equinox_Label, EquinoxButton_clicked)
                .WithDocumentationId("sunlight.datetime.date-presets.equinox");
            var summerButton = CreateStandardButton(Strings.Summer_Label, SummerSolsticeButton_clicked,
                _settings.IsSouthernHemisphere ? Strings.Winter_Tooltip : Strings.Summer_Tooltip)
                .WithDocumentationId("sunlight.datetime.date-presets.summer");
            var winterButton = CreateStandardButton(Strings.Winter_Label, WinterSolsticeButton_clicked,
                _settings.IsSouthernHemisphere ? Strings.Summer_Tooltip : Strings.Winter_Tooltip)
                .WithDocumentationId("sunlight.datetime.date-presets.winter");

            startButton.IsToggle = true;
            summerButton.IsToggle = true;
            winterButton.IsToggle = true;

            return (startButton, summerButton, winterButton);
        }

        /// <summary>
        /// Lights each button whose date equals the manager's start date. For example, in the
        /// southern hemisphere, month 12 day 21 lights the summer button and clears winter. Any day
        /// other than 20 or 21 clears all three buttons.
        /// </summary>
        private void UpdateDayPresetHighlight((Button startButton, Button summerButton, Button winterButton) buttons, int month, int day)
        {
            buttons.startButton.IsOn = (month == 3 && day == 20);
            buttons.summerButton.IsOn = (month == (_settings.IsSouthernHemisphere ? 12 : 6) && day == 21);
            buttons.winterButton.IsOn = (month == (_settings.IsSouthernHemisphere ? 6 : 12) && day == 21);
        }
    }
}
