/*
 * Draws an animated highlight of a site-import area in Rhino viewports: a ring of a given radius
 * around a center point, plus an optional closed boundary outline. SetSiteImportOutline samples
 * the boundary curve into a closed point loop with a bounding box and subscribes to object-change
 * events, so an edited curve is re-sampled and a deleted one is cleared. While the preview is
 * visible, PostDrawObjects keeps a 33 ms timer running whose ticks queue viewport redraws on the
 * UI thread. When a shader program is available, each frame is drawn as raw OpenGL triangle
 * strips; otherwise DrawOverlay falls back to Rhino's own circle and curve drawing. The shader
 * handle is static, so every instance shares one compile attempt.
 */
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using syrarix.Data;
using syrarix.Utils;
using DrawColor = System.Drawing.Color;

namespace syrarix
{
    internal class HelperConduit : DisplayConduit
    {
        /// <summary>
        /// Fraction of the ring radius, or of the outline reference scale, added as margin when
        /// zooming; for radius 100 this adds 20 units before the stroke half-width.
        /// </summary>
        private const double SiteImportZoomMarginFactor = 0.2;
        /// <summary>
        /// Each ring strip has 257 inner/outer vertex pairs, since the loop runs from 0 to 256
        /// inclusive to close the ring.
        /// </summary>
        private const int SiteImportStrokeSegments = 256;
        /// <summary>
        /// Roughly 30 redraw ticks per second.
        /// </summary>
        private const int SiteImportAnimationIntervalMs = 33;
        private const int SiteOutlineSampleSegments = 256;
        /// <summary>
        /// The chase head advances 0.288 of a lap per second, one full lap about every 3.47
        /// seconds.
        /// </summary>
        private const float SiteImportSpinCyclesPerSecond = 0.288f;
        /// <summary>
        /// Breathing rate of the outline glow, one full cycle about every 2.89 seconds.
        /// </summary>
        private const float SiteOutlineSpinCyclesPerSecond = 0.3456f;
        /// <summary>
        /// Caps a miter offset at twice the half-width, so sharp corners do not spike outward.
        /// </summary>
        private const double SiteOutlineMiterLimit = 2.0;
        /// <summary>
        /// Lower bound on the miter cosine; because of the cap above, it only takes effect where
        /// the cap already applies.
        /// </summary>
        private const double SiteOutlineMiterDenominatorFloor = 0.32;
        /// <summary>
        /// Shader state is static and shared by all instances; -1 means the uTime uniform was not
        /// found, and uniform writes are then skipped.
        /// </summary>
        private static int _siteImportStrokeTimeUniform = -1;
        private static uint _siteImportStrokeProgram;
        /// <summary>
        /// Set before compiling, so a failed compile is never retried and the overlay fallback is
        /// used from then on.
        /// </summary>
        private static bool _siteImportStrokeShaderAttempted;

        /// <summary>
        /// Both setters below rebuild _siteImportCircle, so the radius and the center must never be
        /// assigned directly outside them.
        /// </summary>
        double _siteImportRadius;
        Point3d _siteImportCenter;
        Circle _siteImportCircle;
        Curve _siteOutlineCurve;
        /// <summary>
        /// Guid.Empty means no boundary object is tracked; change events are then ignored.
        /// </summary>
        Guid _trackedSiteOutlineObjectId = Guid.Empty;
        ObjectEventManager _siteOutlineEventManager;
        readonly System.Timers.Timer _animationTimer;
        /// <summary>
        /// Set while a redraw is waiting on the UI thread, so timer ticks that arrive in the
        /// meantime are dropped instead of piling up.
        /// </summary>
        bool _animationRedrawQueued;

        internal bool SiteImportEnabled { get; set; }

        internal double SiteImportRadius
        {
            get => _siteImportRadius;
            set
            {
                _siteImportRadius = value;
                UpdateCircle();
            }
        }

        internal Point3d SiteImportCenter
        {
            get => _siteImportCenter;
            set
            {
                _siteImportCenter = value;
                UpdateCircle();
            }
        }

        /// <summary>
        /// The event subscription is made before the id is stored, so later edits to this object
        /// trigger a refresh. The curve passed in is sampled right away and not re-read from the
        /// document.
        /// </summary>
        internal void SetSiteImportOutline(Guid boundaryObjectId, Curve boundaryCurve)
        {
            EnsureSiteOutlineTrackingSubscription();
            _trackedSiteOutlineObjectId = boundaryObjectId;
            ApplySiteImportOutline(boundaryCurve);
        }

        /// <summary>
        /// Clears the id, the cached curve, the points and the bounds, and detaches from change
        /// events. After this call HasSiteOutlinePreview is false, so only the ring remains.
        /// </summary>
        internal void ClearSiteImportOutline()
        {
            _trackedSiteOutlineObjectId = Guid.Empty;
            ReleaseSiteOutlineTrackingSubscription();
            _siteOutlineCurve = null;
            _siteOutlinePoints = Array.Empty<Point3d>();
            _siteOutlineBoundingBox = BoundingBox.Empty;
        }

