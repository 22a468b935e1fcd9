/*
 * Holds one document's settings as bindings and private persisted fields, and keeps a panel toggle
 * matched to the display modes of Rhino's model viewports. Before a save, PrepareForSerialization
 * copies material, wind rose, location and weather state into the persisted fields.
 * InitializeEventHandlers pushes those fields back into LocTime, AssetPresetCache and InsightsUI,
 * then subscribes to binding and Rhino events. Weather and projection accessors read through
 * LocTime. Two flags stop the DisplaySyrarixView binding and the viewport display-mode events from
 * triggering each other in a loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using syrarix.Data.Interfaces;
using syrarix.Utils;

namespace syrarix.Data
{
    public class GlobalSettings : SerializableBindings, IGlobalSettings
    {
        /// <summary>
        /// Values stored in ClimateDataSource.CurrentValue. SetClimateDataSource clamps any request
        /// into this 0..2 range, which matches the binding's MinValue and MaxValue.
        /// </summary>
        internal const int ClimateDataSourceSkip = 0;
        internal const int ClimateDataSourceImport = 1;
        internal const int ClimateDataSourceLocal = 2;

        /// <summary>
        /// Looked up with DisplayModeDescription.FindByName. If no display mode has this name, the
        /// viewport checks return false and switching viewports to the diagram mode changes
        /// nothing.
        /// </summary>
        private const string SyrarixDisplayModeName = "syrarix Diagram";

        /// <summary>
        /// True only while SetDisplaySyrarixViewBinding writes the binding, so
        /// DisplaySyrarixView_PropertyChanged ignores changes the code makes itself.
        /// </summary>
        private bool _syncingDisplaySyrarixViewState;
        /// <summary>
        /// True while ApplyAllViewportDisplayModes assigns viewport display modes, so the
        /// DisplayModeChanged events those writes raise are not synced back into the binding.
        /// </summary>
        private bool _applyingDisplaySyrarixViewMode;
        public bool TutorialShown { get; set; } = false;

        [Persistable]
        public BooleanBinding ProjectSetupComplete { get; set; }

        [Persistable]
        public BooleanBinding ClimateDataRequested { get; set; }

        [Persistable]
        public NumericalBinding ClimateDataSource { get; set; }

        /// <summary>
        /// Not persisted itself. Its location and weather are copied into the Persisted fields on
        /// save and fed back through SetLocation and the embedded-load calls on restore.
        /// </summary>
        public LocTimeData LocTime { get; set; }

        // Document-level location persistence
        [Persistable] private double? PersistedLatitude { get; set; }
        /// <summary>
        /// A persisted location is restored only when both latitude and longitude have values.
        /// </summary>
        [Persistable] private double? PersistedLongitude { get; set; }
        [Persistable] private string PersistedPlaceName { get; set; }
        [Persistable] private string PersistedCountryCode { get; set; }

        /// <summary>
        /// Clears both the persisted copies and LocTime's own location. PrepareForSerialization
        /// copies LocTime.Location back into these fields, so clearing only the fields would not
        /// survive the next save.
        /// </summary>
        internal void ResetDocumentLocation()
        {
            PersistedLatitude = null;
            PersistedLongitude = null;
            PersistedPlaceName = null;
            PersistedCountryCode = null;
            LocTime?.ResetDocumentLocation();
        }
        /// <summary>
        /// The local EPW is stored as file name plus full text. A failed restore nulls both, and a
        /// save with no local EPW in LocTime nulls them again.
        /// </summary>
        [Persistable] private string PersistedLocalEpwFileName { get; set; }
        [Persistable] private string PersistedLocalEpwContents { get; set; }
        /// <summary>
        /// Filled only when no scenario bundle is persisted. The bundle already carries the current
        /// weather.
        /// </summary>
        [Persistable] private string PersistedCurrentEpwFileName { get; set; }
        [Persistable] private string PersistedCurrentEpwContents { get; set; }

        // Scenario bundle — when present, the current EPW is not persisted separately.
        [Persistable] private EmbeddedWeatherScenarioData PersistedWeatherScenario { get; set; }

        /// <summary>
        /// Used on restore only when PersistedMaterialProperties is null.
        /// </summary>
        [Persistable] private Dictionary<string, double[]> PersistedDaylightMaterials { get; set; }

        [Persistable]
        private Dictionary<string, syrarix.UI.Core.MaterialPropertiesSnapshot> PersistedMaterialProperties { get; set; }

        [Persistable] private WindRoseMonthRange[] PersistedCustomWindRoseRanges { get; set; }
        /// <summary>
        /// Zero is the mode that ResetWindRoseSettings writes.
        /// </summary>
        [Persistable] private int PersistedWindRoseMode { get; set; }

        /// <summary>
        /// Nulls the persisted ranges and pushes the same null ranges and mode 0 into InsightsUI,
        /// so the UI and the next save agree.
        /// </summary>
        internal void ResetWindRoseSettings()
        {
            PersistedCustomWindRoseRanges = null;
            PersistedWindRoseMode = 0;
            syrarix.UI.InsightsUI.RestoreWindRoseSettings(null, 0);
        }

        // Marks the document modified so the next save persists the edited settings.
        private static void OnWindRoseSettingsEdited()
        {
            // Marks whichever document is active, and does nothing when none is open. It is static
            // so the -= / += pair in InitializeEventHandlers finds the same delegate.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null) doc.Modified = true;
        }

        /// <summary>
        /// Clears both material snapshots and tells AssetPresetCache to restore null, so the next
        /// capture starts from the cache's defaults.
        /// </summary>
        internal void ResetDaylightMaterials()
        {
            PersistedDaylightMaterials = null;
            PersistedMaterialProperties = null;
            syrarix.UI.Core.AssetPresetCache.RestoreMaterialProperties(null);
        }

        /// <summary>
        /// Item1 is latitude and Item2 is longitude, so a negative Item1 means south of the
        /// equator. Unlike the weather accessors, these three read LocTime without a null check.
        /// </summary>
        public bool IsSouthernHemisphere => LocTime.Location.Item1 < 0;
        public double Latitude => LocTime.Location.Item1;
        public double Longitude => LocTime.Location.Item2;

        [Persistable]
        [syrarix.Telemetry.LogUsage("Settings_ProjectNorth")]
        public NumericalBinding ProjectNorth { get; set; }

        public StringBinding LocationPlaceName { get; set; }
        public UnitBinding UnitSystem { get; set; }
        public syrarix.Geolocation.MapSettings MapSettings { get; set; }

        [Persistable]
        public BooleanBinding DisplayPointCloud { get; set; }

        [Persistable]
        public BooleanBinding InspectGeometry { get; set; }

        [Persistable]
        public BooleanBinding DisplayValueLabel { get; set; }
        public StringBinding ActiveTabName { get; set; }
        public BooleanBinding SiteSelectionModeActive { get; set; }

        [Persistable]
        public BooleanBinding ExpertMode { get; set; }

        [Persistable]
        public BooleanBinding DisplayStatistics { get; set; }

        [Persistable]
        public BooleanBinding DisplaySyrarixView { get; set; }

        public BooleanBinding TutorialModeActive { get; set; }

        public StringBinding SiteAnalysisSummary { get; set; }

        /// <summary>
        /// Scales each 0..1 float channel to 0..255 and truncates. For example, 0.5 × 255 = 127.5,
        /// which becomes 127.
        /// </summary>
        private System.Drawing.Color ToDrawingColor(Rhino.Display.Color4f color4f)
        {
            return Color.FromArgb(
                (int)(color4f.A * 255),
                (int)(color4f.R * 255),
                (int)(color4f.G * 255),
                (int)(color4f.B * 255));
        }

        /// <summary>
        /// Opens Rhino's colour dialog on a Color4f copy of the current colour. The preview lambda
        /// writes each interim colour through setColor, so the target updates live while the dialog
        /// is open.
        /// </summary>
        private void EditColorCore(
            System.Func<System.Drawing.Color> getColor,
            System.Action<System.Drawing.Color> setColor)
        {
            var current = getColor();
            // Rhino.UI.Dialogs.ShowColorDialog takes a ref Color4f, so build
            // one from the current drawing color and unpack the result.
            var current4f = new Rhino.Display.Color4f(current);
            // The preview callback writes every interim colour into the target, so the original
            // colour is written back on cancel.
            bool accepted = Rhino.UI.Dialogs.ShowColorDialog(
                null,
                ref current4f,
                includeTransparency: true,
                preview: (color4f) => setColor(ToDrawingColor(color4f)));
            // On accept, the dialog has updated current4f through the ref argument, so that final
            // colour is written. On cancel, the colour read before opening replaces any previewed
            // one.
            if (accepted)
            {
                setColor(ToDrawingColor(current4f));
            }
            else
            {
                setColor(current);
            }
        }

        /// <summary>
        /// A null binding is ignored. Otherwise the closures read and write binding.Color, which
        /// lets the dialog preview onto the binding itself.
        /// </summary>
        public void EditColor(ColorBinding binding)
        {
            if (binding == null) return;
            EditColorCore(
                getColor: () => binding.Color,
                setColor: (c) => binding.Color = c);
        }

        /// <summary>
        /// Same flow as the binding overload, but the closures target a gradient stop's Color.
        /// </summary>
        public void EditColor(GradientStop stop)
        {
            if (stop == null) return;
            EditColorCore(
                getColor: () => stop.Color,
                setColor: (c) => stop.Color = c);
        }

        public BooleanBinding DisplayViewportMap { get; set; }
        /// <summary>
        /// Forced off by DisplayViewportMap_PropertyChanged whenever the viewport map is hidden.
        /// </summary>
        public BooleanBinding MapPanEnabled { get; private set; } // non-persisted (session only)
        /// <summary>
        /// Null while MapSettings is null. Initialize replaces MapSettings, so a binding read
        /// before that call is not the current one.
        /// </summary>
        [syrarix.Telemetry.LogUsage("Settings_MapOpacity")]
        public NumericalBinding MapOpacity => MapSettings?.Opacity;



        public BooleanBinding WeatherRadialLinearMode { get; set; }

        [Persistable]
        public BooleanBinding UtciSunBlocked { get; set; }
        [Persistable]
        public BooleanBinding UtciWindBlocked { get; set; }

        [Persistable]
        [syrarix.Telemetry.LogUsage("Settings_DesignYear")]
        public NumericalBinding ProjectionYear { get; set; }

        [Persistable]
        public NumericalBinding ProjectionScenario { get; set; }

        public BooleanBinding ProjectionScenarioLoading { get; set; }

        public StringBinding ProjectionScenarioStatus { get; set; }

        // Weather data — delegates to LocTime (single source of truth)
        public bool HasScenarioData => LocTime?.ScenarioSet != null;
        /// <summary>
        /// These weather accessors return null when LocTime is null or has nothing loaded.
        /// </summary>
        public DailyWeather[] WeatherData => LocTime?.CurrentWeatherData;
        public HourlyWeatherData[] HourlyWeatherData => LocTime?.CurrentHourlyWeatherData;
        public string WeatherDataPath => LocTime?.CurrentEpwPath;
        /// <summary>
        /// While an embedded weather restore is still pending, this falls back to the persisted
        /// file name. The UI can then name the local file before LocTime has loaded it.
        /// </summary>
        public string LocalClimateFileName => LocTime?.LocalEpwFileName ??
                                              (LocTime?.HasPendingEmbeddedWeatherRestore == true ? PersistedLocalEpwFileName : null);
        public string LocalClimateFilePath => LocTime?.LocalEpwPath;
        /// <summary>
        /// Raised from the forwarding handler that Initialize attaches to
        /// LocTime.WeatherDataChanged.
        /// </summary>
        public event Action WeatherDataChanged;

        /// <summary>
        /// These projection accessors are null until LocTime has a ScenarioSet.
        /// </summary>
        public DailyWeather[] ProjectionBaselineData => LocTime?.ScenarioSet?.BaselineDaily;
        public HourlyWeatherData[] ProjectionBaselineHourlyData => LocTime?.ScenarioSet?.BaselineHourly;
        public string ProjectionScenarioDataId => LocTime?.ScenarioSet?.ProjectionScenarioId;
        public DailyWeather[] Projection2050Data => LocTime?.ScenarioSet?.Projection2050Daily;
        public HourlyWeatherData[] Projection2050HourlyData => LocTime?.ScenarioSet?.Projection2050Hourly;
        public DailyWeather[] Projection2075Data => LocTime?.ScenarioSet?.Projection2075Daily;
        public HourlyWeatherData[] Projection2075HourlyData => LocTime?.ScenarioSet?.Projection2075Hourly;
        public DesignRainfallTable DesignRainfallBaseline => LocTime?.ScenarioSet?.DesignRainfallBaseline;
        /// <summary>
        /// Delta arrays fall back to an empty array instead of null, so callers can take Length
        /// directly.
        /// </summary>
        public double[] ProjectionDeltas2050Temp => LocTime?.ScenarioSet?.Deltas2050Temp ?? Array.Empty<double>();
        public double[] ProjectionDeltas2075Temp => LocTime?.ScenarioSet?.Deltas2075Temp ?? Array.Empty<double>();

        /// <summary>
        /// The setter raises ClimateAnalogsChanged on every assignment, even when the value is
        /// unchanged. EnsureClimateAnalogsLoaded assigns 2075 and then 2050, so it raises the event
        /// twice.
        /// </summary>
        [Persistable]
        public ClimateAnalogResult ClimateAnalog2050
        {
            get => _climateAnalog2050;
            set
            {
                _climateAnalog2050 = value;
                ClimateAnalogsChanged?.Invoke();
            }
        }
        private ClimateAnalogResult _climateAnalog2050;

        [Persistable]
        public ClimateAnalogResult ClimateAnalog2075
        {
            get => _climateAnalog2075;
            set
            {
                _climateAnalog2075 = value;
                ClimateAnalogsChanged?.Invoke();
            }
        }
        private ClimateAnalogResult _climateAnalog2075;

        /// <summary>
        /// Invoked by ClimateAnalog2050 / ClimateAnalog2075 setters whenever either
        /// target's analog is assigned.
        /// </summary>
        public event Action ClimateAnalogsChanged;

        /// <summary>
        /// Builds every binding with its default before calling Initialize. Initialize subscribes
        /// to ProjectionYear and ProjectionScenario, so those two must exist first.
        /// </summary>
        public GlobalSettings()
        {
            UnitSystem = new UnitBinding { Unit = default(Unit) };
            DisplayPointCloud = new BooleanBinding { Active = false };
            InspectGeometry = new BooleanBinding { Active = false };
            DisplayValueLabel = new BooleanBinding { Active = true };
            ExpertMode = new BooleanBinding { Active = false };
            ActiveTabName = new StringBinding { Text = "Start" };
            SiteSelectionModeActive = new BooleanBinding { Active = false };
            LocationPlaceName = new StringBinding { Text = string.Empty };
            SiteAnalysisSummary = new StringBinding { Text = string.Empty };
            // Range 0 to 359.99 in steps of 0.01 degrees, so 360 is not a settable value.
            ProjectNorth = new NumericalBinding
            {
                Name = "Project North", MinValue = 0, MaxValue = 359.99,
                CurrentValue = 0, Increment = 0.01, Unit = Unit.Degree,
            };
            DisplayViewportMap = new BooleanBinding { Active = false };
            MapPanEnabled = new BooleanBinding { Active = false };
            WeatherRadialLinearMode = new BooleanBinding { Active = false };
            UtciSunBlocked = new BooleanBinding { Active = false };
            UtciWindBlocked = new BooleanBinding { Active = false };
            DisplayStatistics = new BooleanBinding { Active = false };
            DisplaySyrarixView = new BooleanBinding { Active = false };
            TutorialModeActive = new BooleanBinding { Active = false };
            ProjectSetupComplete = new BooleanBinding { Active = false };
            ClimateDataRequested = new BooleanBinding { Active = true };
            // Default to Import.
            ClimateDataSource = new NumericalBinding
            {
                CurrentValue = ClimateDataSourceImport, MinValue = 0, MaxValue = 2, Increment = 1
            };
            // The initial 2050 is assigned before Initialize subscribes to this binding, so it
            // does not queue a year switch. Later CurrentValue changes do.
            ProjectionYear = new NumericalBinding
            {
                Name = "Projection Year",
                MinValue = 2025,
                MaxValue = 2075,
                CurrentValue = 2050, // Start in Projection Mode (2050)
                Increment = 1,
            };
            // MaxValue follows the number of scenario ids, so the index always points at a valid
            // id. Index 1 is also the fallback in CurrentProjectionScenarioId.
            ProjectionScenario = new NumericalBinding
            {
                Name = "Projection Scenario",
                MinValue = 0,
                MaxValue = ClimateProjectionScenarios.Ids.Length - 1,
                CurrentValue = 1,
                Increment = 1,
            };
            // Created without initial values, and not persisted.
            ProjectionScenarioLoading = new BooleanBinding();
            ProjectionScenarioStatus = new StringBinding();
            // The one instance, SyrarixData's, is started as it is made: nothing else calls
            // Initialize, and the session monitor reads LocTime as the plug-in loads.
            Initialize();
        }

        /// <summary>
        /// Replaces MapSettings and LocTime with fresh instances, then wires the projection
        /// bindings to the new LocTime. This must run after the constructor has created
        /// ProjectionYear and ProjectionScenario.
        /// </summary>
        public void Initialize()
        {
            MapSettings = new syrarix.Geolocation.MapSettings();

            LocTime = new LocTimeData();
            // Re-raises LocTime's weather event as this object's WeatherDataChanged, so
            // subscribers only need GlobalSettings.
            LocTime.WeatherDataChanged += () => WeatherDataChanged?.Invoke();

            // Reacts only to CurrentValue changes. The double is truncated to an int year, for
            // example 2050.0 becomes 2050.
            ProjectionYear.PropertyChanged += (s, e) => {
                if (e.PropertyName == nameof(ProjectionYear.CurrentValue)) {
                    LocTime.QueueSwitchToYear((int)ProjectionYear.CurrentValue);
                }
            };
            // A scenario change makes LocTime run its weather pipeline for the current location,
            // which fetches that scenario's projections.
            ProjectionScenario.PropertyChanged += (s, e) => {
                if (e.PropertyName == nameof(ProjectionScenario.CurrentValue)) {
                    LocTime.EnsureWeatherPipelineForCurrentLocation();
                }
            };

            // Register event handlers
            InitializeEventHandlers();
        }

        /// <summary>
        /// Captures UI and LocTime state into the Persisted fields just before serialization.
        /// Location is always taken from LocTime when LocTime exists. Weather fields are left alone
        /// while an embedded restore is pending.
        /// </summary>
        protected override void PrepareForSerialization()
        {
            PersistedDaylightMaterials = syrarix.UI.Core.AssetPresetCache.CaptureDaylightProperties();
            PersistedMaterialProperties = syrarix.UI.Core.AssetPresetCache.CaptureMaterialProperties();
            // ToArray stores a snapshot, so later edits to the wind rose ranges do not change what
            // is saved.
            PersistedCustomWindRoseRanges = syrarix.UI.InsightsUI.CustomWindRoseRanges.ToArray();
            PersistedWindRoseMode = syrarix.UI.InsightsUI.WindRoseMode;

            if (LocTime != null)
            {
                var location = LocTime.Location;
                PersistedLatitude = location.Item1;
                PersistedLongitude = location.Item2;
                PersistedPlaceName = LocTime.PlaceName;
                PersistedCountryCode = LocTime.CountryCode;

                // Leaving the fields untouched matters here. The else branch nulls them whenever
                // LocTime's TryGet calls report nothing, which would drop embedded weather that
                // has not yet been restored.
                if (LocTime.HasPendingEmbeddedWeatherRestore)
                {
                    // Embedded weather has not been restored yet; keep the
                    // persisted weather values as they are.
                }
                else
                {
                    // A local EPW in LocTime forces the source to Local. Without one, a source
                    // still set to Local falls back to Import; Skip and Import are left as they
                    // are. For example, with no local file, source 2 becomes 1 and source 0 stays
                    // 0.
                    if (LocTime.TryGetLocalEpwForPersistence(out var localFileName, out var localContents))
                    {
                        PersistedLocalEpwFileName = localFileName;
                        PersistedLocalEpwContents = localContents;
                        SetClimateDataSource(ClimateDataSourceLocal);
                    }
                    else
                    {
                        PersistedLocalEpwFileName = null;
                        PersistedLocalEpwContents = null;
                        if ((int)(ClimateDataSource?.CurrentValue ?? ClimateDataSourceImport) == ClimateDataSourceLocal)
                        {
                            SetClimateDataSource(ClimateDataSourceImport);
                        }
                    }

                    // A bundle that cannot be produced is stored as null, so the current-EPW
                    // branch below can take over.
                    PersistedWeatherScenario = LocTime.TryGetWeatherScenarioForPersistence(out var scenarioData)
                        ? scenarioData
                        : null;

                    // Only persist the current EPW when no scenario bundle is available.
                    PersistedCurrentEpwFileName = null;
                    PersistedCurrentEpwContents = null;
                    // The current-EPW fields are reset first, so a save that produces a bundle
                    // does not keep a stale EPW from an earlier save.
                    if (PersistedWeatherScenario == null && LocTime.TryGetCurrentEpwForPersistence(out var currentFileName, out var currentContents))
                    {
                        PersistedCurrentEpwFileName = currentFileName;
                        PersistedCurrentEpwContents = currentContents;
                    }
                }
            }
        }

        /// <summary>
        /// Restores persisted state in a fixed order and then subscribes handlers. Materials and
        /// wind rose come first. The location is set before the EPW loads, and the scenario bundle
        /// loads after the EPW. The local EPW result then decides the climate source, and the
        /// viewport sync runs last.
        /// </summary>
        protected override void InitializeEventHandlers()
        {
            syrarix.UI.InsightsUI.RestoreWindRoseSettings(PersistedCustomWindRoseRanges, PersistedWindRoseMode);
            // Removing before adding leaves the static handler subscribed once, even if this
            // method runs again.
            syrarix.UI.InsightsUI.WindRoseSettingsEdited -= OnWindRoseSettingsEdited;
            syrarix.UI.InsightsUI.WindRoseSettingsEdited += OnWindRoseSettingsEdited;

            // The full material snapshot takes priority. The daylight-only dictionary is used only
            // when no full snapshot was saved.
            if (PersistedMaterialProperties != null)
                syrarix.UI.Core.AssetPresetCache.RestoreMaterialProperties(PersistedMaterialProperties);
            else if (PersistedDaylightMaterials != null)
                syrarix.UI.Core.AssetPresetCache.RestoreDaylightProperties(PersistedDaylightMaterials);

            // hasAnyEpwBundle is true when any embedded weather exists. It stops SetLocation from
            // fetching weather that is about to be loaded from the document.
            bool hasLocalEpw = !string.IsNullOrWhiteSpace(PersistedLocalEpwContents);
            bool hasAnyEpwBundle = hasLocalEpw
                || !string.IsNullOrWhiteSpace(PersistedCurrentEpwContents)
                || PersistedWeatherScenario != null;

            if (PersistedLatitude.HasValue)
            {
                if (PersistedLongitude.HasValue)
                {
                    if (LocTime != null)
                    {
                        // Fetching is requested only when nothing is embedded and
                        // ClimateDataRequested is on.
                        bool shouldLoadData = !hasAnyEpwBundle && ClimateDataRequested.Active;
                        if (!string.IsNullOrWhiteSpace(PersistedPlaceName))
                        {
                            LocTime.SetLocation(new LocationResult
                            {
                                Latitude = PersistedLatitude.Value,
                                Longitude = PersistedLongitude.Value,
                                Label = PersistedPlaceName,
                                CountryCode = PersistedCountryCode
                            }, shouldLoadData);

                            // A name that splits into more than two comma-separated parts, for
                            // example "A, B, C" (three parts), also triggers SearchPlaceName.
                            if (PersistedPlaceName.Split(',').Length > 2)
                                LocTime.SearchPlaceName();
                        }
                        else
                        {
                            // Without a stored place name, only the coordinates are set.
                            LocTime.SetLocation(PersistedLatitude.Value, PersistedLongitude.Value, shouldLoadData);
                        }
                    }
                }
            }

            // This can null the local EPW fields on a failed load, so hasLocalEpw is recomputed
            // straight after it.
            RestorePersistedLocalEpw();
            hasLocalEpw = !string.IsNullOrWhiteSpace(PersistedLocalEpwContents);

            // The current EPW is loaded only when no local EPW loaded. A local file takes its
            // place.
            if (!hasLocalEpw && !string.IsNullOrWhiteSpace(PersistedCurrentEpwContents))
            {
                LocTime?.TryLoadWeatherDataFromEmbeddedEpw(PersistedCurrentEpwFileName, PersistedCurrentEpwContents);
            }

            // Runs after the EPW loads. A bundle that fails to load is dropped, and any current
            // EPW already loaded stays in use.
            RestorePersistedWeatherScenario();

            // A local EPW whose load failed was cleared by RestorePersistedLocalEpw, and
            // hasLocalEpw is recomputed after that, so the source is set to Local only when it loaded.
            if (hasLocalEpw)
            {
                SetClimateDataSource(ClimateDataSourceLocal);
            }

            // Handlers are attached only after restore, so the restore steps above do not trigger
            // them.
            DisplayValueLabel.PropertyChanged += DisplayValueLabel_PropertyChanged;

            DisplayPointCloud.PropertyChanged += DisplayPointCloud_PropertyChanged;

            InspectGeometry.PropertyChanged += InspectGeometry_PropertyChanged;

            DisplayViewportMap.PropertyChanged += DisplayViewportMap_PropertyChanged;

            ProjectNorth.PropertyChanged += ProjectNorth_PropertyChanged;

            MapPanEnabled.PropertyChanged += MapPanPropertyChanged;

            ActiveTabName.PropertyChanged += ActiveTabName_PropertyChanged;
            DisplaySyrarixView.PropertyChanged += DisplaySyrarixView_PropertyChanged;
            SiteSelectionModeActive.PropertyChanged += SiteSelectionModeActive_PropertyChanged;
            // These are static Rhino events. Both handlers hop to the UI thread before touching
            // the binding.
            Rhino.Display.DisplayPipeline.DisplayModeChanged += DisplayPipeline_DisplayModeChanged;
            Rhino.Display.RhinoView.SetActive += RhinoView_SetActive;

            // Brings DisplaySyrarixView and the diagram conduit in line with whatever display
            // modes the open viewports already use.
            SyncDisplaySyrarixViewFromOpenViewports();
        }

        /// <summary>
        /// Site setup with the map on turns diagram mode off first. The map conduit runs only while
        /// the panel is visible and the map is active.
        /// </summary>
        private void DisplayViewportMap_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DisableSyrarixViewForSiteSetup(redraw: false);
            if (SyrarixData.MapTileViewerConduit != null)
                SyrarixData.MapTileViewerConduit.Enabled = SyrarixData.IsSyrarixPanelVisible && DisplayViewportMap.Active;
            // Hiding the map also turns panning off, which runs MapPanPropertyChanged and disables
            // the pan mouse callback.
            if (!DisplayViewportMap.Active)
                MapPanEnabled.Active = false;
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Only CurrentValue edits push north to Rhino and the map conduit. Other property
        /// notifications such as Name are ignored.
        /// </summary>
        private void ProjectNorth_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ProjectNorth.CurrentValue)) return;
            LocTime?.SyncProjectNorthToRhino();
            SyrarixData.MapTileViewerConduit?.UpdateProjectNorth();
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Entering or leaving site selection re-checks whether diagram mode must be turned off.
        /// This only acts while both site selection and the map are on.
        /// </summary>
        private void SiteSelectionModeActive_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DisableSyrarixViewForSiteSetup(redraw: true);
        }

        /// <summary>
        /// Any property change on the binding triggers a fast redraw. Nothing happens without an
        /// active document.
        /// </summary>
        private void DisplayPointCloud_PropertyChanged(object Sender, System.ComponentModel.PropertyChangedEventArgs E)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return;
            doc.RedrawFast();
        }

        /// <summary>
        /// Reveal starts only when inspection is on and the panel is visible. Every other case,
        /// including a hidden panel, dismisses.
        /// </summary>
        private void InspectGeometry_PropertyChanged(object Sender, System.ComponentModel.PropertyChangedEventArgs E)
        {
            if (SyrarixData.InspectConduit is null)
                return;

            if (InspectGeometry.Active && SyrarixData.IsSyrarixPanelVisible)
            {
                SyrarixData.InspectConduit.BeginInspectReveal();
                return;
            }

            SyrarixData.InspectConduit.StartDismiss();
        }

        /// <summary>
        /// Value labels follow the mouse only while the panel is visible and labels are on.
        /// </summary>
        private void DisplayValueLabel_PropertyChanged(object Sender, System.ComponentModel.PropertyChangedEventArgs E)
        {
            if (SyrarixData.MouseCallback != null)
                SyrarixData.MouseCallback.Enabled = SyrarixData.IsSyrarixPanelVisible && DisplayValueLabel.Active;
        }

        /// <summary>
        /// Unlike the other handlers, this redraws every view with Views.Redraw.
        /// </summary>
        private void MapPanPropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SyrarixData.MapPanMouseCallback != null)
                SyrarixData.MapPanMouseCallback.Enabled = SyrarixData.IsSyrarixPanelVisible && MapPanEnabled.Active;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Tab changes switch whether assigned materials are used in diagram mode. A redraw is
        /// requested only if some viewport is currently in that mode.
        /// </summary>
        private void ActiveTabName_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ActiveTabName.Text)) return;

            ApplySyrarixDisplayModePolicy(AnyViewportUsesSyrarixMode());

            SyrarixData.RefreshAnalysisGripGating();
        }

        /// <summary>
        /// Ignores changes made through SetDisplaySyrarixViewBinding. Otherwise a user toggle
        /// switches every model viewport to the diagram mode or to Shaded.
        /// </summary>
        private void DisplaySyrarixView_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DisplaySyrarixView.Active) || _syncingDisplaySyrarixViewState)
                return;

            // Turning diagram view on during site setup with the map is undone immediately, and no
            // viewport is switched.
            if (DisplaySyrarixView.Active && IsSiteSetupViewportMapActive())
            {
                DisableSyrarixViewForSiteSetup(redraw: true);
                return;
            }

            ApplyAllViewportDisplayModes(DisplaySyrarixView.Active, redraw: true);
        }

        /// <summary>
        /// Events for other documents, and events caused by ApplyAllViewportDisplayModes, are
        /// ignored.
        /// </summary>
        private void DisplayPipeline_DisplayModeChanged(object sender, DisplayModeChangedEventArgs e)
        {
            if (e.RhinoDoc != RhinoDoc.ActiveDoc)
                return;

            if (_applyingDisplaySyrarixViewMode)
                return;

            // Hop to the UI thread before touching DisplaySyrarixView.
            RhinoApp.InvokeOnUiThread(new Action(SyncDisplaySyrarixViewFromOpenViewports));
        }

        /// <summary>
        /// Switching the active view re-runs the same sync, since each view can have a different
        /// display mode.
        /// </summary>
        private void RhinoView_SetActive(object sender, ViewEventArgs e)
        {
            // Marshal to the UI thread before reading DisplaySyrarixView.
            RhinoApp.InvokeOnUiThread(new Action(SyncDisplaySyrarixViewFromOpenViewports));
        }

        /// <summary>
        /// Derives state from the viewports. The binding is true only when every model viewport
        /// uses the diagram mode. The conduit is enabled when at least one does.
        /// </summary>
        private void SyncDisplaySyrarixViewFromOpenViewports()
        {
            if (_applyingDisplaySyrarixViewMode)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            bool anyViewportUsesSyrarix = AnyViewportUsesSyrarixMode(doc);
            // In site setup with the map on, any diagram viewport is switched back and the binding
            // is turned off.
            if (anyViewportUsesSyrarix && IsSiteSetupViewportMapActive())
            {
                DisableSyrarixViewForSiteSetup(redraw: true);
                return;
            }

            // For example, with two model views and only one in diagram mode, "any" is true and
            // "all" is false. The binding becomes false while the diagram conduit stays on.
            bool allModelViewportsUseSyrarix = AllModelViewportsUseSyrarixMode(doc);
            if (DisplaySyrarixView.Active != allModelViewportsUseSyrarix)
            {
                // Goes through SetDisplaySyrarixViewBinding so
                // DisplaySyrarixView_PropertyChanged skips the change and does not push the mode
                // back onto every viewport.
                SetDisplaySyrarixViewBinding(allModelViewportsUseSyrarix);
                SetDiagramConduitEnabled(anyViewportUsesSyrarix);
            }
            else
            {
                // With the binding already correct, the material policy is reapplied without a
                // redraw when a diagram viewport exists.
                if (anyViewportUsesSyrarix)
                    ApplySyrarixDisplayModePolicy(redraw: false);
                SetDiagramConduitEnabled(anyViewportUsesSyrarix);
            }
        }

        /// <summary>
        /// Both bindings must be on. A null binding counts as off.
        /// </summary>
        private bool IsSiteSetupViewportMapActive()
        {
            return SiteSelectionModeActive?.Active == true && DisplayViewportMap?.Active == true;
        }

        /// <summary>
        /// Public entry point for the site-setup check. It does nothing unless site selection and
        /// the map are both active.
        /// </summary>
        public void EnsureSiteSetupViewportDisplayMode(bool redraw = false)
        {
            DisableSyrarixViewForSiteSetup(redraw);
        }

        /// <summary>
        /// Runs on the UI thread. Site setup with the map blocks enabling. Otherwise the binding is
        /// set without triggering its handler, and then every model viewport is switched.
        /// </summary>
        public void EnableSyrarixViewportDisplayMode(bool redraw = true)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (IsSiteSetupViewportMapActive())
                {
                    DisableSyrarixViewForSiteSetup(redraw);
                    return;
                }

                if (!DisplaySyrarixView.Active)
                    SetDisplaySyrarixViewBinding(true);

                ApplyAllViewportDisplayModes(true, redraw);
            }));
        }

        /// <summary>
        /// While true, DisableSyrarixViewportDisplayMode does nothing.
        /// </summary>
        public bool IsReportCapturing { get; set; } = false;

        /// <summary>
        /// Returns at once while a report capture is running. Otherwise it reapplies the
        /// display-mode settings on the UI thread, redrawing only when asked and when a viewport
        /// still uses the diagram mode. Viewport display modes are not changed here.
        /// </summary>
        public void DisableSyrarixViewportDisplayMode(bool redraw = true)
        {
            if (IsReportCapturing)
                return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                ApplySyrarixDisplayModePolicy(redraw && AnyViewportUsesSyrarixMode());
            }));
        }

        /// <summary>
        /// Guard so the core turn-off runs only during site setup with the map.
        /// </summary>
        private void DisableSyrarixViewForSiteSetup(bool redraw)
        {
            if (!IsSiteSetupViewportMapActive())
                return;

            DisableSyrarixViewportDisplayModeCore(redraw);
        }

        /// <summary>
        /// Reads the viewport state before changing anything, so viewports are switched back to
        /// Shaded only if one was actually in diagram mode.
        /// </summary>
        private void DisableSyrarixViewportDisplayModeCore(bool redraw)
        {
            bool viewportWasSyrarixMode = AnyViewportUsesSyrarixMode();

            SetDiagramConduitEnabled(false);

            if (DisplaySyrarixView.Active)
                SetDisplaySyrarixViewBinding(false);
            if (viewportWasSyrarixMode)
                ApplyAllViewportDisplayModes(false, redraw);
        }

        /// <summary>
        /// Convenience overload for the active document.
        /// </summary>
        private static bool AnyViewportUsesSyrarixMode()
        {
            return AnyViewportUsesSyrarixMode(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// False when there is no document or no display mode with the diagram name.
        /// </summary>
        private static bool AnyViewportUsesSyrarixMode(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            var syrarixMode = DisplayModeDescription.FindByName(SyrarixDisplayModeName);
            if (syrarixMode == null)
                return false;

            foreach (var view in GetModelViews(doc))
            {
                if (view?.ActiveViewport?.DisplayMode?.Id == syrarixMode.Id)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Model views without an active viewport are skipped. With none left, foundViewport stays
        /// false and the result is false, so an empty view list never counts as "all".
        /// </summary>
        private static bool AllModelViewportsUseSyrarixMode(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            var syrarixMode = DisplayModeDescription.FindByName(SyrarixDisplayModeName);
            if (syrarixMode == null)
                return false;

            bool foundViewport = false;
            foreach (var view in GetModelViews(doc))
            {
                if (view?.ActiveViewport == null)
                    continue;

                foundViewport = true;
                if (view.ActiveViewport.DisplayMode?.Id != syrarixMode.Id)
                    return false;
            }

            return foundViewport;
        }

        /// <summary>
        /// The finally block clears the flag even if a subscriber throws, so later user toggles
        /// still apply.
        /// </summary>
        private void SetDisplaySyrarixViewBinding(bool active)
        {
            // While set, DisplaySyrarixView_PropertyChanged returns early. The finally block
            // clears the flag even if a subscriber throws, so later user toggles still apply.
            _syncingDisplaySyrarixViewState = true;
            try
            {
                DisplaySyrarixView.Active = active;
            }
            finally
            {
                _syncingDisplaySyrarixViewState = false;
            }
        }

        /// <summary>
        /// Enables or disables the diagram conduit, then assigns the diagram mode or Shaded to each
        /// model viewport's active viewport while the flag suppresses the resulting events.
        /// </summary>
        private void ApplyAllViewportDisplayModes(bool useSyrarixMode, bool redraw = true)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            _applyingDisplaySyrarixViewMode = true;
            try
            {
                SetDiagramConduitEnabled(useSyrarixMode);
                if (useSyrarixMode)
                    ApplySyrarixDisplayModePolicy(redraw: false);
                // Switching off always targets Rhino's Shaded mode, not a mode the viewport had
                // before.
                DisplayModeDescription targetMode = useSyrarixMode
                    ? DisplayModeDescription.FindByName(SyrarixDisplayModeName)
                    : DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
                // Happens when no display mode named SyrarixDisplayModeName exists. No viewport
                // changes then, and the finally block still resets the flag.
                if (targetMode == null)
                    return;

                foreach (var view in GetModelViews(doc))
                {
                    var viewport = view?.ActiveViewport;
                    if (viewport == null)
                        continue;

                    // Only viewports not already in the target mode are assigned, which avoids
                    // needless DisplayModeChanged events.
                    if (viewport.DisplayMode?.Id != targetMode.Id)
                    {
                        viewport.DisplayMode = targetMode;
                    }
                }
            }
            finally
            {
                _applyingDisplaySyrarixViewMode = false;
            }

            // The redraw runs only when the loop was reached. The early return for a missing
            // target mode also skips it.
            if (redraw)
                doc.Views.Redraw();
        }

        /// <summary>
        /// The policy call reports whether settings changed, so an unchanged policy causes no
        /// redraw.
        /// </summary>
        private void ApplySyrarixDisplayModePolicy(bool redraw)
        {
            bool changed = syrarix.GIS.SiteDisplayMode.ApplySyrarixDisplayModeSettings(
                ShouldUseAssignedMaterialsInSyrarixMode());
            if (redraw && changed)
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Compared ordinally against the localized Start label, not against the "Start" literal
        /// set in the constructor.
        /// </summary>
        private bool ShouldUseAssignedMaterialsInSyrarixMode()
        {
            // Assigned materials are only used while the Start tab is active.
            return string.Equals(ActiveTabName?.Text, Strings.Start_Label, StringComparison.Ordinal);
        }

        /// <summary>
        /// The diagram conduit can be active only while the panel is visible, whatever enabled
        /// says.
        /// </summary>
        private static void SetDiagramConduitEnabled(bool enabled)
        {
            SyrarixData.DiagramConduit?.SetActive(SyrarixData.IsSyrarixPanelVisible && enabled);
        }

        /// <summary>
        /// Called when panel visibility changes so the conduit and binding are re-derived.
        /// </summary>
        internal void SyncPanelBoundViewportState()
        {
            SyncDisplaySyrarixViewFromOpenViewports();
        }

        /// <summary>
        /// Nothing happens when there is no LocTime or no stored contents. A failed load clears
        /// both fields, so the restore does not treat the source as Local and the next save starts
        /// from LocTime's state.
        /// </summary>
        private void RestorePersistedLocalEpw()
        {
            if (LocTime == null || string.IsNullOrWhiteSpace(PersistedLocalEpwContents))
                return;

            if (!LocTime.TryLoadWeatherDataFromEmbeddedEpw(PersistedLocalEpwFileName, PersistedLocalEpwContents))
            {
                PersistedLocalEpwFileName = null;
                PersistedLocalEpwContents = null;
            }
        }

        /// <summary>
        /// Skips when there is no bundle. A failed load drops the bundle so later saves store the
        /// current EPW instead.
        /// </summary>
        private void RestorePersistedWeatherScenario()
        {
            if (LocTime == null || PersistedWeatherScenario == null)
                return;

            if (!LocTime.TryLoadWeatherScenarioFromEmbedded(PersistedWeatherScenario))
            {
                // Bundle is invalid, leave Current EPW restore intact.
                PersistedWeatherScenario = null;
                return;
            }

            // Maps the bundle's scenario id to a chip index. The ProjectionScenario handler
            // attached in Initialize then runs the weather pipeline if the binding reports a
            // CurrentValue change.
            ProjectionScenario.CurrentValue = ClimateProjectionScenarios.GetIndex(PersistedWeatherScenario.ProjectionScenarioId);
        }

        /// <summary>
        /// Clamps into 0..2 before writing, for example 5 becomes 2 and -1 becomes 0. A null
        /// binding is ignored.
        /// </summary>
        internal void SetClimateDataSource(int source)
        {
            if (ClimateDataSource == null) return;
            source = Math.Max(ClimateDataSourceSkip, Math.Min(source, ClimateDataSourceLocal));
            ClimateDataSource.CurrentValue = source;
        }

        // Resolves the currently-selected chip index into the scenario id.
        internal string CurrentProjectionScenarioId => ClimateProjectionScenarios.GetId(
            (int)(ProjectionScenario?.CurrentValue ?? 1));

        /// <summary>
        /// Returns an empty array rather than null, so callers can loop without checks.
        /// </summary>
        private static Rhino.Display.RhinoView[] GetModelViews(RhinoDoc doc)
        {
            return doc?.Views.GetViewList(ViewTypeFilter.Model) ?? Array.Empty<Rhino.Display.RhinoView>();
        }

        // The insights details load what they read through these; the weather pipeline of LocTime
        // fetches the site's weather and its projections in the background.
        public void EnsureWeatherDataLoaded()
        {
            // Nothing is done when daily data is already non-empty.
            if (WeatherData is { Length: > 0 }) return;
            LocTime?.EnsureWeatherPipelineForCurrentLocation();
        }

        /// <summary>
        /// Requests the pipeline only when hourly data is missing, then returns whether hourly data
        /// is present at that point.
        /// </summary>
        public bool EnsureHourlyWeatherDataLoaded()
        {
            if (HourlyWeatherData is not { Length: > 0 })
                LocTime?.EnsureWeatherPipelineForCurrentLocation();
            return HourlyWeatherData is { Length: > 0 };
        }

        /// <summary>
        /// Both projection years must be present to skip the request.
        /// </summary>
        public void EnsureProjection2050DataLoaded()
        {
            if (Projection2050Data is { Length: > 0 } && Projection2075Data is { Length: > 0 }) return;
            LocTime?.EnsureWeatherPipelineForCurrentLocation();
        }

        // The analogs are matched as the assistant's site insights match them, once both
        // projections are there.
        public void EnsureClimateAnalogsLoaded()
        {
            // Matching runs only when an analog is missing and both projections have data. A
            // missing embedded matcher leaves the analogs unset.
            if (ClimateAnalog2050 != null && ClimateAnalog2075 != null) return;
            if (Projection2050Data is not { Length: > 0 } || Projection2075Data is not { Length: > 0 }) return;
            var matcher = Core.Weather.ClimateAnalogMatcher.TryLoadEmbedded();
            if (matcher == null) return;
            // 2050 is matched first so its city can be excluded from the 2075 search. If 2050 has
            // no analog, nothing is excluded.
            var analog2050 = matcher.FindAnalog(Latitude, Longitude, Projection2050Data, excludeCityName: null);
            ClimateAnalog2075 = matcher.FindAnalog(Latitude, Longitude, Projection2075Data,
                excludeCityName: analog2050 is { NoAnalogExists: false } ? analog2050.CityName : null);
            // Assigned after 2075, so both values are set by the time the second
            // ClimateAnalogsChanged fires.
            ClimateAnalog2050 = analog2050;
        }
    }
}
