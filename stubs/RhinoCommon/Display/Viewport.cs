// Stand-in for Rhino's views and viewports (RhinoCommon Rhino.Display, Rhino.DocObjects.ViewportInfo): a
// camera with real projection math (world <-> client pixels, pick lines); no window and no pixels.
using System.Drawing;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>A camera: location, direction, up, lens and projection, on a screen port of given size.</summary>
    public class ViewportInfo : Runtime.CommonObject
    {
        public ViewportInfo() { }
        public ViewportInfo(Display.RhinoViewport viewport) { if (viewport != null) CopyFrom(viewport.Camera); }
        internal void CopyFrom(ViewportInfo o)
        {
            CameraLocation = o.CameraLocation; CameraDirection = o.CameraDirection; CameraUp = o.CameraUp;
            IsParallelProjection = o.IsParallelProjection; Camera35mmLensLength = o.Camera35mmLensLength;
            ScreenPort = o.ScreenPort; FrustumHalfHeight = o.FrustumHalfHeight; TargetPoint = o.TargetPoint;
        }
        public Point3d CameraLocation { get; private set; } = new Point3d(0, -50, 30);
        public Vector3d CameraDirection { get; private set; } = new Vector3d(0, 50, -30);
        public Vector3d CameraUp { get; set; } = Vector3d.ZAxis;
        public Point3d TargetPoint { get; set; } = Point3d.Origin;
        public bool IsParallelProjection { get; private set; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
        public double Camera35mmLensLength { get; set; } = 50;
        public Rectangle ScreenPort { get; set; } = new Rectangle(0, 0, 1000, 800);
        public double ScreenPortAspect => ScreenPort.Height == 0 ? 1 : (double)ScreenPort.Width / ScreenPort.Height;
        /// <summary>Half height of the parallel view, in model units.</summary>
        internal double FrustumHalfHeight = 30;
        public bool IsValidCamera => CameraLocation.IsValid && CameraDirection.IsValid && !CameraDirection.IsTiny() && !Vector3d.CrossProduct(CameraDirection, CameraUp).IsTiny();
        public bool IsValid => IsValidCamera;
        public bool SetCameraLocation(Point3d location) { CameraLocation = location; return true; }
        public bool SetCameraDirection(Vector3d direction) { if (direction.IsTiny()) return false; CameraDirection = direction; return true; }
        public bool SetCameraUp(Vector3d up) { CameraUp = up; return true; }
        public bool SetCameraLocations(Point3d target, Point3d location) { TargetPoint = target; CameraLocation = location; CameraDirection = target - location; return true; }
        /// <summary>
        /// The symmetricFrustum argument is ignored in this stub and only the projection flag
        /// changes; Rhino honours it when it changes the projection.
        /// </summary>
        public bool ChangeToParallelProjection(bool symmetricFrustum) { IsParallelProjection = true; return true; }
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) { IsParallelProjection = false; Camera35mmLensLength = lensLength; return true; }
        /// <summary>
        /// Only the top-to-bottom half height is kept here, and left, right, near and far are
        /// ignored; Rhino sets the whole frustum from these values.
        /// </summary>
        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            FrustumHalfHeight = Math.Abs(top - bottom) / 2; return true;
        }
        /// <summary>
        /// Near and far are fixed at 0.1 and 1e6 in this stub, and the frustum is always symmetric;
        /// Rhino reports the viewport's actual frustum and clipping distances.
        /// </summary>
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            double h = IsParallelProjection ? FrustumHalfHeight : Math.Tan(VerticalHalfAngle) * 0.1;
            double w = h * ScreenPortAspect;
            left = -w; right = w; bottom = -h; top = h; nearDistance = 0.1; farDistance = 1e6;
            return true;
        }
        internal double VerticalHalfAngle => Math.Atan(12.0 / Camera35mmLensLength);

        /// <summary>Camera frame: origin at the camera, x right, y up, z toward the viewer.</summary>
        public bool GetCameraFrame(out Plane frame)
        {
            var z = -CameraDirection; z.Unitize();
            var x = Vector3d.CrossProduct(CameraUp, z);
            if (!x.Unitize()) { x = new Vector3d(); x.PerpendicularTo(z); x.Unitize(); }
            var y = Vector3d.CrossProduct(z, x);
            frame = new Plane(CameraLocation, x, y);
            return true;
        }
        internal Point3d WorldToClient(Point3d world)
        {
            GetCameraFrame(out var f);
            var d = world - f.Origin;
            double cx = d * f.XAxis, cy = d * f.YAxis, depth = -(d * f.ZAxis);
            double h = IsParallelProjection ? FrustumHalfHeight : Math.Tan(VerticalHalfAngle) * Math.Max(depth, 1e-9);
            double sx = cx / (h * ScreenPortAspect), sy = cy / h;
            return new Point3d(ScreenPort.Left + (sx + 1) * 0.5 * ScreenPort.Width, ScreenPort.Top + (1 - sy) * 0.5 * ScreenPort.Height, depth);
        }
        internal Line ClientToWorld(double x, double y)
        {
            GetCameraFrame(out var f);
            double sx = (x - ScreenPort.Left) / Math.Max(1, ScreenPort.Width) * 2 - 1;
            double sy = 1 - (y - ScreenPort.Top) / Math.Max(1, ScreenPort.Height) * 2;
            if (IsParallelProjection)
            {
                var p = f.Origin + f.XAxis * (sx * FrustumHalfHeight * ScreenPortAspect) + f.YAxis * (sy * FrustumHalfHeight);
                return new Line(p + f.ZAxis * 1e4, p - f.ZAxis * 1e4);
            }
            double t = Math.Tan(VerticalHalfAngle);
            var dir = -f.ZAxis + f.XAxis * (sx * t * ScreenPortAspect) + f.YAxis * (sy * t);
            return new Line(f.Origin + dir * 0.1, f.Origin + dir * 1e6);
        }

        internal override JsonNode ToJsonNode() => new JsonObject
        {
            ["loc"] = JsonArrayOf(new[] { CameraLocation.X, CameraLocation.Y, CameraLocation.Z }),
            ["dir"] = JsonArrayOf(new[] { CameraDirection.X, CameraDirection.Y, CameraDirection.Z }),
            ["up"] = JsonArrayOf(new[] { CameraUp.X, CameraUp.Y, CameraUp.Z }),
            ["parallel"] = IsParallelProjection,
            ["lens"] = Camera35mmLensLength,
            ["half"] = FrustumHalfHeight,
        };
        internal override void FromJsonNode(JsonNode node)
        {
            var l = Doubles(node["loc"]); var d = Doubles(node["dir"]); var u = Doubles(node["up"]);
            if (l.Length == 3) CameraLocation = new Point3d(l[0], l[1], l[2]);
            if (d.Length == 3) CameraDirection = new Vector3d(d[0], d[1], d[2]);
            if (u.Length == 3) CameraUp = new Vector3d(u[0], u[1], u[2]);
            IsParallelProjection = (bool?)node["parallel"] ?? false;
            Camera35mmLensLength = (double?)node["lens"] ?? 50;
            FrustumHalfHeight = (double?)node["half"] ?? 30;
        }
    }
}