        /// <summary>
        /// Re-reads the tracked object from the active document. If it is gone or no longer a
        /// closed curve, the shared SiteBoundaryId is cleared as well, so other code stops
        /// referring to it. Otherwise the outline is re-sampled and the ring center moves to the
        /// center of the curve's bounding box.
        /// </summary>
        internal void RefreshTrackedSiteImportOutline(bool zoomToFit = false)
        {
            if (_trackedSiteOutlineObjectId == Guid.Empty)
            {
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject boundaryObject = doc?.Objects.FindId(_trackedSiteOutlineObjectId);
            if (boundaryObject?.Geometry is not Curve boundaryCurve || !boundaryCurve.IsClosed)
            {
                SyrarixData.SiteBoundaryId = Guid.Empty;
                ClearSiteImportOutline();
                RhinoApp.InvokeOnUiThread(() => doc?.RedrawFast());
                return;
            }

            ApplySiteImportOutline(boundaryCurve);
            // Assigning through the property rebuilds the circle at the new center with the
            // current radius.
            SiteImportCenter = boundaryObject.Geometry.GetBoundingBox(true).Center;
            // The zoom only happens when the caller asks for it and the map display is active.
            if (zoomToFit && SiteImportEnabled && SyrarixData.GlobalSettings.DisplayViewportMap.Active)
            {
                ZoomToSiteImportArea();
            }

            RhinoApp.InvokeOnUiThread(() => doc?.RedrawFast());
        }

        /// <summary>
        /// Needs at least three entries; a loop built by TryBuildSiteOutlinePreview always has at
        /// least four, because the first point is repeated at the end.
        /// </summary>
        private bool HasSiteOutlinePreview => _siteOutlineBoundingBox.IsValid && _siteOutlinePoints.Length > 2;

        private void UpdateCircle()
        {
            // This constructor places the circle parallel to world XY at the center, matching the
            // flat strips drawn at the center's Z. A radius of zero gives an invalid circle, which
            // hides the ring.
            _siteImportCircle = new Circle(SiteImportCenter, SiteImportRadius);
        }
        /// <summary>
        /// Closed loop: the last entry repeats the first, so the number of corners is Length - 1.
        /// </summary>
        Point3d[] _siteOutlinePoints = Array.Empty<Point3d>();
        BoundingBox _siteOutlineBoundingBox = BoundingBox.Empty;
        /// <summary>
        /// Started once at construction; every animation phase (chase head, breathing, glow) is
        /// read from this clock, so all passes stay in step.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _animationClock = System.Diagnostics.Stopwatch.StartNew();

        public HelperConduit()
        {
            // System.Timers.Timer raises Elapsed on a worker thread, which is why the handler
            // hands its work to the UI thread.
            _animationTimer = new System.Timers.Timer(SiteImportAnimationIntervalMs);
            _animationTimer.Elapsed += OnAnimationTimerElapsed;
        }

        private void ApplySiteImportOutline(Curve boundaryCurve)
        {
            // A copy of the curve is kept so the overlay fallback can draw the exact curve. The
            // copy is discarded if sampling fails, so the curve never exists without its points.
            _siteOutlineCurve = boundaryCurve?.DuplicateCurve();
            if (!TryBuildSiteOutlinePreview(boundaryCurve, out Point3d[] outlinePoints, out BoundingBox outlineBoundingBox))
            {
                _siteOutlineCurve = null;
                _siteOutlinePoints = Array.Empty<Point3d>();
                _siteOutlineBoundingBox = BoundingBox.Empty;
                return;
            }

            _siteOutlinePoints = outlinePoints;
            _siteOutlineBoundingBox = outlineBoundingBox;
        }

        /// <summary>
        /// Does nothing if already attached to the current manager instance. If
        /// SyrarixData.ObjectEventManager was replaced, it detaches from the old instance first, so
        /// one handler stays attached at most.
        /// </summary>
        private void EnsureSiteOutlineTrackingSubscription()
        {
            ObjectEventManager manager = SyrarixData.ObjectEventManager;
            if (ReferenceEquals(_siteOutlineEventManager, manager))
            {
                return;
            }

            if (_siteOutlineEventManager != null)
            {
                _siteOutlineEventManager.RhinoObjectsChanged -= OnRhinoObjectsChanged;
            }

            _siteOutlineEventManager = manager;
            if (_siteOutlineEventManager != null)
            {
                _siteOutlineEventManager.RhinoObjectsChanged += OnRhinoObjectsChanged;
            }
        }

        private void ReleaseSiteOutlineTrackingSubscription()
        {
            if (_siteOutlineEventManager == null)
            {
                return;
            }

            _siteOutlineEventManager.RhinoObjectsChanged -= OnRhinoObjectsChanged;
            _siteOutlineEventManager = null;
        }

        /// <summary>
        /// Events for other objects return early. The deleted-id check and any document reads run
        /// later, in a callback on the UI thread.
        /// </summary>
        private void OnRhinoObjectsChanged(object sender, RhinoObjectsChangedEventArgs e)
        {
            if (_trackedSiteOutlineObjectId == Guid.Empty || e == null)
            {
                return;
            }

            if (!ContainsObjectId(e.ChangedObjectIds, _trackedSiteOutlineObjectId))
            {
                return;
            }

            RhinoApp.InvokeOnUiThread(() =>
            {
                // Deletion is checked before refreshing, so a deleted object clears the outline
                // instead of being looked up again.
                if (ContainsObjectId(e.DeletedObjectIds, _trackedSiteOutlineObjectId))
                {
                    SyrarixData.SiteBoundaryId = Guid.Empty;
                    ClearSiteImportOutline();
                    RhinoDoc doc = RhinoDoc.ActiveDoc;
                    doc?.RedrawFast();
                    return;
                }

                RefreshTrackedSiteImportOutline();
            });
        }

        /// <summary>
        /// Returns the union of the padded ring bounds and the padded outline bounds. Either one
        /// may be empty; if both are empty, the result is invalid.
        /// </summary>
        internal BoundingBox GetSiteImportBoundingBox(double marginFactor = 0.0)
        {
            BoundingBox circleBoundingBox = GetSiteImportCircleBoundingBox(marginFactor);
            BoundingBox outlineBoundingBox = GetSiteOutlineBoundingBox(marginFactor);

            if (outlineBoundingBox.IsValid)
            {
                if (circleBoundingBox.IsValid)
                {
                    circleBoundingBox.Union(outlineBoundingBox);
                }
                else
                {
                    circleBoundingBox = outlineBoundingBox;
                }
            }

            return circleBoundingBox;
        }

        private BoundingBox GetSiteImportCircleBoundingBox(double marginFactor)
        {
            if (!_siteImportCircle.IsValid)
            {
                return BoundingBox.Empty;
            }

            // Padding is the larger of radius × factor and the model tolerance, plus the widest
            // stroke half-width. With radius 100, tolerance 0.001 and factor 0.2 this gives 20 +
            // 5.046 = 25.046.
            BoundingBox bbox = _siteImportCircle.BoundingBox;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            double margin = Math.Max(_siteImportRadius * marginFactor, tolerance) + GetSiteImportMaxHalfWidth();
            bbox.Inflate(margin, margin, margin);
            return bbox;
        }

        private BoundingBox GetSiteOutlineBoundingBox(double marginFactor)
        {
            if (!HasSiteOutlinePreview)
            {
                return BoundingBox.Empty;
            }

            BoundingBox bbox = _siteOutlineBoundingBox;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            // Same padding rule as the ring, but scaled by the outline reference scale and the
            // widest outline glow half-width.
            double margin = Math.Max(GetSiteOutlineReferenceScale() * marginFactor, tolerance) + GetSiteOutlineMaxHalfWidth();
            bbox.Inflate(margin, margin, margin);
            return bbox;
        }

        internal void ZoomToSiteImportArea()
        {
            if (!SiteImportEnabled)
            {
                return;
            }

            // The bounds are computed on the calling thread; only the viewport changes run on the
            // UI thread.
            BoundingBox bbox = GetSiteImportBoundingBox(SiteImportZoomMarginFactor);
            if (!bbox.IsValid)
            {
                return;
            }

            RhinoApp.InvokeOnUiThread(() =>
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return;
                }

                foreach (RhinoView view in doc.Views)
                {
                    // Skips views that the preview is not drawn in, so side elevations keep their
                    // framing.
                    if (view?.ActiveViewport == null || !ShouldDrawInViewport(view.ActiveViewport))
                    {
                        continue;
                    }

                    view.ActiveViewport.ZoomBoundingBox(bbox);
                }

                doc.Views.Redraw();
            });
        }

