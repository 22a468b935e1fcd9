/*
 * Groups the plugin's six analysis managers (sunlight, daylight, wind, earthworks, views,
 * stormwater) and fans document, display, archive, licensing and disposal calls out to them. The
 * constructor creates each manager once, and the same instances are held both in a fixed-order
 * list and in named fields. A separate snapshot list holds the managers that were enabled when it
 * was last rebuilt, and the display-override logic depends on it. Archive reading must mirror the
 * write order. After a read, InitializeReadData rebuilds meshes from the ids each manager read.
 */
using System;
using System.Collections.Generic;
using Rhino;
using syrarix.Data;
using syrarix.Utils;
using System.Linq;
using Rhino.UI;
using System.Collections.ObjectModel;
using Rhino.DocObjects;
using syrarix.License;
using Rhino.FileIO;
using syrarix.Data.Interfaces;
using syrarix.Core.Geometry;

namespace syrarix
{


    class AnalysisManagerCollection : IDisposable, IBinarySerializable
    {
        #region Fields
        /// <summary>
        /// Every manager in creation order. Fan-out loops that must reach disabled managers too
        /// iterate this list.
        /// </summary>
        List<AnalysisManager>           _collection;
        /// <summary>
        /// Snapshot of managers whose Enabled was true when last rebuilt. It is only refreshed in
        /// UpdateActiveCollection and DeactivateAnalysesForHiddenPanel, so it can lag behind a
        /// toggle change until one of those runs.
        /// </summary>
        List<AnalysisManager>           _activeCollection;
        SunlightManager                 _sunlightManager;
        DaylightManager                 _daylightManager;
        WindManager                     _windManager;
        EarthworksManager               _earthworksManager;
        ViewsManager                    _viewsManager;
        StormwaterManager               _stormwaterManager;
        #endregion

        #region Properties
        // Analysis types
        internal List<AnalysisManager>  Collection       { get { return _collection; } }
        /// <summary>
        /// Returns the current list object. Rebuilding replaces the list rather than mutating it,
        /// so a caller that kept an earlier reference sees the old snapshot.
        /// </summary>
        internal List<AnalysisManager>  ActiveCollection { get { return _activeCollection; } }
        internal SunlightManager        SunlightManager     { get { return _sunlightManager; } }
        internal DaylightManager        DaylightManager     { get { return _daylightManager; } }
        internal WindManager            WindManager         { get { return _windManager; } }
        /// <summary>
        /// Same object as WindManager, exposed through the microclimate interface.
        /// </summary>
        internal IMicroclimateManager   MicroclimateManager => _windManager;
        internal EarthworksManager      EarthworksManager   { get { return _earthworksManager; } }
        internal ViewsManager           ViewsManager        { get { return _viewsManager; } }
        internal StormwaterManager      StormwaterManager   { get { return _stormwaterManager; } }
        /// <summary>
        /// Wind and stormwater count only while running and not paused. Sunlight counts if either
        /// its simulation or its analysis is running, and daylight counts only through its analysis
        /// flag.
        /// </summary>
        internal bool IsSimulationRunning => (_windManager?.IsSimulationRunning.Active == true && _windManager?.IsPaused.Active != true)
                                          || (_stormwaterManager?.IsSimulationRunning.Active == true &&
                                              _stormwaterManager?.IsPaused.Active != true)
                                          || _sunlightManager?.IsSimulationRunning.Active == true
                                          || _sunlightManager?.IsAnalysisRunning == true
                                          || _daylightManager?.IsAnalysisRunning == true;
        #endregion

