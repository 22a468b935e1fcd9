/*
 * Draws earthworks analysis results as textured OpenGL meshes in Rhino's display pipeline and
 * keeps that analysis in step with interactive dragging. Each frame, PreDrawObjects picks the
 * active manager and runs the throttled ScheduleAnalysis. PreDrawObject then records each object's
 * dynamic transform, queues its id, and either draws the result mesh itself or leaves the object
 * to Rhino when shadows are on. PostDrawObjects starts or stops the redraw timer and draws the
 * remaining meshes, and DrawOverlay draws the value label. The transform dictionaries and the
 * pending set persist across frames and are shared by these calls, so PreDrawObjects must run
 * before the per-object calls of each frame.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Runtime.InteropServices;
using System.Timers;
using syrarix.Data;

namespace syrarix
{
    internal class EarthworksConduit : DisplayConduit
    {
        // --------------------------------------------------------------------------------
        // (Dynamic dragging) Fixed-frequency redraw through System.Timers.Timer.
        // During dragging, PreDrawObject only records the dynamic transforms of the target meshes, and
        // ScheduleAnalysis passes changed transforms to the manager at most once per interval.
        // When dragging ends, the dynamic flag and the transform caches of the object are cleared.
        // --------------------------------------------------------------------------------

        /// <summary>
        /// Fixed processing interval for dynamic transformations, in milliseconds (default: 33 ms ≈ 30 FPS).
        /// </summary>
        private const int ProcessIntervalMs = 33;
        /// <summary>
        /// Per-entry absolute tolerance used by TransformsAreClose; a drag whose sixteen matrix
        /// entries all stay within 1e-6 of the last processed matrix is not sent again.
        /// </summary>
        private const double DynamicTransformTolerance = 1e-6;

        // Timer that forces a redraw of the document views at a fixed interval while dragging
        private System.Timers.Timer _timer;
        /// <summary>
        /// Reset to false in PreDrawObjects after ScheduleAnalysis, and set by PreDrawObject when
        /// any drawn object has a dynamic transform, so it describes the current frame only;
        /// PostDrawObjects reads it to drive the timer and the mouse callback.
        /// </summary>
        private bool _isDynamicallyDragging = false;
        /// <summary>
        /// Chosen once per frame; null when the manager is missing, disabled or empty, which makes
        /// every later draw step return early.
        /// </summary>
        private EarthworksManager _activeEarthworksManager;
        /// <summary>
        /// True when at least one cached analysis mesh has a LatentMap; PostDrawObjects draws
        /// nothing without it.
        /// </summary>
        private bool _hasEarthworksDisplayResults;

        // Throttle state: records the last processing time and pending queues
        private DateTime _lastProcessTime = DateTime.MinValue;
        /// <summary>
        /// Ids seen with a dynamic transform since the last processed tick; frames that fall inside
        /// the throttle interval keep adding to it until ScheduleAnalysis drains it.
        /// </summary>
        private HashSet<Guid> _pendingDynamicIds = new HashSet<Guid>();

        // Dynamic transform cache, to avoid re-running analysis for stationary components not being moved
        private Dictionary<Guid, Transform> _lastProcessedTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Latest dynamic transform per id, overwritten each frame and cleared together with the
        /// pending set.
        /// </summary>
        private Dictionary<Guid, Transform> _currentDynamicTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Last dragged transform per id, kept after the drag ends so the mesh keeps drawing at the
        /// dragged position until GetObjectDisplayTransform finds the live analysis has settled.
        /// </summary>
        private Dictionary<Guid, Transform> _lastDynamicDisplayTransforms = new Dictionary<Guid, Transform>();

        /// <summary>
        /// Holds only the world-to-camera matrix fetched by the most recent DrawOpenGLMesh call,
        /// which loads it as the GL modelview.
        /// </summary>
        private float[] _modelMatrix;
        /// <summary>
        /// True when the view shows shadows or uses renderer fill mode; Rhino then draws the object
        /// and results are drawn afterwards in PostDrawObjects.
        /// </summary>
        private bool _shadowsOn;
        /// <summary>
        /// Per-frame gate for PreDrawObject; it also stays true while any dynamic cache is
        /// non-empty, so drag-end cleanup still runs when no results exist yet.
        /// </summary>
        private bool _hasPreDrawObjectWork;
        /// <summary>
        /// Cleared in PreDrawObjects so each object id is processed at most once per frame, even if
        /// PreDrawObject is called for it again.
        /// </summary>
        private HashSet<Guid> _visitedObjects = new HashSet<Guid>();

        public EarthworksConduit()
        {
            // The timer is created stopped; PostDrawObjects starts it only while dragging. Elapsed
            // is raised off the UI thread, which is why the handler marshals its redraw.
            _timer = new System.Timers.Timer(ProcessIntervalMs);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
        }

        /// <summary>
        /// Compares all sixteen entries with an absolute tolerance; for example, translations of
        /// 0.0000005 and 0 are close, while 0.00001 and 0 are not.
        /// </summary>
        private static bool TransformsAreClose(Transform a, Transform b)
        {
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    if (Math.Abs(a[row, column] - b[row, column]) > DynamicTransformTolerance)
                        return false;
                }
            }

            return true;
        }

        private static bool HasDeferredDisplayTexture(BaseMesh mesh)
        {
            // Only an AnalysisMesh can report a deferred display texture; any other BaseMesh
            // yields false.
            return mesh is AnalysisMesh analysisMesh && analysisMesh.HasDeferredDisplayTexture;
        }

        /// <summary>
        /// Picks, in order: the current drag matrix while dragging, the mesh's own Xform when set,
        /// the remembered drag matrix while LiveAnalysisXform is not identity or a texture is still
        /// deferred, and otherwise identity. For example, after release with LiveAnalysisXform
        /// still non-identity, the mesh keeps the last drag matrix; once it is identity and nothing
        /// is deferred, the entry is removed and identity is returned. Because it can remove
        /// entries, calling it has a side effect.
        /// </summary>
        private Transform GetObjectDisplayTransform(
            Guid id,
            BaseMesh mesh,
            bool isDynamic,
            Transform currentXform)
        {
            if (isDynamic)
                return currentXform;

            if (mesh.Xform != Transform.Unset)
                return mesh.Xform;

            if (_lastDynamicDisplayTransforms.TryGetValue(id, out Transform lastDisplayTransform))
            {
                if (mesh.LiveAnalysisXform != Transform.Identity || HasDeferredDisplayTexture(mesh))
                    return lastDisplayTransform;

                // Once the live transform is settled, clear the temporary display transform so the mesh is drawn
                // without it.
                _lastDynamicDisplayTransforms.Remove(id);
            }

            return Transform.Identity;
        }

        /// <summary>
        /// Fixed-interval tick that forces a viewport redraw.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer stops itself while the panel is hidden; PostDrawObjects restarts it on the
            // next frame that has a drag.
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                _timer.Stop();
                return;
            }

            // Force a redraw of the viewport, marshalled onto the UI thread.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                // Each redraw starts a new conduit frame, which is what gives ScheduleAnalysis a
                // chance to run while the mouse is held still.
                foreach (var view in RhinoDoc.ActiveDoc?.Views)
                {
                    view.Redraw();
                }
            }));
        }

        /// <summary>
        /// Single-attempt updater for dynamic transformations, called before each draw.
        /// Does nothing when the interval has not elapsed or no dynamic object is queued.
        /// </summary>
        private void ScheduleAnalysis()
        {
            // --- [1] Throttle: measure the time since the last processing call ---
            var now = DateTime.UtcNow;
            // _lastProcessTime starts at DateTime.MinValue, so the first call always sees a huge
            // elapsed time and passes the throttle.
            var elapsed = (now - _lastProcessTime).TotalMilliseconds;

            if (elapsed < ProcessIntervalMs)
            {
                return; // Debounce interval not elapsed: nothing to do
            }

            // The timestamp is updated before the queue is checked, so a tick with an empty queue
            // still uses up the interval.
            _lastProcessTime = now;

            // --- [2] Collect IDs and transforms ---
            // Drain our dynamic queue before applying the transforms on the active manager.
            if (_pendingDynamicIds.Count == 0)
                return; // Nothing is being transformed: end here

            var earthworksManager = _activeEarthworksManager;
            // Without an active manager, every cache is dropped, including the remembered display
            // transforms.
            if (earthworksManager == null)
            {
                _pendingDynamicIds.Clear();
                _currentDynamicTransforms.Clear();
                _lastProcessedTransforms.Clear();
                _lastDynamicDisplayTransforms.Clear();
                return;
            }

            // Apply only the IDs where the transform actually changed
            bool hasChanges = false;
            foreach (var id in _pendingDynamicIds)
            {
                // Only ids the manager still knows and that are flagged IsDynamic are processed;
                // any others are discarded when the queue is cleared below.
                if (earthworksManager.TryGetMesh(id, out var mesh) && mesh.IsDynamic)
                {
                    Transform currentXform = Transform.Identity;
                    _currentDynamicTransforms.TryGetValue(id, out currentXform);

                    // Skips ids whose matrix is within tolerance of the last one processed, such
                    // as an object held still mid-drag.
                    if (_lastProcessedTransforms.TryGetValue(id, out var lastXform) &&
                        TransformsAreClose(lastXform, currentXform))
                        continue;

                    // The processed matrix is recorded only when the manager accepts or queues it;
                    // on false, the old entry stays, so the same matrix is retried if the id is
                    // queued again.
                    if (earthworksManager.SetLiveDynamicTransformInBvhOrQueue(id, currentXform))
                    {
                        _lastProcessedTransforms[id] = currentXform;
                        hasChanges = true;
                    }
                }
            }

            // The queue is emptied even for skipped ids; an id comes back only when PreDrawObject
            // sees it dynamic again.
            _pendingDynamicIds.Clear();
            _currentDynamicTransforms.Clear();

            if (hasChanges)
            {
                // At most one analysis trigger per tick, however many ids changed.
                earthworksManager.TriggerAnalysis(new ObjectManagementEventArgs());
            }
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // The GL wrapper is initialized on the first frame, before any GL call in this
            // conduit.
            if (!OpenGL.GLWrapper.Initialized)
                OpenGL.GLWrapper.Initialize();

            // Pending GL resource deletions are flushed at the start of each frame, before any
            // mesh is drawn.
            GLResourceManager.DeletePendingResources();
            _visitedObjects.Clear();

            var earthworksManager = SyrarixData.AnalysisManagerCollection.EarthworksManager;
            _activeEarthworksManager = earthworksManager != null && earthworksManager.Enabled && earthworksManager.Count > 0
                ? earthworksManager : null;
            _hasEarthworksDisplayResults = false;
            _hasPreDrawObjectWork = false;
            _shadowsOn = false;

            // ScheduleAnalysis consumes the queue built during earlier frames before the dragging
            // flag is reset; PreDrawObject sets the flag again for this frame.
            ScheduleAnalysis();
            _isDynamicallyDragging = false;

            var manager = _activeEarthworksManager;
            if (manager == null)
                return;

            _hasEarthworksDisplayResults = HasEarthworksDisplayResults(manager);
            // Any dynamic cache entry counts as work, so objects released since the last frame
            // still get their drag-end cleanup.
            _hasPreDrawObjectWork = _hasEarthworksDisplayResults ||
                SyrarixData.GlobalSettings.DisplayPointCloud.Active ||
                _pendingDynamicIds.Count > 0 ||
                _lastProcessedTransforms.Count > 0 ||
                _currentDynamicTransforms.Count > 0 ||
                _lastDynamicDisplayTransforms.Count > 0;

            if (!_hasPreDrawObjectWork)
                return;

            _shadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn ||
                e.Display.DisplayPipelineAttributes.FillMode == DisplayPipelineAttributes.FrameBufferFillMode.Renderer;
        }

        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            base.PreDrawObject(e);
            // Grip drawing passes are ignored.
            if (e.Display.DrawingGrips)
                return;

            var earthworksManager = _activeEarthworksManager;
            if (earthworksManager == null || !_hasPreDrawObjectWork)
                return;

            Guid id = e.RhinoObject.Id;

            if (_visitedObjects.Contains(id)) return;
            _visitedObjects.Add(id);

            BaseMesh baseMesh;
            if (!earthworksManager.TryGetMesh(id, out baseMesh))
                return;

            bool isDynamic;
            Transform currentXform;
            // Rhino supplies a dynamic transform only while the object is being moved
            // interactively; otherwise identity is used.
            if (e.RhinoObject.HasDynamicTransform)
            {
                isDynamic = true;
                e.RhinoObject.GetDynamicTransform(out currentXform);
            }
            else
            {
                isDynamic = false;
                currentXform = Transform.Identity;
            }

            earthworksManager.TryGetAnalysisMesh(id, out var analysisMesh);

            if (isDynamic)
            {
                _isDynamicallyDragging = true;
                baseMesh.IsDynamic = true;

                // [Immediate display tracking] Rhino applies the dynamic display matrix, so the mesh buffers
                // are not updated while dragging.
                if (analysisMesh != null)
                {
                    // Mesh buffers are not rebuilt during a drag, because the display matrix alone
                    // moves the drawn mesh.
                    analysisMesh.MeshBuffers.MeshUpdate = UpdateType.None;
                }

                _lastDynamicDisplayTransforms[id] = currentXform;
                _currentDynamicTransforms[id] = currentXform;

                // Queue the object so its transform is evaluated at the fixed update interval.
                _pendingDynamicIds.Add(id);
            }
            else
            {
                // At drag end (transitioning from dynamic to non-dynamic),
                // clear the dynamic flag and the cache.
                if (_lastProcessedTransforms.ContainsKey(id))
                {
                    // Drag end is detected through _lastProcessedTransforms, so only objects with
                    // at least one accepted transform are reset here. The remembered display
                    // transform is deliberately kept for GetObjectDisplayTransform.
                    baseMesh.IsDynamic = false;
                    _lastProcessedTransforms.Remove(id);
                    _currentDynamicTransforms.Remove(id);
                    _pendingDynamicIds.Remove(id);
                }
            }

            if (analysisMesh == null)
                return;

            if (SyrarixData.GlobalSettings.DisplayPointCloud.Active)
            {
                var point_cloud_display_transform = GetObjectDisplayTransform(id, baseMesh, isDynamic, currentXform);

                // Point clouds are drawn only for stationary objects whose display transform is
                // identity, not during a drag or while a remembered drag matrix still applies.
                if (analysisMesh.ValidPointCount > 0 && !isDynamic && point_cloud_display_transform == Rhino.Geometry.Transform.Identity)
                {
                    AnalysisPointCloudDrawer.Draw(e, analysisMesh);
                }
            }

            // Without a LatentMap or cached buffers, Rhino draws the object normally, since
            // DrawObject is left untouched.
            if (analysisMesh.LatentMap == null)
                return;

            var cached_buffers = earthworksManager.GetMeshBuffers(id);
            if (cached_buffers == null)
                return;

            // During Shadows display mode, use legacy Rhino rendering for shadowing.
            if (_shadowsOn)
            {
                // With shadows on, Rhino draws the object in white and casts its shadows; the
                // analysis texture is blended over it in PostDrawObjects.
                e.Display.DisplayPipelineAttributes.FrontDiffuse = System.Drawing.Color.White;
                e.DrawObject = true;
                return;
            }

            var display_transform = GetObjectDisplayTransform(id, baseMesh, isDynamic, currentXform);
            DrawOpenGLMesh(e, analysisMesh, cached_buffers, false, display_transform);
            // Rhino's own draw is suppressed because the textured mesh replaces it.
            e.DrawObject = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // --- Mouse callback and timer start and stop ---
            if (_isDynamicallyDragging)
            {
                // While dragging, the value-label mouse callback is off and the timer keeps views
                // redrawing about every 33 ms.
                SyrarixData.MouseCallback.Enabled = false;

                if (!_timer.Enabled)
                    _timer.Start();
            }
            else
            {
                // The label callback is on only when the panel is visible and the value label
                // setting is active.
                SyrarixData.MouseCallback.Enabled = SyrarixData.IsSyrarixPanelVisible &&
                    SyrarixData.GlobalSettings.DisplayValueLabel.Active;

                if (_timer.Enabled)
                    _timer.Stop();
            }

            var earthworksManager = _activeEarthworksManager;
            if (earthworksManager == null)
                return;

            // Nothing to draw without analysis results.
            if (!_hasEarthworksDisplayResults)
                return;

            // --- (B) Per-mesh analysis result drawing ---
            if (!_shadowsOn)
            {
                foreach (var analysisMesh in earthworksManager.AnalysisMeshesCache)
                {
                    // Without shadows, only runtime meshes are drawn here; other meshes are drawn
                    // in this mode only through PreDrawObject. A runtime mesh serves as its own
                    // base mesh for the display transform.
                    if (analysisMesh.IsRuntimeMesh && analysisMesh.LatentMap != null)
                    {
                        var cachedBuffers = earthworksManager.GetMeshBuffers(analysisMesh.Id);
                        if (cachedBuffers != null)
                        {
                            var displayTransform = GetObjectDisplayTransform(analysisMesh.Id, analysisMesh, false, Rhino.Geometry.Transform.Identity);
                            DrawOpenGLMesh(e, analysisMesh, cachedBuffers, false, displayTransform);

                            if (SyrarixData.GlobalSettings.DisplayPointCloud.Active && analysisMesh.ValidPointCount > 0)
                            {
                                AnalysisPointCloudDrawer.Draw(e, analysisMesh);
                            }
                        }
                    }
                }
            }
            else
            {
                // Used as the blend flag: with ShadowsOn, results are multiplied over Rhino's
                // shaded drawing, while in renderer fill mode alone they are drawn without
                // blending.
                var previousShadowsOn = e.Display.DisplayPipelineAttributes.ShadowsOn;
                foreach (var analysisMesh in earthworksManager.AnalysisMeshesCache)
                {
                    if (analysisMesh.LatentMap != null)
                    {
                        var cachedBuffers = earthworksManager.GetMeshBuffers(analysisMesh.Id);
                        if (cachedBuffers != null)
                        {
                            var displayTransform = Rhino.Geometry.Transform.Identity;
                            // The display transform comes from the matching base mesh and falls
                            // back to identity when the manager has none.
                            if (earthworksManager.TryGetMesh(analysisMesh.Id, out var base_mesh))
                            {
                                displayTransform = GetObjectDisplayTransform(analysisMesh.Id, base_mesh, false, Rhino.Geometry.Transform.Identity);
                            }
                            DrawOpenGLMesh(e, analysisMesh, cachedBuffers, previousShadowsOn, displayTransform);
                        }
                    }
                }
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // The terrain display path draws this label itself.
            if (SyrarixData.MouseCallback?.IsTerrainValueLabel == true)
                return;

            if (!SyrarixData.MouseCallback.Enabled)
                return;

            var lastView = SyrarixData.MouseCallback.LastView;
            // The label is drawn only in the viewport that last received the mouse.
            if (lastView == null || e.Viewport.Id != lastView.ActiveViewport.Id)
                return;

            var label = SyrarixData.MouseCallback.ValueLabel;
            if (label == null)
                return;

            // The screen point is scaled by the display's DPI, and two spaces on each side widen
            // the dot around the text.
            var screenPoint = SyrarixData.MouseCallback.GetValueLabelScreenPoint(e.Display.DpiScale);
            const string padding = "  ";
            e.Display.DrawDot(screenPoint.X, screenPoint.Y, padding + label.Text + padding,
                System.Drawing.Color.Black, System.Drawing.Color.White);
        }

        /// <summary>
        /// Returns true at the first cached mesh with a LatentMap; an empty cache yields false.
        /// </summary>
        private static bool HasEarthworksDisplayResults(EarthworksManager manager)
        {
            if (manager == null)
                return false;

            foreach (var analysisMesh in manager.AnalysisMeshesCache)
            {
                if (analysisMesh.LatentMap != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes Rhino pipeline state (the mesh's composed model transform, depth test and write,
        /// no face culling), draws with raw GL inside a state scope and a clip-plane scope, and
        /// pops the pipeline state in reverse order in finally.
        /// </summary>
        private void DrawOpenGLMesh(DrawEventArgs e, AnalysisMesh analysisMesh, GLBuffersBase buffers, bool blend, Transform transform)
        {
            var pipeline = e.Display;
            // The clip scope enables clipping planes and clip testing, and pops clip testing only
            // after the finally block has restored the other state.
            using (new DisplayPipelineClipScope(pipeline))
            {
                pipeline.PushModelTransform(analysisMesh.ComposeDisplayTransform(transform));
                pipeline.PushDepthTesting(true);
                pipeline.PushDepthWriting(true);
                pipeline.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);

                try
                {
                    using (new OpenGL.OpenGLStateScope(true))
                    {
                        using (new OpenGLClippingPlaneScope(e))
                        {
                            OpenGL.GLWrapper.glMatrixMode((uint)OpenGL.GLWrapper.GL_PROJECTION);
                            // Projection and modelview are loaded straight from the pipeline's
                            // camera, so the raw GL draw matches Rhino's view.
                            OpenGL.GLWrapper.glLoadMatrixf(pipeline.GetOpenGLCameraToClip());

                            _modelMatrix = pipeline.GetOpenGLWorldToCamera(true);
                            OpenGL.GLWrapper.glMatrixMode((uint)OpenGL.GLWrapper.GL_MODELVIEW);
                            OpenGL.GLWrapper.glLoadMatrixf(_modelMatrix);

                            if (blend)
                            {
                                // In blend mode, the polygon offset pulls fragments toward the
                                // camera and LEQUAL lets them win depth ties with the surface
                                // Rhino already drew. The blend function multiplies the texture
                                // colour by the framebuffer colour.
                                OpenGL.GLWrapper.glDepthFunc((uint)OpenGL.GLWrapper.GL_LEQUAL);
                                OpenGL.GLWrapper.glEnable((uint)OpenGL.GLWrapper.GL_POLYGON_OFFSET_FILL);
                                OpenGL.GLWrapper.glPolygonOffset(-1.0f, -1.0f);
                                OpenGL.GLWrapper.glEnable((uint)OpenGL.GLWrapper.GL_BLEND);
                                OpenGL.GLWrapper.glBlendFunc((uint)OpenGL.GLWrapper.GL_DST_COLOR, 0);
                            }

                            OpenGL.GLWrapper.glEnable((uint)OpenGL.GLWrapper.GL_TEXTURE_2D);
                            // The alpha test discards texels whose alpha is exactly 0, leaving
                            // holes where the texture has no data.
                            OpenGL.GLWrapper.glEnable((uint)OpenGL.GLWrapper.GL_ALPHA_TEST);
                            OpenGL.GLWrapper.glAlphaFunc((uint)OpenGL.GLWrapper.GL_GREATER, 0.0f);

                            OpenGL.GLWrapper.glBindTexture((uint)OpenGL.GLWrapper.GL_TEXTURE_2D, buffers.TextureId);
                            OpenGL.GLWrapper.glBindVertexArray(buffers.VaoId);
                            OpenGL.GLWrapper.glBindBuffer((uint)OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, buffers.DrawIbo);
                            // Draws DrawIndexCount 32-bit indices as triangles from the bound
                            // index buffer.
                            OpenGL.GLWrapper.glDrawElements((uint)OpenGL.GLWrapper.GL_TRIANGLES, buffers.DrawIndexCount, OpenGL.GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

                            OpenGL.GLWrapper.glBindVertexArray(0);
                            OpenGL.GLWrapper.glBindTexture((uint)OpenGL.GLWrapper.GL_TEXTURE_2D, 0);
                        }
                    }
                }
                finally
                {
                    // Restored even if the main draw fails.
                    OpenGL.GLWrapper.glBindVertexArray(0);
                    // Pops run in the reverse order of the pushes above.
                    pipeline.PopCullFaceMode();
                    pipeline.PopDepthWriting();
                    pipeline.PopDepthTesting();
                    pipeline.PopModelTransform();
                }
            }

            // The clip section is drawn after pipeline state is restored, using the uncomposed
            // transform.
            AnalysisClipSectionDrawer.Draw(e, analysisMesh, transform);
        }
    }
}