        /// <summary>
        /// Adding the padded bounds keeps the lifted, widened strokes inside the view's clipping
        /// range while the preview is showing.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!SiteImportEnabled || !IsSiteImportPreviewVisible())
            {
                return;
            }

            BoundingBox bbox = GetSiteImportBoundingBox();
            if (bbox.IsValid)
            {
                e.IncludeBoundingBox(bbox);
            }
        }

        /// <summary>
        /// The timer state is updated each frame before any viewport filtering, so it starts or
        /// stops even when this viewport draws nothing.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            bool shouldAnimate = SiteImportEnabled && IsSiteImportPreviewVisible() &&
                                 (_siteImportCircle.IsValid || HasSiteOutlinePreview);
            UpdateAnimationTimer(shouldAnimate);

            if (!shouldAnimate || !ShouldDrawInViewport(e.Viewport))
            {
                return;
            }

            // The first draw compiles the shader once. If no program results, the timer is stopped
            // and DrawOverlay draws the fallback instead.
            EnsureSiteImportStrokeShader();
            if (_siteImportStrokeProgram == 0)
            {
                UpdateAnimationTimer(false);
                return;
            }

            DrawAnimatedSiteImportStroke(e.Display);
        }

        /// <summary>
        /// Runs only when no shader program exists. It draws a fixed magenta circle and the
        /// curve-based outline glow using Rhino's pipeline calls.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (!SiteImportEnabled || !IsSiteImportPreviewVisible() || !ShouldDrawInViewport(e.Viewport))
            {
                return;
            }

            if (_siteImportStrokeProgram != 0)
            {
                return;
            }

            using (new DisplayPipelineClipScope(e.Display))
            {
                if (_siteImportCircle.IsValid)
                {
                    e.Display.DrawCircle(_siteImportCircle, DrawColor.FromArgb(220, 255, 48, 214), 3);
                }

                if (HasSiteOutlinePreview)
                {
                    DrawAnimatedSiteOutlineGlow(e.Display);
                }
            }
        }

        /// <summary>
        /// Every condition must hold: the panel is open, the map display is active, site-selection
        /// mode is on, and the active tab's text exactly matches the start label.
        /// </summary>
        private static bool IsSiteImportPreviewVisible()
        {
            GlobalSettings settings = SyrarixData.GlobalSettings;
            return SyrarixData.IsSyrarixPanelVisible
                   && settings != null
                   && settings.DisplayViewportMap?.Active == true
                   && settings.SiteSelectionModeActive.Active
                   && string.Equals(settings.ActiveTabName?.Text, Strings.Start_Label, StringComparison.Ordinal);
        }

        /// <summary>
        /// Perspective views always pass. Parallel views pass only when the camera Z axis equals
        /// world +Z exactly, which is a plan view looking straight down.
        /// </summary>
        private static bool ShouldDrawInViewport(RhinoViewport viewport)
        {
            return !viewport.IsParallelProjection || viewport.CameraZ == Vector3d.ZAxis;
        }

        /// <summary>
        /// Depth testing and writing are turned off so the strokes draw on top of the model. The
        /// three pushes are popped in reverse order inside finally, even if GL calls throw.
        /// </summary>
        private void DrawAnimatedSiteImportStroke(DisplayPipeline pipeline)
        {
            float time = (float)_animationClock.Elapsed.TotalSeconds;
            using (new DisplayPipelineClipScope(pipeline))
            {
                pipeline.PushDepthTesting(false);
                pipeline.PushDepthWriting(false);
                pipeline.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

                try
                {
                    using (new OpenGLStateScope())
                    {
                        GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
                        GLWrapper.glEnable(GLWrapper.GL_BLEND);
                        GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                        // The projection and modelview matrices are loaded from the pipeline's
                        // camera, so vertices can be given directly in world coordinates.
                        GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                        GLWrapper.glLoadMatrixf(pipeline.GetOpenGLCameraToClip());
                        GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                        GLWrapper.glLoadMatrixf(pipeline.GetOpenGLWorldToCamera(true));
                        GLWrapper.glUseProgram(_siteImportStrokeProgram);
                        if (_siteImportStrokeTimeUniform >= 0)
                        {
                            GLWrapper.glUniform1f(_siteImportStrokeTimeUniform, time);
                        }

                        if (_siteImportCircle.IsValid)
                        {
                            // Ring passes in order: a faint base band, then a wide soft chase
                            // placed just outside the radius (0.6 units outward for radius 100),
                            // then a narrower bright chase on the radius.
                            DrawSiteImportBaseRingPass(0.92f, 0.14f, 0.0);
                            DrawSiteImportStrokePass(time, 2.6f, 0.24f, 0.006 * _siteImportRadius);
                            DrawSiteImportStrokePass(time, 1.45f, 0.92f, 0.0);
                        }

                        if (HasSiteOutlinePreview)
                        {
                            // Outline passes go from widest and faintest to narrowest and
                            // brightest. Their phase offsets of 0, 0.9 and 1.8 radians stagger the
                            // breathing of the three passes.
                            DrawSiteOutlineGlowPass(time, 2.9f, 0.18f, 0.12f, 0.0f);
                            DrawSiteOutlineGlowPass(time, 2.1f, 0.34f, 0.28f, 0.9f);
                            DrawSiteOutlineGlowPass(time, 1.42f, 0.82f, 0.72f, 1.8f);
                        }

                        GLWrapper.glUseProgram(0);
                    }
                }
                finally
                {
                    pipeline.PopCullFaceMode();
                    pipeline.PopDepthWriting();
                    pipeline.PopDepthTesting();
                }
            }
        }

        /// <summary>
        /// Fallback glow built from repeated curve draws. If the cached curve is missing or
        /// invalid, a polyline through the sampled points is used instead.
        /// </summary>
        private void DrawAnimatedSiteOutlineGlow(DisplayPipeline display)
        {
            if (!HasSiteOutlinePreview)
            {
                return;
            }

            Curve outlineCurve = _siteOutlineCurve;
            if ((outlineCurve == null || !outlineCurve.IsValid) && _siteOutlinePoints.Length > 1)
            {
                outlineCurve = new PolylineCurve(_siteOutlinePoints);
            }

            if (outlineCurve == null || !outlineCurve.IsValid)
            {
                return;
            }

            float time = (float)_animationClock.Elapsed.TotalSeconds;
            float breath = 0.5f + 0.5f * MathF.Sin(time * SiteOutlineSpinCyclesPerSecond * MathF.PI * 2.0f);
            // Smoothstep of breath. For example, breath 0.5 stays 0.5, giving a core width of 3.5,
            // an aura width of 8 and a glow radius of 19 pixels.
            float breathEased = breath * breath * (3.0f - (2.0f * breath));
            float coreWidth = Lerp(3.0f, 4.0f, breathEased);
            float auraWidth = Lerp(7.0f, 9.0f, breathEased);
            float radius = Lerp(15.0f, 23.0f, breathEased);

            // Twenty-eight passes drawn from widest to narrowest. Pass 27 (t = 1) is 'radius' wide
            // with alpha 12; pass 0 (t = 0) is the core width with alpha 128. Narrower, brighter
            // strokes land on top of wider ones.
            for (int pass = 27; pass >= 0; pass--)
            {
                float t = pass / 27f;
                float fade = 1.0f - (float)Math.Pow(1.0f - t, 1.75);
                float currentWidth = Lerp(coreWidth, radius, fade);
                int alpha = (int)Math.Clamp(Math.Round(Lerp(128f, 12f, (float)Math.Pow(t, 0.82))), 0, 255);
                DrawColor color = DrawColor.FromArgb(alpha, 92, 245, 255);
                DrawOutlineCurve(display, outlineCurve, color, currentWidth);
            }

            DrawOutlineCurve(display, outlineCurve, DrawColor.FromArgb(220, 148, 249, 255), auraWidth);
            DrawOutlineCurve(display, outlineCurve, DrawColor.FromArgb(248, 236, 252, 255), coreWidth);
        }

        private static void DrawOutlineCurve(DisplayPipeline display, Curve curve, DrawColor color, float thickness)
        {
            if (curve == null || !curve.IsValid)
            {
                return;
            }

            // Rhino takes whole-pixel thickness, so the value is rounded and never drops below 1.
            int drawThickness = Math.Max(1, (int)Math.Round(thickness));
            display.DrawCurve(curve, color, drawThickness);
        }

        /// <summary>
        /// Constant-colour band around the ring. Its inner radius is clamped to stay positive, so a
        /// band wider than the radius does not fold past the center.
        /// </summary>
        private void DrawSiteImportBaseRingPass(float widthScale, float alphaScale, double radiusOffset)
        {
            GetSiteImportStrokeWidths(out double baseWidth, out _);
            double effectiveRadius = _siteImportRadius + radiusOffset;
            double width = baseWidth * widthScale;
            double innerRadius = Math.Max(effectiveRadius - (width * 0.5), RhinoMath.ZeroTolerance);
            double outerRadius = effectiveRadius + (width * 0.5);
            double lift = GetSiteImportSurfaceLift();

            GLWrapper.glBegin(GLWrapper.GL_TRIANGLE_STRIP);
            for (int i = 0; i <= SiteImportStrokeSegments; i++)
            {
                float u = i / (float)SiteImportStrokeSegments;
                double angle = u * Math.PI * 2.0;
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                float innerX = (float)(_siteImportCenter.X + (cos * innerRadius));
                float innerY = (float)(_siteImportCenter.Y + (sin * innerRadius));
                float outerX = (float)(_siteImportCenter.X + (cos * outerRadius));
                float outerY = (float)(_siteImportCenter.Y + (sin * outerRadius));
                float z = (float)(_siteImportCenter.Z + lift);

                GLWrapper.glColor4f(0.78f, 0.04f, 0.72f, alphaScale);
                // The texture coordinate u runs 0 to 1 around the ring, and v is 0 on the inner
                // edge and 1 on the outer edge. Both are available to the shader program.
                GLWrapper.glTexCoord2f(u, 0f);
                GLWrapper.glVertex3f(innerX, innerY, z);
                GLWrapper.glColor4f(0.78f, 0.04f, 0.72f, alphaScale);
                GLWrapper.glTexCoord2f(u, 1f);
                GLWrapper.glVertex3f(outerX, outerY, z);
            }
            GLWrapper.glEnd();
        }

        private void DrawSiteImportStrokePass(float time, float widthScale, float alphaScale, double radiusOffset)
        {
            GetSiteImportStrokeWidths(out double baseWidth, out double chaseWidth);
            double radius = _siteImportRadius + radiusOffset;
            double width = baseWidth * widthScale;
            double chaseExtra = chaseWidth * widthScale;
            double lift = GetSiteImportSurfaceLift();
            // Position of the chase head as a fraction of the lap. With time = 5 s it is 1.44 % 1,
            // which is 0.44.
            float head = (time * SiteImportSpinCyclesPerSecond) % 1.0f;
            // Slow brightness swing between 0.84 and 1.0.
            float breathing = 0.92f + (0.08f * MathF.Sin(time * 2.6f));

            GLWrapper.glBegin(GLWrapper.GL_TRIANGLE_STRIP);
            for (int i = 0; i <= SiteImportStrokeSegments; i++)
            {
                float u = i / (float)SiteImportStrokeSegments;
                double angle = u * Math.PI * 2.0;
                float chaseIntensity = GetChaseIntensity(u, head);
                float leadVisibility = MathF.Pow(chaseIntensity, 0.9f);
                float chaseWidthScale = MathF.Pow(chaseIntensity, 0.72f);
                // Vertices outside the trail are fully transparent. Inside the trail, alpha scales
                // from 0.52 to 1.0 with intensity.
                float alpha = chaseIntensity <= 0
                    ? 0f
                    : alphaScale * (0.52f + (0.48f * chaseIntensity)) * breathing;
                float red = 1f;
                // At the head (intensity 1) the colour is about (1, 0.08, 0.954), a magenta; it
                // fades toward white as the trail dies out.
                float green = Lerp(1f, 0.08f, leadVisibility);
                float blue = Lerp(1f, 0.95f, leadVisibility * 0.92f);
                // Width narrows with intensity, so the trail tapers. For radius 100 and tolerance
                // 0.001, pass 1 is (3.12 × 0.35 + 7.8) = 8.892 wide at the head.
                double currentWidth = ((width * 0.35) + chaseExtra) * chaseWidthScale;
                double innerRadius = Math.Max(radius - (currentWidth * 0.5), RhinoMath.ZeroTolerance);
                double outerRadius = radius + (currentWidth * 0.5);

                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                float innerX = (float)(_siteImportCenter.X + (cos * innerRadius));
                float innerY = (float)(_siteImportCenter.Y + (sin * innerRadius));
                float outerX = (float)(_siteImportCenter.X + (cos * outerRadius));
                float outerY = (float)(_siteImportCenter.Y + (sin * outerRadius));
                float z = (float)(_siteImportCenter.Z + lift);

                GLWrapper.glColor4f(red, green, blue, alpha);
                GLWrapper.glTexCoord2f(u, 0f);
                GLWrapper.glVertex3f(innerX, innerY, z);

                GLWrapper.glColor4f(red, green, blue, alpha);
                GLWrapper.glTexCoord2f(u, 1f);
                GLWrapper.glVertex3f(outerX, outerY, z);
            }
            GLWrapper.glEnd();
        }

        private void DrawSiteOutlineGlowPass(float time, float widthScale, float alphaScale, float whiteMix, float phaseOffset)
        {
            if (!HasSiteOutlinePreview)
            {
                return;
            }

            // The repeated closing point is excluded, so a square stored as 5 points has 4
            // corners.
            int closedCornerCount = _siteOutlinePoints.Length - 1;
            if (closedCornerCount < 3)
            {
                return;
            }

            GetSiteOutlineStrokeWidths(out double baseWidth, out double chaseWidth);

            // Breathing stays between 0.9 and 1.0, so the glow swells by at most about 10 percent.
            float breath = 0.9f + (0.1f * (0.5f + 0.5f * MathF.Sin(time * SiteOutlineSpinCyclesPerSecond * MathF.PI * 2.0f + phaseOffset)));
            double totalWidth = (baseWidth + (chaseWidth * 0.68)) * widthScale * breath;
            double halfWidth = totalWidth * 0.5;
            double lift = GetSiteImportSurfaceLift();
            float alpha = alphaScale * (0.92f + (0.08f * MathF.Sin(time * 2.2f + phaseOffset)));
            float red = Lerp(0.36f, 1.0f, whiteMix);
            float green = Lerp(0.96f, 1.0f, whiteMix);
            float blue = 1.0f;

            BuildSiteOutlineStrokeEdges(halfWidth, out Point3d[] leftEdge, out Point3d[] rightEdge);

            GLWrapper.glBegin(GLWrapper.GL_TRIANGLE_STRIP);
            // The loop runs one step past the last corner, and the modulo wraps that step back to
            // corner 0 to close the strip. Four corners give indices 0, 1, 2, 3, 0, which is 10
            // vertices.
            for (int cornerIndex = 0; cornerIndex <= closedCornerCount; cornerIndex++)
            {
                int resolvedCornerIndex = cornerIndex % closedCornerCount;
                Point3d left = leftEdge[resolvedCornerIndex];
                Point3d right = rightEdge[resolvedCornerIndex];

                EmitSiteOutlineVertex(right, 0f, 0f, lift, red, green, blue, alpha);
                EmitSiteOutlineVertex(left, 0f, 1f, lift, red, green, blue, alpha);
            }
            GLWrapper.glEnd();
        }

        private static void EmitSiteOutlineVertex(Point3d point, float u, float v, double lift, float red, float green, float blue, float alpha)
        {
            GLWrapper.glColor4f(red, green, blue, alpha);
            GLWrapper.glTexCoord2f(u, v);
            GLWrapper.glVertex3f((float)point.X, (float)point.Y, (float)(point.Z + lift));
        }

        /// <summary>
        /// Offsets each corner along the XY miter direction, the bisector of the left-hand normals
        /// of the two adjoining segments. This gives a band of constant width half-width on each
        /// side of every segment.
        /// </summary>
        private void BuildSiteOutlineStrokeEdges(double halfWidth, out Point3d[] leftEdge, out Point3d[] rightEdge)
        {
            int closedCornerCount = _siteOutlinePoints.Length - 1;
            leftEdge = new Point3d[closedCornerCount];
            rightEdge = new Point3d[closedCornerCount];

            for (int i = 0; i < closedCornerCount; i++)
            {
                Point3d current = _siteOutlinePoints[i];
                Point3d previous = _siteOutlinePoints[(i - 1 + closedCornerCount) % closedCornerCount];
                Point3d next = _siteOutlinePoints[(i + 1) % closedCornerCount];

                // Zero-length segments (duplicate points) take the neighbouring direction. If both
                // are degenerate, world X is used, so a direction always exists.
                Vector3d incoming = current - previous;
                Vector3d outgoing = next - current;
                bool incomingValid = TryUnitizeXY(ref incoming);
                bool outgoingValid = TryUnitizeXY(ref outgoing);

                if (!incomingValid)
                {
                    incoming = outgoing;
                }

                if (!outgoingValid)
                {
                    outgoing = incoming;
                }

                if (!TryUnitizeXY(ref incoming))
                {
                    incoming = Vector3d.XAxis;
                }

                if (!TryUnitizeXY(ref outgoing))
                {
                    outgoing = incoming;
                }

                Vector3d normalIn = new Vector3d(-incoming.Y, incoming.X, 0.0);
                Vector3d normalOut = new Vector3d(-outgoing.Y, outgoing.X, 0.0);
                if (!TryUnitizeXY(ref normalIn))
                {
                    normalIn = Vector3d.YAxis;
                }
                if (!TryUnitizeXY(ref normalOut))
                {
                    normalOut = normalIn;
                }

                // On a hairpin turn the two normals cancel out. The miter then falls back to the
                // outgoing normal, then the incoming normal, then world Y.
                Vector3d miter = normalIn + normalOut;
                if (!TryUnitizeXY(ref miter))
                {
                    miter = normalOut;
                }

                if (!TryUnitizeXY(ref miter))
                {
                    miter = normalIn;
                }

                if (!TryUnitizeXY(ref miter))
                {
                    miter = Vector3d.YAxis;
                }

                // This is the cosine between the miter and the segment normal. At a 90-degree
                // corner it is 0.7071, giving a length of 1.414 × halfWidth. Once the cosine drops
                // below 0.5, the cap of 2 × halfWidth applies.
                double denominator = Math.Abs(miter.X * normalOut.X + miter.Y * normalOut.Y);
                denominator = Math.Max(denominator, SiteOutlineMiterDenominatorFloor);
                double miterLength = Math.Min(halfWidth / denominator, halfWidth * SiteOutlineMiterLimit);

                Vector3d offset = miter * miterLength;
                leftEdge[i] = current + offset;
                rightEdge[i] = current - offset;
            }
        }

        /// <summary>
        /// Largest half-width any ring pass can reach, used to pad the bounds. For radius 100 and
        /// tolerance 0.001: max(1.092 + 7.8, 1.104) × 0.5 + 0.6 = 5.046.
        /// </summary>
        private double GetSiteImportMaxHalfWidth()
        {
            if (_siteImportRadius <= RhinoMath.ZeroTolerance)
            {
                return 0;
            }

            GetSiteImportStrokeWidths(out double baseWidth, out double chaseWidth);
            // These factors mirror the stroke passes: widthScale 2.6, the 0.35 share of the base
            // width, and the base ring's 0.92 scale.
            double baseOuterWidth = (baseWidth * 2.6 * 0.35) + (chaseWidth * 2.6);
            double lightShowOuterWidth = baseWidth * 0.92;

            return Math.Max(baseOuterWidth, lightShowOuterWidth) * 0.5 + (_siteImportRadius * 0.006);
        }

        private double GetSiteOutlineMaxHalfWidth()
        {
            if (!HasSiteOutlinePreview)
            {
                return 0;
            }

            GetSiteOutlineStrokeWidths(out double baseWidth, out double chaseWidth);
            // Matches the widest glow pass (widthScale 2.9) at full breath. For a reference scale
            // of 50 and tolerance 0.001: (0.6 + 0.816) × 2.9 / 2 = 2.053.
            double maxTotalWidth = (baseWidth + (chaseWidth * 0.68)) * 2.9;
            return maxTotalWidth * 0.5;
        }

        private void GetSiteImportStrokeWidths(out double baseWidth, out double chaseWidth)
        {
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            // Widths scale with the radius but never drop below a multiple of the model tolerance.
            // Radius 100 at tolerance 0.001 gives 1.2 and 3.0.
            baseWidth = Math.Max(_siteImportRadius * 0.012, tolerance * 28.0);
            chaseWidth = Math.Max(_siteImportRadius * 0.030, tolerance * 42.0);
        }

        private void GetSiteOutlineStrokeWidths(out double baseWidth, out double chaseWidth)
        {
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            double referenceScale = GetSiteOutlineReferenceScale();
            baseWidth = Math.Max(referenceScale * 0.012, tolerance * 28.0);
            chaseWidth = Math.Max(referenceScale * 0.024, tolerance * 42.0);
        }

        private double GetSiteImportSurfaceLift()
        {
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            // Raises the strips slightly above the center's Z plane. Radius 100 at tolerance 0.001
            // gives 0.04.
            return Math.Max(_siteImportRadius * 0.0004, tolerance * 8.0);
        }

        /// <summary>
        /// Uses the larger of the outline's diagonal and 30 percent of the ring radius, so a small
        /// outline inside a large ring still gets readable strokes. If both are near zero, 1 is
        /// used.
        /// </summary>
        private double GetSiteOutlineReferenceScale()
        {
            double boundaryDiagonal = _siteOutlineBoundingBox.IsValid ? _siteOutlineBoundingBox.Diagonal.Length : 0.0;
            double radiusReference = _siteImportRadius * 0.3;
            double referenceScale = Math.Max(boundaryDiagonal, radiusReference);
            return referenceScale > RhinoMath.ZeroTolerance ? referenceScale : 1.0;
        }

        /// <summary>
        /// Brightness of point u on a chase trail behind head, with both values in 0 to 1. The
        /// trail covers 85 percent of the lap: full brightness for the first 62 percent of it, then
        /// a smoothstep fade. For head 0.1 and u 0.3 the distance wraps to 0.8, normalised to
        /// 0.941, giving about 0.065.
        /// </summary>
        private static float GetChaseIntensity(float u, float head)
        {
            float distance = head - u;
            if (distance < 0)
            {
                distance += 1.0f;
            }

            float trailLength = 0.85f;
            if (distance >= trailLength)
            {
                return 0;
            }

            float normalizedDistance = distance / trailLength;
            float brightHead = 0.62f;
            if (normalizedDistance <= brightHead)
            {
                return 1f;
            }

            float fade = 1f - ((normalizedDistance - brightHead) / (1f - brightHead));
            return fade * fade * (3.0f - (2.0f * fade));
        }

        /// <summary>
        /// Unclamped, so a t outside 0 to 1 extrapolates past the ends.
        /// </summary>
        private static float Lerp(float start, float end, float t)
        {
            return start + ((end - start) * t);
        }

        private static void EnsureSiteImportStrokeShader()
        {
            if (_siteImportStrokeProgram != 0 || _siteImportStrokeShaderAttempted)
            {
                return;
            }

            _siteImportStrokeShaderAttempted = true;
            ShaderProgram program = OpenGLPipeline.CompileProgram(
                HelperShaders.SiteImportStrokeVertexShader,
                HelperShaders.SiteImportStrokeFragmentShader);
            if (program == null)
            {
                return;
            }

            _siteImportStrokeProgram = program.Id;
            // The handle is stored only after a successful compile, so a zero program id always
            // means the fallback path.
            _siteImportStrokeTimeUniform = GLWrapper.glGetUniformLocation(_siteImportStrokeProgram, "uTime");
        }

        /// <summary>
        /// Start and Stop are called only when the timer state actually changes.
        /// </summary>
        private void UpdateAnimationTimer(bool shouldAnimate)
        {
            if (shouldAnimate)
            {
                if (!_animationTimer.Enabled)
                {
                    _animationTimer.Start();
                }

                return;
            }

            if (_animationTimer.Enabled)
            {
                _animationTimer.Stop();
            }
        }

        internal void StopPanelActivity()
        {
            UpdateAnimationTimer(false);
        }

        /// <summary>
        /// Runs on a timer thread. A hidden panel stops the timer, and the visibility and validity
        /// checks are repeated on the UI thread before any views are redrawn.
        /// </summary>
        private void OnAnimationTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                UpdateAnimationTimer(false);
                return;
            }

            if (_animationRedrawQueued)
            {
                return;
            }

            _animationRedrawQueued = true;
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    RhinoDoc doc = RhinoDoc.ActiveDoc;
                    if (doc == null || !SiteImportEnabled || !IsSiteImportPreviewVisible() ||
                        (!_siteImportCircle.IsValid && !HasSiteOutlinePreview))
                    {
                        return;
                    }

                    foreach (RhinoView view in doc.Views)
                    {
                        if (view?.ActiveViewport == null || !ShouldDrawInViewport(view.ActiveViewport))
                        {
                            continue;
                        }

                        view.Redraw();
                    }
                }
                finally
                {
                    // Reset in finally, so an early return or an exception does not stop later
                    // ticks from queueing redraws.
                    _animationRedrawQueued = false;
                }
            });
        }

        /// <summary>
        /// Produces the closed point loop and its bounds. It fails for a null, invalid or open
        /// curve, or when fewer than three distinct points remain after de-duplication; on failure
        /// both outputs stay empty.
        /// </summary>
        private static bool TryBuildSiteOutlinePreview(Curve boundaryCurve, out Point3d[] points, out BoundingBox bbox)
        {
            points = Array.Empty<Point3d>();
            bbox = BoundingBox.Empty;

            if (boundaryCurve == null || !boundaryCurve.IsValid || !boundaryCurve.IsClosed)
            {
                return false;
            }

            List<Point3d> outlinePoints = GetClosedOutlinePoints(boundaryCurve);
            if (outlinePoints.Count < 3)
            {
                return false;
            }

            for (int i = 0; i < outlinePoints.Count; i++)
            {
                bbox.Union(outlinePoints[i]);
            }

            if (!bbox.IsValid)
            {
                return false;
            }

            points = new Point3d[outlinePoints.Count + 1];
            for (int i = 0; i < outlinePoints.Count; i++)
            {
                points[i] = outlinePoints[i];
            }

            // The first point is repeated at the end, so drawing code can walk the points as a
            // closed loop.
            points[outlinePoints.Count] = outlinePoints[0];
            return true;
        }

        private static List<Point3d> GetClosedOutlinePoints(Curve boundaryCurve)
        {
            List<Point3d> outlinePoints = new();
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            // A closed polyline lists its start point again at the end, so a triangle has 4
            // points; its vertices are used directly. Any other curve is sampled at 256 evenly
            // spaced lengths.
            if (boundaryCurve.TryGetPolyline(out Polyline polyline) && polyline.Count >= 4)
            {
                for (int i = 0; i < polyline.Count; i++)
                {
                    Point3d point = polyline[i];
                    // Points within model tolerance of the previously kept point are dropped,
                    // which removes zero-length segments.
                    if (outlinePoints.Count == 0 || point.DistanceTo(outlinePoints[^1]) > tolerance)
                    {
                        outlinePoints.Add(point);
                    }
                }
            }
            else
            {
                double[] parameters = boundaryCurve.DivideByCount(SiteOutlineSampleSegments, true);
                if (parameters != null)
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Point3d point = boundaryCurve.PointAt(parameters[i]);
                        if (outlinePoints.Count == 0 || point.DistanceTo(outlinePoints[^1]) > tolerance)
                        {
                            outlinePoints.Add(point);
                        }
                    }
                }
            }

            // The trailing copy of the start point is removed, leaving only distinct corners;
            // TryBuildSiteOutlinePreview adds the closing point back.
            if (outlinePoints.Count > 1 && outlinePoints[^1].DistanceTo(outlinePoints[0]) <= tolerance)
            {
                outlinePoints.RemoveAt(outlinePoints.Count - 1);
            }

            return outlinePoints;
        }

        /// <summary>
        /// Linear scan of the ids. An empty target or a null collection gives false.
        /// </summary>
        private static bool ContainsObjectId(System.Collections.Generic.IEnumerable<Guid> objectIds, Guid targetId)
        {
            if (targetId == Guid.Empty || objectIds == null)
            {
                return false;
            }

            foreach (Guid id in objectIds)
            {
                if (id == targetId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flattens the vector to XY in place, even when the call fails. It returns false for
        /// vectors with a squared length at or below ZeroTolerance squared, leaving them
        /// un-normalised.
        /// </summary>
        private static bool TryUnitizeXY(ref Vector3d vector)
        {
            vector.Z = 0;
            return vector.SquareLength > RhinoMath.ZeroTolerance * RhinoMath.ZeroTolerance && vector.Unitize();
        }

    }
}
