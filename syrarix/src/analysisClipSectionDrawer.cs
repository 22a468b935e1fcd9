/*
 * Draws thick coloured lines where the active clip planes cut an analysis mesh, with colours taken
 * from the mesh's result bitmaps, in parallel projection only. The first Draw gathers the active
 * planes into a shared scratch list and passes them to the second. For every plane that the
 * transformed mesh bounds straddle, the second Draw slices each triangle into a segment and trims
 * that segment to the kept side of all planes. Segments are sorted by a nearness score and emitted
 * in one immediate-mode quad batch. Each segment is split into short pieces coloured by bitmap
 * lookups at their texture coordinates. Depth testing and writing stay off for the whole pass, so
 * draw order alone decides overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OpenGL;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix;

internal static class AnalysisClipSectionDrawer
{
  /// <summary>
  /// Line width in screen pixels; TryGetSegmentQuad offsets half of it to each side of a segment.
  /// </summary>
  const int SectionThickness = 8;
  /// <summary>
  /// Signed-distance band treated as lying on a plane, shared by the slicing, bounds and clipping
  /// tests.
  /// </summary>
  const double PlaneTolerance = 1e-6;
  /// <summary>
  /// One colour sample per this many bitmap pixels of texture distance along a segment, capped by
  /// MaxSectionSamples.
  /// </summary>
  const double PixelsPerSectionSample = 8.0;
  const int MaxSectionSamples = 64;
  /// <summary>
  /// Pixels whose alpha byte is below this count as empty and are skipped by TryReadPixel.
  /// </summary>
  const byte MinVisibleAlpha = 1;
  /// <summary>
  /// Reused across calls so no list is allocated per frame; it is cleared before each fill, so the
  /// list handed to the second Draw is only valid until the next call.
  /// </summary>
  static readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new List<DisplayClipPlaneEquation>(6);

  /// <summary>
  /// Camera data copied once per draw; a null viewport leaves IsValid false and falls back to a
  /// parallel view along the world Z axis.
  /// </summary>
  readonly struct ViewContext
  {
    internal readonly bool IsValid;
    internal readonly bool IsParallel;
    internal readonly Vector3d CameraZ;
    internal readonly Point3d CameraLocation;

    internal ViewContext(RhinoViewport viewport)
    {
      IsValid = viewport is not null;
      IsParallel = viewport?.IsParallelProjection ?? true;
      CameraZ = viewport?.CameraZ ?? Vector3d.ZAxis;
      CameraLocation = viewport?.CameraLocation ?? Point3d.Origin;
      // A zero-length camera axis can't be unitized, so the world Z axis is used instead.
      if (!CameraZ.Unitize())
        CameraZ = Vector3d.ZAxis;
    }

    /// <summary>
    /// Direction toward the viewer: the camera axis in parallel views, or the vector to the camera
    /// position in perspective, falling back to the axis when the point sits at the camera.
    /// </summary>
    internal Vector3d GetViewVector(Point3d point)
    {
      var viewVector = IsParallel ? CameraZ : CameraLocation - point;
      return viewVector.Unitize() ? viewVector : CameraZ;
    }

    /// <summary>
    /// Larger scores are drawn later: in perspective the negated distance grows as the point nears
    /// the camera, and in parallel the projection onto the camera axis is used. Draw sorts
    /// ascending on this.
    /// </summary>
    internal double GetNearScore(Point3d point)
    {
      return IsParallel
        ? point.X * CameraZ.X + point.Y * CameraZ.Y + point.Z * CameraZ.Z
        : -CameraLocation.DistanceTo(point);
    }
  }

  /// <summary>
  /// A section point and its texture coordinate, kept together so clipping and subdivision
  /// interpolate both at the same parameter.
  /// </summary>
  struct SectionPoint
  {
    internal Point3d Point;
    internal Point2f Uv;
  }

  struct SectionSegment
  {
    internal SectionPoint Start;
    internal SectionPoint End;
    /// <summary>
    /// True when the sliced face points away from the viewer, which makes the colour come from the
    /// back result bitmap first.
    /// </summary>
    internal bool UseBackResults;
    internal double DrawOrder;
  }

  /// <summary>
  /// Entry point that fetches the active clip planes itself; it returns early in perspective views
  /// or when no planes are active.
  /// </summary>
  internal static void Draw(DrawEventArgs e, AnalysisMesh analysisMesh, Transform displayTransform)
  {
    if (e?.Display is null || e.Viewport is null || !e.Viewport.IsParallelProjection || analysisMesh is null)
      return;

    _clipPlaneScratch.Clear();
    DisplayClipPlaneProvider.GetActiveClipPlanes(e.RhinoDoc, e.Viewport, _clipPlaneScratch, int.MaxValue);
    if (_clipPlaneScratch.Count == 0)
      return;

    // The mesh's own transform is composed with the caller's, so the second overload works in
    // world space.
    Draw(e, analysisMesh, analysisMesh.ComposeDisplayTransform(displayTransform), _clipPlaneScratch);
  }

  internal static void Draw(DrawEventArgs e, AnalysisMesh analysisMesh, Transform modelTransform, IReadOnlyList<DisplayClipPlaneEquation> clipPlanes)
  {
    var mesh = analysisMesh?.DisplayMesh;
    // Texture coordinates must cover every vertex and at least one result bitmap must exist, since
    // colours come only from bitmap lookups.
    if (e?.Display is null || e.Viewport is null || !e.Viewport.IsParallelProjection || mesh is null || mesh.Faces.Count == 0 || mesh.Vertices.Count == 0 || mesh.TextureCoordinates.Count < mesh.Vertices.Count ||
        (analysisMesh.BitmapPixels is null && analysisMesh.BackBitmapPixels is null) || analysisMesh.BitmapWidth <= 0 || analysisMesh.BitmapHeight <= 0 || clipPlanes is null || clipPlanes.Count == 0)
      return;

    // Refreshes both host bitmaps before any of the pixel reads below.
    analysisMesh.EnsureHostBitmapCurrent();
    analysisMesh.EnsureHostBackBitmapCurrent();

    var display = e.Display;
    var view = new ViewContext(e.Viewport);
    var sections = new List<SectionSegment>();
    // Depth is turned off so section lines stay visible over the cut surface; the finally block
    // pops both settings in reverse order even if drawing throws.
    display.PushDepthTesting(false);
    display.PushDepthWriting(false);
    try
    {
      for (var planeIndex = 0; planeIndex < clipPlanes.Count; planeIndex++)
      {
        var clipPlane = clipPlanes[planeIndex];
        // Skips planes that can't cut the transformed mesh, saving the per-face work.
        if (!MeshBoundsIntersectPlane(mesh, modelTransform, clipPlane))
          continue;
        for (var i = 0; i < mesh.Faces.Count; i++)
        {
          var face = mesh.Faces[i];
          // Quads are split along the A–C diagonal into two triangles so each slice is a single
          // segment.
          DrawTriangle(view, sections, analysisMesh, mesh, modelTransform, clipPlane, clipPlanes, face.A, face.B, face.C);
          if (face.IsQuad)
            DrawTriangle(view, sections, analysisMesh, mesh, modelTransform, clipPlane, clipPlanes, face.A, face.C, face.D);
        }
      }

      // Ascending order paints far segments first so nearer ones overwrite them.
      sections.Sort(static (a, b) => a.DrawOrder.CompareTo(b.DrawOrder));
      DrawSectionLines(display, e.Viewport, analysisMesh, sections);
    }
    finally
    {
      display.PopDepthWriting();
      display.PopDepthTesting();
    }
  }

  /// <summary>
  /// Slices one triangle with clipPlane. When a non-degenerate segment survives trimming by all
  /// planes, it is appended with its back-face choice and draw order. Example: distances 1, -1, -1
  /// cut edges p0–p1 and p2–p0 at their midpoints, giving two points, while edge p1–p2 adds
  /// nothing.
  /// </summary>
  static void DrawTriangle(ViewContext view, List<SectionSegment> sections, AnalysisMesh analysisMesh, Mesh mesh, Transform modelTransform, DisplayClipPlaneEquation clipPlane, IReadOnlyList<DisplayClipPlaneEquation> allClipPlanes, int a, int b, int c)
  {
    if (!TryGetVertex(mesh, modelTransform, a, out var p0, out var uv0) ||
        !TryGetVertex(mesh, modelTransform, b, out var p1, out var uv1) ||
        !TryGetVertex(mesh, modelTransform, c, out var p2, out var uv2))
      return;

    var d0 = SignedDistance(clipPlane, p0);
    var d1 = SignedDistance(clipPlane, p1);
    var d2 = SignedDistance(clipPlane, p2);
    // A triangle lying in the plane has no single cut line, so it is skipped.
    if (Math.Abs(d0) <= PlaneTolerance && Math.Abs(d1) <= PlaneTolerance && Math.Abs(d2) <= PlaneTolerance)
      return;
    // All vertices strictly on one side means the plane doesn't cross the triangle.
    if (d0 > PlaneTolerance && d1 > PlaneTolerance && d2 > PlaneTolerance ||
        d0 < -PlaneTolerance && d1 < -PlaneTolerance && d2 < -PlaneTolerance)
      return;

    // Three slots hold the at most three distinct points the edges can add; only exactly two form
    // a segment, so a lone touching vertex yields nothing.
    Span<SectionPoint> section = stackalloc SectionPoint[3];
    var count = 0;
    AddEdgeIntersection(p0, uv0, d0, p1, uv1, d1, section, ref count);
    AddEdgeIntersection(p1, uv1, d1, p2, uv2, d2, section, ref count);
    AddEdgeIntersection(p2, uv2, d2, p0, uv0, d0, section, ref count);
    if (count != 2)
      return;

    // Points closer than 1e-6 apart give a zero-length segment with no direction.
    if (section[0].Point.DistanceToSquared(section[1].Point) <= 1e-12)
      return;
    // The segment lies on clipPlane, so its distances to that plane stay within tolerance and only
    // the other planes trim it.
    if (!TryClipSectionToClipPlanes(section[0], section[1], allClipPlanes, out var clippedStart, out var clippedEnd))
      return;

    // The normal follows the winding A, B, C; a degenerate triangle has none and is dropped.
    var normal = Vector3d.CrossProduct(p1 - p0, p2 - p0);
    if (!normal.Unitize())
      return;

    var faceCenter = clippedStart.Point + (clippedEnd.Point - clippedStart.Point) * 0.5;
    // Back results are used only when the mesh has them and the face normal points away from the
    // viewer at the segment midpoint.
    var useBackResults = analysisMesh.HasBackResults && view.IsValid && Dot(normal, view.GetViewVector(faceCenter)) < 0.0;
    sections.Add(new SectionSegment { Start = clippedStart, End = clippedEnd, UseBackResults = useBackResults, DrawOrder = view.GetNearScore(faceCenter) });
  }

  /// <summary>
  /// Reads a vertex and its texture coordinate, rejecting indices outside either array; the
  /// unsigned cast also rejects negative indices. Returns false if the transformed point is
  /// invalid.
  /// </summary>
  static bool TryGetVertex(Mesh mesh, Transform modelTransform, int index, out Point3d point, out Point2f uv)
  {
    point = Point3d.Unset;
    uv = default;
    if ((uint)index >= (uint)mesh.Vertices.Count || index >= mesh.TextureCoordinates.Count)
      return false;

    var vertex = mesh.Vertices[index];
    point = new Point3d(vertex.X, vertex.Y, vertex.Z);
    point.Transform(modelTransform);
    uv = mesh.TextureCoordinates[index];
    return point.IsValid;
  }

  /// <summary>
  /// Adds the point where one triangle edge meets the plane. Endpoints within tolerance are added
  /// directly. Otherwise a sign change gives the crossing by interpolating both position and
  /// texture coordinate; for example, distances 2 and -6 give t = 2 / 8 = 0.25.
  /// </summary>
  static void AddEdgeIntersection(Point3d startPoint, Point2f startUv, double startDistance, Point3d endPoint, Point2f endUv, double endDistance, Span<SectionPoint> section, ref int count)
  {
    var startOnPlane = Math.Abs(startDistance) <= PlaneTolerance;
    var endOnPlane = Math.Abs(endDistance) <= PlaneTolerance;
    if (startOnPlane && endOnPlane)
    {
      AddSectionPoint(startPoint, startUv, section, ref count);
      AddSectionPoint(endPoint, endUv, section, ref count);
      return;
    }
    if (startOnPlane)
    {
      AddSectionPoint(startPoint, startUv, section, ref count);
      return;
    }
    if (endOnPlane)
    {
      AddSectionPoint(endPoint, endUv, section, ref count);
      return;
    }
    if ((startDistance > 0.0 && endDistance > 0.0) || (startDistance < 0.0 && endDistance < 0.0))
      return;

    var t = startDistance / (startDistance - endDistance);
    // Keeps rounding from pushing t just outside the edge.
    t = Math.Clamp(t, 0.0, 1.0);
    var point = startPoint + (endPoint - startPoint) * t;
    var uv = new Point2f(
      (float)(startUv.X + (endUv.X - startUv.X) * t),
      (float)(startUv.Y + (endUv.Y - startUv.Y) * t));
    AddSectionPoint(point, uv, section, ref count);
  }

  /// <summary>
  /// Ignores a point within 1e-6 of one already stored, so a vertex shared by two edges counts
  /// once, and drops any point beyond the span's capacity.
  /// </summary>
  static void AddSectionPoint(Point3d point, Point2f uv, Span<SectionPoint> section, ref int count)
  {
    for (var i = 0; i < count; i++)
    {
      if (section[i].Point.DistanceToSquared(point) <= 1e-12)
        return;
    }
    if (count >= section.Length)
      return;
    section[count++] = new SectionPoint { Point = point, Uv = uv };
  }

  /// <summary>
  /// Tests whether the eight transformed bounding-box corners fall on both sides of the plane,
  /// within tolerance. An invalid box returns true, so the mesh is still checked face by face.
  /// </summary>
  static bool MeshBoundsIntersectPlane(Mesh mesh, Transform modelTransform, DisplayClipPlaneEquation clipPlane)
  {
    var bounds = mesh.GetBoundingBox(false);
    if (!bounds.IsValid)
      return true;

    var min = double.MaxValue;
    var max = double.MinValue;
    foreach (var corner in bounds.GetCorners())
    {
      corner.Transform(modelTransform);
      var distance = SignedDistance(clipPlane, corner);
      min = Math.Min(min, distance);
      max = Math.Max(max, distance);
    }
    return min <= PlaneTolerance && max >= -PlaneTolerance;
  }

  /// <summary>
  /// Trims the segment to the part on the kept side (non-negative distance) of every plane,
  /// tracking the kept range as parameters t0 to t1. Each plane with one endpoint outside raises t0
  /// or lowers t1 to its crossing. Example: distances -0.5 and 1.5 give t of about 0.25, so t0
  /// becomes 0.25. Returns false when the range empties or both ends lie outside some plane.
  /// </summary>
  static bool TryClipSectionToClipPlanes(SectionPoint start, SectionPoint end, IReadOnlyList<DisplayClipPlaneEquation> clipPlanes, out SectionPoint clippedStart, out SectionPoint clippedEnd)
  {
    clippedStart = start;
    clippedEnd = end;
    var t0 = 0.0;
    var t1 = 1.0;

    for (var i = 0; i < clipPlanes.Count; i++)
    {
      var plane = clipPlanes[i];
      var d0 = SignedDistance(plane, start.Point);
      var d1 = SignedDistance(plane, end.Point);
      var startInside = d0 >= -PlaneTolerance;
      var endInside = d1 >= -PlaneTolerance;
      if (startInside && endInside)
        continue;
      if (!startInside && !endInside)
        return false;

      var delta = d1 - d0;
      // A straddling segment that is nearly parallel to the plane gives no usable crossing and is
      // dropped.
      if (Math.Abs(delta) <= PlaneTolerance)
        return false;

      // The crossing is taken at -PlaneTolerance to match the inside test above.
      var t = (-PlaneTolerance - d0) / delta;
      if (!startInside)
        t0 = Math.Max(t0, t);
      else
        t1 = Math.Min(t1, t);
      if (t0 - t1 > PlaneTolerance)
        return false;
    }

    t0 = Math.Clamp(t0, 0.0, 1.0);
    t1 = Math.Clamp(t1, 0.0, 1.0);
    if (t1 - t0 <= PlaneTolerance)
      return false;

    clippedStart = Interpolate(start, end, t0);
    clippedEnd = Interpolate(start, end, t1);
    return true;
  }

  /// <summary>
  /// Sets up fixed-function drawing with alpha blending and no depth writes, then loads the
  /// display's projection and world-to-camera matrices. All segments are emitted inside one
  /// GL_QUADS begin/end pair, and the GL state is held in a scope disposed when the method ends.
  /// </summary>
  static void DrawSectionLines(DisplayPipeline display, RhinoViewport viewport, AnalysisMesh analysisMesh, IReadOnlyList<SectionSegment> sections)
  {
    if (display is null || viewport is null || analysisMesh is null || sections is null || sections.Count == 0)
      return;

    using var state = new OpenGLStateScope(true);
    // Program 0 selects fixed-function drawing, so glColor4f and the loaded matrices take effect.
    GLWrapper.glUseProgram(0);
    GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
    GLWrapper.glDisable(GLWrapper.GL_LIGHTING);
    GLWrapper.glDisable(GLWrapper.GL_CULL_FACE);
    GLWrapper.glEnable(GLWrapper.GL_BLEND);
    GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
    GLWrapper.glDepthMask(0);

    GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
    GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());
    GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
    GLWrapper.glLoadMatrixf(display.GetOpenGLWorldToCamera(true));

    GLWrapper.glBegin(GLWrapper.GL_QUADS);
    try
    {
      for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
      {
        var section = sections[sectionIndex];
        DrawSectionLineQuads(viewport, analysisMesh, section.Start, section.End, section.UseBackResults);
      }
    }
    finally
    {
      // glEnd runs in finally so the begin/end pair stays balanced if a segment throws.
      GLWrapper.glEnd();
    }
  }

  /// <summary>
  /// Splits the segment into pieces of about 8 bitmap pixels, each coloured from the bitmap at its
  /// midpoint texture coordinate. Example: a span of 0.5 in U on a 256-pixel-wide bitmap covers 128
  /// pixels, giving 16 pieces; the count is held between 1 and 64. Pieces with no usable colour are
  /// skipped, which leaves gaps in the line.
  /// </summary>
  static void DrawSectionLineQuads(RhinoViewport viewport, AnalysisMesh analysisMesh, SectionPoint start, SectionPoint end, bool useBackResults)
  {
    var pixelDistance = GetTexturePixelDistance(analysisMesh, start.Uv, end.Uv);
    var sampleCount = Math.Clamp(
      (int)Math.Ceiling(pixelDistance / PixelsPerSectionSample),
      1,
      MaxSectionSamples);

    for (var i = 0; i < sampleCount; i++)
    {
      var startT = i / (double)sampleCount;
      var endT = (i + 1) / (double)sampleCount;
      var midT = (startT + endT) * 0.5;
      var uv = Interpolate(start.Uv, end.Uv, midT);
      if (!TrySampleDisplayColor(analysisMesh, uv, useBackResults, out var color))
        continue;

      DrawButtCappedSegment(
        viewport,
        Interpolate(start.Point, end.Point, startT),
        Interpolate(start.Point, end.Point, endT),
        color);
    }
  }

  /// <summary>
  /// Pieces end exactly at their endpoints with no extension, so neighbouring pieces meet edge to
  /// edge; colour is drawn fully opaque whatever the pixel's alpha.
  /// </summary>
  static void DrawButtCappedSegment(RhinoViewport viewport, Point3d start, Point3d end, Color color)
  {
    if (!TryGetSegmentQuad(viewport, start, end, out var p0, out var p1, out var p2, out var p3))
      return;

    GLWrapper.glColor4f(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, 1.0f);
    DrawVertex(p0);
    DrawVertex(p1);
    DrawVertex(p2);
    DrawVertex(p3);
  }

  /// <summary>
  /// Builds a quad offset sideways along the cross product of the segment and the camera axis, so
  /// it lies flat to the viewer. It fails for zero-length segments, segments along the view axis,
  /// or a near-zero screen scale.
  /// </summary>
  static bool TryGetSegmentQuad(RhinoViewport viewport, Point3d start, Point3d end, out Point3d p0, out Point3d p1, out Point3d p2, out Point3d p3)
  {
    p0 = p1 = p2 = p3 = Point3d.Unset;
    if (viewport is null)
      return false;

    var direction = end - start;
    if (!direction.Unitize())
      return false;

    var midpoint = start + (end - start) * 0.5;
    viewport.GetWorldToScreenScale(midpoint, out var pixelsPerUnit);
    if (pixelsPerUnit <= 1e-9)
      return false;

    var viewDirection = viewport.CameraZ;
    if (!viewDirection.Unitize())
      viewDirection = Vector3d.ZAxis;

    var side = Vector3d.CrossProduct(direction, viewDirection);
    if (!side.Unitize())
      return false;

    // Converts the 8-pixel width into world units at the midpoint, giving half-width each side.
    // For example, 100 pixels per unit gives a 0.04 offset.
    side *= (SectionThickness * 0.5) / pixelsPerUnit;
    p0 = start + side;
    p1 = end + side;
    p2 = end - side;
    p3 = start - side;
    return true;
  }

  static void DrawVertex(Point3d point)
  {
    GLWrapper.glVertex3f((float)point.X, (float)point.Y, (float)point.Z);
  }

  /// <summary>
  /// Length of the texture-space span in bitmap pixels, scaling U by width and V by height.
  /// </summary>
  static double GetTexturePixelDistance(AnalysisMesh analysisMesh, Point2f start, Point2f end)
  {
    var dx = (end.X - start.X) * analysisMesh.BitmapWidth;
    var dy = (end.Y - start.Y) * analysisMesh.BitmapHeight;
    return Math.Sqrt(dx * dx + dy * dy);
  }

  static Point3d Interpolate(Point3d start, Point3d end, double t)
  {
    return start + (end - start) * t;
  }

  static Point2f Interpolate(Point2f start, Point2f end, double t)
  {
    return new Point2f(
      (float)(start.X + (end.X - start.X) * t),
      (float)(start.Y + (end.Y - start.Y) * t));
  }

  static SectionPoint Interpolate(SectionPoint start, SectionPoint end, double t)
  {
    return new SectionPoint { Point = Interpolate(start.Point, end.Point, t), Uv = Interpolate(start.Uv, end.Uv, t) };
  }

  /// <summary>
  /// Maps uv to a pixel, clamped to the bitmap edges, then tries the chosen bitmap and falls back
  /// to the other one if it yields no colour.
  /// </summary>
  static bool TrySampleDisplayColor(AnalysisMesh analysisMesh, Point2f uv, bool useBackResults, out Color color)
  {
    color = Color.Empty;
    var width = analysisMesh.BitmapWidth;
    var height = analysisMesh.BitmapHeight;
    if (width <= 0 || height <= 0)
      return false;

    var centerX = Math.Clamp((int)(uv.X * width), 0, width - 1);
    var centerY = Math.Clamp((int)(uv.Y * height), 0, height - 1);
    var primaryPixels = useBackResults ? analysisMesh.BackBitmapPixels : analysisMesh.BitmapPixels;
    if (TrySamplePixel(primaryPixels, centerX, centerY, width, height, out color))
      return true;

    var secondaryPixels = useBackResults ? analysisMesh.BitmapPixels : analysisMesh.BackBitmapPixels;
    return secondaryPixels is not null && TrySamplePixel(secondaryPixels, centerX, centerY, width, height, out color);
  }

  /// <summary>
  /// Tries the pixel itself, then its left, right, upper and lower neighbours, returning the first
  /// usable one.
  /// </summary>
  static bool TrySamplePixel(byte[] pixels, int x, int y, int width, int height, out Color color)
  {
    color = Color.Empty;
    if (pixels is null)
      return false;

    if (TryReadPixel(pixels, x, y, width, height, out color))
      return true;

    return TryReadPixel(pixels, x - 1, y, width, height, out color) ||
      TryReadPixel(pixels, x + 1, y, width, height, out color) ||
      TryReadPixel(pixels, x, y - 1, width, height, out color) ||
      TryReadPixel(pixels, x, y + 1, width, height, out color);
  }

  /// <summary>
  /// Pixels are four bytes each, in blue, green, red, alpha order, row by row. A read fails if the
  /// pixel is out of range, below MinVisibleAlpha or too dark.
  /// </summary>
  static bool TryReadPixel(byte[] pixels, int x, int y, int width, int height, out Color color)
  {
    color = Color.Empty;
    if ((uint)x >= (uint)width || (uint)y >= (uint)height)
      return false;
    var offset = (y * width + x) * 4;
    if (offset < 0 || offset + 3 >= pixels.Length || pixels[offset + 3] < MinVisibleAlpha)
      return false;
    var pixelColor = Color.FromArgb(255, pixels[offset + 2], pixels[offset + 1], pixels[offset]);
    if (IsWireColor(pixelColor))
      return false;
    color = pixelColor;
    return true;
  }

  /// <summary>
  /// Colours with every channel at or below 36 are treated as wire colour and rejected, so a
  /// neighbour or the other bitmap is tried instead.
  /// </summary>
  static bool IsWireColor(Color color)
  {
    return color.R <= 36 && color.G <= 36 && color.B <= 36;
  }

  /// <summary>
  /// Plane-equation value whose sign picks the side; it equals the true distance only when (X, Y,
  /// Z) has unit length.
  /// </summary>
  static double SignedDistance(DisplayClipPlaneEquation clipPlane, Point3d point)
  {
    return clipPlane.X * point.X + clipPlane.Y * point.Y + clipPlane.Z * point.Z + clipPlane.D;
  }

  static double Dot(Vector3d a, Vector3d b)
  {
    return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
  }
}
