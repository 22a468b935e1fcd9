/*
 * Process-wide static state for the plugin: lazily created managers and settings, references to
 * display conduits and mouse callbacks, and the object selector list. Changes to panel visibility
 * flow from SetSyrarixPanelVisible into SyncConduitsForPanelVisibility, which in turn calls
 * RefreshAnalysisGripGating, so conduits and callbacks only act while the dock panel is shown.
 * Write and Read store the global settings and managers inside one versioned chunk in a fixed
 * order, and that order must stay the same in both methods. The Initialized* accessors return the
 * backing field, so callers can inspect state without creating it.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using DocumentEventArgs = Rhino.DocumentEventArgs;
using syrarix.Exporters.Report;
using syrarix.License;
using syrarix.SceneGeneration;
using syrarix.UI;
using syrarix.UI.Core;

namespace syrarix.Data
{
    public static class SyrarixData
    {
        /// <summary>
        /// Created on first read of the property below; assigning null makes the next read build a
        /// fresh collection.
        /// </summary>
        private static AnalysisManagerCollection? _analysisManagerCollection;
        internal static AnalysisManagerCollection AnalysisManagerCollection
        {
            get => _analysisManagerCollection ??= new AnalysisManagerCollection();
            set => _analysisManagerCollection = value;
        }

        /// <summary>Null until something first touches AnalysisManagerCollection.</summary>
        internal static AnalysisManagerCollection? InitializedAnalysisManagerCollection => _analysisManagerCollection;

        /// <summary>
        /// The null! initializer leaves the field null, and the property creates the manager on
        /// first read; code that reads the field directly can still see null.
        /// </summary>
        internal static ObjectEventManager _objectEventManager = null!;
        internal static ObjectEventManager ObjectEventManager
        {
            get => _objectEventManager ??= new ObjectEventManager();
            set => _objectEventManager = value;
        }

        internal static ReportManager _reportManager = null!;
        internal static ReportManager ReportManager
        {
            get => _reportManager ??= new ReportManager();
            set => _reportManager = value;
        }

        internal static ReportTabSettings _reportTabSettings = null!;
        internal static ReportTabSettings ReportTabSettings
        {
            // An unset or null value falls back to the shared ReportTabSettings.Empty rather than
            // to a new instance.
            get => _reportTabSettings ??= ReportTabSettings.Empty;
            set => _reportTabSettings = value;
        }

        internal static SceneElementManager _sceneElementManager = null!;
        internal static SceneElementManager SceneElementManager
        {
            get => _sceneElementManager ??= new SceneElementManager();
            set => _sceneElementManager = value;
        }

        internal static bool CommandLineLogging { get; set; }

        /// <summary>
        /// Archives with a minor version below 6 hold no report tab settings section, so Read
        /// substitutes Empty for them.
        /// </summary>
        private const int ReportTabSettingsMinorVersion = 6;

        /// <summary>
        /// Written as the chunk version; Read rejects any other major version and any minor version
        /// above 8, while lower minors are passed on to the section readers.
        /// </summary>
        private static readonly int _majorVersion = 1;
        private static readonly int _minorVersion = 8;
        private static GlobalSettings _globalSettings = null!;
        internal static GlobalSettings GlobalSettings => _globalSettings ??= new GlobalSettings();

        #region Terrain

        private static TerrainSculptTool? _sculptTool;
        internal static TerrainSculptTool SculptTool => _sculptTool ??= new TerrainSculptTool();

        /// <summary>
        /// Stays null until SculptTool is first read, which lets hide logic stop sculpting without
        /// creating a tool.
        /// </summary>
        internal static TerrainSculptTool? InitializedSculptTool => _sculptTool;

        /// <summary>Platform terrain mesh adapter.</summary>
        internal static Interfaces.ITerrainAdapter? TerrainAdapter { get; set; }
        #endregion

        #region Instance tracking
        internal static void InitializeInstanceTracker() => InstanceTracker.Initialize();
        #endregion

        #region Authentication
        private static AuthService? _authService;
        internal static AuthService AuthService => _authService ??= new AuthService();
        #endregion

        #region Conduit references
        internal static ValueLabelMouseCallback? MouseCallback { get; set; }
        internal static Geolocation.ViewportMapConduit? MapTileViewerConduit { get; set; }
        internal static Geolocation.MapPanMouseCallback? MapPanMouseCallback { get; set; }
        internal static ObjectGripsMouseCallback? ObjectGripsMouseCallback { get; set; }
        internal static RuntimeAnalysisMeshMouseCallback? RuntimeAnalysisMeshMouseCallback { get; set; }
        internal static EmitterSphereMouseCallback? EmitterSphereMouseCallback { get; set; }
        internal static SyrarixDropTarget? DropTarget { get; set; }
        internal static HelperConduit? HelperConduit { get; set; }
        internal static DiagramConduit? DiagramConduit { get; set; }
        internal static SyrarixSelectorConduit? SelectorConduit { get; set; }
        internal static RuntimeAnalysisMeshHandleConduit? RuntimeAnalysisMeshHandleConduit { get; set; }
        internal static EmitterSphereHandleConduit? EmitterSphereHandleConduit { get; set; }
        internal static InspectConduit? InspectConduit { get; set; }
        internal static TerrainConduit? TerrainConduit { get; set; }
        internal static Conduits.VegetationConduit? VegetationConduit { get; set; }
        internal static PointCloudDisplayConduit? PointCloudDisplayConduit { get; set; }

        /// <summary>Empty Guid means no site boundary.</summary>
        internal static System.Guid SiteBoundaryId { get; set; }
        #endregion

        #region Panel visibility
        /// <summary>
        /// The panel starts as hidden until SetSyrarixPanelVisible is called.
        /// </summary>
        internal static BooleanBinding SyrarixPanelVisible { get; } = new BooleanBinding { Active = false };
        internal static bool IsSyrarixPanelVisible => SyrarixPanelVisible.Active;

        /// <summary>Updates <see cref="SyrarixPanelVisible"/> and syncs conduits / drop target.
        /// When hiding the panel, cancels sculpt, deactivates analyses, and disables panel-gated conduits.</summary>
        internal static void SetSyrarixPanelVisible(bool visible)
        {
            // Sculpting is stopped before the flag changes, and through the field, so hiding never
            // creates a tool only to stop it.
            if (!visible)
                _sculptTool?.StopSculpt();

            if (SyrarixPanelVisible.Active != visible)
                SyrarixPanelVisible.Active = visible;

            if (!visible)
                InitializedAnalysisManagerCollection?.DeactivateAnalysesForHiddenPanel();

            // Runs on every call, including when the flag already had the requested value, so
            // conduits are resynced even without a change.
            SyncConduitsForPanelVisibility();
        }

        /// <summary>Enables or disables conduits/drop-target that must not draw when the Syrarix dock tab is hidden.
        /// Runtime analysis mesh and emitter-sphere gripping/hover are additionally gated to the Wind tab.</summary>
        internal static void SyncConduitsForPanelVisibility()
        {
            // Read once, so every conduit below is judged against the same visibility.
            bool panel = IsSyrarixPanelVisible;
            GlobalSettings g = GlobalSettings;

            if (MapTileViewerConduit != null)
                MapTileViewerConduit.Enabled = panel && g.DisplayViewportMap.Active;
            if (HelperConduit != null)
            {
                // Panel activity is stopped before the conduit is disabled.
                if (!panel)
                    HelperConduit.StopPanelActivity();
                HelperConduit.Enabled = panel;
            }

            // Hiding switches the diagram off directly; showing does not re-enable it here but
            // lets GlobalSettings restore its panel-bound viewport state.
            if (!panel)
            {
                DiagramConduit?.SetActive(false);
            }
            else
            {
                g.SyncPanelBoundViewportState();
            }

            SelectorConduit?.RefreshEnabled();

            // Running grip gating here means that hiding the panel also clears the wind grips and
            // their selection.
            RefreshAnalysisGripGating();

            if (InspectConduit != null)
            {
                // The reveal starts only when the conduit is currently disabled, and dismissal
                // only when it is enabled, so repeated syncs do not restart either one.
                if (panel && g.InspectGeometry.Active)
                {
                    if (!InspectConduit.Enabled)
                        InspectConduit.BeginInspectReveal();
                }
                else if (InspectConduit.Enabled)
                {
                    InspectConduit.StartDismiss();
                }
            }

            if (TerrainConduit != null)
                TerrainConduit.Enabled = panel;

            VegetationConduit?.RefreshEnabled();

            PointCloudDisplayConduit?.RefreshEnabled();

            if (MouseCallback != null)
                MouseCallback.Enabled = panel && g.DisplayValueLabel.Active;
            if (MapPanMouseCallback != null)
                MapPanMouseCallback.Enabled = panel && g.MapPanEnabled.Active;
            // This callback is only ever disabled here, never enabled.
            if (!panel && ObjectGripsMouseCallback != null)
                ObjectGripsMouseCallback.Enabled = false;

            if (DropTarget != null)
            {
                // Any drag in progress is cancelled before the drop target stops accepting drops.
                if (!panel)
                    DropTarget.CancelActiveDrag();
                DropTarget.Enable = panel;
            }

            // One redraw after all changes; with no active document nothing is redrawn.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>True when the Wind or Microclimate tab is the active tab.</summary>
        internal static bool IsWindAnalysisTabActive()
        {
            // A null settings object or tab name yields null, which matches neither name, so the
            // method returns false. The comparison is exact and case-sensitive.
            string? tabName = GlobalSettings?.ActiveTabName?.Text;
            return tabName == "Wind" || tabName == "Microclimate";
        }

        internal static void RefreshAnalysisGripGating()
        {
            // Grips need both the panel visible and the Wind or Microclimate tab active; for
            // example, a visible panel on any other tab turns them off.
            bool gripsActive = IsSyrarixPanelVisible && IsWindAnalysisTabActive();

            if (!gripsActive)
            {
                // Selecting Guid.Empty clears the mesh selection; this happens only when a
                // selection exists, and it never creates the manager collection.
                var wm = InitializedAnalysisManagerCollection?.WindManager;
                if (wm is { HasRuntimeAnalysisMeshSelection: true })
                    wm.SelectRuntimeAnalysisMesh(Guid.Empty);
                RuntimeAnalysisMeshHandleConduit?.Clear();
            }

            // Both handle conduits refresh in every case, so they re-enable once the gating allows
            // it.
            RuntimeAnalysisMeshHandleConduit?.RefreshEnabled();
            EmitterSphereHandleConduit?.RefreshEnabled();

            if (RuntimeAnalysisMeshMouseCallback != null)
                RuntimeAnalysisMeshMouseCallback.Enabled = gripsActive;
            if (EmitterSphereMouseCallback != null)
                EmitterSphereMouseCallback.Enabled = gripsActive;
        }
        #endregion

        #region Object selectors
        internal static List<SyrarixSelector> _objectSelectors = null!;
        internal static List<SyrarixSelector> ObjectSelectors { get => _objectSelectors ??= new List<SyrarixSelector>(); set => _objectSelectors = value; }
        /// <summary>
        /// Reads the field rather than the property, so counting returns 0 without creating the
        /// list.
        /// </summary>
        internal static int ObjectSelectorCount { get => _objectSelectors?.Count ?? 0; }
        #endregion

        #region Serialization
        /// <summary>
        /// Saves all dynamic data needed for this document.
        /// </summary>
        /// <param name="archive">Binary archive to serialize into</param>
        /// <returns>True if successful, or False if not.</returns>
        public static bool Write(BinaryArchiveWriter archive)
        {
            // A null archive returns false before anything is written.
            if (archive == null || AnalysisManagerCollection is null)
                return false;

            try
            {
                // The version chunk comes first, followed by five sections in the exact order that
                // Read consumes them.
                archive.Write3dmChunkVersion(_majorVersion, _minorVersion);

                GlobalSettings.Write(archive);
                AnalysisManagerCollection.Write(archive);
                ReportManager.Write(archive);
                SceneElementManager.Write(archive);
                ReportTabSettings.Write(archive);

                // Success is taken from the archive's error flag. After an exception, sections
                // that were already written stay in the archive.
                return !archive.WriteErrorOccured;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads data from an archive and replaces everything in this class with
        /// what is in the archive.
        /// </summary>
        /// <param name="archive">Archive to deserialize from</param>
        /// <returns>True if successful, or False if not.</returns>
        public static bool Read(BinaryArchiveReader archive)
        {
            if (archive == null)
                return false;

            try
            {
                // For example, version 1.8 or 1.5 is accepted, while 1.9 or 2.0 returns false
                // before any state is touched.
                archive.Read3dmChunkVersion(out int major, out int minor);
                if (major != _majorVersion || minor > _minorVersion)
                    return false;

                GlobalSettings.Read(archive);
                // The minor version is passed on so these readers can handle the layouts of older
                // archives.
                AnalysisManagerCollection.Read(archive, minor);
                ReportManager.Read(archive);
                SceneElementManager.Read(archive, minor);
                // For an archive at minor version 5, nothing is read for this section and the
                // settings become Empty.
                ReportTabSettings = minor >= ReportTabSettingsMinorVersion ? ReportTabSettings.Read(archive) : ReportTabSettings.Empty;

                return !archive.ReadErrorOccured;
            }
            catch (Exception)
            {
                // Sections read before the exception have already replaced the current state, so a
                // false result can leave the data partly loaded.
                return false;
            }
        }
        #endregion

        /// <summary>The point-cloud files the last site import fetched; null until one has.</summary>
        internal static List<syrarix.Core.GIS.Providers.PointCloudProviderFile>? UsageAnalysisPointCloudFiles { get; set; }
    }
}
