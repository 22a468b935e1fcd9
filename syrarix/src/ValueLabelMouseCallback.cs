/*
 * Builds the hover value label for Rhino document views. Each mouse move records the view serial
 * and cursor point and asks the scheduler for a refresh; the later UpdateLabel call casts a ray
 * through that point to decide what to show. Inspect mode is tried first, against a cached raycast
 * scene that document events mark dirty. Otherwise the wind overlay and the microclimate surface
 * temperature are tried, then enabled analysis managers and the terrain compete for the nearest
 * hit. The winning hit is formatted by manager type into a TextDot, and GetValueLabelScreenPoint
 * lifts the drawn label above the cursor by an amount scaled by DPI and line count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Point = System.Drawing.Point;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using syrarix.Data;
using Eto.Wpf.Forms.Controls;
using Rhino;
using syrarix.Core.Geometry;
using syrarix.UI.Core;
using Rhino.Commands;

namespace syrarix
{
    /// <summary>
    /// Mouse events only record cursor state here; hit testing runs later in UpdateLabel, so
    /// everything shared between those calls is kept in the fields below.
    /// </summary>
    internal class ValueLabelMouseCallback : MouseCallback
    {
        /// <summary>
        /// Offsets in unscaled pixels used by GetValueLabelYOffset: the base lift, the extra gap
        /// from the cursor, and the height of each additional label line.
        /// </summary>
        private const int ValueLabelBaseYOffset = 10;
        private const int ValueLabelCursorGap = 4;
        private const int ValueLabelLineHeight = 16;
        /// <summary>
        /// Fixed texts shown in place of a value: a back face with double-sided analysis off, a
        /// point inside an excluded area, and an inspected object that no enabled manager owns.
        /// </summary>
        private const string InactiveBackFaceLabel = "Back face inactive";
        private const string ExcludedFromAnalysisLabel = "Excluded from analysis";
        private const string NotPartOfAnalysisLabel = "Not part of the analysis";
        /// <summary>
        /// Texture pixels whose red, green and blue channels are all at or below this value count
        /// as excluded area in IsExcludedAnalysisArea; an empty colour does not count.
        /// </summary>
        private const int ExcludedPixelMaxChannel = 8;

        /// <summary>
        /// Current label, or null when nothing is shown; SetValueLabel replaces the whole object
        /// rather than editing it.
        /// </summary>
        public TextDot ValueLabel { get; private set; }
        /// <summary>
        /// True only while the shown label came from the terrain hit; it is reset at the start of
        /// each intersection pass and by ResetLabel.
        /// </summary>
        internal bool IsTerrainValueLabel { get; private set; }
        public Point ScreenPoint => _lastViewportPoint;
        private Point _lastViewportPoint = Point.Empty; // Kept for per-frame label updates outside MouseCallback event scopes.
        /// <summary>
        /// Starts from the pinned daylight query point when there is one, otherwise from the last
        /// cursor point. It moves that point up by the line-count offset plus any avoidance offset
        /// from the runtime mesh handle conduit, which is 0 when that conduit is null. Example: a
        /// two-line label at scale 1 is lifted 10 + 4 + 8 = 22 pixels plus the avoidance amount.
        /// </summary>
        public Point GetValueLabelScreenPoint(float dpiScale)
        {
            int yOffset = GetValueLabelYOffset(ValueLabel?.Text, dpiScale);
            yOffset += SyrarixData.RuntimeAnalysisMeshHandleConduit?.GetValueLabelAvoidanceYOffset(dpiScale) ?? 0;
            Point point = _valueLabelScreenPoint ?? _lastViewportPoint;
            return new Point(point.X, point.Y - yOffset);
        }
        public RhinoView LastView => _lastView;
        /// <summary>
        /// Resolved from the stored serial on every access, so a closed view is not held by
        /// reference; callers check the result for null.
        /// </summary>
        private RhinoView _lastView => RhinoView.FromRuntimeSerialNumber(_lastViewSerial);
        /// <summary>
        /// Screen point pinned by a matching published daylight query; null means the label follows
        /// _lastViewportPoint. SetValueLabel clears it, so callers assign it after calling
        /// SetValueLabel.
        /// </summary>
        private Point? _valueLabelScreenPoint;
        /// <summary>
        /// Reused buffer for the active clip planes. GetActiveClipPlanes refills it before each hit
        /// test, and IsWindAnalysisOverlayFrontMost reads whatever was last filled in.
        /// </summary>
        private readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new List<DisplayClipPlaneEquation>(6);
        private uint _lastViewSerial;
        /// <summary>
        /// Wind label target from the last overlay pick. A probe index of -1 and an Unset point
        /// mean there is no target; ClearCachedWindLabelTarget resets all three fields together.
        /// </summary>
        private WindManager _cachedWindManager;
        private int _cachedWindProbeIndex = -1;
        private Point3d _cachedWindHitPoint = Point3d.Unset;
        /// <summary>
        /// Raycast scene for inspect mode, plus the serial of the document it was built from.
        /// </summary>
        private ViewportOptixRaycastScene _inspectRaycastScene;
        private uint _inspectSceneDocSerial;
        /// <summary>
        /// Int flags so they can be used with Volatile and Interlocked: the dirty flag is 1 after a
        /// document change, and the hooked flag is 1 while the handlers are subscribed.
        /// </summary>
        private int _inspectSceneDirty;
        private int _inspectSceneEventsHooked;

        /// <summary>
        /// Views outside a document's own view list, and page layout views, drop the label and the
        /// wind target. A redraw is requested only if a label was actually visible.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            if (!IsDocumentView(e.View) || e.View is RhinoPageView)
            {
                ClearCachedWindLabelTarget();
                if (ValueLabel != null)
                {
                    ValueLabel = null;
                    syrarix.Utils.AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
                }

                return;
            }

            // Read before SetMousePosition so a move into another view can be detected and the
            // overlay redrawn. A value of 0 means no earlier view, so the first move only requests
            // a label refresh.
            var previousViewSerial = _lastViewSerial;
            SetMousePosition(e.View, e.ViewportPoint);
            syrarix.Utils.AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
            if (previousViewSerial != 0 && previousViewSerial != _lastViewSerial)
                syrarix.Utils.AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        /// <summary>
        /// A null view stores serial 0.
        /// </summary>
        internal void SetMousePosition(RhinoView view, Point point)
        {
            _lastViewSerial = view?.RuntimeSerialNumber ?? 0;
            _lastViewportPoint = point;
        }

        /// <summary>
        /// Entry point for the per-frame refresh. Everything is cleared when the recorded view is
        /// gone or has no document, because PerformIntersection dereferences both.
        /// </summary>
        public void UpdateLabel()
        {
            if (_lastView == null || _lastView.Document == null)
            {
                ResetLabel();
                return;
            }

            PerformIntersection();
        }

        /// <summary>
        /// Re-reads the value at the cached wind probe without casting a new ray, and keeps the
        /// label anchored at the cached world point. The label is dropped if clip planes now hide
        /// that point. It is left unchanged if the probe lookup fails.
        /// </summary>
        public void RefreshCachedDynamicLabel()
        {
            if (_cachedWindManager == null || _cachedWindProbeIndex < 0 ||
                _cachedWindHitPoint == Point3d.Unset || _lastView == null || _lastView.Document == null)
            {
                return;
            }

            DisplayClipPlaneProvider.GetActiveClipPlanes(_lastView.Document,
                _lastView.ActiveViewport, _clipPlaneScratch);
            if (!DisplayClipPlaneProvider.IsPointVisible(_cachedWindHitPoint, _clipPlaneScratch))
            {
                ResetLabel();
                return;
            }

            if (_cachedWindManager.TryGetWindValueLabelAtProbeIndex(_cachedWindProbeIndex, out string cachedInfo))
                SetValueLabel(cachedInfo, _cachedWindHitPoint);
        }

        /// <summary>
        /// Picks one label per call in priority order: inspect mode, the wind overlay, the context
        /// surface temperature, then the nearer of the terrain hit and the analysis manager hits.
        /// Early returns that skip SetValueLabel keep the previous label.
        /// </summary>
        private void PerformIntersection()
        {
            var managers = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            // While any enabled analysis is running, the label is left as it is. Outside inspect
            // mode a running daylight analysis is tolerated, because its published hover data can
            // still be read.
            if (IsAnyActiveAnalysisPipelineBusy(!SyrarixData.GlobalSettings.InspectGeometry.Active))
                return;

            IsTerrainValueLabel = false;
            // Ray through the cursor. It is replaced below by a matching published daylight
            // query's ray, so that hits and the label follow that query.
            Line frustumLine = _lastView.ActiveViewport.ClientToWorld(_lastViewportPoint);
            DisplayClipPlaneProvider.GetActiveClipPlanes(_lastView.Document,
                _lastView.ActiveViewport, _clipPlaneScratch);

            bool inspectActive = SyrarixData.GlobalSettings.InspectGeometry.Active &&
                (SyrarixData.InspectConduit?.Enabled ?? false);
            if (inspectActive)
            {
                ClearCachedWindLabelTarget();
                // No hit testing while the inspect animation plays, so the previous label stays.
                if (SyrarixData.InspectConduit.IsAnimating)
                    return;

                string inspectInfo = string.Empty;
                Point3d inspectPoint = Point3d.Unset;
                // A miss keeps the empty text and the Unset point, so SetValueLabel clears the
                // label. A hit on an object that no enabled manager owns shows the
                // not-part-of-analysis text.
                if (TryHitInspectScene(_lastView, _lastViewportPoint, _clipPlaneScratch, out Guid objectId, out inspectPoint))
                {
                    if (TryGetInspectOwner(objectId, out AnalysisManager owner))
                        inspectInfo = FormatInspectObjectLabel(owner, objectId);
                    else
                        inspectInfo = NotPartOfAnalysisLabel;
                }

                SetValueLabel(inspectInfo, inspectPoint);
                return;
            }

            // Outside inspect mode the raycast scene and its document handlers are released, so
            // the next inspect hover rebuilds the scene from scratch.
            ReleaseInspectRaycastScene();
            WindManager windManager = SyrarixData.AnalysisManagerCollection?.WindManager;
            // In streamlines mode both wind-specific paths are skipped, and the wind manager
            // competes below like any other manager.
            if (windManager != null && windManager.Enabled && !windManager.StreamlinesMode.Active)
            {
                if (TryFormatWindAnalysisOverlayLabel(windManager, out Point3d windPoint, out string windInfo))
                {
                    SetValueLabel(windInfo, windPoint);
                    return;
                }

                if (TryFormatContextSurfaceTemperatureLabel(windManager, frustumLine, out Point3d surfacePoint, out string surfaceInfo))
                {
                    SetValueLabel(surfaceInfo, surfacePoint);
                    return;
                }
            }

            // tfar starts at float.MaxValue so that the first real hit always wins the nearest-hit
            // comparison.
            RayHit closestHit = new RayHit { hit = false, tfar = float.MaxValue };
            AnalysisManager closestManager = null;
            string closestInfo = null;
            // The display mode is passed to every hit test so that wireframe views are tested
            // differently from shaded ones.
            bool wireframe = AnalysisViewportHitTester.IsWireframeDisplayMode(_lastView?.ActiveViewport?.DisplayMode);
            Point terrainScreenPoint = _lastViewportPoint;
            Point? labelScreenPoint = null;
            DaylightManager daylightManager = SyrarixData.AnalysisManagerCollection?.DaylightManager;
            RayHit daylightHit = new RayHit { hit = false, tfar = float.MaxValue };
            string daylightInfo = null;
            DaylightHoverQuery daylightQuery = null;
            // Published daylight hover data is used only when the daylight manager is enabled and
            // in the active collection; TryGetPublishedHover fills the hit, text and query.
            bool usePublishedDaylight = daylightManager != null && daylightManager.Enabled &&
                managers?.Contains(daylightManager) == true &&
                daylightManager.TryGetPublishedHover(frustumLine, _lastView.ActiveViewport.Id, _lastViewportPoint,
                    wireframe, _clipPlaneScratch, out daylightHit, out daylightInfo, out daylightQuery);

            if (usePublishedDaylight)
            {
                // The query is kept only if its own screen point, projected again, still matches
                // the current viewport, display mode and clip planes. In that case its ray and
                // screen point replace the cursor's, so terrain and the label use the same
                // position. Otherwise the published result is discarded and daylight is ray cast
                // like any other manager.
                if (daylightQuery != null && daylightQuery.Matches(
                        _lastView.ActiveViewport.ClientToWorld(daylightQuery.ScreenPoint),
                        _lastView.ActiveViewport.Id, wireframe, _clipPlaneScratch))
                {
                    frustumLine = daylightQuery.Line;
                    terrainScreenPoint = daylightQuery.ScreenPoint;
                    labelScreenPoint = daylightQuery.ScreenPoint;
                }
                else
                {
                    daylightHit = new RayHit { hit = false, tfar = float.MaxValue };
                    daylightInfo = null;
                    usePublishedDaylight = false;
                }
            }

            if (managers != null)
            {
                foreach (AnalysisManager manager in managers)
                {
                    if (!manager.Enabled)
                        continue;

                    string info = null;
                    RayHit hit;
                    // Daylight reuses the published hit and its preformatted text. Other managers
                    // get a fresh ray test with null text, which is formatted after the nearest
                    // hit is known.
                    if (usePublishedDaylight && ReferenceEquals(manager, daylightManager))
                    {
                        hit = daylightHit;
                        info = daylightInfo;
                    }
                    else
                    {
                        hit = AnalysisViewportHitTester.IntersectVisibleHit(manager, frustumLine, wireframe, _clipPlaneScratch, false);
                    }

                    // Strict less-than keeps the manager that comes earlier in the collection when
                    // two hits lie at equal distance.
                    if (hit.hit && hit.tfar < closestHit.tfar)
                    {
                        closestHit = hit;
                        closestManager = manager;
                        closestInfo = info;
                    }
                }
            }

            Point3d hitPoint = Point3d.Unset;
            string valueInfo = string.Empty;
            ClearCachedWindLabelTarget();
            // Terrain uses its own camera ray from the same screen point. The comparison is
            // therefore made by world distance from that ray's origin to each hit, not by tfar.
            Line cameraRay = TerrainSculptTool.CameraRay(_lastView.ActiveViewport, terrainScreenPoint);
            SculptHit terrainHit = default;
            TerrainAnalysisMode terrainMode = default;
            if (SyrarixData.TerrainConduit?.TryHitAnalysis(cameraRay, _clipPlaneScratch, out terrainHit, out terrainMode) ?? false)
            {
                // Terrain wins when there is no analysis hit or when it is closer. The pinned
                // daylight screen point, if any, is assigned again after SetValueLabel has cleared
                // it.
                if (!closestHit.hit ||
                    terrainHit.Distance < cameraRay.From.DistanceTo(AnalysisViewportHitTester.GetHitPoint(frustumLine, closestHit)))
                {
                    SculptPoint terrainPoint = terrainHit.Point;
                    IsTerrainValueLabel = true;
                    SetValueLabel(FormatTerrainValue(terrainHit, terrainMode, _lastView.Document),
                        new Point3d(terrainPoint.X, terrainPoint.Y, terrainPoint.Z));
                    _valueLabelScreenPoint = labelScreenPoint;
                    return;
                }
            }

            if (closestHit.hit && closestManager != null)
            {
                hitPoint = AnalysisViewportHitTester.GetHitPoint(frustumLine, closestHit);
                // Sunlight has three cases: dual shadow colours when shadow mode and multiple
                // colours mode are both on, a single shadow value when only shadow mode is on, and
                // the sunlight value otherwise. Each case first converts the face hit to texture
                // UV. A back face with double-sided analysis off shows the inactive text.
                if (closestManager is SunlightManager sunlight)
                {
                    if (sunlight.ShadowMode.Active && sunlight.MultipleColorsMode.Active)
                    {
                        // If the mesh lookup fails here, valueInfo stays empty and the label is
                        // cleared.
                        if (closestManager.TryGetAnalysisEngineMesh(closestHit.meshId, out AnalysisMesh dualMesh))
                        {
                            dualMesh.CoreMesh.GetUVAtFace(closestHit.faceId, closestHit.u, closestHit.v, out float u, out float v);
                            var (backSide, inactive) = GetSunlightBackFaceState(sunlight, dualMesh, closestHit.faceId, -frustumLine.Direction);
                            valueInfo = inactive ? InactiveBackFaceLabel : GetDualShadowHoverLabel(sunlight, dualMesh, u, v, backSide);
                        }
                    }
                    else if (sunlight.ShadowMode.Active && closestManager.TryGetAnalysisEngineMesh(closestHit.meshId, out AnalysisMesh shadowMesh))
                    {
                        shadowMesh.CoreMesh.GetUVAtFace(closestHit.faceId, closestHit.u, closestHit.v, out float u, out float v);
                        var (backSide, inactive) = GetSunlightBackFaceState(sunlight, shadowMesh, closestHit.faceId, -frustumLine.Direction);
                        valueInfo = inactive ? InactiveBackFaceLabel : GetShadowHoverLabel(sunlight, shadowMesh, u, v, backSide);
                    }
                    else if (closestManager.TryGetAnalysisEngineMesh(closestHit.meshId, out AnalysisMesh sunlightMesh))
                    {
                        sunlightMesh.CoreMesh.GetUVAtFace(closestHit.faceId, closestHit.u, closestHit.v, out float u, out float v);
                        var (backSide, inactive) = GetSunlightBackFaceState(sunlight, sunlightMesh, closestHit.faceId, -frustumLine.Direction);
                        valueInfo = inactive ? InactiveBackFaceLabel : GetSunlightHoverLabel(sunlight, sunlightMesh, u, v, backSide);
                    }
                }
                else if (closestManager is EarthworksManager earthworks)
                {
                    if (closestManager.TryGetAnalysisEngineMesh(closestHit.meshId, out AnalysisMesh earthworksMesh))
                    {
                        earthworksMesh.CoreMesh.GetUVAtFace(closestHit.faceId, closestHit.u, closestHit.v, out float u, out float v);
                        valueInfo = earthworks.LookupEarthworksValueAtUV(earthworksMesh, u, v);
                    }
                }
                else if (closestManager is DaylightManager daylight)
                {
                    // Published daylight text is preferred. It is null for a ray-cast daylight
                    // hit, which is formatted here instead.
                    valueInfo = closestInfo ?? FormatDaylightHit(daylight, closestHit, -frustumLine.Direction);
                }
                else if (closestManager is ViewsManager views)
                {
                    if (closestManager.TryGetAnalysisEngineMesh(closestHit.meshId, out AnalysisMesh viewsMesh))
                    {
                        viewsMesh.CoreMesh.GetUVAtFace(closestHit.faceId, closestHit.u, closestHit.v, out float u, out float v);
                        var (backSide, inactive) = GetViewsBackFaceState(views, viewsMesh, closestHit.faceId, -frustumLine.Direction);
                        valueInfo = inactive ? InactiveBackFaceLabel : views.LookupViewsValueAtUV(viewsMesh, u, v, backSide);
                    }
                }
                else if (closestManager is StormwaterManager stormwater)
                {
                    // Stormwater is looked up by the world hit point rather than by texture UV.
                    valueInfo = stormwater.LookupStormwaterValue(hitPoint);
                }
            }

            // A manager type not matched above leaves valueInfo empty, which clears the label. The
            // daylight screen point is assigned again because SetValueLabel reset it.
            SetValueLabel(valueInfo, hitPoint);
            _valueLabelScreenPoint = labelScreenPoint;
        }

        /// <summary>
        /// Picks the wind runtime mesh under the cursor. The pick only counts while a mesh drag is
        /// in progress, or when that mesh is the front-most wind analysis hit on the cursor ray.
        /// The cached target is cleared first, then set again whenever the lookup reports a probe
        /// index of 0 or more, whatever this method returns.
        /// </summary>
        private bool TryFormatWindAnalysisOverlayLabel(WindManager windManager, out Point3d hitPoint, out string info)
        {
            hitPoint = Point3d.Unset;
            info = string.Empty;
            ClearCachedWindLabelTarget();
            RhinoViewport viewport = _lastView?.ActiveViewport;
            if (viewport == null)
                return false;

            // An empty mesh id or an invalid point counts as no pick, even when the pick call
            // reports success.
            if (!windManager.TryPickRuntimeAnalysisMesh(viewport, _lastViewportPoint, out Guid meshId, out double _, out hitPoint) ||
                meshId == Guid.Empty || !hitPoint.IsValid)
            {
                return false;
            }

            if (!(SyrarixData.RuntimeAnalysisMeshMouseCallback?.IsDraggingAnalysisMesh ?? false) &&
                !IsWindAnalysisOverlayFrontMost(windManager, meshId))
            {
                return false;
            }

            // When the lookup fails but still reports a probe, the text already shown is kept
            // instead of blanking the label; otherwise the lookup's own text is used.
            if (!windManager.TryGetWindValueLabelAtWorldPoint(hitPoint, out int probeIndex, out info) &&
                probeIndex >= 0 && ValueLabel != null)
            {
                info = ValueLabel.Text;
            }

            if (probeIndex >= 0)
            {
                _cachedWindManager = windManager;
                _cachedWindProbeIndex = probeIndex;
                _cachedWindHitPoint = hitPoint;
            }

            // Empty text or the literal N/A counts as no label, matching the rule in
            // SetValueLabel.
            return !string.IsNullOrEmpty(info) && info != "N/A";
        }

        /// <summary>
        /// Works only while the microclimate toggle is on. It reports a material surface
        /// temperature for surfaces hit through the wind manager that are not its analysis-engine
        /// meshes.
        /// </summary>
        private bool TryFormatContextSurfaceTemperatureLabel(WindManager windManager, Line frustumLine, out Point3d hitPoint, out string info)
        {
            hitPoint = Point3d.Unset;
            info = string.Empty;
            if (!windManager.MicroclimateToggle.Active)
                return false;

            RayHit hit = AnalysisViewportHitTester.IntersectVisibleHit(windManager, frustumLine, false, _clipPlaneScratch, false);
            // A hit on one of the manager's analysis-engine meshes is rejected here; those values
            // come from the overlay path or from the general manager loop.
            if (!hit.hit || windManager.TryGetAnalysisEngineMesh(hit.meshId, out AnalysisMesh _))
                return false;

            hitPoint = AnalysisViewportHitTester.GetHitPoint(frustumLine, hit);
            if (!hitPoint.IsValid)
                return false;

            if (!windManager.TryGetHoverSurfaceTemperature(hitPoint, hit.meshId, hit.faceId, -frustumLine.Direction,
                    out double temperature, out string materialName))
            {
                return false;
            }

            info = WindManager.FormatMaterialSurfaceTemperature(materialName, temperature);
            return true;
        }

        /// <summary>
        /// Casts the cursor ray again against the wind manager with the current display mode and
        /// compares the front mesh's Id to the picked one. An invalid ray counts as not front-most.
        /// It uses the clip planes filled in earlier by PerformIntersection.
        /// </summary>
        private bool IsWindAnalysisOverlayFrontMost(WindManager windManager, Guid analysisMeshId)
        {
            Line frustumLine = _lastView.ActiveViewport.ClientToWorld(_lastViewportPoint);
            if (!frustumLine.IsValid)
                return false;

            bool wireframe = AnalysisViewportHitTester.IsWireframeDisplayMode(_lastView.ActiveViewport.DisplayMode);
            return AnalysisViewportHitTester.TryGetFrontAnalysisHit(windManager, frustumLine, wireframe, _clipPlaneScratch,
                       out AnalysisMesh frontMesh, out RayHit _, out Point3d _) &&
                   frontMesh.Id == analysisMeshId;
        }

        /// <summary>
        /// Returns which side of the results to read and whether the face is inactive. Front hits
        /// and single-sided meshes read front results. A back-face hit with double-sided analysis
        /// off is inactive. With it on, back results are read only when the mesh has them.
        /// </summary>
        private static (bool useBackResults, bool inactive) GetSunlightBackFaceState(SunlightManager manager, AnalysisMesh mesh, uint faceId, Vector3d rayDirection)
        {
            if (manager == null || mesh == null || !mesh.SupportsTwoSidedResults)
                return (false, false);
            if (!mesh.IsBackFaceHit(faceId, rayDirection))
                return (false, false);
            if (!manager.DoubleSidedAnalysis.Active)
                return (false, true);
            return (mesh.HasBackResults, false);
        }

        /// <summary>
        /// The back-side latent map is used when requested and present, otherwise the front one.
        /// With a latent map the value comes from a UV lookup; without one it is read from the
        /// texture colour. The same map feeds the excluded-area check.
        /// </summary>
        private static string GetSunlightHoverLabel(SunlightManager manager, AnalysisMesh mesh, float u, float v, bool backSide)
        {
            float[] latentMap = backSide && mesh.BackLatentMap != null ? mesh.BackLatentMap : mesh.LatentMap;
            string info = latentMap != null
                ? manager.LookupSunlightValueAtUV(mesh, u, v, backSide)
                : manager.LookupSunlightValue(mesh.EvaluateUVTextureColorAt(u, v));
            return WithExcludedAnalysisFallback(info, mesh, u, v, latentMap);
        }

        /// <summary>
        /// Picks the latent map by the same back-side rule as the sunlight label, for the
        /// excluded-area fallback only.
        /// </summary>
        private static string GetShadowHoverLabel(SunlightManager manager, AnalysisMesh mesh, float u, float v, bool backSide)
        {
            float[] latentMap = backSide && mesh.BackLatentMap != null ? mesh.BackLatentMap : mesh.LatentMap;
            return WithExcludedAnalysisFallback(manager.LookupShadowValueAtUV(mesh, u, v, backSide), mesh, u, v, latentMap);
        }

        /// <summary>
        /// Both the morning and the afternoon maps are passed, so a NaN in either one marks the
        /// point as excluded when the lookup returns no text.
        /// </summary>
        private static string GetDualShadowHoverLabel(SunlightManager manager, AnalysisMesh mesh, float u, float v, bool backSide)
        {
            float[] morningMap = backSide && mesh.BackMorningShadowMap != null ? mesh.BackMorningShadowMap : mesh.MorningShadowMap;
            float[] afternoonMap = backSide && mesh.BackAfternoonShadowMap != null ? mesh.BackAfternoonShadowMap : mesh.AfternoonShadowMap;
            return WithExcludedAnalysisFallback(manager.LookupDualShadowValueAtUV(mesh, u, v, backSide), mesh, u, v, morningMap, afternoonMap);
        }

        /// <summary>
        /// Same rules as GetSunlightBackFaceState, keyed on the daylight manager's double-sided
        /// toggle.
        /// </summary>
        private static (bool useBackResults, bool inactive) GetDaylightBackFaceState(DaylightManager manager, AnalysisMesh mesh, uint faceId, Vector3d rayDirection)
        {
            if (manager == null || mesh == null || !mesh.SupportsTwoSidedResults)
                return (false, false);
            if (!mesh.IsBackFaceHit(faceId, rayDirection))
                return (false, false);
            if (!manager.DoubleSidedAnalysis.Active)
                return (false, true);
            return (mesh.HasBackResults, false);
        }

        /// <summary>
        /// Same rules as GetSunlightBackFaceState, keyed on the views manager's double-sided
        /// toggle.
        /// </summary>
        private static (bool useBackResults, bool inactive) GetViewsBackFaceState(ViewsManager manager, AnalysisMesh mesh, uint faceId, Vector3d rayDirection)
        {
            if (manager == null || mesh == null || !mesh.SupportsTwoSidedResults)
                return (false, false);
            if (!mesh.IsBackFaceHit(faceId, rayDirection))
                return (false, false);
            if (!manager.DoubleSidedAnalysis.Active)
                return (false, true);
            return (mesh.HasBackResults, false);
        }

        /// <summary>
        /// Formats daylight hits that had no published text. A miss, or a mesh not owned by this
        /// manager, gives empty text, which clears the label.
        /// </summary>
        internal static string FormatDaylightHit(DaylightManager manager, RayHit hit, Vector3d direction)
        {
            if (!hit.hit || !manager.TryGetAnalysisEngineMesh(hit.meshId, out AnalysisMesh mesh))
                return string.Empty;

            mesh.CoreMesh.GetUVAtFace(hit.faceId, hit.u, hit.v, out float u, out float v);
            var (backSide, inactive) = GetDaylightBackFaceState(manager, mesh, hit.faceId, direction);
            if (!inactive)
                return GetDaylightHoverLabel(manager, mesh, u, v, backSide);
            return InactiveBackFaceLabel;
        }

        /// <summary>
        /// When the value lookup gives nothing, a filter-state label takes priority over the
        /// excluded-area fallback.
        /// </summary>
        private static string GetDaylightHoverLabel(DaylightManager manager, AnalysisMesh mesh, float u, float v, bool backSide)
        {
            float[] latentMap = backSide && mesh.BackLatentMap != null ? mesh.BackLatentMap : mesh.LatentMap;
            string info = manager.LookupDaylightValueAtUV(mesh, u, v, backSide);
            if (string.IsNullOrEmpty(info) && manager.TryGetDaylightFilterStateLabelAtUV(mesh, u, v, out string filterLabel))
                return filterLabel;
            return WithExcludedAnalysisFallback(info, mesh, u, v, latentMap);
        }

        /// <summary>
        /// Non-empty text passes through unchanged. Empty or null text becomes the excluded label
        /// only when the point lies in an excluded area; otherwise it is returned as it is.
        /// </summary>
        private static string WithExcludedAnalysisFallback(string info, AnalysisMesh mesh, float u, float v, params float[][] latentMaps)
        {
            if (!string.IsNullOrEmpty(info))
                return info;
            if (!IsExcludedAnalysisArea(mesh, u, v, latentMaps))
                return info;
            return ExcludedFromAnalysisLabel;
        }

        /// <summary>
        /// A point is excluded if any non-null latent map holds NaN at that UV, or failing that, if
        /// the texture colour is near black. Example: colour (5,3,8) is excluded, while (9,0,0) is
        /// not.
        /// </summary>
        private static bool IsExcludedAnalysisArea(AnalysisMesh mesh, float u, float v, params float[][] latentMaps)
        {
            if (mesh == null)
                return false;

            if (latentMaps != null)
            {
                foreach (float[] latentMap in latentMaps)
                {
                    if (latentMap != null && float.IsNaN(mesh.LookupLatentValueAtUV(latentMap, u, v)))
                        return true;
                }
            }

            var color = mesh.EvaluateUVTextureColorAt(u, v);
            return !color.IsEmpty &&
                   color.R <= ExcludedPixelMaxChannel &&
                   color.G <= ExcludedPixelMaxChannel &&
                   color.B <= ExcludedPixelMaxChannel;
        }

        /// <summary>
        /// Returns true at the first enabled manager with a running analysis, skipping a daylight
        /// manager when allowPublishedDaylight is set. A null collection counts as idle.
        /// </summary>
        private static bool IsAnyActiveAnalysisPipelineBusy(bool allowPublishedDaylight)
        {
            var managers = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            if (managers == null)
                return false;

            for (int i = 0; i < managers.Count; i++)
            {
                AnalysisManager manager = managers[i];
                if (manager.Enabled && manager.IsAnalysisRunning)
                {
                    if (!allowPublishedDaylight || !(manager is DaylightManager))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the pinned point, the terrain flag and the wind target, and requests a redraw
        /// only when a label was showing.
        /// </summary>
        private void ResetLabel()
        {
            _valueLabelScreenPoint = null;
            IsTerrainValueLabel = false;
            ClearCachedWindLabelTarget();
            if (ValueLabel != null)
            {
                ValueLabel = null;
                syrarix.Utils.AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
            }
        }

        /// <summary>
        /// Slope mode reports the angle between the surface normal and the vertical. Taking the
        /// absolute Z keeps the angle between 0 and 90 degrees for downward normals. Example:
        /// normal (1,0,1) gives atan2(1,1) = 45.00°. Every other mode reports the hit elevation
        /// rounded to two decimals, followed by the document unit abbreviation.
        /// </summary>
        internal static string FormatTerrainValue(
            SculptHit hit, TerrainAnalysisMode mode, RhinoDoc doc)
        {
            if (mode == TerrainAnalysisMode.Slope)
            {
                SculptPoint normal = hit.Normal;
                double angle = Math.Atan2(
                    Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y),
                    Math.Abs(normal.Z)) * (180.0 / Math.PI);
                return $"Slope: {angle:F2}°";
            }

            Unit docUnit = syrarix.Utils.ExtensionMethods.UnitSystemConverter(doc.ModelUnitSystem);
            double z = Math.Round(hit.Point.Z, 2);
            if (z == 0.0) z = 0.0; // Normalize -0 to +0.
            return $"Elevation: {z:F2}{Units.GetUnitAbbreviation(docUnit)}";
        }

        /// <summary>
        /// Always clears the pinned screen point, so callers that need it set it afterwards. A
        /// label is created only with a set point and text that is neither empty nor N/A.
        /// </summary>
        private void SetValueLabel(string info, Point3d hitPoint)
        {
            _valueLabelScreenPoint = null;
            if (hitPoint != Point3d.Unset && !string.IsNullOrEmpty(info) && info != "N/A")
                ValueLabel = new TextDot(info, hitPoint);
            else
                ValueLabel = null;
        }

        private void ClearCachedWindLabelTarget()
        {
            _cachedWindManager = null;
            _cachedWindProbeIndex = -1;
            _cachedWindHitPoint = Point3d.Unset;
        }

        /// <summary>
        /// Porosity takes priority over material. When the tree porosity preview is active and a
        /// value exists, it is shown as a whole percentage, so 0.35 becomes 35%. Otherwise a
        /// material name adds the material details. With neither, only the role text is returned,
        /// which is empty when there is no inspect conduit.
        /// </summary>
        private static string FormatInspectObjectLabel(AnalysisManager hitManager, Guid hitObjectId)
        {
            string role = SyrarixData.InspectConduit?.GetRoleDescription(hitObjectId) ?? string.Empty;
            double? porosity = InspectConduit.IsTreePorosityPreviewActive(hitManager)
                ? InspectConduit.TryGetTreePorosity(hitObjectId)
                : null;
            string materialName = InspectConduit.GetMaterialPreviewName(hitManager, hitObjectId);
            if (porosity.HasValue)
                return $"{role}\nPorosity: {porosity.Value * 100.0:F0}%";
            if (!string.IsNullOrEmpty(materialName))
                return FormatMaterialInspectLabel(hitManager, hitObjectId, role, materialName);
            return role;
        }

        /// <summary>
        /// The first enabled manager in collection order that contains the object owns it.
        /// </summary>
        private static bool TryGetInspectOwner(Guid objectId, out AnalysisManager owner)
        {
            owner = null;
            var managers = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            if (managers == null)
                return false;

            for (int i = 0; i < managers.Count; i++)
            {
                AnalysisManager manager = managers[i];
                if (manager != null && manager.Enabled && manager.ContainsKey(objectId))
                {
                    owner = manager;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds or refreshes the scene for the view's document first. A hit whose object id is
        /// empty counts as a miss.
        /// </summary>
        private bool TryHitInspectScene(RhinoView view, Point screenPoint,
            IReadOnlyList<DisplayClipPlaneEquation> clipPlanes, out Guid objectId, out Point3d hitPoint)
        {
            objectId = Guid.Empty;
            hitPoint = Point3d.Unset;

            var viewport = view?.ActiveViewport;
            RhinoDoc doc = view?.Document;
            if (viewport == null || doc == null)
                return false;

            EnsureInspectRaycastScene(doc);
            if (_inspectRaycastScene == null)
                return false;

            Line frustumLine = viewport.ClientToWorld(screenPoint);
            if (!_inspectRaycastScene.TryHitScene(frustumLine, clipPlanes, out var hit))
                return false;

            objectId = hit.ObjectId;
            hitPoint = hit.Point;
            return objectId != Guid.Empty;
        }

        /// <summary>
        /// Rebuilds when there is no scene, when the document serial changed, or when a document
        /// event has set the dirty flag. The old scene is disposed before the new one is created,
        /// the flag is reset, and the handlers are hooked.
        /// </summary>
        private void EnsureInspectRaycastScene(RhinoDoc doc)
        {
            if (doc == null)
                return;

            uint serial = doc.RuntimeSerialNumber;
            if (_inspectRaycastScene != null &&
                _inspectSceneDocSerial == serial &&
                Volatile.Read(ref _inspectSceneDirty) == 0)
            {
                return;
            }

            _inspectRaycastScene?.Dispose();
            _inspectRaycastScene = ViewportOptixRaycastScene.CreateRenderableScene(doc);
            _inspectSceneDocSerial = serial;
            Volatile.Write(ref _inspectSceneDirty, 0);
            HookInspectSceneEvents();
        }

        /// <summary>
        /// Disposes the scene, resets the serial so the next use rebuilds, and unsubscribes the
        /// document handlers.
        /// </summary>
        private void ReleaseInspectRaycastScene()
        {
            _inspectRaycastScene?.Dispose();
            _inspectRaycastScene = null;
            _inspectSceneDocSerial = 0;
            UnhookInspectSceneEvents();
        }

        /// <summary>
        /// The exchange returns the previous flag, so a second call returns early instead of adding
        /// the handlers twice.
        /// </summary>
        private void HookInspectSceneEvents()
        {
            if (Interlocked.Exchange(ref _inspectSceneEventsHooked, 1) == 1)
                return;

            RhinoDoc.AddRhinoObject += OnInspectSceneObjectChanged;
            RhinoDoc.DeleteRhinoObject += OnInspectSceneObjectChanged;
            RhinoDoc.UndeleteRhinoObject += OnInspectSceneObjectChanged;
            RhinoDoc.ReplaceRhinoObject += OnInspectSceneObjectReplaced;
            RhinoDoc.ModifyObjectAttributes += OnInspectSceneAttributesChanged;
        }

        /// <summary>
        /// Returns early when the handlers are not hooked, so unsubscribing is never repeated.
        /// </summary>
        private void UnhookInspectSceneEvents()
        {
            if (Interlocked.Exchange(ref _inspectSceneEventsHooked, 0) == 0)
                return;

            RhinoDoc.AddRhinoObject -= OnInspectSceneObjectChanged;
            RhinoDoc.DeleteRhinoObject -= OnInspectSceneObjectChanged;
            RhinoDoc.UndeleteRhinoObject -= OnInspectSceneObjectChanged;
            RhinoDoc.ReplaceRhinoObject -= OnInspectSceneObjectReplaced;
            RhinoDoc.ModifyObjectAttributes -= OnInspectSceneAttributesChanged;
        }

        /// <summary>
        /// Document changes only set the dirty flag; the scene is rebuilt on the next inspect hover
        /// through EnsureInspectRaycastScene.
        /// </summary>
        private void OnInspectSceneObjectChanged(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            Volatile.Write(ref _inspectSceneDirty, 1);
        }

        private void OnInspectSceneObjectReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            Volatile.Write(ref _inspectSceneDirty, 1);
        }

        private void OnInspectSceneAttributesChanged(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
        {
            Volatile.Write(ref _inspectSceneDirty, 1);
        }

        /// <summary>
        /// A material without a preset shows only the raw name. Daylight shows reflectance and
        /// transmission with at most one decimal, so a transmittance of 0.125 prints 12.5%. Wind
        /// with microclimate on shows albedo, evaporation and opacity. Every other case shows
        /// albedo, runoff and opacity as whole percentages.
        /// </summary>
        private static string FormatMaterialInspectLabel(AnalysisManager manager, Guid objectId, string role, string materialName)
        {
            MaterialPreset preset = AssetPresetCache.FindMaterial(materialName);
            if (preset == null)
                return role + "\nMaterial: " + materialName;
            materialName = preset.DisplayName;

            if (manager is DaylightManager daylight)
            {
                Core.Geometry.DaylightMaterial material = daylight.ResolveDaylightMaterial(objectId);
                // Thin glass shows the reflectance derived from its transmittance, marked
                // automatic; any other material shows the stored reflectance.
                string reflectance = material.Kind == Core.Geometry.DaylightMaterial.MaterialKind.ThinGlass
                    ? $"{MaterialPreset.ThinGlassNormalReflectance(material.Transmittance) * 100.0:0.#}% (automatic)"
                    : $"{material.Reflectance * 100f:0.#}%";
                string transmittance = $"{material.Transmittance * 100f:0.#}%";
                return $"{role}\nMaterial: {materialName}\nReflectance: {reflectance}\nTransmission: {transmittance}";
            }
            if (manager is WindManager wind && wind.MicroclimateToggle.Active)
            {
                return $"{role}\nMaterial: {materialName}\nAlbedo: {preset.Albedo * 100.0:F0}%  Evaporation: {preset.EvaporativeFraction * 100.0:F0}%  Opacity: {preset.Opacity * 100.0:F0}%";
            }
            return $"{role}\nMaterial: {materialName}\nAlbedo: {preset.Albedo * 100.0:F0}%  Runoff: {preset.RunoffCoefficient * 100.0:F0}%  Opacity: {preset.Opacity * 100.0:F0}%";
        }

        /// <summary>
        /// A view counts only if its serial appears in its own document's view list. A view without
        /// a document is rejected.
        /// </summary>
        private static bool IsDocumentView(RhinoView view)
        {
            if (view?.Document == null)
                return false;

            uint viewSerial = view.RuntimeSerialNumber;
            foreach (RhinoView candidate in view.Document.Views)
            {
                if (candidate.RuntimeSerialNumber == viewSerial)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The scale is clamped to at least 1. One line gives the base offset plus the gap, and
        /// each further line adds half a line height, rounded up. Example: three lines at scale 1.5
        /// give 15 + 6 + ceil(48 / 2) = 45 pixels.
        /// </summary>
        private static int GetValueLabelYOffset(string text, float dpiScale)
        {
            dpiScale = Math.Max(1.0f, dpiScale);
            int lineCount = CountTextLines(text);
            int baseOffset = (int)Math.Ceiling(ValueLabelBaseYOffset * dpiScale);
            int gap = (int)Math.Ceiling(ValueLabelCursorGap * dpiScale);
            if (lineCount <= 1)
                return baseOffset + gap;

            float extraHeight = (lineCount - 1) * ValueLabelLineHeight * dpiScale;
            return baseOffset + gap + (int)Math.Ceiling(extraHeight / 2.0f);
        }

        /// <summary>
        /// Null or empty text counts as one line. Otherwise the count is one plus the number of
        /// newline characters, so a trailing newline adds a line.
        /// </summary>
        private static int CountTextLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 1;

            int count = 1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                    count++;
            }
            return count;
        }
    }
}