namespace Rhino.DocObjects
{
    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; } = "";
    }
}

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7, TwoPointPerspective = 8 }

    public class RhinoViewport
    {
        internal readonly ViewportInfo Camera = new ViewportInfo();
        internal RhinoViewport(RhinoView parent, string name) { ParentView = parent; Name = name; }

        public RhinoView ParentView { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>Whether a point lies in front of the camera and inside the screen port.</summary>
        public bool IsVisible(Point3d point)
        {
            var c = Camera.WorldToClient(point);
            var port = Camera.ScreenPort;
            return c.Z > 0 && c.X >= port.Left && c.X <= port.Right && c.Y >= port.Top && c.Y <= port.Bottom;
        }
        public bool IsVisible(BoundingBox bbox) => bbox.IsValid && (IsVisible(bbox.Center) || bbox.GetCorners().Any(IsVisible) || bbox.Contains(Camera.CameraLocation));
        public bool ZoomExtents() => ZoomBoundingBox(ParentView?.Document?.Objects.BoundingBox ?? BoundingBox.Empty);
        public ConstructionPlane GetConstructionPlane() => new ConstructionPlane { Plane = ConstructionPlane() };
        /// <summary>
        /// Returns the point unchanged in this stub, and so does ClientToScreen; Rhino converts
        /// between screen coordinates and the coordinates of the view's window.
        /// </summary>
        public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint) => screenPoint;
        public System.Drawing.Point ClientToScreen(System.Drawing.Point clientPoint) => clientPoint;
        public Size Size
        {
            get => Camera.ScreenPort.Size;
            set => Camera.ScreenPort = new Rectangle(0, 0, value.Width, value.Height);
        }
        public Rectangle Bounds => Camera.ScreenPort;
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
        public bool IsParallelProjection => Camera.IsParallelProjection;
        public bool IsPerspectiveProjection => !Camera.IsParallelProjection;
        public Point3d CameraLocation => Camera.CameraLocation;
        public Vector3d CameraDirection => Camera.CameraDirection;
        public Vector3d CameraUp => Camera.CameraUp;
        public Point3d CameraTarget => Camera.TargetPoint;
        public Vector3d CameraX { get { Camera.GetCameraFrame(out var f); return f.XAxis; } }
        public Vector3d CameraY { get { Camera.GetCameraFrame(out var f); return f.YAxis; } }
        public Vector3d CameraZ { get { Camera.GetCameraFrame(out var f); return f.ZAxis; } }
        /// <summary>
        /// Always the world XY plane here; Rhino returns the viewport's active construction plane.
        /// </summary>
        public Plane ConstructionPlane() => Plane.WorldXY;

        public bool GetCameraFrame(out Plane frame) => Camera.GetCameraFrame(out frame);
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
            => Camera.GetFrustum(out left, out right, out bottom, out top, out nearDistance, out farDistance);
        /// <summary>
        /// The updateTargetLocation argument is ignored in this stub and the target stays put; in
        /// Rhino, true moves the target so the view direction is kept.
        /// </summary>
        public bool SetCameraLocation(Point3d location, bool updateTargetLocation) => Camera.SetCameraLocation(location);
        public bool SetCameraDirection(Vector3d direction, bool updateTargetLocation) => Camera.SetCameraDirection(direction);
        public void SetCameraTarget(Point3d target, bool updateCameraLocation) { Camera.TargetPoint = target; if (!updateCameraLocation) Camera.SetCameraDirection(target - Camera.CameraLocation); }
        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation) => Camera.SetCameraLocations(targetLocation, cameraLocation);
        /// <summary>
        /// The updateTargetLocation argument is ignored here, and the target point is always copied
        /// from the projection along with the camera.
        /// </summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation) { if (projection == null) return false; Camera.CopyFrom(projection); return true; }
        internal void SetCamera(ViewportInfo info) => Camera.CopyFrom(info);
        public bool ChangeToParallelProjection(bool symmetricFrustum) => Camera.ChangeToParallelProjection(symmetricFrustum);
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) => Camera.ChangeToPerspectiveProjection(symmetricFrustum, lensLength);
        /// <summary>
        /// The updateConstructionPlane argument is ignored in this stub; Rhino can also set the
        /// viewport's construction plane to match the projection.
        /// </summary>
        public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            var target = Camera.TargetPoint;
            Vector3d dir = projection switch
            {
                DefinedViewportProjection.Top => new Vector3d(0, 0, -1), DefinedViewportProjection.Bottom => new Vector3d(0, 0, 1),
                DefinedViewportProjection.Left => new Vector3d(1, 0, 0), DefinedViewportProjection.Right => new Vector3d(-1, 0, 0),
                DefinedViewportProjection.Front => new Vector3d(0, 1, 0), DefinedViewportProjection.Back => new Vector3d(0, -1, 0),
                _ => new Vector3d(1, 1, -0.8),
            };
            Camera.CameraUp = projection is DefinedViewportProjection.Top or DefinedViewportProjection.Bottom ? Vector3d.YAxis : Vector3d.ZAxis;
            Camera.SetCameraLocations(target, target - dir * 50);
            if (projection == DefinedViewportProjection.Perspective) Camera.ChangeToPerspectiveProjection(true, 50); else Camera.ChangeToParallelProjection(true);
            if (viewName != null) Name = viewName;
            return true;
        }

        /// <summary>Frames the box: the camera backs off along its direction until the box fits.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double r = Math.Max(box.Diagonal.Length / 2, 1e-6);
            var dir = Camera.CameraDirection; dir.Unitize();
            double dist = Camera.IsParallelProjection ? r * 2 : r / Math.Sin(Camera.VerticalHalfAngle);
            Camera.SetCameraLocations(box.Center, box.Center - dir * dist);
            Camera.FrustumHalfHeight = r;
            return true;
        }
        /// <summary>
        /// Sets nothing in this stub and only reports whether the box is valid; Rhino adjusts the
        /// viewport's near and far clipping planes to the box.
        /// </summary>
        public bool SetClippingPlanes(BoundingBox box) => box.IsValid;

        public Point2d WorldToClient(Point3d worldPoint) { var p = Camera.WorldToClient(worldPoint); return new Point2d(p.X, p.Y); }
        public Line ClientToWorld(System.Drawing.Point clientPoint) => Camera.ClientToWorld(clientPoint.X, clientPoint.Y);
        public Line ClientToWorld(Point2d clientPoint) => Camera.ClientToWorld(clientPoint.X, clientPoint.Y);
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine) { worldLine = Camera.ClientToWorld(screenX, screenY); return true; }
        /// <summary>Pixels per model unit at a point.</summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            var a = Camera.WorldToClient(pointInFrustum);
            Camera.GetCameraFrame(out var f);
            var b = Camera.WorldToClient(pointInFrustum + f.XAxis);
            pixelsPerUnit = Math.Abs(b.X - a.X);
            return pixelsPerUnit > 0;
        }
        /// <summary>
        /// Always the identity in this stub, for this overload and the rectangle overload; Rhino
        /// builds a pick transform for the given point or region.
        /// </summary>
        public Transform GetPickTransform(System.Drawing.Point clientPoint) => Transform.Identity;

        internal Transform WorldToCamera()
        {
            GetCameraFrame(out var f);
            var m = Transform.Identity;
            m.M00 = f.XAxis.X; m.M01 = f.XAxis.Y; m.M02 = f.XAxis.Z;
            m.M10 = f.YAxis.X; m.M11 = f.YAxis.Y; m.M12 = f.YAxis.Z;
            m.M20 = f.ZAxis.X; m.M21 = f.ZAxis.Y; m.M22 = f.ZAxis.Z;
            var o = (Vector3d)f.Origin;
            m.M03 = -(f.XAxis * o); m.M13 = -(f.YAxis * o); m.M23 = -(f.ZAxis * o);
            return m;
        }
        internal Transform CameraToClip()
        {
            GetFrustum(out double l, out double r, out double b, out double t, out double n, out double fa);
            var m = new Transform();
            if (IsParallelProjection)
            {
                m.M00 = 2 / (r - l); m.M11 = 2 / (t - b); m.M22 = -2 / (fa - n);
                m.M03 = -(r + l) / (r - l); m.M13 = -(t + b) / (t - b); m.M23 = -(fa + n) / (fa - n); m.M33 = 1;
            }
            else
            {
                m.M00 = 2 * n / (r - l); m.M11 = 2 * n / (t - b); m.M02 = (r + l) / (r - l); m.M12 = (t + b) / (t - b);
                m.M22 = -(fa + n) / (fa - n); m.M23 = -2 * fa * n / (fa - n); m.M32 = -1;
            }
            return m;
        }
        private Transform ClipToScreen()
        {
            var port = Camera.ScreenPort;
            var m = Transform.Identity;
            m.M00 = port.Width / 2.0; m.M03 = port.Left + port.Width / 2.0;
            m.M11 = -port.Height / 2.0; m.M13 = port.Top + port.Height / 2.0;
            m.M22 = 0.5; m.M23 = 0.5;
            return m;
        }
        /// <summary>The transform between two of the world, camera, clip and screen systems.</summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            Transform ToScreen(CoordinateSystem s) => s switch
            {
                CoordinateSystem.World => ClipToScreen() * CameraToClip() * WorldToCamera(),
                CoordinateSystem.Camera => ClipToScreen() * CameraToClip(),
                CoordinateSystem.Clip => ClipToScreen(),
                _ => Transform.Identity,
            };
            var toScreen = ToScreen(sourceSystem);
            return ToScreen(destinationSystem).TryGetInverse(out var fromScreen) ? fromScreen * toScreen : Transform.Unset;
        }
        public Transform GetPickTransform(Rectangle clientRectangle) => Transform.Identity;
    }


    public class RhinoView
    {
        private static uint _nextSerial = 1;
        internal RhinoView(RhinoDoc doc, string title, DefinedViewportProjection projection)
        {
            Document = doc;
            MainViewport = new RhinoViewport(this, title);
            MainViewport.SetProjection(projection, title, false);
            ActiveViewport = MainViewport;
        }
        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport { get; protected set; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public Rectangle Bounds => new Rectangle(System.Drawing.Point.Empty, ActiveViewport.Size);
        public Rectangle ClientRectangle => Bounds;
        public Size Size { get => ActiveViewport.Size; set => ActiveViewport.Size = value; }
        public bool Floating { get; set; }
        public bool Maximized { get; set; }
        public bool IsClosed { get; private set; }
        /// <summary>
        /// Does nothing in this stub; Rhino redraws the view.
        /// </summary>
        public void Redraw() { }
        public bool Close()
        {
            if (IsClosed) return false;
            IsClosed = true;
            Document.Views.Remove(this);
            Destroy?.Invoke(null, new ViewEventArgs(this));
            return true;
        }
        /// <summary>
        /// Null in this stub, for both overloads; Rhino returns an image of the view's contents.
        /// </summary>
        public Bitmap CaptureToBitmap() => null;
        public Bitmap CaptureToBitmap(Size size) => null;
        public static RhinoView FromRuntimeSerialNumber(uint serialNumber)
            => RhinoDoc.OpenDocuments().SelectMany(d => d.Views.GetViewList(true, true)).FirstOrDefault(v => v.RuntimeSerialNumber == serialNumber);

        public static event EventHandler<ViewEventArgs> Create;
        public static event EventHandler<ViewEventArgs> Destroy;
        public static event EventHandler<ViewEventArgs> SetActive;
        public static event EventHandler<ViewEventArgs> Rename;
        internal static void RaiseCreate(RhinoView v) => Create?.Invoke(null, new ViewEventArgs(v));
        internal static void RaiseSetActive(RhinoView v) => SetActive?.Invoke(null, new ViewEventArgs(v));
        /// <summary>The view's window (none here) and its bounds on screen (the client bounds: there are no windows).</summary>
        public IntPtr Handle => IntPtr.Zero;
        public Rectangle ScreenRectangle => Bounds;
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, string title, double width, double height) : base(doc, title, DefinedViewportProjection.Top)
        {
            PageWidth = width; PageHeight = height;
        }
        public string PageName { get => MainViewport.Name; set => MainViewport.Name = value; }
        public int PageNumber { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public void SetPageAsActive() => ActiveViewport = MainViewport;
    }

    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }

}

