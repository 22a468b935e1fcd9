// Stand-in for Rhino's display pipeline and conduits (RhinoCommon Rhino.Display): the drawing calls exist
// and draw nothing (there is no screen); conduits are kept enabled or not and are never asked to draw
// except by DisplayConduit.DrawFrame, which runs one frame of their callbacks.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 0, ControlPoint = 1, ActivePoint = 2, X = 3, Circle = 4, RoundSimple = 5, Square = 6, RoundControlPoint = 7, Triangle = 8, Heart = 9, Chevron = 10, Clover = 11, Tag = 12, Asterisk = 13, Pin = 14, ArrowTail = 15, ArrowTip = 16, RoundActivePoint = 17 }
    public enum CullFaceMode { DrawFrontAndBack = 0, DrawFrontFaces = 1, DrawBackFaces = 2, DrawBoth = 0 }
    public enum DepthMode { Neutral = 0, AlwaysInFront = 1, AlwaysInBack = 2 }
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
    public enum TextVerticalAlignment { Top = 0, Middle = 3, Bottom = 6 }

    public struct Color4f
    {
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
        public static Color4f Black => new Color4f(0, 0, 0, 1);
        public static Color4f White => new Color4f(1, 1, 1, 1);
        public Color AsSystemColor() => Color.FromArgb((int)Math.Round(Math.Clamp(A, 0, 1) * 255), (int)Math.Round(Math.Clamp(R, 0, 1) * 255), (int)Math.Round(Math.Clamp(G, 0, 1) * 255), (int)Math.Round(Math.Clamp(B, 0, 1) * 255));
        public static Color4f FromArgb(float a, float r, float g, float b) => new Color4f(r, g, b, a);
    }

    public struct ColorStop
    {
        public ColorStop(Color color, double t) { Color = color; Position = t; }
        public Color Color { get; set; }
        public double Position { get; set; }
    }
    public enum GradientType { None = 0, Linear = 1, Radial = 2, LinearDisabled = 3, RadialDisabled = 4 }
    public class ColorGradient
    {
        private ColorStop[] _stops = Array.Empty<ColorStop>();
        public GradientType GradientType { get; set; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Repeat { get; set; }
        public ColorStop[] GetColorStops() => (ColorStop[])_stops.Clone();
        public void SetColorStops(IEnumerable<ColorStop> stops) => _stops = stops.OrderBy(s => s.Position).ToArray();
    }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public DisplayMaterial(Material material) { Diffuse = material?.DiffuseColor ?? Color.White; Transparency = material?.Transparency ?? 0; }
        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        public Color Ambient { get; set; } = Color.Black;
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public bool IsTwoSided { get; set; }
        public Color BackDiffuse { get; set; } = Color.White;
        public double BackTransparency { get; set; }
    }

    public class DisplayPipelineAttributes
    {
        public enum FrameBufferFillMode { DefaultColor = 0, SolidColor = 1, Gradient2Color = 2, Gradient4Color = 3, Bitmap = 4, Renderer = 5, Transparent = 6 }
        public enum GroundPlaneUsages { ByDocument = 0, Custom = 1 }
        public enum LightingSchema { None = 0, DefaultLighting = 1, SceneLighting = 2, CustomLighting = 3, AmbientOcclusion = 4 }
        public enum SurfaceEdgeColorUse { ObjectColor = 0, AlwaysUseColor = 1 }
        public class MeshDisplayAttributes
        {
            public bool ShowMeshWires { get; set; } = true;
            public bool ShowMeshVertices { get; set; }
            public bool ShowMeshEdges { get; set; } = true;
            public bool ShowMeshNakedEdges { get; set; }
            public bool HighlightMeshes { get; set; }
            public int MeshWireThickness { get; set; } = 1;
        }

        public string EnglishName { get; set; } = "";
        public string LocalName => EnglishName;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public FrameBufferFillMode FillMode { get; set; }
        public void SetFill(Color color) { FillMode = FrameBufferFillMode.SolidColor; FillColor = color; }
        /// <summary>
        /// The bottom colour is dropped and FillColor takes the top one, whereas Rhino keeps both
        /// colours of a two-colour gradient fill.
        /// </summary>
        public void SetFill(Color top, Color bottom) { FillMode = FrameBufferFillMode.Gradient2Color; FillColor = top; }
        public Color FillColor { get; set; } = Color.White;
        public bool ShadingEnabled { get; set; } = true;
        public bool ShadowsOn { get; set; }
        public bool CastShadows { get; set; }
        public double ShadowIntensity { get; set; } = 0.7;
        public Color FrontDiffuse { get; set; } = Color.White;
        public double FrontMaterialTransparency { get; set; }
        public bool FrontOverrideObjectTransparency { get; set; }
        public bool DisableTransparency { get; set; }
        public bool UseCustomObjectColor { get; set; }
        public Color AmbientLightingColor { get; set; } = Color.Black;
        public LightingSchema LightingScheme { get; set; } = LightingSchema.DefaultLighting;
        public GroundPlaneUsages GroundPlaneUsage { get; set; }
        public bool CustomGroundPlaneOn { get; set; }
        public bool CustomGroundPlaneShadowOnly { get; set; }
        public bool CustomGroundPlaneAutomaticAltitude { get; set; }
        public bool ClipSelectionHighlight { get; set; }
        public bool ClippingShadeSelectedPlane { get; set; }
        public bool ShowClipIntersectionEdges { get; set; }
        public bool ShowClipIntersectionSurfaces { get; set; }
        public bool ShowClippingEdges { get; set; }
        public bool ShowClippingFills { get; set; }
        public bool ShowClippingPlanes { get; set; }
        public bool ShowCurves { get; set; } = true;
        public bool ShowAnnotations { get; set; } = true;
        public bool ShowPoints { get; set; } = true;
        public bool ShowLights { get; set; }
        public bool ShowGrips { get; set; } = true;
        public bool ShowText { get; set; } = true;
        public bool ShowSurfaceEdges { get; set; } = true;
        public bool ShowIsoCurves { get; set; }
        public bool ShowTangentEdges { get; set; }
        public bool ShowTangentSeams { get; set; }
        public bool ShowRealtimeRenderProgressBar { get; set; }
        public bool ControlPolygonShow { get; set; }
        public bool ControlPolygonShowPoints { get; set; }
        public bool ControlPolygonShowSurface { get; set; }
        public int CurveThickness { get; set; } = 1;
        public Color CurveColor { get; set; } = Color.Black;
        public Color MeshEdgeColor { get; set; } = Color.Black;
        public int MeshEdgeColorReduction { get; set; }
        public float MeshEdgeThickness { get; set; } = 1;
        public Color SurfaceEdgeColor { get; set; } = Color.Black;
        public SurfaceEdgeColorUse SurfaceEdgeColorUsage { get; set; }
        public int SurfaceEdgeThickness { get; set; } = 1;
        public MeshDisplayAttributes MeshSpecificAttributes { get; } = new MeshDisplayAttributes();
        public int PointRadius { get; set; } = 3;
        public PointStyle PointStyle { get; set; } = PointStyle.ControlPoint;
        public bool UseAssignedObjectMaterial { get; set; } = true;
        public bool UseSingleCurveColor { get; set; }
        public bool ShowMeshEdges { get; set; } = true;
        public bool ShowMeshNakedEdges { get; set; }
        public bool ShowMeshNonmanifoldEdges { get; set; }
        public bool ShowPointClouds { get; set; } = true;
        public bool ShowSubDBoundary { get; set; }
        public bool ShowSubDCreases { get; set; }
        public bool ShowSubDEdges { get; set; }
        public bool ShowSubDNonmanifoldEdges { get; set; }
        public bool ShowSubDReflectionPlanePreview { get; set; }
        public bool ShowSurfaceEdge { get; set; } = true;
        public bool ShowSurfaceNakedEdge { get; set; }
        public bool SurfaceIsoShowForFlatFaces { get; set; }
        public bool UseSectionStyles { get; set; }
        public ViewDisplayAttributes ViewSpecificAttributes { get; private set; } = new ViewDisplayAttributes();
        public class ViewDisplayAttributes
        {
            public bool DrawGrid { get; set; } = true;
            public bool DrawGridAxes { get; set; } = true;
            public bool DrawWorldAxes { get; set; } = true;
            public bool DrawZAxis { get; set; }
        }
        internal DisplayPipelineAttributes Copy() { var c = (DisplayPipelineAttributes)MemberwiseClone(); c.ViewSpecificAttributes = (ViewDisplayAttributes)ViewSpecificAttributes.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ViewSpecificAttributes, null); return c; }
    }

    /// <summary>The display modes: Wireframe, Shaded and Rendered to begin with; copies and edits are kept.</summary>
    public class DisplayModeDescription
    {
        public static readonly Guid WireframeId = new Guid("1e2a7c9c-0e6f-4f1e-9e35-0c4bd5c7a001");
        public static readonly Guid ShadedId = new Guid("1e2a7c9c-0e6f-4f1e-9e35-0c4bd5c7a002");
        public static readonly Guid RenderedId = new Guid("1e2a7c9c-0e6f-4f1e-9e35-0c4bd5c7a003");
        public static readonly Guid GhostedId = new Guid("1e2a7c9c-0e6f-4f1e-9e35-0c4bd5c7a004");
        /// <summary>
        /// Only four built-in modes exist here, so FindByName gives null for Rhino's other standard
        /// modes such as Arctic, Technical or Pen. The list lives in memory for the run, and copies
        /// or edits are not written to Rhino's display-mode settings.
        /// </summary>
        private static readonly List<DisplayModeDescription> Modes = new List<DisplayModeDescription>
        {
            Make(WireframeId, "Wireframe", false), Make(ShadedId, "Shaded", true), Make(RenderedId, "Rendered", true), Make(GhostedId, "Ghosted", true),
        };
        private static DisplayModeDescription Make(Guid id, string name, bool shaded)
            => new DisplayModeDescription { DisplayAttributes = new DisplayPipelineAttributes { EnglishName = name, Id = id, ShadingEnabled = shaded } };

        public DisplayPipelineAttributes DisplayAttributes { get; private set; }
        public Guid Id => DisplayAttributes.Id;
        public string EnglishName { get => DisplayAttributes.EnglishName; set => DisplayAttributes.EnglishName = value; }
        public string LocalName => EnglishName;
        public bool InMenu { get; set; } = true;

        public static DisplayModeDescription GetDisplayMode(Guid id) => Modes.FirstOrDefault(m => m.Id == id);
        public static DisplayModeDescription[] GetDisplayModes() => Modes.ToArray();
        public static DisplayModeDescription FindByName(string englishName) => Modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        public static Guid CopyDisplayMode(Guid id, string name)
        {
            var source = GetDisplayMode(id);
            if (source == null) return Guid.Empty;
            var copy = new DisplayModeDescription { DisplayAttributes = source.DisplayAttributes.Copy() };
            copy.DisplayAttributes.Id = Guid.NewGuid();
            copy.DisplayAttributes.EnglishName = name;
            Modes.Add(copy);
            return copy.Id;
        }
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            int i = Modes.FindIndex(m => m.Id == displayMode?.Id);
            if (i < 0) return false;
            Modes[i] = displayMode;
            return true;
        }
        public static bool DeleteDisplayMode(Guid id) => Modes.RemoveAll(m => m.Id == id) > 0;
    }

    public class DisplayModeChangedEventArgs : EventArgs
    {
        internal DisplayModeChangedEventArgs(RhinoDoc doc, RhinoViewport viewport, Guid oldId) { RhinoDoc = doc; Viewport = viewport; OldDisplayModeId = oldId; }
        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public Guid OldDisplayModeId { get; }
        public Guid ChangedDisplayModeId => Viewport?.DisplayMode?.Id ?? Guid.Empty;
    }

    public class DisplayPipeline
    {
        private readonly Stack<Transform> _model = new Stack<Transform>();
        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }
        public DisplayPipelineAttributes DisplayPipelineAttributes => Viewport.DisplayMode.DisplayAttributes;
        public DepthMode DepthMode { get; set; }
        /// <summary>
        /// These report fixed values here, whatever the view or drawing pass: surfaces and wires
        /// are always true; grips, OpenGL, printing and dynamic display are always false; DpiScale
        /// is always 1. Rhino's pipeline reports the current pass, its display engine and the
        /// monitor's scaling.
        /// </summary>
        public bool DrawingSurfaces => true;
        public bool DrawingWires => true;
        public bool DrawingGrips => false;
        public bool IsOpenGL => false;
        public bool IsPrinting => false;
        public bool IsDynamicDisplay => false;
        public bool SupportsShading => true;
        public bool ShadingRequired { get; set; }
        public float DpiScale => 1f;
        public Transform ModelTransform => _model.Count > 0 ? _model.Peek() : Transform.Identity;
        public bool ModelTransformIsIdentity => ModelTransform.IsIdentity;
        /// <summary>The display's lights: one default light over the camera's shoulder.</summary>
        public Light[] GetLights() => new[] { new Light { LightStyle = LightStyle.CameraDirectional, Direction = new Vector3d(-1, 1, -3) } };

        public static event EventHandler<DrawEventArgs> PreDrawObjects;
        public static event EventHandler<DrawEventArgs> PostDrawObjects;
        /// <summary>
        /// Nothing in this stub raises DisplayModeChanged, because no member of DisplayPipeline
        /// invokes it. Rhino raises it when a viewport's display mode changes.
        /// </summary>
        public static event EventHandler<DisplayModeChangedEventArgs> DisplayModeChanged;
        internal static void RaisePreDrawObjects(DrawEventArgs e) => PreDrawObjects?.Invoke(null, e);
        internal static void RaisePostDrawObjects(DrawEventArgs e) => PostDrawObjects?.Invoke(null, e);

        // Camera matrices (column-major, as OpenGL takes them), from the viewport's camera.
        public float[] GetOpenGLWorldToCamera(bool includeModelTransform)
            => (includeModelTransform ? Viewport.WorldToCamera() * ModelTransform : Viewport.WorldToCamera()).ToFloatArray(false);
        public float[] GetOpenGLCameraToClip() => Viewport.CameraToClip().ToFloatArray(false);
        public float[] GetOpenGLWorldToClip(bool includeModelTransform)
        {
            var a = ToTransform(GetOpenGLCameraToClip()); var b = ToTransform(GetOpenGLWorldToCamera(includeModelTransform));
            return (a * b).ToFloatArray(false);
        }
        private static Transform ToTransform(float[] columnMajor)
        {
            var t = new Transform();
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) t[r, c] = columnMajor[c * 4 + r];
            return t;
        }

        // State stacks.
        public void PushModelTransform(Transform xform) => _model.Push(ModelTransform * xform);
        public void PopModelTransform() { if (_model.Count > 0) _model.Pop(); }
        /// <summary>
        /// The depth, cull-face, clip and lighting pushes, pops and switches keep no state here, so
        /// the draw calls after them behave the same and unmatched pops go unnoticed. In Rhino they
        /// change how the following draw calls are rendered.
        /// </summary>
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }
        public void PushDepthWriting(bool enable) { }
        public void PopDepthWriting() { }
        public void PushCullFaceMode(CullFaceMode mode) { }
        public void PopCullFaceMode() { }
        public void PushClipTesting(bool enable) { }
        public void PopClipTesting() { }
        public void EnableClippingPlanes(bool enable) { }
        public void EnableDepthTesting(bool enable) { }
        public void EnableDepthWriting(bool enable) { }
        public void EnableLighting(bool enable) { }

        // Drawing: nothing is drawn.
        public void DrawLine(Line line, Color color) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawLineArrow(Line line, Color color, int thickness, double size) { }
        public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled) { }
        public void DrawCurve(Curve curve, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawCircle(Circle circle, Color color) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawArc(Arc arc, Color color, int thickness) { }
        public void DrawSphere(Sphere sphere, Color color) { }
        public void DrawSphere(Sphere sphere, Color color, int thickness) { }
        public void DrawBox(BoundingBox box, Color color) { }
        public void DrawBox(BoundingBox box, Color color, int thickness) { }
        public void DrawBoxCorners(BoundingBox box, Color color) { }
        public void DrawPoint(Point3d point) { }
        public void DrawPoint(Point3d point, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth, float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth, float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }
        public void DrawPointCloud(PointCloud cloud, float size) { }
        public void DrawPointCloud(PointCloud cloud, float size, Color color) { }
        public void DrawDot(Point3d worldPosition, string text) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawDot(float screenX, float screenY, string text) { }
        public void DrawDot(float screenX, float screenY, string text, Color dotColor, Color textColor) { }
        public void DrawDot(double screenX, double screenY, string text, Color dotColor, Color textColor) => DrawDot((float)screenX, (float)screenY, text, dotColor, textColor);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material, int[] faceIndices) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawMeshVertices(Mesh mesh, Color color) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color color) { }
        public void DrawText(TextEntity text, Color color) { }
        public void DrawText(TextEntity text, Color color, double scale) { }
        public void DrawText(TextEntity text, Color color, Transform xform) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic, TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw2dLine(System.Drawing.Point from, System.Drawing.Point to, Color color, float thickness) { }
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) { }
        public void DrawSprite(DisplayBitmap bitmap, Point3d worldLocation, float size, Color blendColor, bool sizeInWorldSpace) { }
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
            => new Rectangle((int)definitionPoint.X, (int)definitionPoint.Y, (int)(text.Length * height * 0.6), height);
    }

    /// <summary>A bitmap for the viewport (kept, never drawn).</summary>
    public class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) { Size = bitmap?.Size ?? Size.Empty; }
        public Size Size { get; }
        public void Dispose() { }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
        public RhinoDoc RhinoDoc => Viewport?.ParentView?.Document;
    }
    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoObject obj) : base(viewport, display) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool DrawObject { get; set; } = true;
    }
    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, DisplayPipeline display) : base(viewport, display) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    /// <summary>A plug-in's viewport drawing hooks, switched on and off with Enabled.</summary>
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> Active = new List<DisplayConduit>();
        private bool _enabled;
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) Active.Add(this); else Active.Remove(this);
            }
        }
        /// <summary>
        /// SpaceFilter is stored and never read, so DrawFrame runs every enabled conduit in any
        /// view, whereas Rhino uses it to limit a conduit to model-space or page-space views.
        /// </summary>
        public double SpaceFilter { get; set; }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        protected virtual void DrawBackground(DrawEventArgs e) { }

        /// <summary>Runs one frame of every enabled conduit's callbacks and every visible object's drawing,
        /// for a view (the pipeline draws nothing); the host calls it where Rhino would redraw. Returns
        /// the bounding box the conduits gave the frame, by which Rhino sets the view's depth range.</summary>
        public static BoundingBox DrawFrame(RhinoView view)
        {
            var vp = view.ActiveViewport;
            var display = new DisplayPipeline(vp);
            var conduits = Active.ToList();
            var bbox = new CalculateBoundingBoxEventArgs(vp, display);
            foreach (var c in conduits) c.CalculateBoundingBox(bbox);
            var e = new DrawEventArgs(vp, display);
            foreach (var c in conduits) c.DrawBackground(e);
            DisplayPipeline.RaisePreDrawObjects(e);
            foreach (var c in conduits) c.PreDrawObjects(e);
            foreach (var o in view.Document.Objects.Where(o => o.Visible))
            {
                var oe = new DrawObjectEventArgs(vp, display, o);
                foreach (var c in conduits) c.PreDrawObject(oe);
                if (oe.DrawObject) o.RaiseDraw(e);
            }
            foreach (var c in conduits) c.PostDrawObjects(e);
            DisplayPipeline.RaisePostDrawObjects(e);
            foreach (var c in conduits) c.DrawForeground(e);
            foreach (var c in conduits) c.DrawOverlay(e);
            return bbox.BoundingBox;
        }
    }
}