        #region Constructors
        internal AnalysisManagerCollection()
        {
            // Each field is assigned inside the initializer, so the list and the named fields
            // refer to the same instances.
            _collection         = new List<AnalysisManager>
            {
                (_sunlightManager     = new SunlightManager()),
                (_daylightManager     = new DaylightManager()),
                (_windManager         = new WindManager()),
                (_earthworksManager   = new EarthworksManager()),
                (_viewsManager        = new ViewsManager()),
                (_stormwaterManager   = new StormwaterManager())
            };
            _activeCollection = new List<AnalysisManager>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Called for one manager after its state changes. The active snapshot is rebuilt first
        /// because the display-override check further down consults it for the other managers.
        /// </summary>
        internal void UpdateActiveCollection(AnalysisManager analysisManager)
        {
            _activeCollection = _collection.Where(e => e.Enabled).ToList();

            List<Guid> refreshSeasonIds = null;
            // Pending flags are only consumed while the manager is enabled. A disabled manager
            // leaves them set, so they are handled on a later call once it is enabled.
            foreach (var kvp in analysisManager)
            {
                BaseMesh baseMesh = kvp.Value;

                // A full geometry change takes precedence and also clears the season flag, because
                // the refresh and BVH replacement already cover it.
                if (analysisManager.Enabled && baseMesh.HasPendingChanges)
                {
                    baseMesh.Refresh();
                    analysisManager.ReplaceInBVH(baseMesh.Id, clearCache: true);
                    baseMesh.HasPendingChanges        = false;
                    baseMesh.HasPendingSeasonChange   = false;
                }
                else if (analysisManager.Enabled && baseMesh.HasPendingSeasonChange)
                {
                    (refreshSeasonIds ??= new List<Guid>()).Add(baseMesh.Id);
                    baseMesh.HasPendingSeasonChange = false;
                }

                // Override display
                if (baseMesh is AnalysisMesh analysisMesh &&
                    analysisManager.UsesAnalysisMeshDisplayOverride)
                {
                    // When this manager is being disabled, the mesh keeps its override if another
                    // active manager that uses overrides still holds the same mesh id. For
                    // example, with sunlight turning off and daylight still enabled on that mesh,
                    // the mesh is skipped and daylight's override stays.
                    if (!analysisManager.Enabled)
                    {
                        bool active = false;
                        foreach (var activeMgr in _activeCollection)
                        {
                            if (!activeMgr.UsesAnalysisMeshDisplayOverride) continue;
                            if (!activeMgr.AnalysisMeshesContainsKey(analysisMesh.Id)) continue;

                            active = true;
                            break;
                        }

                        if (active) continue;
                    }

                    // Passing Enabled applies the override when turning on and removes it when
                    // turning off.
                    analysisMesh.OverrideDisplayAttributes(analysisManager.Enabled);
                }
            }

            if (refreshSeasonIds == null) return;
            foreach (var id in refreshSeasonIds)
            {
                // clearCache is false here, unlike the full refresh above, which passes
                // clearCache: true.
                analysisManager.ApplyActiveTreeSeasonInBVH(id, clearCache: false);
            }
        }

        /// <summary>
        /// Touches only managers in the active snapshot that use mesh display overrides. Disabled
        /// managers' meshes are left as they are.
        /// </summary>
        internal void OverrideDisplayAttributes(bool enable)
        {
            foreach (AnalysisManager analysisManager in _activeCollection)
            {
                if (!analysisManager.UsesAnalysisMeshDisplayOverride) continue;

                foreach (var analysisMesh in analysisManager.AnalysisMeshes)
                {
                    analysisMesh.OverrideDisplayAttributes(enable);
                }
            }
        }

        internal void DeactivateAnalysesForHiddenPanel()
        {
            // Queued work and conduits are shut down for every manager, enabled or not, before any
            // toggle is switched off.
            foreach (var analysisManager in _collection)
            {
                analysisManager.CancelQueuedAnalysisWork();
                analysisManager.DisableAnalysisConduitForHiddenPanel();
            }
            _sunlightManager.CancelSeasonalAnalysis();

            // The microclimate toggle is turned off separately because it lives on the wind
            // manager alongside its main Toggle.
            SetInactive(_sunlightManager.Toggle);
            SetInactive(_daylightManager.Toggle);
            SetInactive(_windManager.MicroclimateToggle);
            SetInactive(_windManager.Toggle);
            SetInactive(_earthworksManager.Toggle);
            SetInactive(_viewsManager.Toggle);
            SetInactive(_stormwaterManager.Toggle);

            // The snapshot is rebuilt after the toggles are cleared so that it reflects the
            // deactivated state.
            _activeCollection = _collection.Where(e => e.Enabled).ToList();
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Writes only when the binding is currently on, so an already-off binding is not assigned
        /// again.
        /// </summary>
        private static void SetInactive(BooleanBinding binding)
        {
            if (binding.Active) binding.Active = false;
        }

        internal void RevertToDocMesh(Guid id)
        {
            // Sent to every manager regardless of Enabled.
            foreach (var analysisManager in _collection) analysisManager.RevertToDocMesh(id);
        }

        // Propagates a mesh-geometry change to every analysis manager.
        internal void NotifyGeneratedMeshChanged(Guid id, CoreMesh mesh)
        {
            foreach (var analysisManager in _collection) analysisManager.NotifyGeneratedMeshChanged(id, mesh);
        }

        internal void NotifyOpticalPropertiesChanged(Guid id)
        {
            // Wraps the single id in a one-element array and reuses the list overload.
            NotifyOpticalPropertiesChanged(new[] { id });
        }

        internal void NotifyOpticalPropertiesChanged(IReadOnlyList<Guid> ids)
        {
            // A null or empty list returns before any manager is touched.
            if (ids == null || ids.Count == 0) return;

            foreach (var analysisManager in _collection)
            {
                analysisManager.RefreshObjectOpticalProperties(ids);
            }
        }

        internal void FlushPendingOpticalPropertiesRefresh()
        {
            foreach (var analysisManager in _collection)
            {
                analysisManager.FlushPendingOpticalPropertiesRefresh();
            }
        }

        /// <summary>
        /// Reads each manager's Enabled directly instead of using the snapshot, so the answer
        /// follows the live toggle state. Guid.Empty is always false.
        /// </summary>
        internal bool IsActiveAnalysisMesh(Guid id)
        {
            if (id == Guid.Empty) return false;

            foreach (var analysisManager in _collection)
            {
                if (!analysisManager.Enabled) continue;
                if (!analysisManager.AnalysisMeshesContainsKey(id)) continue;

                return true;
            }

            return false;
        }
        #endregion

        #region Archive
        /// <summary>
        /// Fixed block order: sunlight, daylight, wind, earthworks, views, stormwater. Read must
        /// consume the blocks in exactly this sequence.
        /// </summary>
        public void Write(BinaryArchiveWriter archive)
        {
            _sunlightManager.      Write(archive);
            _daylightManager.      Write(archive);
            _windManager.          Write(archive);
            _earthworksManager.    Write(archive);
            _viewsManager.         Write(archive);
            _stormwaterManager.    Write(archive);
        }
        public void Read(BinaryArchiveReader archive)
        {
            // Minor version 0 means the daylight block is not read, as for files written before
            // that block existed.
            Read(archive, 0);
        }
        public void Read(BinaryArchiveReader archive, int minorVersion)
        {
            _sunlightManager   .Read(archive);

            // Older files leave Daylight at its default state rather than reading a block
            // that never got written.
            if (minorVersion >= 2) _daylightManager.Read(archive);

            _windManager       .Read(archive);
            _earthworksManager .Read(archive);
            _viewsManager      .Read(archive);
            _stormwaterManager .Read(archive);
        }
        public void InitializeReadData()
        {
            // Sums the id counts across all managers. When the total is zero, the method returns
            // before showing the meter, so no manager's InitializeReadData runs and no redraw
            // happens.
            int total = _collection.Sum(c => c.ReadIdsCount);

            if (total == 0) return;

            int   count         = 0;
            int   invokeCount   = -1;

            StatusBar.ShowProgressMeter(0, 100, "Processing", true, false);
            try
            {
                foreach (AnalysisManager am in _collection)
                {
                    // When the read id data was empty, it would return 'null'
                    if (am.ReadIds != null)
                    {
                        foreach (var kvp in am.ReadIds)
                        {
                            // Only BaseMesh and AnalysisMesh keys produce meshes. Ids under any
                            // other key type are skipped and do not advance the progress count.
                            if (kvp.Key == typeof(BaseMesh))
                            {
                                foreach (Guid id in kvp.Value)
                                {
                                    try
                                    {
                                        // A failure to build or add one mesh is swallowed so the
                                        // remaining ids still load. Progress advances either way,
                                        // so the meter still reaches the total.
                                        am.Add(new BaseMesh(id), false);
                                    }
                                    catch { }

                                    ExtensionMethods.StatusBarUpdatePercentage(count, total, ref invokeCount, "Processing", "");
                                    count++;
                                }
                            }
                            else if (kvp.Key == typeof(AnalysisMesh))
                            {
                                foreach (Guid id in kvp.Value)
                                {
                                    try
                                        {
                                            // Analysis meshes are rebuilt with the owning
                                            // manager's current Spacing.
                                            am.Add(new AnalysisMesh(id, am.Spacing), false);
                                        }
                                    catch
                                    {
                                    }

                                    ExtensionMethods.StatusBarUpdatePercentage(count, total, ref invokeCount, "Processing", "");
                                    count++;
                                }
                            }
                        }
                    }

                    // Called for every manager, including those whose ReadIds was null.
                    am.InitializeReadData();
                }
            }
            finally
            {
                // Runs even if a manager throws, so the progress meter does not stay on screen.
                StatusBar.HideProgressMeter();
                StatusBar.ClearMessagePane();
            }

            RhinoDoc.ActiveDoc.RedrawFast();
        }
        #endregion

        #region Feature state
        /// <summary>
        /// Each manager's feature flag comes from the license under its own FeatureName. The
        /// microclimate flag on the wind manager is set separately.
        /// </summary>
        internal void SetFeatureState(LicenseData license)
        {
            foreach (var am in _collection) am.Feature.Active = license.HasFeature(am.FeatureName);
            _windManager.MicroclimateFeature.Active = license.HasFeature(FeatureName.Microclimate);

            StopRestrictedAnalyses(license);
        }

        internal void ClearFeatureState()
        {
            // Clears all feature flags, and the null license passed below switches every
            // restricted toggle off.
            foreach (var am in _collection) am.Feature.Active = false;
            _windManager.MicroclimateFeature.Active = false;

            StopRestrictedAnalyses(null);
        }

        private void StopRestrictedAnalyses(LicenseData license)
        {
            // A null license means logged out — every restricted analysis stops. Otherwise an
            // analysis stops whenever the organization blocks it.
            void StopIfBlocked(FeatureName feature, BooleanBinding toggle)
            {
                if (license == null || license.IsBlockedByOrganization(feature))
                    toggle.Active = false;
            }

            // Only an organization block or a null license switches a toggle off. For example, a
            // license that lacks Views but does not block it sets the Views feature flag to false
            // and leaves the Views toggle unchanged.
            StopIfBlocked(FeatureName.Sunlight, _sunlightManager.Toggle);
            StopIfBlocked(FeatureName.Daylight, _daylightManager.Toggle);
            StopIfBlocked(FeatureName.Wind, _windManager.Toggle);
            StopIfBlocked(FeatureName.Microclimate, _windManager.MicroclimateToggle);
            StopIfBlocked(FeatureName.Earthworks, _earthworksManager.Toggle);
            StopIfBlocked(FeatureName.Views, _viewsManager.Toggle);
            StopIfBlocked(FeatureName.Stormwater, _stormwaterManager.Toggle);
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Disposes all six managers but leaves both lists holding the disposed instances.
        /// </summary>
        public void Dispose()
        {
            foreach (var am in _collection)
            {
                am.Dispose();
            }
        }
        #endregion
    }
}
