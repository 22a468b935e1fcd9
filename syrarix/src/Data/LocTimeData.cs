/*
 * Holds the project's date and geographic location, keeps them in step with the active Rhino
 * document's sun, and loads the weather that belongs to that location. A location comes from an IP
 * lookup, a chosen LocationResult, raw coordinates or Rhino's own sun. A changed location is
 * passed to SyncInternals, which starts a reverse place-name search and RunWeatherPipeline, and
 * plugin-side changes are written back to the sun by SyncRhino. RunWeatherPipeline debounces,
 * reuses cached scenario sets, publishes an early baseline and then applies a full
 * WeatherScenarioSet, whose years are resolved or interpolated into the current weather for the
 * selected projection year. EPW text from the user or from a saved document is written to a
 * content-hashed cache folder, and restores run on a serial chain. Background results reach shared
 * state mostly through RhinoApp.InvokeOnUiThread, and generation counters, document serials and
 * cancelled tokens let late results discard themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core;
using syrarix.Core.Geolocation;
using syrarix.Core.Weather;
using syrarix.Data.Interfaces;
using Rhino;
using Rhino.Render;

namespace syrarix.Data
{
    /// <summary>
    /// State is read and written from the UI thread and from thread-pool tasks. Most background
    /// work commits through RhinoApp.InvokeOnUiThread. Before committing, it compares a value
    /// captured when it started (the place-name generation, the user weather-action generation, the
    /// active document serial or a token) with the current one, so a result that finishes late does
    /// not overwrite newer state.
    /// </summary>
    public class LocTimeData
    {
        #region Fields
        /// <summary>
        /// Guards _ipPlaceNameTask so concurrent EnsureIPPlaceNameAsync callers share one lookup.
        /// </summary>
        private readonly object _ipPlaceNameLock = new object();
        /// <summary>
        /// EPW text keyed by file path, ignoring case. It is filled whenever a file is written,
        /// read or loaded, so the persistence methods can return the text without rereading the
        /// disk, and it is emptied whenever weather data is cleared.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _epwContentsCache =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _pipelineCts and _activePipelineCoords together, so checking for an in-flight run
        /// and replacing it happen as one step.
        /// </summary>
        private readonly object _pipelineLock = new object();
        /// <summary>
        /// Guards _projectionYearSwitchCts, which is shared by QueueSwitchToYear, its background
        /// task and InvalidateWeatherForLocation.
        /// </summary>
        private readonly object _projectionYearSwitchLock = new object();
        /// <summary>
        /// One lock covers the three scenario caches, _scenarioSetCacheCoords and
        /// _scenarioPrefetchCts.
        /// </summary>
        private readonly object _scenarioSetCacheLock = new object();
        /// <summary>
        /// Scenario sets keyed by normalized scenario id. They are valid only for the coordinates
        /// in _scenarioSetCacheCoords.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WeatherScenarioSet> _scenarioSetCache =
            new System.Collections.Generic.Dictionary<string, WeatherScenarioSet>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each scenario id, the interpolated data per year. GetOrCreateCachedScenarioYear
        /// fills it, and a scenario's entry is dropped when its set is replaced.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, CachedScenarioYear>> _scenarioYearCache =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, CachedScenarioYear>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefetch keys already scheduled, so repeated apply calls do not queue the same download
        /// twice.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _activeScenarioPrefetches =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Token shared by all background prefetches. ClearScenarioSetCache cancels it and replaces
        /// it.
        /// </summary>
        private CancellationTokenSource _scenarioPrefetchCts = new CancellationTokenSource();
        /// <summary>
        /// Serializes appends to _embeddedWeatherRestoreChain.
        /// </summary>
        private readonly object _embeddedRestoreLock = new object();

        /// <summary>
        /// Set while this class pushes a date, location or north to Rhino's sun.
        /// HandleRhinoSunChanged ignores sun events while it is set, and it is cleared on the UI
        /// thread after the writes.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Set when Rhino's sun reports a new location. SyncPlugin clears it and runs SyncInternals
        /// once.
        /// </summary>
        private bool _needLocationSync;
        /// <summary>
        /// Runtime serial of the document being read, or 0 when no read is in progress. A nonzero
        /// value suppresses writes to Rhino's sun and stops the sun handler from being bound.
        /// </summary>
        private uint _readingDocumentSerial;
        /// <summary>
        /// True from BeginDocumentRead until the date is taken from the document, or until Date is
        /// assigned during the read.
        /// </summary>
        private bool _readDocumentDate;
        /// <summary>
        /// Set on the UI thread once the IP lookup ends, whether it succeeded or failed.
        /// BindRhinoSun uses it to decide whether the sun can be initialized.
        /// </summary>
        private bool _initializedIpLoc;
        /// <summary>
        /// False until a location is chosen. While it is false, Location returns IPLocation.
        /// </summary>
        private bool _setLocation;
        /// <summary>
        /// Incremented by every location change and every place-name search. A reverse-geocode
        /// result is applied only if the counter still holds the value captured when its search
        /// began.
        /// </summary>
        private int _placeNameGeneration;
        private Task _ipPlaceNameTask;
        private DateTime _date;
        /// <summary>
        /// Raw latitude and longitude. They are meaningful only while _setLocation is true.
        /// </summary>
        private (double, double) _location;
        private MapboxGeocodingService _mapboxService;
        private string _localEpwFileName;
        private string _localEpwContents;
        /// <summary>
        /// Token of the latest RunWeatherPipeline call. Starting a new run cancels the previous
        /// token.
        /// </summary>
        private CancellationTokenSource _pipelineCts;
        /// <summary>
        /// Latitude, longitude and scenario of the run in flight, used to coalesce nearby requests.
        /// It is null when no run is active.
        /// </summary>
        private (double lat, double lon, string scenarioId)? _activePipelineCoords;

        // "Slower" debouncing: ignore Place? gestures whose coords are within this
        // radius of the active pipeline's coords. Avoids climate-data jank while
        // Place? is being dragged around the same area.
        private const double PipelineCoalesceToleranceDegrees = 0.05;
        /// <summary>
        /// Token of the pending debounced year switch.
        /// </summary>
        private CancellationTokenSource _projectionYearSwitchCts;
        /// <summary>
        /// Coordinates that the scenario caches belong to. It is null after the caches are cleared.
        /// </summary>
        private (double lat, double lon)? _scenarioSetCacheCoords;
        /// <summary>
        /// Tail of a continuation chain that runs embedded restores one after another. It starts
        /// completed, so the first restore runs at once.
        /// </summary>
        private Task _embeddedWeatherRestoreChain = Task.CompletedTask;
        /// <summary>
        /// Number of queued restores that have not finished. It is decremented on the UI thread.
        /// </summary>
        private int _pendingEmbeddedRestoreCount;
        // User-driven refresh (Update Weather, location change, refresh button) sets
        // this so a deferred embedded-weather restore won't override the user's intent.
        private int _userWeatherActionGeneration;
        // Generation snapshotted when the chain was last reset.
        private int _embeddedRestoreGeneration;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the geocoder and starts the IP lookup without awaiting it. The lookup ends on
        /// the UI thread and initializes the sun there.
        /// </summary>
        public LocTimeData()
        {
            _mapboxService = new MapboxGeocodingService();
            GeocoderAdapter = new MapBoxAdapter(_mapboxService);
            _ = Task.Run(() => InitializeIPLocation());
        }

        /// <summary>
        /// Adapter around the geocoding service, used by both reverse searches.
        /// </summary>
        public IGeocodingService GeocoderAdapter { get; private set; }

        /// <summary>
        /// Assigning a different date clears _readDocumentDate, so CompleteDocumentRead keeps this
        /// value instead of the document's sun date. It also sets _isDirty and pushes the date to
        /// Rhino. Assigning an equal value does nothing.
        /// </summary>
        public DateTime Date
        {
            get => _date;
            set
            {
                if (value != _date)
                {
                    _date = value;
                    _readDocumentDate = false;
                    _isDirty = true;

                    SyncRhino();
                }
            }
        }

        public string IP { get; private set; }
        public (double, double) IPLocation { get; private set; }
        /// <summary>
        /// Formats both coordinates with a point as the decimal separator in every culture, for
        /// example "48.85, 2.35" rather than "48,85, 2,35".
        /// </summary>
        public string IPLocationInvariant => $"{IPLocation.Item1.ToString(CultureInfo.InvariantCulture)}, {IPLocation.Item2.ToString(CultureInfo.InvariantCulture)}";

        public string IPPlaceName { get; private set; }

        /// <summary>
        /// Falls back to IPLocation until a location is set, so before any choice, and after
        /// ResetDocumentLocation, the sun and the weather follow the IP lookup. Assigning a value
        /// runs a place-name search and a climate fetch.
        /// </summary>
        public (double, double) Location
        {
            get => _setLocation ? _location : IPLocation;
            set => SetLocationCore(value, skipPlaceNameSearch: false);
        }

        public void SetLocation(LocationResult location) => SetLocation(location, fetchClimateData: true);

        /// <summary>
        /// Applies the result's title and country first, then moves to its coordinates with
        /// skipPlaceNameSearch, so the reverse geocoder does not replace the chosen name. A null
        /// result is ignored.
        /// </summary>
        public void SetLocation(LocationResult location, bool fetchClimateData)
        {
            if (location == null)
                return;

            // Computed before ApplyLocationResult overwrites PlaceName and CountryCode. A null
            // country is compared as empty, so null against "" does not count as a change.
            bool changed = PlaceName != TitleOf(location)
                           || CountryCode != (location.CountryCode ?? string.Empty);

            ApplyLocationResult(location);
            SetLocationCore(
                (location.Latitude, location.Longitude),
                skipPlaceNameSearch: true,
                fetchClimateData: fetchClimateData);

            // The document is marked modified only for a real name change outside a document read,
            // so restoring a saved place does not flag the file as unsaved.
            if (changed && _readingDocumentSerial == 0 && RhinoDoc.ActiveDoc != null)
                RhinoDoc.ActiveDoc.Modified = true;
        }

        /// <summary>
        /// Coordinates alone carry no name, so the old name is cleared and a reverse search fills
        /// it.
        /// </summary>
        public void SetLocation(double latitude, double longitude, bool fetchClimateData)
        {
            SetLocationCore((latitude, longitude), skipPlaceNameSearch: false, fetchClimateData: fetchClimateData);
        }

        public string PlaceName { get; private set; }
        public string CountryCode { get; private set; }
        /// <summary>
        /// Central location setter. Identical coordinates only fill a missing place name or stop
        /// the pipeline. New coordinates invalidate the old weather, store the location, clear the
        /// name unless the caller supplied one, start the place-name search and the climate fetch
        /// through SyncInternals, and then write Rhino's sun.
        /// </summary>
        private void SetLocationCore((double, double) value, bool skipPlaceNameSearch, bool fetchClimateData = true)
        {
            // Incremented first, so any reverse search already in flight is discarded even when
            // the coordinates turn out to be unchanged.
            Interlocked.Increment(ref _placeNameGeneration);

            // Uses exact equality, unlike the 0.001-degree CoordinatesMatch used for weather. With
            // fetchClimateData false the pipeline is stopped, but the loaded weather and any local
            // EPW are kept.
            if (_setLocation && value.Item1 == _location.Item1 && value.Item2 == _location.Item2)
            {
                if (!skipPlaceNameSearch && string.IsNullOrWhiteSpace(PlaceName))
                    _ = SearchPlaceName();
                if (!fetchClimateData)
                    CancelWeatherPipeline(markClimateDataSkipped: false, clearLocalEpwSource: false, clearWeatherData: false);
                return;
            }

            // When Rhino location is first set: sync date from Rhino's current sun position if user sun was off
            if (!_setLocation && _readingDocumentSerial == 0 && RhinoDoc.ActiveDoc != null)
                _date = RhinoDoc.ActiveDoc.Lights.Sun.GetDateTime(DateTimeKind.Local);

            // Set only after the Rhino date read above, because that read relies on _setLocation
            // still being false.
            _setLocation = true;
            // Runs before _location is overwritten because it compares the new value with the old
            // one. If the order were swapped, the coordinates would always match and the old
            // weather would survive the move.
            InvalidateWeatherForLocation(value);
            _location = value;
            _isDirty = true;

            // Blanks the previous place name, so it is not shown for the new coordinates while the
            // reverse search started in SyncInternals is running.
            if (!skipPlaceNameSearch)
                ApplyLocationResult(new LocationResult());

            SyncInternals(skipPlaceNameSearch, fetchClimateData);
            SyncRhino();
        }

        /// <summary>
        /// Writes the display name and country code, and copies the name into the settings text
        /// field when that field exists. Callers pass new LocationResult() to reset both before a
        /// fresh lookup.
        /// </summary>
        private void ApplyLocationResult(LocationResult result)
        {
            if (result == null)
                return;

            PlaceName = TitleOf(result);
            CountryCode = result.CountryCode ?? string.Empty;
            if (SyrarixData.GlobalSettings?.LocationPlaceName != null)
                SyrarixData.GlobalSettings.LocationPlaceName.Text = PlaceName;
        }

        /// <summary>
        /// Prefers a non-blank Title, then Label, then an empty string. For example, Title "  "
        /// with Label "Lyon" gives "Lyon".
        /// </summary>
        private static string TitleOf(LocationResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.Title))
                return result.Title;

            return result.Label ?? string.Empty;
        }

        /// <summary>
        /// True when either coordinate is more than 0.0001 degrees from zero. (0, 0) and (0.00005,
        /// 0.00003) fail; (0, 12.5) passes.
        /// </summary>
        private static bool HasUsableCoordinates((double latitude, double longitude) coordinates)
        {
            return Math.Abs(coordinates.latitude) > 0.0001
                || Math.Abs(coordinates.longitude) > 0.0001;
        }

        /// <summary>
        /// Returns to the state before any document location existed. It ends any read, forgets the
        /// set location so Location reads IPLocation again, clears the flags and the name, and
        /// bumps the place-name generation so pending reverse searches are dropped. Rhino's sun is
        /// not written here.
        /// </summary>
        internal void ResetDocumentLocation()
        {
            _readingDocumentSerial = 0;
            _readDocumentDate = false;
            Interlocked.Increment(ref _placeNameGeneration);

            _setLocation = false;
            _location = default((double, double));
            _needLocationSync = false;
            _isDirty = false;
            ApplyLocationResult(new LocationResult());
        }
        
        /// <summary>
        /// Asks LocationHelper for the IP address, latitude and longitude on a worker thread.
        /// Failures are swallowed. In every case the finally block marks the lookup as done and
        /// initializes the sun on the UI thread.
        /// </summary>
        public async Task InitializeIPLocation()
        {
            LocationHelper locationHelper = new LocationHelper();
            try
            {
                var (latitude, longitude, ip) = await locationHelper.GetUserLocationAsync();
                if (!string.IsNullOrEmpty(ip))
                    IP = ip;
                // Both coordinates must be nonzero, so a result such as (0, 30) leaves IPLocation
                // unchanged.
                if (latitude != 0.0 && longitude != 0.0)
                    IPLocation = (latitude, longitude);
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                // Runs after success and after failure, so _initializedIpLoc is set even when the
                // lookup throws, and the sun is initialized with whatever IPLocation holds.
                RhinoApp.InvokeOnUiThread(new Action(() => 
                {
                    _initializedIpLoc = true;
                    InitializeGenericSun(); 
                }));
            }
        }

        /// <summary>
        /// Copies Constants.ApiKey into the geocoding service that both reverse searches use.
        /// </summary>
        public void SetGeocodingKey()
        {
            _mapboxService.ApiKey = Constants.ApiKey;
        }

        /// <summary>Ensure weather data is being fetched (or is fresh) for the current location. Call when Climate Data Layer is turned on or location changes. No-op if climate data is off, there's no location, or cached data already matches the current location.</summary>
        public void EnsureWeatherPipelineForCurrentLocation() =>
            EnsureWeatherPipelineForCurrentLocation(false);

        /// <summary>Ensure scenario weather matches the current location, Projection scenario, and refresh settings.</summary>
        public void EnsureWeatherPipelineForCurrentLocation(bool replaceLocalEpw)
        {
            // An explicit replace counts as a user action. Bumping the generation stops pending
            // embedded restores from blocking this call and makes them discard their deferred
            // commits.
            if (replaceLocalEpw)
                Interlocked.Increment(ref _userWeatherActionGeneration);

            // A pending restore calls this method again when it finishes, so a plain request waits
            // for it instead of racing it.
            if (!replaceLocalEpw && HasPendingEmbeddedWeatherRestore)
                return;

            if (SyrarixData.GlobalSettings?.ClimateDataRequested != null)
                SyrarixData.GlobalSettings.ClimateDataRequested.Active = true;

            // scenarioAlreadyLoaded needs ScenarioSet to exist, the cache coordinates to be within
            // 0.001 degrees of Location, and the normalized scenario ids to match.
            var projectionScenarioId = GetCurrentProjectionScenarioId();
            var scenarioAlreadyLoaded = ScenarioMatchesCurrentProjection(projectionScenarioId);
            // With a local EPW and matching scenarios there is nothing to fetch, and the local
            // file stays the current weather.
            if (!replaceLocalEpw && HasLocalEpwSource && scenarioAlreadyLoaded)
                return;

            if (replaceLocalEpw || !HasLocalEpwSource)
                SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);

            // A cached set for this location and scenario is applied without network access. With
            // a local EPW the set is applied, but the local current weather is kept and the
            // document is marked modified.
            if (!replaceLocalEpw &&
                !scenarioAlreadyLoaded &&
                TryApplyCachedWeatherScenarioSet(
                    Location.Item1,
                    Location.Item2,
                    projectionScenarioId,
                    HasLocalEpwSource,
                    HasLocalEpwSource))
            {
                return;
            }

            // A background run starts when any piece is missing. The loading indicator is shown at
            // once, before the 500 ms debounce inside RunWeatherPipeline.
            if (ScenarioSet == null || CurrentWeatherData == null || replaceLocalEpw || !scenarioAlreadyLoaded)
            {
                SetProjectionScenarioLoading(projectionScenarioId, active: true);
                _ = Task.Run(() => RunWeatherPipeline(replaceLocalEpw));
            }
        }

        /// <summary>
        /// Reverse-geocodes the current Location and applies the title on the UI thread. Errors are
        /// swallowed and the shown name stays as it was.
        /// </summary>
        public async Task SearchPlaceName()
        {
            try
            {
                var location = Location;
                var targetDocSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber;
                // Incrementing here also supersedes any search already in flight. Only the newest
                // search, made for the same document, may write its result.
                var generation = Interlocked.Increment(ref _placeNameGeneration);

                using (GeocodingRequestContext.PushOrigin("ProjectPlace"))
                {
                    // The adapter takes longitude first, then latitude.
                    var result = await GeocoderAdapter.ReverseSearchAsync(location.Item2, location.Item1, CancellationToken.None);
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // A later location change or search has moved the generation on, so this
                        // result belongs to an older location.
                        if (generation != Volatile.Read(ref _placeNameGeneration))
                            return;

                        if (targetDocSerial != RhinoDoc.ActiveDoc?.RuntimeSerialNumber)
                            return;

                        // Results without a title are ignored, which keeps whatever name is shown.
                        if (!string.IsNullOrWhiteSpace(result?.Title))
                            ApplyLocationResult(result);
                    }));
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Looks up a label for IPLocation. It returns at once when a name already exists or when
        /// both IP coordinates are within 0.0001 degrees of zero.
        /// </summary>
        public async Task SearchIPPlaceName()
        {
            if (!string.IsNullOrWhiteSpace(IPPlaceName) || !HasUsableCoordinates(IPLocation))
                return;

            try
            {
                using (GeocodingRequestContext.PushOrigin("IPPlace"))
                {
                    var result = await GeocoderAdapter.ReverseSearchAsync(IPLocation.Item2, IPLocation.Item1, CancellationToken.None);
                    if (!string.IsNullOrWhiteSpace(result?.Label))
                        IPPlaceName = result.Label;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Shares one in-flight task between callers. A finished task is replaced on the next call,
        /// and that call returns quickly when the name was already found.
        /// </summary>
        public Task EnsureIPPlaceNameAsync()
        {
            lock (_ipPlaceNameLock)
            {
                if (_ipPlaceNameTask == null || _ipPlaceNameTask.IsCompleted)
                    _ipPlaceNameTask = SearchIPPlaceName();

                return _ipPlaceNameTask;
            }
        }

        /// <summary>
        /// Seeds the location and the sun when neither the user nor a document has set one. A sun
        /// at exactly (0, 0) is treated as unset: the date comes from SunlightManager, and
        /// SyncRhino writes it with IPLocation, because Location falls back to IPLocation while
        /// _setLocation is false. Any other sun position is adopted as the location without writing
        /// back.
        /// </summary>
        private void InitializeGenericSun()
        {
            if (_setLocation || _readingDocumentSerial != 0)
                return;

            var sun = RhinoDoc.ActiveDoc?.Lights.Sun;

            if (sun == null)
                return;

            if (sun.Latitude == 0.0 && sun.Longitude == 0.0)
            {
                _date = SyrarixData.AnalysisManagerCollection.SunlightManager.InitialDate;
                _isDirty = true;
                SyncRhino();
                sun.Enabled = true;
                // Initialization writes to the sun, but it should not leave the document flagged
                // as unsaved.
                if (RhinoDoc.ActiveDoc != null)
                    RhinoDoc.ActiveDoc.Modified = false;
            }
            else
            {
                _location = (sun.Latitude, sun.Longitude);
                _setLocation = true;
                _date = sun.GetDateTime(DateTimeKind.Local);
            }
            // Rhino's north is mirrored in both branches before climate work starts.
            SyncProjectNorthFromRhino(sun.North);

            // Climate data is fetched only when no local EPW is loaded and the user requested it.
            // With a local EPW, the cancel branch keeps that file and its weather. Without one and
            // without a request, loaded weather is cleared.
            var hasLocalEpwSource = HasLocalEpwSource;
            SyncInternals(
                skipPlaceNameSearch: false,
                fetchClimateData: !hasLocalEpwSource && SyrarixData.GlobalSettings.ClimateDataRequested.Active,
                clearLocalEpwSourceOnCancel: !hasLocalEpwSource);
        }

        /// <summary>Registers Rhino sun change handler. Call once when panel is created.</summary>
        public void BindRhinoSun()
        {
            // Skipped while a document is being read. CompleteDocumentRead calls this again
            // afterwards.
            if (_readingDocumentSerial != 0)
                return;

            var sun = RhinoDoc.ActiveDoc?.Lights.Sun;

            // The sun is initialized once the IP lookup has ended or when Rhino's sun already
            // carries a position. Otherwise InitializeIPLocation does it when the lookup ends.
            if (_initializedIpLoc ||
                (sun != null && (sun.Latitude != 0.0 || sun.Longitude != 0.0)))
            {
                InitializeGenericSun();
            }
            // Removing the handler first keeps repeated calls from attaching it twice.
            Sun.Changed -= OnRhinoSunChanged;
            Sun.Changed += OnRhinoSunChanged;
        }

        /// <summary>
        /// Stops reacting to sun events while a document loads and records the document's serial.
        /// The nonzero serial blocks SyncRhino, SyncProjectNorthToRhino, BindRhinoSun,
        /// InitializeGenericSun and HandleRhinoSunChanged until the read completes.
        /// </summary>
        internal void BeginDocumentRead(RhinoDoc doc)
        {
            UnbindRhinoSun();
            _readingDocumentSerial = doc.RuntimeSerialNumber;
            _readDocumentDate = true;
        }

        /// <summary>
        /// Returns true when the read is finished or abandoned. It returns false when the caller
        /// must retry because the document is still opening, being created, initializing or
        /// closing. If a different document is active, the read is abandoned without touching that
        /// document.
        /// </summary>
        internal bool CompleteDocumentRead()
        {
            if (_readingDocumentSerial == 0)
                return true;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || doc.RuntimeSerialNumber != _readingDocumentSerial)
            {
                _readingDocumentSerial = 0;
                _readDocumentDate = false;
                _isDirty = false;
                return true;
            }

            if (doc.IsOpening || doc.IsCreating || doc.IsInitializing || doc.IsClosing)
                return false;

            // The document's sun date is used unless Date was assigned during the read, because
            // that assignment clears this flag.
            if (_readDocumentDate)
                _date = doc.Lights.Sun.GetDateTime(DateTimeKind.Local);

            _readingDocumentSerial = 0;
            _readDocumentDate = false;
            // SyncRhino writes to the sun and may mark the document modified, so the flag is
            // captured first and restored below.
            var docWasModified = doc.Modified;

            if (_setLocation)
                SyncRhino();

            BindRhinoSun();

            // Preserve the save state after settling the Sun view to the active document.
            doc.Modified = docWasModified;
            return true;
        }

        public void UnbindRhinoSun()
        {
            // Sun.Changed is static RhinoCommon state. Plugin unload can leave it disconnected
            // during the package-manager shutdown path, so detach is intentionally best-effort.
            Sun.Changed -= OnRhinoSunChanged;
        }

        private void OnRhinoSunChanged(object sender, RenderPropertyChangedEvent e) 
        {
            // Capture the document synchronously: RhinoCommon's `Sun.Changed` and
            // `RhinoDoc.ActiveDoc` aren't guaranteed to point at the same doc by
            // the time the UI thread dispatch actually runs (switching tabs between
            // the post and the handler is the main source of stale-doc bugs here).
            var targetDoc = e.Document;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                HandleRhinoSunChanged(targetDoc);
            }));
        }

        /// <summary>
        /// Mirrors a user change of Rhino's sun into this class. _isDirty is set while this class
        /// itself is writing to the sun, so its own writes are not read back as user input.
        /// </summary>
        private void HandleRhinoSunChanged(RhinoDoc doc)
        {
            // Only react when the sun changed on the document this panel is currently
            // bound to; otherwise updates to inactive tabs would overwrite the active
            // tab's location.
            if (_readingDocumentSerial != 0 ||
                _isDirty ||
                doc?.RuntimeSerialNumber != RhinoDoc.ActiveDoc?.RuntimeSerialNumber)
                return;

            var sun = doc?.Lights.Sun;
            if (sun == null)
                return;

            // The date always follows the sun. The location follows only when it differs exactly
            // from the stored one.
            _date = sun.GetDateTime(DateTimeKind.Local);
            if (!_setLocation || _location != (sun.Latitude, sun.Longitude))
            {
                // A new location drops pending reverse searches and blanks the old name.
                // _needLocationSync then makes SyncPlugin run SyncInternals, which starts a new
                // search and a climate fetch.
                Interlocked.Increment(ref _placeNameGeneration);
                ApplyLocationResult(new LocationResult());
                _setLocation = true;
                _needLocationSync = true;
                // Compares with the old _location, so it must run before the assignment below.
                InvalidateWeatherForLocation((sun.Latitude, sun.Longitude));
                _location = (sun.Latitude, sun.Longitude);
            }

            // `SyncPlugin` drives the heavy SunlightManager update. Keeping it after
            // the Place? check makes this a no-op when Rhino's Sun was mirrored for
            // geographic north and does not represent a user location change.
            SyncProjectNorthFromRhino(sun.North);
            SyncPlugin();
        }

        /// <summary>Mirrors Rhino's sun north (X+ heading, degrees) to Project north when the active doc changes. Syncing to Rhino only happens from the north slider (SyncProjectNorthToRhino).</summary>
        private static void SyncProjectNorthFromRhino(double rhinoNorthDegrees)
        {
            var nb = SyrarixData.GlobalSettings?.ProjectNorth;
            if (nb == null)
                return;

            var projectNorthDegrees = Core.Helpers.RoundProjectNorthDegrees(
                Core.Helpers.XAxisAngleToProjectNorthDegrees(rhinoNorthDegrees));
            // Assigns only when the value moved by more than 1e-6 degrees, so an unchanged north
            // does not set the setting again.
            if (Math.Abs(nb.CurrentValue - projectNorthDegrees) > 1e-6)
                nb.CurrentValue = projectNorthDegrees;
        }

        /// <summary>Writes project north to Rhino sun using the inverse mirroring. Called from the north slider's change handler (via UpdateFromBinding).</summary>
        public void SyncProjectNorthToRhino()
        {
            if (_readingDocumentSerial != 0)
                return;

            var sun = RhinoDoc.ActiveDoc?.Lights.Sun;
            var nb = SyrarixData.GlobalSettings?.ProjectNorth;
            if (sun == null || nb == null)
                return;

            // desiredX is the sun's X-axis heading for the slider value. currentProjectNorth is
            // the normalized gap between that heading and Rhino's present north.
            var desiredX = Core.Helpers.ProjectNorthToXAxisAngleDegrees(nb.CurrentValue);
            var currentProjectNorth = Core.Helpers.NormalizeProjectNorthDegrees(sun.North - desiredX);
            // A gap near 0 or near 360 means Rhino already matches. For example, a gap of
            // 359.9999999 gives a minimum of about 1e-7, so the write is skipped.
            if (Math.Min(currentProjectNorth, 360.0 - currentProjectNorth) < 1e-6)
                return;

            // Raised before writing, so HandleRhinoSunChanged ignores the event this write causes.
            // The reset is queued on the UI thread after the write.
            _isDirty = true; 
            sun.North = desiredX;
            RhinoApp.InvokeOnUiThread(new Func<bool>(() => 
            { 
                return _isDirty = false; 
            }));
        }

        /// <summary>
        /// Called after a user sun change. SunlightManager resyncs every time, while SyncInternals
        /// runs once per location change because the flag is cleared before the call.
        /// </summary>
        private void SyncPlugin()
        {
            SyrarixData.AnalysisManagerCollection.SunlightManager.SyncWithRhinoSun();
            if (_needLocationSync)
            {
                _needLocationSync = false;
                SyncInternals();
            }
        }

        /// <summary>Daily aggregate for the currently selected projection year.</summary>
        public DailyWeather[] CurrentWeatherData { get; private set; }

        /// <summary>Full 8,760 records for the currently selected projection year.</summary>
        public HourlyWeatherData[] CurrentHourlyWeatherData { get; private set; }

        /// <summary>Path to the currently loaded EPW file, or null if none pulled yet.</summary>
        public string CurrentEpwPath { get; private set; }

        public string LocalEpwFileName => _localEpwFileName;

        /// <summary>
        /// Null unless the current weather came from a local EPW.
        /// </summary>
        public string LocalEpwPath => HasLocalEpwSource ? CurrentEpwPath : null;

        /// <summary>Typed scenario bundle for consumers (Energy Plus, design temperatures, storyline).</summary>
        public WeatherScenarioSet ScenarioSet { get; private set; }

        /// <summary>Fires when weather data has been refreshed.</summary>
        public event Action WeatherDataChanged;

        /// <summary>
        /// A local source exists only while its EPW text is held in memory. The persistence and
        /// pipeline methods check this before they touch the current weather.
        /// </summary>
        private bool HasLocalEpwSource => !string.IsNullOrWhiteSpace(_localEpwContents);

        /// <summary>
        /// Moves within 0.001 degrees on both axes keep everything. Larger moves clear the weather,
        /// the caches and the local EPW, which also bumps the user generation, and they cancel a
        /// pending year switch, because that data belongs to the old place.
        /// </summary>
        private void InvalidateWeatherForLocation((double latitude, double longitude) location)
        {
            if (CoordinatesMatch(_location, location.latitude, location.longitude))
                return;

            CancelWeatherPipeline(markClimateDataSkipped: false, clearLocalEpwSource: true, clearWeatherData: true);
            lock (_projectionYearSwitchLock)
                _projectionYearSwitchCts?.Cancel();
        }

        /// <summary>After location change: sync location to Plugin, start download in background, and hide "Climate data skipped".</summary>
        private void SyncInternals(
            bool skipPlaceNameSearch = false,
            bool fetchClimateData = true,
            bool clearLocalEpwSourceOnCancel = true)
        {
            // The map setter takes longitude first.
            SyrarixData.GlobalSettings.MapSettings?.SetLocationFromCoordinates(Location.Item2, Location.Item1);
            if (!skipPlaceNameSearch)
                _ = SearchPlaceName();

            // When fetching, the request flag is set, the source shows Import unless a local EPW
            // exists, and RunWeatherPipeline starts on a worker thread.
            if (fetchClimateData)
            {
                if (SyrarixData.GlobalSettings?.ClimateDataRequested != null)
                    SyrarixData.GlobalSettings.ClimateDataRequested.Active = true;
                if (!HasLocalEpwSource)
                    SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
                _ = Task.Run(() => RunWeatherPipeline(replaceLocalEpw: false));
            }
            else
            {
                // Without fetching, the pipeline is stopped, and the caller decides whether the
                // loaded weather and any local EPW are cleared as well.
                CancelWeatherPipeline(
                    markClimateDataSkipped: false,
                    clearLocalEpwSource: clearLocalEpwSourceOnCancel,
                    clearWeatherData: clearLocalEpwSourceOnCancel);
            }
        }

        /// <summary>
        /// Stops weather loading and optionally clears data, each step controlled separately.
        /// markClimateDataSkipped switches the UI to the skipped source, clearWeatherData drops the
        /// current data and every cache, and clearLocalEpwSource forgets the local EPW.
        /// </summary>
        public void CancelWeatherPipeline(
            bool markClimateDataSkipped = true,
            bool clearLocalEpwSource = true,
            bool clearWeatherData = true)
        {
            // Clearing counts as a user action, so queued embedded restores neither commit
            // afterwards nor keep blocking new pipeline runs.
            if (clearWeatherData || clearLocalEpwSource)
                Interlocked.Increment(ref _userWeatherActionGeneration);

            if (markClimateDataSkipped)
            {
                if (SyrarixData.GlobalSettings?.ClimateDataRequested != null)
                    SyrarixData.GlobalSettings.ClimateDataRequested.Active = false;
            }
            if (markClimateDataSkipped)
                SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceSkip);

            // Clearing the active coordinates means the next RunWeatherPipeline is not coalesced
            // into the cancelled run.
            lock (_pipelineLock)
            {
                _pipelineCts?.Cancel();        // hard-cancel any in-flight fetch
                _activePipelineCoords = null;
            }
            ClearProjectionScenarioLoading();
            if (clearWeatherData)
            {
                ScenarioSet = null;
                CurrentEpwPath = null;
                CurrentHourlyWeatherData = null;
                CurrentWeatherData = null;
                // Cached EPW text and scenario sets belong to the old data. ClearScenarioSetCache
                // also cancels background prefetches.
                _epwContentsCache.Clear();
                ClearScenarioSetCache();
            }
            if (clearLocalEpwSource)
                ClearLocalEpwSource();
            if (clearWeatherData)
            {
                // Listeners are notified only when data was cleared, and the notification runs on
                // the UI thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    WeatherDataChanged?.Invoke();
                }));
            }
        }

        /// <summary>
        /// Loads a user-chosen EPW file as the local source. A blank or missing path throws
        /// FileNotFoundException, and a file without readable hours throws
        /// InvalidOperationException from the core. The document is marked modified and projections
        /// are fetched for the current location.
        /// </summary>
        public void LoadWeatherDataFromEpw(string epwPath)
        {
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
                throw new FileNotFoundException("EPW file not found.", epwPath);
            // Bumped before loading, so an embedded restore still queued from a document load
            // discards its result instead of overwriting this file.
            Interlocked.Increment(ref _userWeatherActionGeneration);
            var contents = File.ReadAllText(epwPath);
            LoadWeatherDataFromEpwCore(epwPath, Path.GetFileName(epwPath), contents, markDocumentModified: true, fetchProjectionWeather: true);
        }

        public bool TryLoadWeatherDataFromEmbeddedEpw(string fileName, string epwContents)
        {
            return TryLoadWeatherDataFromEmbeddedEpw(fileName, epwContents, isLocalSource: true);
        }

        /// <summary>
        /// Queues an embedded EPW for restore and returns true once it is queued, not once it is
        /// applied. The file is written and parsed on the restore chain. The commit happens on the
        /// UI thread only if the same document is still active and no user weather action happened
        /// since queueing. Blank contents return false.
        /// </summary>
        internal bool TryLoadWeatherDataFromEmbeddedEpw(string fileName, string epwContents, bool isLocalSource)
        {
            if (string.IsNullOrWhiteSpace(epwContents))
                return false;
            var embeddedFileName = GetEmbeddedEpwFileName(fileName);
            var queuedDocSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
            var queuedUserGeneration = Volatile.Read(ref _userWeatherActionGeneration);
            QueueEmbeddedWeatherRestore(() =>
            {
                try
                {
                    var embeddedPath = WriteEmbeddedEpw(embeddedFileName, epwContents);
                    var hourly = EpwParser.Parse(embeddedPath);
                    // An EPW without hourly rows is treated as unreadable, so the fallback below
                    // runs.
                    if (hourly.Count == 0)
                        throw new InvalidOperationException("Embedded EPW contains no readable hourly weather data.");
                    var daily = EpwParser.AggregateDaily(hourly).ToArray();
                    // Apply the weather on the UI thread, on the next message-pump tick.
                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                    {
                        // Skipped when the user switched documents or changed the weather after
                        // this restore was queued.
                        if (!ShouldApplyDeferredRestoreCommit(queuedDocSerial, queuedUserGeneration, "EPW"))
                            return;
                        CommitLoadedWeatherData(
                            epwPath: embeddedPath,
                            sourceFileName: embeddedFileName,
                            sourceContents: epwContents,
                            hourly: hourly.ToArray(),
                            daily: daily,
                            markDocumentModified: false,
                            fetchProjectionWeather: true,
                            isLocalSource: isLocalSource);
                    }));
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                    {
                        if (!ShouldApplyDeferredRestoreCommit(queuedDocSerial, queuedUserGeneration, "EPW-fallback"))
                            return;
                        // Fall back to live data if the embedded EPW can't be applied.
                        SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
                        EnsureWeatherPipelineForCurrentLocation();
                    }));
                }
            });
            return true;
        }

        /// <summary>
        /// Returns the local EPW name and text for saving. It returns false when either is blank,
        /// for example after the local source was cleared.
        /// </summary>
        public bool TryGetLocalEpwForPersistence(out string fileName, out string epwContents)
        {
            fileName = _localEpwFileName;
            epwContents = _localEpwContents;
            return !string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(epwContents);
        }

        /// <summary>
        /// Saves downloaded current weather only when no local EPW exists, because a local source
        /// is saved through TryGetLocalEpwForPersistence. The name is taken from CurrentEpwPath
        /// when that path is set, and is "weather.epw" otherwise.
        /// </summary>
        internal bool TryGetCurrentEpwForPersistence(out string fileName, out string epwContents)
        {
            fileName = null;
            epwContents = null;
            return !HasLocalEpwSource &&
                   TryReadScenarioEpw(CurrentEpwPath, "weather.epw", out fileName, out epwContents);
        }

        /// <summary>
        /// Packages the loaded scenario set for saving. All three EPWs must be readable from the
        /// cache or the disk, otherwise nothing is returned. Delta arrays are padded or trimmed to
        /// 12 values.
        /// </summary>
        internal bool TryGetWeatherScenarioForPersistence(out EmbeddedWeatherScenarioData scenarioData)
        {
            scenarioData = null;
            var source = ScenarioSet;
            if (source == null)
                return false;
            if (!TryReadScenarioEpw(source.BaselineEpwPath, "baseline.epw", out var baselineFileName, out var baselineContents) ||
                !TryReadScenarioEpw(source.Projection2050EpwPath, "projection-2050.epw", out var projection2050FileName, out var projection2050Contents) ||
                !TryReadScenarioEpw(source.Projection2075EpwPath, "projection-2075.epw", out var projection2075FileName, out var projection2075Contents))
            {
                return false;
            }

            scenarioData = new EmbeddedWeatherScenarioData
            {
                ProjectionScenarioId = source.ProjectionScenarioId,
                BaselineFileName = baselineFileName,
                BaselineEpwContents = baselineContents,
                Projection2050FileName = projection2050FileName,
                Projection2050EpwContents = projection2050Contents,
                Projection2075FileName = projection2075FileName,
                Projection2075EpwContents = projection2075Contents,
                Deltas2050Temp = NormalizeDeltas(source.Deltas2050Temp),
                Deltas2075Temp = NormalizeDeltas(source.Deltas2075Temp),
                Deltas2050Precip = NormalizeDeltas(source.Deltas2050Precip),
                Deltas2075Precip = NormalizeDeltas(source.Deltas2075Precip),
                DesignRainfallBaseline = source.DesignRainfallBaseline,
            };
            return true;
        }

        /// <summary>
        /// Restores a saved scenario set. All three EPW texts must be present. They are written to
        /// the hashed cache folder and parsed on the restore chain, then applied on the UI thread
        /// without marking the document modified. A local EPW, if one exists, stays the current
        /// weather.
        /// </summary>
        internal bool TryLoadWeatherScenarioFromEmbedded(EmbeddedWeatherScenarioData scenarioData)
        {
            if (scenarioData == null ||
                string.IsNullOrWhiteSpace(scenarioData.BaselineEpwContents) ||
                string.IsNullOrWhiteSpace(scenarioData.Projection2050EpwContents) ||
                string.IsNullOrWhiteSpace(scenarioData.Projection2075EpwContents))
            {
                return false;
            }
            var queuedDocSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
            var queuedUserGeneration = Volatile.Read(ref _userWeatherActionGeneration);
            QueueEmbeddedWeatherRestore(() =>
            {
                try
                {
                    var baselinePath = WriteEmbeddedEpw(scenarioData.BaselineFileName, scenarioData.BaselineEpwContents);
                    var projection2050Path = WriteEmbeddedEpw(scenarioData.Projection2050FileName, scenarioData.Projection2050EpwContents);
                    var projection2075Path = WriteEmbeddedEpw(scenarioData.Projection2075FileName, scenarioData.Projection2075EpwContents);
                    var baselineHourly = EpwParser.Parse(baselinePath);
                    var projection2050Hourly = EpwParser.Parse(projection2050Path);
                    var projection2075Hourly = EpwParser.Parse(projection2075Path);
                    // An empty year makes the whole set unusable.
                    if (baselineHourly.Count == 0 || projection2050Hourly.Count == 0 || projection2075Hourly.Count == 0)
                        throw new InvalidOperationException("Embedded climate scenarios contain no readable hourly weather data.");

                    // The id is normalized through GetIndex and GetId, so a stored id takes the
                    // same form used for cache keys.
                    var scenario = new WeatherScenarioSet
                    {
                        ProjectionScenarioId = ClimateProjectionScenarios.GetId(ClimateProjectionScenarios.GetIndex(scenarioData.ProjectionScenarioId)),
                        BaselineHourly = baselineHourly.ToArray(),
                        BaselineDaily = EpwParser.AggregateDaily(baselineHourly).ToArray(),
                        BaselineEpwPath = baselinePath,
                        Projection2050Hourly = projection2050Hourly.ToArray(),
                        Projection2050Daily = EpwParser.AggregateDaily(projection2050Hourly).ToArray(),
                        Projection2050EpwPath = projection2050Path,
                        Projection2075Hourly = projection2075Hourly.ToArray(),
                        Projection2075Daily = EpwParser.AggregateDaily(projection2075Hourly).ToArray(),
                        Projection2075EpwPath = projection2075Path,
                        Deltas2050Temp = NormalizeDeltas(scenarioData.Deltas2050Temp),
                        Deltas2075Temp = NormalizeDeltas(scenarioData.Deltas2075Temp),
                        Deltas2050Precip = NormalizeDeltas(scenarioData.Deltas2050Precip),
                        Deltas2075Precip = NormalizeDeltas(scenarioData.Deltas2075Precip),
                        DesignRainfallBaseline = scenarioData.DesignRainfallBaseline,
                    };

                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        if (!ShouldApplyDeferredRestoreCommit(queuedDocSerial, queuedUserGeneration, "scenario"))
                            return;
                        ApplyWeatherScenarioSet(scenario, preserveLocalCurrentWeather: HasLocalEpwSource, markDocumentModified: false);
                    }));
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                }
            });
            return true;
        }

        /// <summary>
        /// Parses the file at epwPath and commits it as the local source. sourceContents is the
        /// text that gets cached and persisted.
        /// </summary>
        private void LoadWeatherDataFromEpwCore(string epwPath, string sourceFileName, string sourceContents, bool markDocumentModified, bool fetchProjectionWeather)
        {
            var hourlyRecords = EpwParser.Parse(epwPath);
            if (hourlyRecords.Count == 0)
                throw new InvalidOperationException("The selected EPW file does not contain readable hourly weather data.");

            CommitLoadedWeatherData(
                epwPath,
                sourceFileName,
                sourceContents,
                hourlyRecords.ToArray(),
                EpwParser.AggregateDaily(hourlyRecords).ToArray(),
                markDocumentModified,
                fetchProjectionWeather);
        }

        /// <summary>
        /// Makes a parsed EPW the current weather. Any running pipeline is cancelled and
        /// ScenarioSet is cleared, so year switching is off until a new set arrives. With
        /// fetchProjectionWeather and isLocalSource, the new pipeline run fetches scenarios while
        /// the local file stays current.
        /// </summary>
        private void CommitLoadedWeatherData(
            string epwPath,
            string sourceFileName,
            string sourceContents,
            HourlyWeatherData[] hourly,
            DailyWeather[] daily,
            bool markDocumentModified,
            bool fetchProjectionWeather,
            bool isLocalSource = true)
        {
            // Cancelling here does not bump the user generation, unlike CancelWeatherPipeline.
            lock (_pipelineLock)
            {
                _pipelineCts?.Cancel();
                _activePipelineCoords = null;
            }
            ClearProjectionScenarioLoading();

            ScenarioSet = null;
            CurrentEpwPath = epwPath;
            CurrentHourlyWeatherData = hourly;
            CurrentWeatherData = daily;
            // Keyed by path, so persistence can return the text without rereading the file.
            _epwContentsCache[epwPath] = sourceContents;
            // A non-local source clears the local fields, so the pipeline later replaces this
            // weather instead of preserving it.
            _localEpwFileName = isLocalSource ? GetEmbeddedEpwFileName(sourceFileName) : null;
            _localEpwContents = isLocalSource ? sourceContents : null;

            if (SyrarixData.GlobalSettings?.ClimateDataRequested != null)
                SyrarixData.GlobalSettings.ClimateDataRequested.Active = true;
            SyrarixData.GlobalSettings?.SetClimateDataSource(isLocalSource
                ? GlobalSettings.ClimateDataSourceLocal
                : GlobalSettings.ClimateDataSourceImport);

            if (markDocumentModified && RhinoDoc.ActiveDoc != null)
                RhinoDoc.ActiveDoc.Modified = true;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                WeatherDataChanged?.Invoke();
            }));

            if (fetchProjectionWeather)
                _ = Task.Run(() => RunWeatherPipeline(replaceLocalEpw: false));
        }

        /// <summary>
        /// True while restores are queued and no user weather action has happened since the last
        /// one was queued. A user action makes it false even while restores are still running.
        /// </summary>
        internal bool HasPendingEmbeddedWeatherRestore =>
            Volatile.Read(ref _pendingEmbeddedRestoreCount) > 0 &&
            Volatile.Read(ref _embeddedRestoreGeneration) == Volatile.Read(ref _userWeatherActionGeneration);

        /// <summary>
        /// Appends work to a single continuation chain, so restores run one at a time on the thread
        /// pool in queue order. The pending count rises now and falls on the UI thread when the
        /// work ends, whether it succeeded or threw.
        /// </summary>
        private void QueueEmbeddedWeatherRestore(Action work)
        {
            var queuedDocSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
            var queuedUserGeneration = Volatile.Read(ref _userWeatherActionGeneration);
            // Records the generation this restore waits under. HasPendingEmbeddedWeatherRestore
            // compares against it.
            Volatile.Write(ref _embeddedRestoreGeneration, queuedUserGeneration);
            Interlocked.Increment(ref _pendingEmbeddedRestoreCount);
            lock (_embeddedRestoreLock)
            {
                // ContinueWith without options runs even when the previous link faulted, and the
                // catch below keeps each link from faulting, so one bad restore does not stop
                // later ones.
                _embeddedWeatherRestoreChain = _embeddedWeatherRestoreChain.ContinueWith(antecedent =>
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        _ = ex.Message;
                    }
                    finally
                    {
                        Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                        {
                            // After the last restore ends, a restore that is still valid, with
                            // climate data requested, triggers a normal pipeline check. That check
                            // makes the projections match the restored location and scenario.
                            if (Interlocked.Decrement(ref _pendingEmbeddedRestoreCount) == 0 &&
                                ShouldApplyDeferredRestoreCommit(queuedDocSerial, queuedUserGeneration, "weather completion") &&
                                SyrarixData.GlobalSettings?.ClimateDataRequested.Active == true)
                            {
                                EnsureWeatherPipelineForCurrentLocation();
                            }
                        }));
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Deferred work applies only when the active document's serial and the user weather
        /// generation both equal the values captured at queue time. For example, a restore queued
        /// at generation 4 is refused once LoadWeatherDataFromEpw has moved the generation to 5.
        /// </summary>
        private bool ShouldApplyDeferredRestoreCommit(uint queuedDocSerial, int queuedUserGeneration, string what)
        {
            if ((RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u) != queuedDocSerial)
                return false;
            if (Volatile.Read(ref _userWeatherActionGeneration) != queuedUserGeneration)
                return false;
            return true;
        }

        /// <summary>
        /// Reduces a name to a valid .epw file name. Directories are stripped, a blank name becomes
        /// "embedded.epw", invalid characters become underscores, and ".epw" is appended if
        /// missing; for example, "site" gives "site.epw".
        /// </summary>
        private static string GetEmbeddedEpwFileName(string fileName)
        {
            var safeName = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "embedded.epw";
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(invalidChar, '_');
            if (!safeName.EndsWith(".epw", StringComparison.OrdinalIgnoreCase))
                safeName += ".epw";
            return safeName;
        }

        /// <summary>
        /// Gets the file name and text for one EPW. A blank path returns false with the sanitized
        /// fallback name. Otherwise the name comes from the path, and the text comes from the cache
        /// or from the file, which is then cached when non-blank. IO and access errors return
        /// false.
        /// </summary>
        private bool TryReadScenarioEpw(string epwPath, string fallbackFileName, out string fileName, out string epwContents)
        {
            fileName = GetEmbeddedEpwFileName(fallbackFileName);
            epwContents = null;
            if (string.IsNullOrWhiteSpace(epwPath))
                return false;

            fileName = GetEmbeddedEpwFileName(Path.GetFileName(epwPath));
            if (_epwContentsCache.TryGetValue(epwPath, out epwContents))
                return !string.IsNullOrWhiteSpace(epwContents);

            try
            {
                epwContents = File.ReadAllText(epwPath);
                if (!string.IsNullOrWhiteSpace(epwContents))
                    _epwContentsCache[epwPath] = epwContents;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(epwContents);
        }

        private string WriteEmbeddedEpw(string fileName, string epwContents)
        {
            // The folder is named by the SHA-256 hex of the UTF-8 text, so identical contents land
            // in the same folder and restoring the same file again reuses it.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(epwContents)));
            var directory = Path.Combine(Constants.WeatherDataCache, "EmbeddedEpw", hash);
            Directory.CreateDirectory(directory);

            var safeName = GetEmbeddedEpwFileName(fileName);
            var epwPath = Path.Combine(directory, safeName);
            // Writing to a unique temp file and then moving it over the target keeps readers from
            // seeing a half-written EPW.
            var tempPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(tempPath, epwContents);
                File.Move(tempPath, epwPath, overwrite: true);
            }
            finally
            {
                // Removes the temp file when the write or the move failed.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }

            // Cached under the final path, so persistence can read the text back without disk
            // access.
            _epwContentsCache[epwPath] = epwContents;
            return epwPath;
        }

        /// <summary>
        /// Returns a new 12-slot array. Null becomes twelve zeros, shorter input is padded with
        /// zeros, and longer input is cut after 12 values.
        /// </summary>
        private static double[] NormalizeDeltas(double[] values)
        {
            var normalized = new double[12];
            if (values == null)
                return normalized;
            Array.Copy(values, normalized, Math.Min(values.Length, normalized.Length));
            return normalized;
        }

        private void ClearLocalEpwSource()
        {
            _localEpwFileName = null;
            _localEpwContents = null;
        }

        /// <summary>
        /// Makes a full scenario set the loaded one for the current Location. It caches the set's
        /// EPW texts, fills a missing design rainfall, stores the set in the coordinate cache and,
        /// unless the local EPW is kept, switches the current weather to the selected projection
        /// year. Finally it notifies listeners and starts prefetching the other scenarios.
        /// </summary>
        private void ApplyWeatherScenarioSet(WeatherScenarioSet scenarioSet, bool preserveLocalCurrentWeather, bool markDocumentModified)
        {
            // Reads the three EPWs into _epwContentsCache now, so saving the scenario later finds
            // the texts in memory.
            TryReadScenarioEpw(scenarioSet.BaselineEpwPath, "baseline.epw", out _, out _);
            TryReadScenarioEpw(scenarioSet.Projection2050EpwPath, "projection-2050.epw", out _, out _);
            TryReadScenarioEpw(scenarioSet.Projection2075EpwPath, "projection-2075.epw", out _, out _);

            // Design rainfall is computed only when the set lacks it. The calculation uses the UTC
            // offset at local standard time on 15 June at noon for the current location.
            if (scenarioSet.DesignRainfallBaseline == null || scenarioSet.DesignRainfallBaseline.IsEmpty)
            {
                var hourOffset = Core.Geolocation.Helpers.FindTimeDifferenceToUTCTime(
                    Location.Item1, Location.Item2, month: 6, day: 15, hour: 12, solarTimeMode: SolarTimeMode.LocalStandardTime);
                scenarioSet.DesignRainfallBaseline = DesignRainfallAnalyzer.TryFromWeatherCache(
                    Constants.WeatherDataCache, Location.Item1, Location.Item2, (int)hourOffset);
            }

            // resetForCoordinates lets this set replace a cache built for other coordinates.
            CacheWeatherScenarioSet(Location.Item1, Location.Item2, scenarioSet, resetForCoordinates: true);
            ScenarioSet = scenarioSet;

            if (!preserveLocalCurrentWeather)
            {
                ClearLocalEpwSource();
                // Without a ProjectionYear setting, 2050 is used.
                var selectedYear = SyrarixData.GlobalSettings?.ProjectionYear?.CurrentValue ?? 2050;
                ApplyScenarioYearToCurrentWeather((int)selectedYear);
                SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
            }

            ClearProjectionScenarioLoadingIfCurrent(scenarioSet.ProjectionScenarioId);
            if (markDocumentModified && RhinoDoc.ActiveDoc != null)
                RhinoDoc.ActiveDoc.Modified = true;

            RhinoApp.InvokeOnUiThread(new Action(() => WeatherDataChanged?.Invoke()));
            // Prefetching runs after listeners are notified, and it does nothing without a CDS API
            // key.
            PrefetchProjectionScenarios(Location.Item1, Location.Item2, scenarioSet.ProjectionScenarioId);
        }

        /// <summary>
        /// Chooses the arrays for a year: 2025 and earlier use the baseline, 2050 uses the 2050
        /// projection, and 2075 and later use the 2075 projection. Years in between are
        /// interpolated. It returns false only when no scenario set is loaded.
        /// </summary>
        private bool TryResolveScenarioYear(int year, out HourlyWeatherData[] hourly, out DailyWeather[] daily, out string epwPath)
        {
            hourly = null;
            daily = null;
            epwPath = null;
            var scenario = ScenarioSet;
            if (scenario == null)
                return false;

            if (year <= 2025)
            {
                hourly = scenario.BaselineHourly;
                daily = scenario.BaselineDaily;
                epwPath = scenario.BaselineEpwPath;
                return true;
            }

            // When BaselineRecords is null, every year from 2026 to 2074 resolves to the 2050
            // projection instead of being interpolated. Otherwise only 2050 itself lands here.
            if (year == 2050 || (year < 2075 && scenario.BaselineRecords == null))
            {
                hourly = scenario.Projection2050Hourly;
                daily = scenario.Projection2050Daily;
                epwPath = scenario.Projection2050EpwPath;
                return true;
            }

            if (year >= 2075)
            {
                hourly = scenario.Projection2075Hourly;
                daily = scenario.Projection2075Daily;
                epwPath = scenario.Projection2075EpwPath;
                return true;
            }

            // Interpolated years have no EPW file, so CurrentEpwPath becomes null for them.
            var interpolated = GetOrCreateCachedScenarioYear(scenario, year);
            hourly = interpolated.Hourly;
            daily = interpolated.Daily;
            epwPath = interpolated.EpwPath;
            return true;
        }

        /// <summary>
        /// Looks up or builds the interpolated data for one scenario and year. Interpolation runs
        /// outside the lock. If another thread stored the same year in the meantime, its entry wins
        /// and this one is dropped, so every caller gets the same arrays.
        /// </summary>
        private CachedScenarioYear GetOrCreateCachedScenarioYear(WeatherScenarioSet scenario, int year)
        {
            // Clamps the year to 2025 through 2075; for example, 2100 becomes 2075.
            year = Math.Max(2025, Math.Min(year, 2075));
            var scenarioId = NormalizeProjectionScenarioId(scenario.ProjectionScenarioId);
            lock (_scenarioSetCacheLock)
            {
                if (_scenarioYearCache.TryGetValue(scenarioId, out var yearCache) &&
                    yearCache.TryGetValue(year, out var cached))
                    return cached;
            }

            var interpolated = InterpolateScenarioYear(scenario, year);
            lock (_scenarioSetCacheLock)
            {
                if (!_scenarioYearCache.TryGetValue(scenarioId, out var yearCache))
                {
                    yearCache = new System.Collections.Generic.Dictionary<int, CachedScenarioYear>();
                    _scenarioYearCache[scenarioId] = yearCache;
                }
                if (yearCache.TryGetValue(year, out var existing))
                    return existing;
                yearCache[year] = interpolated;
            }
            return interpolated;
        }

        /// <summary>
        /// Blends between the two neighbouring data sets. Years up to 2050 blend from the baseline
        /// to 2050, and later years from 2050 to 2075.
        /// </summary>
        private static CachedScenarioYear InterpolateScenarioYear(WeatherScenarioSet scenario, int year)
        {
            var useBaselinePair = year <= 2050;
            var fromHourly = useBaselinePair ? scenario.BaselineHourly : scenario.Projection2050Hourly;
            var toHourly = useBaselinePair ? scenario.Projection2050Hourly : scenario.Projection2075Hourly;
            var fromDaily = useBaselinePair ? scenario.BaselineDaily : scenario.Projection2050Daily;
            var toDaily = useBaselinePair ? scenario.Projection2050Daily : scenario.Projection2075Daily;
            // Fraction along the chosen pair: 2030 gives (2030-2025)/25 = 0.2, and 2060 gives
            // (2060-2050)/25 = 0.4.
            var amount = useBaselinePair
                ? (year - 2025) / 25.0
                : (year - 2050) / 25.0;

            var hourly = InterpolateHourlyWeather(fromHourly, toHourly, amount, year) ?? Array.Empty<HourlyWeatherData>();
            // Daily values come from aggregating the interpolated hours. The daily blend is used
            // only when no hourly data is available.
            var daily = hourly.Length > 0
                ? EpwParser.AggregateDaily(hourly.ToList()).ToArray()
                : (InterpolateDailyWeather(fromDaily, toDaily, amount, year) ?? Array.Empty<DailyWeather>());
            return new CachedScenarioYear(hourly, daily, null);
        }

        /// <summary>
        /// Blends day by day over the shorter of the two arrays. If one side is empty, the other
        /// array is returned unchanged and keeps its own dates.
        /// </summary>
        private static DailyWeather[] InterpolateDailyWeather(DailyWeather[] from, DailyWeather[] to, double amount, int year)
        {
            if (from == null || from.Length == 0)
                return to;
            if (to == null || to.Length == 0)
                return from;

            var count = Math.Min(from.Length, to.Length);
            var result = new DailyWeather[count];
            for (var i = 0; i < count; i++)
            {
                var a = from[i];
                var b = to[i];
                result[i] = new DailyWeather
                {
                    Date = WithProjectionYear(a.Date != default ? a.Date : b.Date, year),
                    MinTemp = Lerp(a.MinTemp, b.MinTemp, amount),
                    MaxTemp = Lerp(a.MaxTemp, b.MaxTemp, amount),
                    AvgTemp = Lerp(a.AvgTemp, b.AvgTemp, amount),
                    Precipitation = LerpNonNegative(a.Precipitation, b.Precipitation, amount),
                    MinWindSpeed = Lerp(a.MinWindSpeed, b.MinWindSpeed, amount),
                    MaxWindSpeed = Lerp(a.MaxWindSpeed, b.MaxWindSpeed, amount),
                    AvgWindSpeed = Lerp(a.AvgWindSpeed, b.AvgWindSpeed, amount),
                    PredominantWindDirection = LerpAngleDegrees(a.PredominantWindDirection, b.PredominantWindDirection, amount),
                };
            }
            return result;
        }

        /// <summary>
        /// Pairs hours by index over the shorter length. An empty side returns the other array
        /// unchanged.
        /// </summary>
        private static HourlyWeatherData[] InterpolateHourlyWeather(HourlyWeatherData[] from, HourlyWeatherData[] to, double amount, int year)
        {
            if (from == null || from.Length == 0)
                return to;
            if (to == null || to.Length == 0)
                return from;

            var count = Math.Min(from.Length, to.Length);
            var result = new HourlyWeatherData[count];
            for (var i = 0; i < count; i++)
                result[i] = InterpolateHourlyWeather(from[i], to[i], amount, year);
            return result;
        }

        /// <summary>
        /// Blends one pair of hours. Month and day come from a unless they are zero, hour and
        /// minute come from a, and the year becomes the target year. Wind direction is blended on
        /// the circle, and precipitation is floored at zero.
        /// </summary>
        private static HourlyWeatherData InterpolateHourlyWeather(HourlyWeatherData a, HourlyWeatherData b, double amount, int year) => new HourlyWeatherData
        {
            Year = year,
            Month = a.Month != 0 ? a.Month : b.Month,
            Day = a.Day != 0 ? a.Day : b.Day,
            Hour = a.Hour,
            Minute = a.Minute,
            DryBulbTemperature = Lerp(a.DryBulbTemperature, b.DryBulbTemperature, amount),
            DewPointTemperature = Lerp(a.DewPointTemperature, b.DewPointTemperature, amount),
            RelativeHumidity = Lerp(a.RelativeHumidity, b.RelativeHumidity, amount),
            AtmosphericStationPressure = Lerp(a.AtmosphericStationPressure, b.AtmosphericStationPressure, amount),
            ExtraterrestrialHorizontalRadiation = Lerp(a.ExtraterrestrialHorizontalRadiation, b.ExtraterrestrialHorizontalRadiation, amount),
            ExtraterrestrialDirectNormalRadiation = Lerp(a.ExtraterrestrialDirectNormalRadiation, b.ExtraterrestrialDirectNormalRadiation, amount),
            HorizontalInfraredRadiationIntensity = Lerp(a.HorizontalInfraredRadiationIntensity, b.HorizontalInfraredRadiationIntensity, amount),
            GlobalHorizontalRadiation = Lerp(a.GlobalHorizontalRadiation, b.GlobalHorizontalRadiation, amount),
            DirectNormalRadiation = Lerp(a.DirectNormalRadiation, b.DirectNormalRadiation, amount),
            DiffuseHorizontalRadiation = Lerp(a.DiffuseHorizontalRadiation, b.DiffuseHorizontalRadiation, amount),
            GlobalHorizontalIlluminance = Lerp(a.GlobalHorizontalIlluminance, b.GlobalHorizontalIlluminance, amount),
            DirectNormalIlluminance = Lerp(a.DirectNormalIlluminance, b.DirectNormalIlluminance, amount),
            DiffuseHorizontalIlluminance = Lerp(a.DiffuseHorizontalIlluminance, b.DiffuseHorizontalIlluminance, amount),
            ZenithLuminance = Lerp(a.ZenithLuminance, b.ZenithLuminance, amount),
            WindDirection = LerpAngleDegrees(a.WindDirection, b.WindDirection, amount),
            WindSpeed = Lerp(a.WindSpeed, b.WindSpeed, amount),
            TotalSkyCover = Lerp(a.TotalSkyCover, b.TotalSkyCover, amount),
            OpaqueSkyCover = Lerp(a.OpaqueSkyCover, b.OpaqueSkyCover, amount),
            Visibility = Lerp(a.Visibility, b.Visibility, amount),
            CeilingHeight = Lerp(a.CeilingHeight, b.CeilingHeight, amount),
            PrecipitableWater = Lerp(a.PrecipitableWater, b.PrecipitableWater, amount),
            AerosolOpticalDepth = Lerp(a.AerosolOpticalDepth, b.AerosolOpticalDepth, amount),
            SnowDepth = Lerp(a.SnowDepth, b.SnowDepth, amount),
            DaysSinceLastSnowfall = Lerp(a.DaysSinceLastSnowfall, b.DaysSinceLastSnowfall, amount),
            Albedo = Lerp(a.Albedo, b.Albedo, amount),
            LiquidPrecipitationDepth = LerpNonNegative(a.LiquidPrecipitationDepth, b.LiquidPrecipitationDepth, amount),
            LiquidPrecipitationQuantity = LerpNonNegative(a.LiquidPrecipitationQuantity, b.LiquidPrecipitationQuantity, amount),
        };

        /// <summary>
        /// Moves a date into the target year and clamps the day; for example, 29 February moved to
        /// 2051 becomes 28 February. The default date stays default.
        /// </summary>
        private static DateTime WithProjectionYear(DateTime date, int year)
        {
            if (date == default)
                return default;
            // Clamping keeps the DateTime constructor from throwing for a day that does not exist
            // in the target year.
            var day = Math.Min(date.Day, DateTime.DaysInMonth(year, date.Month));
            return new DateTime(year, date.Month, day);
        }

        /// <summary>
        /// Linear blend; from 10 to 20 with amount 0.2 gives 12.
        /// </summary>
        private static double Lerp(double from, double to, double amount) => from + ((to - from) * amount);

        /// <summary>
        /// The same blend, floored at 0 so precipitation never goes negative.
        /// </summary>
        private static double LerpNonNegative(double from, double to, double amount) => Math.Max(0.0, Lerp(from, to, amount));

        /// <summary>
        /// Blends headings along the shorter arc. A non-finite side yields the other side
        /// unchanged.
        /// </summary>
        private static double LerpAngleDegrees(double from, double to, double amount)
        {
            if (double.IsNaN(from) || double.IsInfinity(from))
                return to;
            if (double.IsNaN(to) || double.IsInfinity(to))
                return from;
            // Signed shortest difference. From 350 to 10 it is ((10-350+540) % 360) - 180 = 20, so
            // amount 0.5 yields 360, normalized to 0, rather than 180.
            var delta = ((to - from + 540.0) % 360.0) - 180.0;
            return NormalizeDegrees(from + (delta * amount));
        }

        /// <summary>
        /// The C# remainder keeps the sign, so negatives are shifted up; for example, -30 stays -30
        /// after the remainder and becomes 330.
        /// </summary>
        private static double NormalizeDegrees(double value)
        {
            value %= 360.0;
            return value < 0.0 ? value + 360.0 : value;
        }

        /// <summary>
        /// Sets the three current-weather properties from the resolved year. Nothing changes when
        /// no scenario set is loaded, and listeners are not notified here.
        /// </summary>
        private void ApplyScenarioYearToCurrentWeather(int year)
        {
            if (!TryResolveScenarioYear(year, out var hourly, out var daily, out var epwPath))
                return;
            CurrentHourlyWeatherData = hourly;
            CurrentWeatherData = daily;
            CurrentEpwPath = epwPath;
        }

        /// <summary>
        /// Shows the baseline as the current weather while projections are still downloading. It is
        /// skipped when the local EPW is kept, when the run is cancelled, or when the baseline is
        /// empty.
        /// </summary>
        private void PublishBaselineWeather(WeatherPipeline.BaselineWeather baseline, bool preserveLocalCurrentWeather, CancellationTokenSource cts)
        {
            if (preserveLocalCurrentWeather || cts.IsCancellationRequested || baseline?.Hourly == null || baseline.Hourly.Length == 0)
                return;
            // Cached off the UI thread, so the text is ready for persistence.
            TryReadScenarioEpw(baseline.EpwPath, "baseline.epw", out _, out _);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Checked again because cancellation can happen before the UI thread runs this.
                if (cts.IsCancellationRequested)
                    return;
                // Clearing ScenarioSet keeps year switching off until the full set arrives.
                ScenarioSet = null;
                CurrentHourlyWeatherData = baseline.Hourly;
                CurrentWeatherData = baseline.Daily;
                CurrentEpwPath = baseline.EpwPath;
                SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
                WeatherDataChanged?.Invoke();
            }));
        }

        /// <summary>
        /// Uses the selection from the settings, or the id ClimateProjectionScenarios returns for
        /// index 1 when there are no settings.
        /// </summary>
        private static string GetCurrentProjectionScenarioId()
        {
            return SyrarixData.GlobalSettings?.CurrentProjectionScenarioId ?? ClimateProjectionScenarios.GetId(1);
        }

        private static string GetProjectionScenarioLoadingMessage(string projectionScenarioId)
        {
            var label = ClimateProjectionScenarios.GetLabel(projectionScenarioId);
            return "Downloading " + label + " projection data...";
        }

        /// <summary>
        /// Updates the status text and the loading flag on the UI thread. Turning the indicator on
        /// always applies. Turning it off applies only while projectionScenarioId is still the
        /// selected scenario, so a run that finished for an older selection does not hide the
        /// indicator for a newer one.
        /// </summary>
        private static void SetProjectionScenarioLoading(string projectionScenarioId, bool active)
        {
            var settings = SyrarixData.GlobalSettings;
            if (settings?.ProjectionScenarioLoading == null || settings.ProjectionScenarioStatus == null)
                return;

            var scenarioId = NormalizeProjectionScenarioId(projectionScenarioId);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                    if (active)
                    {
                        settings.ProjectionScenarioStatus.Text = GetProjectionScenarioLoadingMessage(scenarioId);
                        settings.ProjectionScenarioLoading.Active = true;
                        return;
                    }

                    if (string.Equals(GetCurrentProjectionScenarioId(), scenarioId, StringComparison.OrdinalIgnoreCase))
                    {
                        settings.ProjectionScenarioLoading.Active = false;
                        settings.ProjectionScenarioStatus.Text = string.Empty;
                    }
            }));
        }

        private static void ClearProjectionScenarioLoadingIfCurrent(string projectionScenarioId)
        {
            SetProjectionScenarioLoading(projectionScenarioId, active: false);
        }

        /// <summary>
        /// Unconditional variant, used when all weather loading is cancelled.
        /// </summary>
        private static void ClearProjectionScenarioLoading()
        {
            var settings = SyrarixData.GlobalSettings;
            if (settings?.ProjectionScenarioLoading == null || settings.ProjectionScenarioStatus == null)
                return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                settings.ProjectionScenarioLoading.Active = false;
                settings.ProjectionScenarioStatus.Text = string.Empty;
            }));
        }

        /// <summary>
        /// The coordinates are checked against the cache coordinates recorded when the set was
        /// stored.
        /// </summary>
        private bool ScenarioMatchesCurrentProjection(string projectionScenarioId)
        {
            return ScenarioSet != null &&
                   _scenarioSetCacheCoords.HasValue &&
                   CoordinatesMatch(_scenarioSetCacheCoords.Value, Location.Item1, Location.Item2) &&
                   string.Equals(
                       NormalizeProjectionScenarioId(ScenarioSet.ProjectionScenarioId),
                       NormalizeProjectionScenarioId(projectionScenarioId),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Round-trips the id through its index, so caches and comparisons all use the same form of
        /// the id.
        /// </summary>
        private static string NormalizeProjectionScenarioId(string projectionScenarioId)
        {
            return ClimateProjectionScenarios.GetId(ClimateProjectionScenarios.GetIndex(projectionScenarioId));
        }

        /// <summary>
        /// Both axes must be within 0.001 degrees: 51.5000 and 51.5009 match, while 51.5000 and
        /// 51.5011 do not.
        /// </summary>
        private static bool CoordinatesMatch((double latitude, double longitude) coordinates, double latitude, double longitude)
        {
            return Math.Abs(coordinates.latitude - latitude) < 0.001 &&
                   Math.Abs(coordinates.longitude - longitude) < 0.001;
        }

        /// <summary>
        /// Drops every cached set, every interpolated year and every prefetch reservation, and
        /// forgets the cache coordinates.
        /// </summary>
        private void ClearScenarioSetCache()
        {
            lock (_scenarioSetCacheLock)
            {
                _scenarioSetCache.Clear();
                _scenarioYearCache.Clear();
                _activeScenarioPrefetches.Clear();
                _scenarioSetCacheCoords = null;
                // Cancels running prefetches and installs a fresh token for the next batch.
                _scenarioPrefetchCts.Cancel();
                _scenarioPrefetchCts = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Stores a set under its normalized scenario id. The cache holds one location. A set for
        /// other coordinates resets the cache when resetForCoordinates is true and is discarded
        /// otherwise, so a prefetch that finishes after a move does not mix locations.
        /// </summary>
        private void CacheWeatherScenarioSet(
            double latitude,
            double longitude,
            WeatherScenarioSet scenarioSet,
            bool resetForCoordinates)
        {
            if (scenarioSet == null)
                return;

            var scenarioId = NormalizeProjectionScenarioId(scenarioSet.ProjectionScenarioId);
            lock (_scenarioSetCacheLock)
            {
                if (_scenarioSetCacheCoords.HasValue &&
                    !CoordinatesMatch(_scenarioSetCacheCoords.Value, latitude, longitude))
                {
                    if (!resetForCoordinates)
                        return;

                    _scenarioSetCache.Clear();
                    _activeScenarioPrefetches.Clear();
                    _scenarioSetCacheCoords = (latitude, longitude);
                }
                else if (!_scenarioSetCacheCoords.HasValue)
                {
                    _scenarioSetCacheCoords = (latitude, longitude);
                }

                _scenarioSetCache[scenarioId] = scenarioSet;
                // Interpolated years built from an earlier set for this scenario are dropped, so
                // they are rebuilt from the new one.
                _scenarioYearCache.Remove(scenarioId);
            }
        }

        /// <summary>
        /// Finds a cached set only when the cache coordinates match within 0.001 degrees.
        /// </summary>
        private bool TryGetCachedWeatherScenarioSet(
            double latitude,
            double longitude,
            string projectionScenarioId,
            out WeatherScenarioSet scenarioSet)
        {
            scenarioSet = null;
            var scenarioId = NormalizeProjectionScenarioId(projectionScenarioId);
            lock (_scenarioSetCacheLock)
            {
                if (!_scenarioSetCacheCoords.HasValue ||
                    !CoordinatesMatch(_scenarioSetCacheCoords.Value, latitude, longitude))
                {
                    return false;
                }

                return _scenarioSetCache.TryGetValue(scenarioId, out scenarioSet);
            }
        }

        /// <summary>
        /// Applies a cached set. False means nothing was cached for these coordinates and this
        /// scenario.
        /// </summary>
        private bool TryApplyCachedWeatherScenarioSet(
            double latitude,
            double longitude,
            string projectionScenarioId,
            bool preserveLocalCurrentWeather,
            bool markDocumentModified)
        {
            if (!TryGetCachedWeatherScenarioSet(latitude, longitude, projectionScenarioId, out var scenarioSet))
                return false;

            ApplyWeatherScenarioSet(scenarioSet, preserveLocalCurrentWeather, markDocumentModified);
            return true;
        }

        /// <summary>
        /// Builds the key with three decimals in the invariant culture; for example, (51.50049,
        /// -0.1278) gives "51.500:-0.128:" followed by the normalized id.
        /// </summary>
        private static string GetScenarioPrefetchKey(double latitude, double longitude, string projectionScenarioId)
        {
            return FormattableString.Invariant($"{latitude:F3}:{longitude:F3}:{NormalizeProjectionScenarioId(projectionScenarioId)}");
        }

        /// <summary>
        /// Downloads the other projection scenarios in the background, so switching scenario later
        /// can use the cache. Scenarios that are loaded, cached or already being prefetched are
        /// skipped, and the rest run one after another on a single task.
        /// </summary>
        private void PrefetchProjectionScenarios(double latitude, double longitude, string loadedProjectionScenarioId)
        {
            if (string.IsNullOrEmpty(Constants.CdsApiKey))
                return;

            var loadedScenarioId = NormalizeProjectionScenarioId(loadedProjectionScenarioId);
            var scheduledScenarioIds = new System.Collections.Generic.List<string>();
            CancellationToken prefetchCancellationToken;
            // The token is read once, so clearing the cache cancels every download in this batch.
            lock (_scenarioSetCacheLock)
            {
                prefetchCancellationToken = _scenarioPrefetchCts.Token;
            }

            foreach (var candidateId in ClimateProjectionScenarios.Ids.Select(NormalizeProjectionScenarioId))
            {
                if (string.Equals(candidateId, loadedScenarioId, StringComparison.OrdinalIgnoreCase) ||
                    TryGetCachedWeatherScenarioSet(latitude, longitude, candidateId, out _))
                {
                    continue;
                }

                var key = GetScenarioPrefetchKey(latitude, longitude, candidateId);
                // Reserving the key under the lock keeps two callers from scheduling the same
                // prefetch.
                lock (_scenarioSetCacheLock)
                {
                    if (_activeScenarioPrefetches.Contains(key))
                        continue;
                    _activeScenarioPrefetches.Add(key);
                    scheduledScenarioIds.Add(candidateId);
                }
            }

            if (scheduledScenarioIds.Count == 0)
                return;

            _ = Task.Run(async () =>
            {
                foreach (var scenarioId in scheduledScenarioIds)
                {
                    var key = GetScenarioPrefetchKey(latitude, longitude, scenarioId);
                    try
                    {
                        prefetchCancellationToken.ThrowIfCancellationRequested();
                        // Another run may have cached this scenario while earlier ones in the
                        // batch were downloading.
                        if (TryGetCachedWeatherScenarioSet(latitude, longitude, scenarioId, out _))
                            continue;

                        var pipeline = new WeatherPipeline(
                            Constants.CdsApiKey,
                            Constants.WeatherDataCache,
                            Constants.Cmip6DataCache);
                        var scenarioSet = await pipeline.RunAsync(latitude, longitude, scenarioId, prefetchCancellationToken)
                            .ConfigureAwait(false);
                        prefetchCancellationToken.ThrowIfCancellationRequested();
                        // With resetForCoordinates false, a result for a location that is no
                        // longer cached is dropped.
                        CacheWeatherScenarioSet(latitude, longitude, scenarioSet, resetForCoordinates: false);
                    }
                    catch (OperationCanceledException) when (prefetchCancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        // Non-active climate scenarios are a warm-cache optimization. A failed
                        // prefetch should never affect the currently displayed projection.
                    }
                    finally
                    {
                        // Released after success, failure or cancellation of this item, so the
                        // scenario can be scheduled again.
                        lock (_scenarioSetCacheLock)
                        {
                            _activeScenarioPrefetches.Remove(key);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Fetches the scenario set for the current location and scenario. It exits early when a
        /// restore is pending or when a local EPW already has matching scenarios. Otherwise it
        /// coalesces with a run for nearly the same place, waits 500 ms, tries the cache, and then
        /// runs WeatherPipeline with an early baseline. A pipeline error with nothing published
        /// falls back to a single downloaded EPW.
        /// </summary>
        private async Task RunWeatherPipeline(bool replaceLocalEpw)
        {
            if (HasPendingEmbeddedWeatherRestore)
                return;

            var projectionScenarioId = GetCurrentProjectionScenarioId();
            // With a local EPW and no explicit replace, only scenarios are fetched and the local
            // file stays the current weather.
            var preserveLocalCurrentWeather = HasLocalEpwSource && !replaceLocalEpw;
            if (preserveLocalCurrentWeather && ScenarioMatchesCurrentProjection(projectionScenarioId))
                return;

            SetProjectionScenarioLoading(projectionScenarioId, active: true);
            // An explicit replace forgets the local EPW before fetching, so the new data becomes
            // the current weather.
            if (replaceLocalEpw)
                ClearLocalEpwSource();

            var coords = (Location.Item1, Location.Item2);
            bool baselinePublished = false;
            CancellationTokenSource cts;
            lock (_pipelineLock)
            {
                // Coalescing needs both axes within 0.05 degrees and the same scenario. An active
                // run at (51.50, -0.12) absorbs a request for (51.53, -0.10), while a request for
                // (51.56, -0.12) cancels it and starts over.
                if (_activePipelineCoords.HasValue &&
                    Math.Abs(_activePipelineCoords.Value.lat - coords.Item1) < PipelineCoalesceToleranceDegrees &&
                    Math.Abs(_activePipelineCoords.Value.lon - coords.Item2) < PipelineCoalesceToleranceDegrees &&
                    string.Equals(_activePipelineCoords.Value.scenarioId, projectionScenarioId, StringComparison.OrdinalIgnoreCase))
                {
                    SetProjectionScenarioLoading(projectionScenarioId, active: true);
                    return; // a pipeline for essentially this area + scenario is already in flight
                }
                // Each new run cancels the previous one, which also ends that run's debounce
                // delay.
                _pipelineCts?.Cancel();        // hard-cancel any in-flight fetch
                cts = new CancellationTokenSource();
                _pipelineCts = cts;
                _activePipelineCoords = (coords.Item1, coords.Item2, projectionScenarioId);
            }

            try
            {
                // Debounce window: wait for Place? to stop moving before we kick off any
                // network work. Cancellable so additional pans during the window just
                // restart the timer.
                await Task.Delay(500, cts.Token).ConfigureAwait(false);

                // After the delay, a restore may have started, or another run may already have
                // loaded this scenario.
                if (HasPendingEmbeddedWeatherRestore || ScenarioMatchesCurrentProjection(projectionScenarioId))
                {
                    ClearProjectionScenarioLoadingIfCurrent(projectionScenarioId);
                    return;
                }

                if (!replaceLocalEpw &&
                    TryApplyCachedWeatherScenarioSet(
                        coords.Item1,
                        coords.Item2,
                        projectionScenarioId,
                        preserveLocalCurrentWeather,
                        preserveLocalCurrentWeather))
                {
                    return;
                }

                // Without a CDS key the projection pipeline can't run.
                if (string.IsNullOrEmpty(Constants.CdsApiKey))
                {
                    ClearProjectionScenarioLoadingIfCurrent(projectionScenarioId);
                    return;
                }

                // BaselineReady lets us unlock the UI earlier with ERA5-only data while the
                // projections are still downloading in the background.
                var pipeline = new WeatherPipeline(Constants.CdsApiKey, Constants.WeatherDataCache, Constants.Cmip6DataCache);
                pipeline.ProgressChanged += _ => { };
                // Called by the pipeline when baseline data is ready. baselinePublished becomes
                // true only if the current hourly data is this baseline's array at the time of the
                // check.
                pipeline.BaselineReady += baseline =>
                {
                    PublishBaselineWeather(baseline, preserveLocalCurrentWeather, cts);
                    baselinePublished = !preserveLocalCurrentWeather &&
                                        !cts.IsCancellationRequested &&
                                        CurrentHourlyWeatherData == baseline.Hourly;
                };
                var scenarioSet = await pipeline.RunAsync(coords.Item1, coords.Item2, projectionScenarioId, cts.Token).ConfigureAwait(false);

                // Checked again after the await. A cancelled run leaves all state to the newer
                // run.
                if (cts.Token.IsCancellationRequested)
                    return;

                // Applied on the UI thread only if the run is still not cancelled. When a local
                // EPW is kept, the document is also marked modified.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (cts.IsCancellationRequested) return;
                    ApplyWeatherScenarioSet(scenarioSet, preserveLocalCurrentWeather, preserveLocalCurrentWeather);
                }));
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // A cancelled run does not fall back.
                if (cts.IsCancellationRequested)
                    return;

                // When something is already shown, either the baseline or the local EPW, the error
                // only clears the indicator.
                if (baselinePublished || preserveLocalCurrentWeather)
                {
                    ClearProjectionScenarioLoadingIfCurrent(projectionScenarioId);
                    return;
                }
                // Fall through to legacy fallback.
            }
            finally
            {
                // Clears the active coordinates only if no newer run has replaced this run's
                // token, so a newer run's coalescing information survives.
                lock (_pipelineLock)
                {
                    if (ReferenceEquals(_pipelineCts, cts))
                        _activePipelineCoords = null;
                }
            }

            if (cts.Token.IsCancellationRequested)
                return;

            // Reached only after a pipeline error with nothing published. The indicator is cleared
            // unless the run was cancelled in the meantime.
            await DownloadWeatherDataFallback(cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
                ClearProjectionScenarioLoadingIfCurrent(projectionScenarioId);
        }

        /// <summary>Legacy fallback for when the offline pipeline can't run (no CDS key /
        /// no internet): download the 1-year climate.onebuilding.org EPW, parse it, and
        /// hand it back as a single ERA5-only baseline.</summary>
        private async Task DownloadWeatherDataFallback(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var service = new WeatherDataService();
            // The download does not take the token, so cancellation is only observed before it
            // starts and after it ends.
            var epwPath = await service.DownloadAndExtractEpwAsync(Location.Item1, Location.Item2).ConfigureAwait(false);
            // A local EPW loaded during the download takes precedence.
            if (cancellationToken.IsCancellationRequested || HasLocalEpwSource)
                return;
            if (!string.IsNullOrEmpty(epwPath))
            {
                var hourlyRecords = EpwParser.Parse(epwPath);
                var dailyRecords = EpwParser.AggregateDaily(hourlyRecords).ToArray();
                TryReadScenarioEpw(epwPath, "weather.epw", out _, out _);
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Checked again on the UI thread before the current weather is replaced.
                    if (cancellationToken.IsCancellationRequested || HasLocalEpwSource)
                        return;
                    ScenarioSet = null;
                    CurrentEpwPath = epwPath;
                    CurrentHourlyWeatherData = hourlyRecords.ToArray();
                    CurrentWeatherData = dailyRecords;
                    SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
                    WeatherDataChanged?.Invoke();
                }));
            }
        }

        /// <summary>
        /// Debounces projection-year changes. Each call cancels the previous wait, and only a year
        /// that survives 50 ms is applied, so dragging through 2030, 2031 and 2032 within 50 ms
        /// applies only 2032.
        /// </summary>
        public void QueueSwitchToYear(int year)
        {
            CancellationTokenSource cts;
            lock (_projectionYearSwitchLock)
            {
                _projectionYearSwitchCts?.Cancel();
                cts = new CancellationTokenSource();
                _projectionYearSwitchCts = cts;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(50, cts.Token).ConfigureAwait(false);
                    if (!cts.Token.IsCancellationRequested)
                        SwitchToYear(year);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // The field is cleared under the lock before Dispose, and only when it still
                    // points at this source, so later Cancel calls through the field never reach a
                    // disposed source.
                    lock (_projectionYearSwitchLock)
                    {
                        if (ReferenceEquals(_projectionYearSwitchCts, cts))
                            _projectionYearSwitchCts = null;
                    }
                    cts.Dispose();
                }
            });
        }

        /// <summary>Switch to a past/projection year using pre-loaded scenario data (no network).</summary>
        public void SwitchToYear(int year)
        {
            // When queued, this runs on a worker thread. The properties are set there, and
            // listeners are notified on the UI thread.
            var scenario = ScenarioSet;
            if (scenario == null)
                return;
            // A local EPW stays the current weather whatever year is chosen.
            if (HasLocalEpwSource)
                return;
            ApplyScenarioYearToCurrentWeather(year);
            SyrarixData.GlobalSettings?.SetClimateDataSource(GlobalSettings.ClimateDataSourceImport);
            RhinoApp.InvokeOnUiThread(new Action(() => { WeatherDataChanged?.Invoke(); }));
        }

        #endregion Weather data from climate.onebuilding.org

        #region Rhino Sun Location

        /// <summary>
        /// Writes the date, location, time zone and north to the active document's sun, unless a
        /// document is being read. _isDirty is reset afterwards on the UI thread.
        /// </summary>
        private void SyncRhino()
        {
            if (_readingDocumentSerial != 0)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                var sun = doc.Lights.Sun;
                // Location falls back to IPLocation until a location is set, so the sun receives
                // the IP position until then.
                sun.SetDateTime(_date, DateTimeKind.Unspecified);
                sun.Latitude = Location.Item1;
                sun.Longitude = Location.Item2;
                // The offset is computed in civil local time for _date's month, day and hour at
                // the current location.
                sun.TimeZone = Core.Geolocation.Helpers.FindTimeDifferenceToUTCTime(
                    Location.Item1,
                    Location.Item2,
                    _date.Month,
                    _date.Day,
                    _date.Hour,
                    SolarTimeMode.CivilLocalTime);
                // North is written only when the setting exists. Otherwise Rhino keeps its own
                // value.
                if (SyrarixData.GlobalSettings?.ProjectNorth != null)
                    sun.North = Core.Helpers.ProjectNorthToXAxisAngleDegrees(SyrarixData.GlobalSettings.ProjectNorth.CurrentValue);
            }

            // Queued after the writes, so sun-change handlers queued ahead of it still see
            // _isDirty set and skip.
            RhinoApp.InvokeOnUiThread(new Func<bool>(() => { return _isDirty = false; }));
        }

        /// <summary>
        /// Interpolated data for one year of a scenario. EpwPath is null in every value
        /// InterpolateScenarioYear builds.
        /// </summary>
        private readonly struct CachedScenarioYear
        {
            public CachedScenarioYear(HourlyWeatherData[] hourly, DailyWeather[] daily, string epwPath)
            {
                Hourly = hourly;
                Daily = daily;
                EpwPath = epwPath;
            }

            public HourlyWeatherData[] Hourly { get; }
            public DailyWeather[] Daily { get; }
            public string EpwPath { get; }
        }
        #endregion
    }
}
