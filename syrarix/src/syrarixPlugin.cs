/*
 * Holds the Rhino plug-in together with the event argument types for object changes, the user data
 * stored on Rhino objects and the formatting of the displayed version string. On load the plug-in
 * initialises global settings and session monitoring, creates every conduit and mouse callback,
 * and hands the current document's managers to the object event manager. It then registers the
 * panel and subscribes to document events. The analysis data travels with the 3dm file through
 * SyrarixData's Write and Read. A new document, or an open that is neither a merge nor a
 * reference, releases the old managers and reconnects. After such an open, the managers initialise
 * from the data that was read. Shutdown reverses the subscriptions and releases the data.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Timers;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.UI;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Text.Json;
using Rhino.FileIO;
using Rhino.PlugIns;
using syrarix.Conduits;
using syrarix.Data;
using syrarix.Geolocation;
using syrarix.License;
using syrarix.Properties;
using syrarix.Telemetry;
using syrarix.UI;
using Timer = System.Timers.Timer;
using Command = Rhino.Commands.Command;

namespace syrarix
{
    /// <summary>
    /// Flags that say which kinds of scene content changed, together with the ids of the changed
    /// and deleted objects.
    /// </summary>
    public class ObjectManagementEventArgs : EventArgs
    {
        public bool BaseMeshChanged { get; set; }
        public bool AnalysisMeshChanged { get; set; }
        public bool EmitterChanged { get; set; }
        public bool DomainChanged { get; set; }
        public bool DynamicTransformChanged { get; set; }
        public Guid[] ChangedObjectIds { get; set; } = Array.Empty<Guid>();
        public Guid[] DeletedObjectIds { get; set; } = Array.Empty<Guid>();
        /// <summary>
        /// Null arrays count as empty, and only the id arrays decide this value; the kind flags
        /// alone never make it true.
        /// </summary>
        public bool HasObjectChanges => (ChangedObjectIds?.Length ?? 0) > 0
            || (DeletedObjectIds?.Length ?? 0) > 0;
    }

    public class RhinoObjectsChangedEventArgs : EventArgs
    {
        public Guid[] ChangedObjectIds { get; set; } = Array.Empty<Guid>();
        public Guid[] DeletedObjectIds { get; set; } = Array.Empty<Guid>();
        /// <summary>
        /// Length is read directly here, so both arrays must be non-null whenever this is checked;
        /// they start as empty arrays.
        /// </summary>
        public bool HasChanges => ChangedObjectIds.Length > 0 || DeletedObjectIds.Length > 0;
    }

    /// <summary>
    /// Per-object data that Rhino keeps on the object: a visibility flag, a base-mesh flag and a
    /// membership Guid.
    /// </summary>
    public class SyrarixObjectUserData : UserData
    {
        public bool Visible { get; set; }
        public bool IsBaseMesh { get; set; }
        public Guid Membership { get; set; }

        public override string Description => "syrarixUserData";
        /// <summary>
        /// When Rhino copies the data along with its object, the three values are copied over; a
        /// source of any other type leaves the defaults.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            if (source is not SyrarixObjectUserData userData)
                return;

            Visible = userData.Visible;
            IsBaseMesh = userData.IsBaseMesh;
            Membership = userData.Membership;
        }
    }

    internal static class SyrarixVersion
    {
        /// <summary>
        /// Worked out again on every read, not cached.
        /// </summary>
        public static string Current => GetCurrentVersion();

        /// <summary>
        /// Tries the informational version first, then the assembly version, and returns an empty
        /// string when neither is available.
        /// </summary>
        private static string GetCurrentVersion()
        {
            var assembly = typeof(SyrarixPlugin).Assembly;
            var informationalVersion = NormalizeDisplayVersion(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            if (!string.IsNullOrWhiteSpace(informationalVersion))
                return informationalVersion;

            var version = assembly.GetName().Version;
            if (version != null)
                return FormatVersion(version);

            return string.Empty;
        }

        private static string NormalizeDisplayVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null;

            var trimmed = version.Trim();
            // Drops build metadata after '+', so "2.1.0+build" becomes "2.1.0".
            var withoutMetadata = trimmed.Split('+')[0];
            // A string that Version cannot parse, such as one with a pre-release suffix, is
            // returned as it stands with only the metadata removed.
            if (!Version.TryParse(withoutMetadata, out var parsedVersion))
                return withoutMetadata;

            return FormatVersion(parsedVersion);
        }

        private static string FormatVersion(Version version)
        {
            if (version.Build < 0)
                return $"{version.Major}.{version.Minor}";

            if (version.Revision <= 0)
                return $"{version.Major}.{version.Minor}.{version.Build}";

            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
    }

    /// <summary>
    /// The plug-in Rhino loads: it creates the conduits and mouse callbacks, registers the panel,
    /// saves the document's data with the 3dm file and resets it for a new or opened document.
    /// </summary>
    public class SyrarixPlugin : PlugIn
    {
        /// <summary>
        /// Static and process-wide; cancelled once in OnShutdown.
        /// </summary>
        private static readonly CancellationTokenSource _reportPaymentLifetime = new();

        /// <summary>Cancelled on shutdown, so a running report payment operation stops with the plug-in.</summary>
        internal static CancellationToken ReportPaymentLifetime => _reportPaymentLifetime.Token;

        /// <summary>
        /// One HttpClient shared by every payment client that is created.
        /// </summary>
        private static readonly HttpClient _paymentHttp = new();

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>A report payment client that posts to the payment service (<see cref="Constants.ReportPaymentEndpoint"/>).</summary>
        internal static ReportPaymentClient CreateReportPaymentClient() =>
            new ReportPaymentClient(async (method, path, body, ct) =>
            {
                using var request = new HttpRequestMessage(method, new Uri(new Uri(Constants.ReportPaymentEndpoint), path));
                if (body != null)
                    request.Content = JsonContent.Create(body);
                using var response = await _paymentHttp.SendAsync(request, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct).ConfigureAwait(false);
            });

        /// <summary>
        /// Settings and the instance tracker come first, before the monitor and the display objects
        /// are created. ConnectDocumentData runs before any document event handler is attached.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            SyrarixData.GlobalSettings.Initialize();
            SyrarixData.InitializeInstanceTracker();
            SessionMonitor.Instance.Start();

            SyrarixData.MouseCallback = new ValueLabelMouseCallback();
            SyrarixData.MapTileViewerConduit = new ViewportMapConduit();
            SyrarixData.MapPanMouseCallback = new MapPanMouseCallback();
            SyrarixData.ObjectGripsMouseCallback = new ObjectGripsMouseCallback();
            SyrarixData.EmitterSphereMouseCallback = new EmitterSphereMouseCallback();
            SyrarixData.HelperConduit = new HelperConduit();
            SyrarixData.DiagramConduit = new DiagramConduit();
            SyrarixData.SelectorConduit = new SyrarixSelectorConduit();
            SyrarixData.RuntimeAnalysisMeshHandleConduit = new RuntimeAnalysisMeshHandleConduit();
            SyrarixData.EmitterSphereHandleConduit = new EmitterSphereHandleConduit();
            SyrarixData.InspectConduit = new InspectConduit();
            SyrarixData.TerrainConduit = new TerrainConduit();
            SyrarixData.VegetationConduit = new VegetationConduit();
            SyrarixData.PointCloudDisplayConduit = new PointCloudDisplayConduit();
            ConnectDocumentData();

            // The drag-and-drop target and the keyboard hook exist only in Rhino for Windows;
            // elsewhere the plug-in runs without them.
            if (OperatingSystem.IsWindows())
                LoadWindowsParts();
            Panels.RegisterPanel(this, typeof(SyrarixPanel), "Syrarix", Resources.panelIcon);
            Panels.Show += OnPanelShow;
            // The panel can already be open when the plug-in loads, so the initial state is read
            // here; after that, OnPanelShow keeps it current.
            SyrarixData.SetSyrarixPanelVisible(Panels.IsPanelVisible(typeof(SyrarixPanel).GUID));

            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Keeping the Windows-only types in their own non-inlined method means the JIT resolves
        /// them only when this method actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadWindowsParts()
        {
            SyrarixData.RuntimeAnalysisMeshMouseCallback = new RuntimeAnalysisMeshMouseCallback();
            SyrarixData.DropTarget = new SyrarixDropTarget();
        }

        protected override void OnShutdown()
        {
            // Cancelled first, so that a running payment operation stops before the rest is torn
            // down.
            _reportPaymentLifetime.Cancel();
            SessionMonitor.Instance.Stop();
            RhinoDoc.NewDocument -= OnNewDocument;
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            ReleaseDocumentData();
        }

        private static void OnPanelShow(object sender, ShowPanelEventArgs e)
        {
            if (e.PanelId == typeof(SyrarixPanel).GUID)
                SyrarixData.SetSyrarixPanelVisible(e.Show);
        }

        #region Document data

        /// <summary>
        /// Write is requested for every save, even when there is no analysis data.
        /// </summary>
        protected override bool ShouldCallWriteDocument(FileWriteOptions options) => true;

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            // A failed write does not stop the save; it is only reported on the command line.
            if (!SyrarixData.Write(archive))
                RhinoApp.WriteLine("Syrarix: the document's analysis data could not be saved.");
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            if (!SyrarixData.Read(archive))
                RhinoApp.WriteLine("Syrarix: the file's analysis data could not be read.");
        }

        private static void OnNewDocument(object sender, DocumentEventArgs e) => ResetDocumentData();

        private static void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Merged or referenced files add to the current document's data.
            if (!e.Merge && !e.Reference)
                ResetDocumentData();
        }

        private static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // A merge or reference skipped the reset in OnBeginOpenDocument, so it also skips
            // initialisation here.
            if (e.Merge || e.Reference)
                return;
            // Runs after Rhino has finished reading the file, so the managers can build on
            // everything ReadDocument loaded.
            SyrarixData.AnalysisManagerCollection.InitializeReadData();
            SyrarixData.ReportManager.InitializeReadData();
        }

        /// <summary>Drops the managers of the previous document; the next read creates fresh ones.</summary>
        private static void ResetDocumentData()
        {
            ReleaseDocumentData();
            // Connecting again hands the object event manager whatever the properties hold now,
            // instead of the managers just released.
            ConnectDocumentData();
        }

        /// <summary>Hands the document's managers to the object event manager, which routes Rhino's object events to them.</summary>
        private static void ConnectDocumentData()
        {
            SyrarixData.ObjectEventManager.Listeners = SyrarixData.AnalysisManagerCollection;
            SyrarixData.ObjectEventManager.SceneElementManger = SyrarixData.SceneElementManager;
        }

        /// <summary>
        /// The collection and the report manager are disposed through
        /// InitializedAnalysisManagerCollection and the _reportManager field before their
        /// properties are set to null. The terrain is then cleared, and the selectors and report
        /// tab settings are dropped.
        /// </summary>
        private static void ReleaseDocumentData()
        {
            SyrarixData.InitializedAnalysisManagerCollection?.Dispose();
            SyrarixData.AnalysisManagerCollection = null;
            SyrarixData._reportManager?.Dispose();
            SyrarixData.ReportManager = null;
            SyrarixData.SceneElementManager = null;
            SyrarixData.TerrainConduit?.ClearTerrain();
            SyrarixData.ObjectSelectors = null;
            SyrarixData.ReportTabSettings = null;
        }

        #endregion
    }
}
