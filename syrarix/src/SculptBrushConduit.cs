/*
 * Draws the sculpt brush cursor as OpenGL line loops on the plane through the tool's hit point,
 * facing along the hit normal, and widens the scene bounds around the terrain preview and the
 * brush. Both overrides read live state from the shared TerrainSculptTool, and both scale the
 * brush radius by UnitsPerMeter.
 */
using Rhino.Display;

namespace syrarix
{
    /// <summary>
    /// Conduit showing a circular wireframe cursor on the terrain with inner
    /// falloff ring.
    /// </summary>
    internal sealed class SculptBrushConduit : DisplayConduit
    {
        private readonly TerrainSculptTool _tool;
        internal SculptBrushConduit(TerrainSculptTool tool) { _tool = tool; }
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            var buffers = _tool.DisplayPreview;
            // With no preview the method returns before the brush box below, so the cursor adds no
            // bounds either.
            if (buffers == null)
                return;
            var bounds = buffers.Buffers.Bounds;
            e.IncludeBoundingBox(new Rhino.Geometry.BoundingBox(
                new Rhino.Geometry.Point3d(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
                new Rhino.Geometry.Point3d(bounds.Max.X, bounds.Max.Y, bounds.Max.Z)));
            if (_tool.BrushCursor is Core.Geometry.SculptHit hit)
            {
                // A cube of half-size r around the hit holds the whole ring whatever way the
                // normal points.
                double r = _tool.Brush.Radius.CurrentValue * _tool.UnitsPerMeter;
                e.IncludeBoundingBox(new Rhino.Geometry.BoundingBox(
                    new Rhino.Geometry.Point3d(hit.Point.X - r, hit.Point.Y - r, hit.Point.Z - r),
                    new Rhino.Geometry.Point3d(hit.Point.X + r, hit.Point.Y + r, hit.Point.Z + r)));
            }
        }
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (_tool.BrushCursor is not Core.Geometry.SculptHit hit)
                return;
            // Only the viewport the tool records gets the cursor; every other viewport draws
            // nothing.
            if (e.Viewport.Id != _tool.ViewportId)
                return;
            var plane = new Rhino.Geometry.Plane(
                new Rhino.Geometry.Point3d(hit.Point.X, hit.Point.Y, hit.Point.Z),
                new Rhino.Geometry.Vector3d(hit.Normal.X, hit.Normal.Y, hit.Normal.Z));
            void Ring(double r)
            {
                const int n = 96;
                OpenGL.GLWrapper.glBegin(OpenGL.GLWrapper.GL_LINE_LOOP);
                for (int i = 0; i < n; i++)
                {
                    // Vertex i sits at angle i·2π/96, so i=24 gives π/2 and the point (0, r) in
                    // plane coordinates.
                    double a = i * 2.0 * System.Math.PI / n;
                    var p = plane.PointAt(System.Math.Cos(a) * r, System.Math.Sin(a) * r);
                    OpenGL.GLWrapper.glVertex3f((float)p.X, (float)p.Y, (float)p.Z);
                }
                OpenGL.GLWrapper.glEnd();
            }
            double R = _tool.Brush.Radius.CurrentValue * _tool.UnitsPerMeter;
            using var _ = new OpenGL.OpenGLStateScope(true);
            OpenGL.GLWrapper.glUseProgram(0);
            OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_LIGHTING);
            // With depth testing and depth writes off, the ring shows over the terrain and leaves
            // the depth buffer unchanged.
            OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_DEPTH_TEST);
            OpenGL.GLWrapper.glDepthMask(0);
            OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_BLEND);
            OpenGL.GLWrapper.glBlendFunc(OpenGL.GLWrapper.GL_SRC_ALPHA, OpenGL.GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
            OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
            // Rhino's camera matrices are loaded so that vertices given in world coordinates land
            // where the viewport shows them.
            OpenGL.GLWrapper.glLoadMatrixf(e.Display.GetOpenGLCameraToClip());
            OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
            OpenGL.GLWrapper.glLoadMatrixf(e.Display.GetOpenGLWorldToCamera(true));

            OpenGL.GLWrapper.glColor4f(0.15f, 0.85f, 1.0f, 0.95f);
            OpenGL.GLWrapper.glLineWidth(2.0f);
            Ring(R);
            // With R=10 and falloff 0.3, the inner ring has radius 7 and is drawn thinner at half
            // alpha.
            double inner = R * (1.0 - _tool.Brush.Falloff.CurrentValue);
            // Falloff near 1 shrinks the ring below 2% of R, for example 0.99 gives 0.01R, and it
            // is then skipped.
            if (inner > R * 0.02)
            {
                OpenGL.GLWrapper.glLineWidth(1.0f);
                OpenGL.GLWrapper.glColor4f(0.15f, 0.85f, 1.0f, 0.5f);
                Ring(inner);
            }
        }
    }
}