namespace Rhino.Display
{
    [Flags]
    public enum ViewTypeFilter { None = 0, Model = 1, Page = 2, ModelStyleViews = 4, All = 7 }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    /// <summary>The document's views: one perspective view to begin with, more as added.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new List<RhinoView>();
        private RhinoView _active;
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(_active = new RhinoView(doc, "Perspective", DefinedViewportProjection.Perspective));
        }
        public RhinoDoc Document => _doc;
        public bool RedrawEnabled { get; set; } = true;
        public RhinoView ActiveView
        {
            get => _active;
            set { if (value != null && _views.Contains(value) && value != _active) { _active = value; RhinoView.RaiseSetActive(value); } }
        }
        /// <summary>
        /// Does nothing in this stub; Rhino redraws the document's views.
        /// </summary>
        public void Redraw() { }
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews)
            => _views.Where(v => v is RhinoPageView ? includePageViews : includeStandardViews).ToArray();
        public RhinoView[] GetViewList(ViewTypeFilter filter)
            => GetViewList((filter & ViewTypeFilter.Model) != 0, (filter & ViewTypeFilter.Page) != 0);
        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();
        public RhinoView Find(string mainViewportName, bool compareCaseSensitive)
            => _views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, compareCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        public RhinoView Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.MainViewport.Id == mainViewportId);
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            var v = new RhinoView(_doc, title, projection) { Floating = floating };
            if (position.Width > 0 && position.Height > 0) v.Size = position.Size;
            _views.Add(v);
            RhinoView.RaiseCreate(v);
            return v;
        }
        public RhinoPageView AddPageView(string title) => AddPageView(title, 297, 210);
        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            var v = new RhinoPageView(_doc, title, pageWidth, pageHeight) { PageNumber = GetPageViews().Length };
            _views.Add(v);
            RhinoView.RaiseCreate(v);
            return v;
        }
        internal void Remove(RhinoView v)
        {
            _views.Remove(v);
            if (_active == v) _active = _views.FirstOrDefault();
        }
        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
