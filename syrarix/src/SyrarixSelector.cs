/*
 * Defines a Rhino custom mesh object that acts as a vertical cylindrical selection volume: a
 * footprint of radius GetRadius() centred on _center, its base at _center.Z, _height tall, and
 * turned by _angle about the Z axis. Every change to the centre, angle, radius or height goes
 * through ConstructDisplayGeometry, which rebuilds the cylinder collision mesh, the rings, the
 * outlines and the guide lines in world space. Callers report pointer hits through
 * SetHitFromCollisionFace, which sorts the hit face into the bottom cap, the top cap or one of
 * four side quadrants. A side hit drives a short eased arc animation, advanced by a
 * System.Timers.Timer and a shared Stopwatch. Drawing runs either from OnDraw or, when the
 * selector conduit is enabled, from DrawInConduit, and screen-sized grips are rebuilt on every
 * draw in the active viewport. Adding the object to a document or deleting it keeps
 * SyrarixData.ObjectSelectors and the conduit's enabled state in sync.
 */
using Rhino.Collections;
using Rhino.Display;
using Rhino;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Diagnostics;
using syrarix.Data;
using syrarix.Utils;
using OpenGL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using Timer = System.Timers.Timer;

namespace syrarix
{
    public class SyrarixSelector : CustomMeshObject
    {
        /// <summary>
        /// Given in meters and converted to document units before use; ReconstructAt also uses the
        /// converted value as the smallest height it allows.
        /// </summary>
        private const double DefaultHeightMeters = 20.0;
        /// <summary>
        /// Floors in document units, with no unit conversion: SetHeight and ReconstructAt clamp
        /// _height to at least 1, and GetRadius and SetRadius clamp the radius to at least 1.
        /// </summary>
        private const double MinimumHeight = 1.0;
        private const double MinimumRadius = 1.0;
        private const double DefaultFootprintSizeMeters = 200.0;
        /// <summary>
        /// Each ring has 96 points, 3.75 degrees apart, so the mesh has 96 bottom-cap, 96 top-cap
        /// and 96 side faces.
        /// </summary>
        private const int CylinderSegmentCount = 96;
        /// <summary>
        /// A hover-arc transition lasts 0.16 s and the timer ticks every 33 ms, so a full
        /// transition takes about five timer redraws.
        /// </summary>
        private const float SideHoverArcAnimationDurationSeconds = 0.16f;
        private const int SideHoverArcAnimationIntervalMs = 33;
        /// <summary>
        /// A single monotonic clock; animation start times and elapsed times are both read from it,
        /// so they can be subtracted directly.
        /// </summary>
        private readonly Stopwatch _sideHoverArcClock = Stopwatch.StartNew();
          
        /// <summary>
        /// Width and depth are set to the same diameter by SetRadius; GetRadius uses half of the
        /// larger absolute value.
        /// </summary>
        double _width = DefaultFootprintSizeMeters;
        double _depth = DefaultFootprintSizeMeters;
        double _height = DefaultHeightMeters;
        /// <summary>
        /// Accumulated rotation in radians about the world Z axis through _center; SetRotation adds
        /// to it rather than replacing it.
        /// </summary>
        private double _angle;
        /// <summary>
        /// Grip size in screen pixels; dividing it by the viewport's world-to-screen scale gives
        /// screenFactor, the grip size in world units.
        /// </summary>
        private int _desiredPixelSize = 24;
        Point3d _center;
        /// <summary>
        /// Maps the local frame to world: origin at the base centre, Z up, X turned by _angle.
        /// Rebuilt by ConstructDisplayGeometry; CaptureSideHoverArc and GetHitQuadrant invert it to
        /// bring hit points back into local coordinates.
        /// </summary>
        private Transform _targetTransform;
        /// <summary>
        /// Stays NaN until a side hit is captured; while it is NaN, TryCreateSideHoverVisuals
        /// returns false and the fallback side handle is drawn instead.
        /// </summary>
        private double _sideHoverArcAngle = double.NaN;
        Mesh _boxMesh;
        Point3d[] _boxCorners;
        Point3d[] _bottomRing;
        Point3d[] _topRing;
        /// <summary>
        /// Face index ranges in the cylinder mesh, recorded as faces are added: [0,96) bottom cap,
        /// [96,192) top cap, [192,288) side. SetHitFromCollisionFace classifies hits by these
        /// ranges.
        /// </summary>
        int _bottomFaceStart;
        int _topFaceStart;
        int _sideFaceStart;
        private Point3d _hitPoint;
        /// <summary>
        /// Animation state: the current progress moves from the start value to the target value
        /// (both between 0 and 1) over the animation duration, measured from the start time on
        /// _sideHoverArcClock.
        /// </summary>
        private float _sideHoverArcProgress;
        private float _sideHoverArcStartProgress;
        private float _sideHoverArcTargetProgress;
        private double _sideHoverArcAnimationStartSeconds;
        private bool _sideHoverArcAnimationActive;
        /// <summary>
        /// Set while a UI-thread redraw from the timer is pending, so later ticks do not queue more
        /// redraws.
        /// </summary>
        private bool _sideHoverArcRedrawQueued;
        /// <summary>
        /// Local height of the captured side hit, clamped to [0, _height].
        /// </summary>
        private double _sideHoverArcZ;
        private Timer _sideHoverArcTimer;
          
        /// <summary>
        /// Unit-sized template meshes, decoded and extruded once by InitializeGripsGeometry; copies
        /// of them are scaled and placed on every draw. _arrowScaleMesh is rebuilt by
        /// ConstructAlignedGrips instead.
        /// </summary>
        Mesh _arrowMesh;
        Mesh _arrowCrossMesh;
        Mesh _arrowRotationMesh;
        Mesh _arrowScaleMesh;
        /// <summary>
        /// _grips holds the side arrows at 0 to 3, the cross at 4 and the rotation arrow at 5, plus
        /// the top and bottom scale cubes at 6 and 7 when scale grips are built. _gripsExtra holds
        /// the four scale arrows, and _gripsBasePoints the world anchor of each of grips 0 to 3.
        /// </summary>
        Mesh[] _grips;
        Mesh[] _gripsExtra;
        Point3d[] _gripsBasePoints;
          
        Line[] _baseLines;
        Line[] _cornerLines;
        Polyline _bottomRectangle;
        Polyline _topRectangle;
        Line _scaleLine;
        /// <summary>
        /// Padding factors for GetDisplayBoundingBoxPadding: a multiple of the grip size in world
        /// units, a fraction of the largest dimension, and a multiple of the model tolerance.
        /// </summary>
        const double BoundingBoxGripPaddingFactor = 10.0;
        const double BoundingBoxFallbackPaddingFactor = 0.12;
        const double BoundingBoxTolerancePaddingFactor = 24.0;
        /// <summary>
        /// The edges are drawn three times, from widest and faintest to narrowest and most opaque,
        /// so a soft halo surrounds a bright core line.
        /// </summary>
        const int SelectorEdgeGlowThickness = 8;
        const int SelectorEdgeAccentThickness = 5;
        const int SelectorEdgeCoreThickness = 4;
        /// <summary>
        /// Raw OpenGL enumerants, named by their constants, passed to GLWrapper calls in
        /// DrawSelectorFaces.
        /// </summary>
        const uint GlTexture2D = 3553;
        const uint GlLighting = 2896;
        const uint GlCullFace = 2884;
        const uint GlBlend = 3042;
        const uint GlSrcAlpha = 770;
        const uint GlOneMinusSrcAlpha = 771;
        const uint GlProjection = 5889;
        const uint GlModelview = 5888;
        const uint GlTriangleFan = 6;
        const uint GlQuads = 7;
        /// <summary>
        /// Magenta is used for the translucent fill and for active scale grips; the three edge
        /// colours are white with rising alpha, matching the glow, accent and core passes.
        /// </summary>
        static readonly Color SelectorMagentaColor = Color.FromArgb(255, 255, 0, 217);
        static readonly Color SelectorEdgeGlowColor = Color.FromArgb(48, 255, 255, 255);
        static readonly Color SelectorEdgeAccentColor = Color.FromArgb(128, 255, 255, 255);
        static readonly Color SelectorEdgeCoreColor = Color.FromArgb(245, 255, 255, 255);

        public Point3d Center => _center;
        /// <summary>
        /// Redraws only when the value changes, so repeated hover updates with the same point cost
        /// no redraw.
        /// </summary>
        public Point3d HitPoint
        {
            get => _hitPoint;
            set
            {
                if (value != _hitPoint)
                {
                    _hitPoint = value;
                    RhinoDoc.ActiveDoc.RedrawFast();
                }
                else _hitPoint = value;
            }
        }

        /// <summary>
        /// 0 means the bottom cap, 1 the top cap, and 2 to 5 a side quadrant (the quadrant index
        /// plus 2), as set in SetHitFromCollisionFace.
        /// </summary>
        public int HitFace { get; set; }
        /// <summary>
        /// Redraws only on change; while selected in a tilted view, values 6 and 7 choose which
        /// pair of _gripsExtra arrows is highlighted.
        /// </summary>
        public int HitGripIndex
        {
            get => _hitGripIndex;
            set
            {
                if (value != _hitGripIndex)
                {
                    _hitGripIndex = value;
                    RhinoDoc.ActiveDoc.RedrawFast();
                }
                else _hitGripIndex = value;
            }
        }
        private int _hitGripIndex;
        /// <summary>
        /// Extra offset added to the cap-hover move arrows in DrawSelectorVisuals.
        /// </summary>
        public Vector3d DragVector { get; set; }

        public int HoveredCorner { get; set; }
        private bool _hovered;
        /// <summary>
        /// When hover ends, the side arc is animated back toward 0 rather than hidden at once; the
        /// redraw is skipped if there is no active document.
        /// </summary>
        public bool Hovered
        {
            get => _hovered;
            set
            {
                if (value == _hovered) return;
                _hovered = value;
                if (!_hovered) StartSideHoverArcAnimation(0.0f);
                RhinoDoc.ActiveDoc?.RedrawFast();
            }
        }
        /// <summary>
        /// Kept in step with Rhino selection by OnSelectionChanged.
        /// </summary>
        public bool Selected { get; set; }

        public int SelectedGripIndex { get; set; }
        /// <summary>
        /// The cylinder mesh built by ConstructDisplayGeometry; its face indices follow the ranges
        /// kept in _bottomFaceStart, _topFaceStart and _sideFaceStart.
        /// </summary>
        public Mesh CollisionMesh => _boxMesh;
        public Mesh[] Grips => _grips;

        public override string ShortDescription(bool plural)
        {
            return !plural ? "syrarix Selector" : "syrarix Selectors";
        }

        /// <summary>
        /// Builds no geometry: the mesh, rings and grips stay null until a rebuild happens through
        /// ReconstructAt or one of the setters.
        /// </summary>
        public SyrarixSelector()
        {
            EnsureSideHoverArcTimer();
        }
        /// <summary>
        /// The document is passed through to unit conversion, so the default 200 m footprint and 20
        /// m height are expressed in that document's units.
        /// </summary>
        public SyrarixSelector(Point3d at, RhinoDoc doc = null) : base(new Mesh())
        {
            EnsureSideHoverArcTimer();
            SetDefaultDimensions(doc);
            _center = at;
            ConstructDisplayGeometry();
        }

        /// <summary>
        /// The footprint diameter is the larger XY extent and the base sits at the box's lowest Z.
        /// Example: X 0..10, Y 0..4, Z 2..8 gives width and depth 10 (radius 5), height 6 and
        /// centre (5,2,2). The height is not clamped here.
        /// </summary>
        public SyrarixSelector(BoundingBox bbox) : base(new Mesh())
        {
            EnsureSideHoverArcTimer();
            var radius = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);
            _width = radius;
            _depth = radius;
            _height = bbox.Max.Z - bbox.Min.Z;
            _center = new Point3d((bbox.Min.X + bbox.Max.X) * 0.5, (bbox.Min.Y + bbox.Max.Y) * 0.5, bbox.Min.Z);
            ConstructDisplayGeometry();
        }

        /// <summary>
        /// Moves the base centre and keeps the size and angle; when draw arguments are given, it
        /// draws straight away in that pass.
        /// </summary>
        public void ReconstructAt(Point3d at, DrawEventArgs e = null)
        {
            _center = at;
            ConstructDisplayGeometry();
            if (e != null) DrawSelectorVisuals(e);
        }

        /// <summary>
        /// The endpoints of verticalRange may come in either order. Example: (30,10) puts the base
        /// at Z 10 with height max(default height, 20). If either endpoint is NaN or infinite, only
        /// the XY anchor is applied and the current Z and height are kept.
        /// </summary>
        internal void ReconstructAt(Point3d anchor, Interval verticalRange, DrawEventArgs e = null)
        {
            var minZ = Math.Min(verticalRange.T0, verticalRange.T1);
            var maxZ = Math.Max(verticalRange.T0, verticalRange.T1);
            if (!IsValidNumber(minZ) || !IsValidNumber(maxZ))
            {
                ReconstructAt(anchor, e);
                return;
            }

            _center = new Point3d(anchor.X, anchor.Y, minZ);
            _height = Math.Max(ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(DefaultHeightMeters), maxZ - minZ);
            if (_height < MinimumHeight) _height = MinimumHeight;
            ConstructDisplayGeometry();
            if (e != null) DrawSelectorVisuals(e);
        }

        /// <summary>
        /// Returns the axis-aligned box around a square of side 2·radius centred on anchor, turned
        /// by _angle. Example: radius 5 at 45 degrees puts the corners 7.07 from the anchor along X
        /// and Y, so the box is about 14.1 wide.
        /// </summary>
        internal BoundingBox GetPlacementFootprintBoundingBox(Point3d anchor, double minZ, double maxZ)
        {
            var resolvedMinZ = Math.Min(minZ, maxZ);
            var resolvedMaxZ = Math.Max(minZ, maxZ);
            var radius = GetRadius();
            var corners = new[]
            {
                new Point3d(anchor.X - radius, anchor.Y - radius, resolvedMinZ),
                new Point3d(anchor.X + radius, anchor.Y - radius, resolvedMinZ),
                new Point3d(anchor.X + radius, anchor.Y + radius, resolvedMinZ),
                new Point3d(anchor.X - radius, anchor.Y + radius, resolvedMinZ),
                new Point3d(anchor.X - radius, anchor.Y - radius, resolvedMaxZ),
                new Point3d(anchor.X + radius, anchor.Y - radius, resolvedMaxZ),
                new Point3d(anchor.X + radius, anchor.Y + radius, resolvedMaxZ),
                new Point3d(anchor.X - radius, anchor.Y + radius, resolvedMaxZ)
            };

            if (Math.Abs(_angle) > RhinoMath.ZeroTolerance)
            {
                var transform = Transform.Rotation(_angle, Vector3d.ZAxis, anchor);
                for (var i = 0; i < corners.Length; i++) corners[i].Transform(transform);
            }

            return new BoundingBox(corners);
        }

        /// <summary>
        /// Rejects NaN and both infinities; any finite value passes.
        /// </summary>
        private static bool IsValidNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Builds a new coloured arrow mesh on each call, extruded 0.1 in its local units, for use
        /// outside this class; the instance templates are not touched.
        /// </summary>
        internal static Mesh CreateArrowGripMesh(Color color)
        {
            var mesh = ExtensionMethods.ExtrudeMesh(ExtensionMethods.DecodeB64ToPoint3dArray(_b64Arrow), .1);
            SetVertexColor(mesh, color);
            return mesh;
        }

        internal static Mesh CreateArrowCrossGripMesh(Color color)
        {
            var mesh = ExtensionMethods.ExtrudeMesh(ExtensionMethods.DecodeB64ToPoint3dArray(_b64ArrowCross), .1);
            SetVertexColor(mesh, color);
            return mesh;
        }

        /// <summary>
        /// Example: width 200 and depth 150 give radius 100; width 1 and depth 0.5 give 0.5, which
        /// is raised to the minimum of 1.
        /// </summary>
        double GetRadius()
        {
            var radius = Math.Max(Math.Abs(_width), Math.Abs(_depth)) * 0.5;
            return Math.Max(MinimumRadius, radius);
        }

        /// <summary>
        /// Writes the same diameter to width and depth, which keeps the footprint a circle.
        /// Example: radius 0.3 becomes 1, so both are set to 2.
        /// </summary>
        void SetRadius(double radius)
        {
            radius = Math.Max(MinimumRadius, radius);
            var diameter = radius * 2.0;
            _width = diameter;
            _depth = diameter;
        }

        void SetDefaultDimensions(RhinoDoc doc)
        {
            var defaultFootprintSize = ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(DefaultFootprintSizeMeters, doc);
            _width = defaultFootprintSize;
            _depth = defaultFootprintSize;
            _height = ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(DefaultHeightMeters, doc);
        }

        /// <summary>
        /// Lazy: each template is decoded and extruded at most once per instance, and later calls
        /// reuse it.
        /// </summary>
        void InitializeGripsGeometry()
        {
            if (_arrowMesh == null)
            {
                Point3d[] points = ExtensionMethods.DecodeB64ToPoint3dArray(_b64Arrow);

                _arrowMesh = ExtensionMethods.ExtrudeMesh(points, .1);
            }
            if (_arrowCrossMesh == null)
            {
                Point3d[] points = ExtensionMethods.DecodeB64ToPoint3dArray(_b64ArrowCross);

                _arrowCrossMesh = ExtensionMethods.ExtrudeMesh(points, .1);
            }

            if (_arrowRotationMesh == null)
            {
                Point3d[] points = ExtensionMethods.DecodeB64ToPoint3dArray(_b64ArrowRotation);

                _arrowRotationMesh = ExtensionMethods.ExtrudeMesh(points, .1);
            }
        }
        /// <summary>
        /// Callback run by TriggerChange with the world bounding box of the cylinder mesh; nothing
        /// happens when it is unset.
        /// </summary>
        internal Action<BoundingBox> ActionToRun { get; set; }

        public void TriggerChange() => ActionToRun?.Invoke(CollisionMesh.GetBoundingBox(false));

        /// <summary>
        /// Unions every display piece that exists, including screen-sized grips that reach outside
        /// the cylinder. If none give a valid box, it uses a point box at _center, then pads the
        /// result.
        /// </summary>
        internal BoundingBox GetDisplayBoundingBox(RhinoViewport viewport, double paddingScale = 1.0)
        {
            var bbox = BoundingBox.Empty;

            IncludeMeshBoundingBox(ref bbox, _boxMesh);
            IncludeMeshArrayBoundingBoxes(ref bbox, _grips);
            IncludeMeshArrayBoundingBoxes(ref bbox, _gripsExtra);
            IncludeMeshBoundingBox(ref bbox, _arrowScaleMesh);
            IncludePolylineBoundingBox(ref bbox, _bottomRectangle);
            IncludePolylineBoundingBox(ref bbox, _topRectangle);
            IncludeLineArrayBoundingBox(ref bbox, _baseLines);
            IncludeLineArrayBoundingBox(ref bbox, _cornerLines);
            IncludeLineBoundingBox(ref bbox, _scaleLine);

            if (!bbox.IsValid) bbox = new BoundingBox(_center, _center);

            // A paddingScale below 1 is treated as 1, so callers can only enlarge the padding.
            var padding = GetDisplayBoundingBoxPadding(viewport, bbox) * Math.Max(1.0, paddingScale);
            if (padding > 0.0) bbox.Inflate(padding, padding, padding);

            return bbox;
        }

        /// <summary>
        /// The padding is at least 12% of the largest dimension or 24 times the model tolerance,
        /// whichever is larger. With a viewport it can grow to ten grip sizes. Example: size 200
        /// gives 24; a scale of 2 px per unit gives 24/2·10 = 120, so 120 is used.
        /// </summary>
        private double GetDisplayBoundingBoxPadding(RhinoViewport viewport, BoundingBox bbox)
        {
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            var size = Math.Max(Math.Max(Math.Abs(_width), Math.Abs(_depth)), Math.Abs(_height));
            // When all three dimensions are near zero, the diagonal of the geometry box is used as
            // the size instead.
            if (size <= RhinoMath.ZeroTolerance && bbox.IsValid) size = bbox.Diagonal.Length;

            var minimumPadding = Math.Max(size * BoundingBoxFallbackPaddingFactor, tolerance * BoundingBoxTolerancePaddingFactor);
            if (viewport != null)
            {
                viewport.GetWorldToScreenScale(_center, out var worldToScreen);
                if (worldToScreen > RhinoMath.ZeroTolerance)
                {
                    return Math.Max((_desiredPixelSize / worldToScreen) * BoundingBoxGripPaddingFactor, minimumPadding);
                }
            }

            return minimumPadding;
        }

        private static void IncludeMeshArrayBoundingBoxes(ref BoundingBox bbox, IEnumerable<Mesh> meshes)
        {
            if (meshes == null) return;
            foreach (var mesh in meshes) IncludeMeshBoundingBox(ref bbox, mesh);
        }

        /// <summary>
        /// Null meshes and invalid boxes (for example from empty meshes) are skipped, so they never
        /// widen the union.
        /// </summary>
        private static void IncludeMeshBoundingBox(ref BoundingBox bbox, Mesh mesh)
        {
            if (mesh == null) return;
            var meshBox = mesh.GetBoundingBox(false);
            if (meshBox.IsValid) bbox.Union(meshBox);
        }

        /// <summary>
        /// Adds each valid vertex of the polyline; invalid points are skipped one by one.
        /// </summary>
        private static void IncludePolylineBoundingBox(ref BoundingBox bbox, Polyline polyline)
        {
            if (polyline == null) return;
            foreach (var point in polyline)
            {
                if (point.IsValid) bbox.Union(point);
            }
        }

        private static void IncludeLineArrayBoundingBox(ref BoundingBox bbox, IEnumerable<Line> lines)
        {
            if (lines == null) return;
            foreach (var line in lines) IncludeLineBoundingBox(ref bbox, line);
        }

        /// <summary>
        /// An invalid line contributes nothing; otherwise both endpoints are added.
        /// </summary>
        private static void IncludeLineBoundingBox(ref BoundingBox bbox, Line line)
        {
            if (!line.IsValid) return;
            bbox.Union(line.From);
            bbox.Union(line.To);
        }

        /// <summary>
        /// Rebuilds all world-space display and collision geometry from _center, _angle, the radius
        /// and _height. Vertex layout: ring point i has its bottom vertex at 2i and its top vertex
        /// at 2i+1, and the two cap centres follow at 192 and 193.
        /// </summary>
        void ConstructDisplayGeometry()
        {
            // Turning a world-Z plane about its own origin and mapping WorldXY onto it gives a
            // rigid local-to-world transform: a rotation about Z, then a move to _center.
            var cylinderPlane = new Plane(_center, Vector3d.ZAxis);
            cylinderPlane.Transform(Transform.Rotation(_angle, Vector3d.ZAxis, cylinderPlane.Origin));
            _targetTransform = Transform.PlaneToPlane(Plane.WorldXY, cylinderPlane);

            var radius = GetRadius();
            var bottomRing = new Point3d[CylinderSegmentCount];
            var topRing = new Point3d[CylinderSegmentCount];

            var cylinderMesh = new Mesh();
            for (var i = 0; i < CylinderSegmentCount; i++)
            {
                // Example: i = 24 gives 24·2π/96 = π/2, so that point lies on the local +Y axis.
                var angle = (Math.PI * 2.0 * i) / CylinderSegmentCount;
                var bottomPoint = new Point3d(Math.Cos(angle) * radius, Math.Sin(angle) * radius, 0.0);
                var topPoint = new Point3d(bottomPoint.X, bottomPoint.Y, _height);
                bottomPoint.Transform(_targetTransform);
                topPoint.Transform(_targetTransform);
                bottomRing[i] = bottomPoint;
                topRing[i] = topPoint;
                cylinderMesh.Vertices.Add(bottomPoint);
                cylinderMesh.Vertices.Add(topPoint);
            }

            // Both centre vertices go after the 192 ring vertices, so their indices are 192 and
            // 193.
            var bottomCenterIndex = cylinderMesh.Vertices.Count;
            var bottomCenterPoint = Point3d.Origin;
            bottomCenterPoint.Transform(_targetTransform);
            cylinderMesh.Vertices.Add(bottomCenterPoint);

            var topCenterIndex = cylinderMesh.Vertices.Count;
            var topCenterPoint = new Point3d(0.0, 0.0, _height);
            topCenterPoint.Transform(_targetTransform);
            cylinderMesh.Vertices.Add(topCenterPoint);

            _bottomFaceStart = 0;
            for (var i = 0; i < CylinderSegmentCount; i++)
            {
                // The modulo closes the ring: segment 95 connects back to point 0.
                var next = (i + 1) % CylinderSegmentCount;
                // The bottom caps use the order (centre, next, i), the reverse of the top caps, so
                // the normals of the two caps point away from each other; the side quads (i, next,
                // next top, i top) face outward.
                cylinderMesh.Faces.AddFace(bottomCenterIndex, next * 2, i * 2);
            }

            _topFaceStart = cylinderMesh.Faces.Count;
            for (var i = 0; i < CylinderSegmentCount; i++)
            {
                var next = (i + 1) % CylinderSegmentCount;
                cylinderMesh.Faces.AddFace(topCenterIndex, i * 2 + 1, next * 2 + 1);
            }

            _sideFaceStart = cylinderMesh.Faces.Count;
            for (var i = 0; i < CylinderSegmentCount; i++)
            {
                var next = (i + 1) % CylinderSegmentCount;
                cylinderMesh.Faces.AddFace(i * 2, next * 2, next * 2 + 1, i * 2 + 1);
            }

            // Normals are computed before Compact; face order is what the recorded face ranges
            // rely on.
            cylinderMesh.Normals.ComputeNormals();
            cylinderMesh.Compact();

            _bottomRing = bottomRing;
            _topRing = topRing;
            _boxCorners = BuildCylinderBoundingCorners(radius);
            // Appending the first ring point closes each outline into a 97-point polyline.
            _bottomRectangle = new Polyline(bottomRing.Append(bottomRing[0]));
            _topRectangle = new Polyline(topRing.Append(topRing[0]));
            // Four vertical lines at local angles 0, 90, 180 and 270 degrees, each from the base
            // ring up to the top ring.
            _cornerLines = Enumerable.Range(0, 4)
                .Select(i =>
                {
                    var angle = i * Math.PI * 0.5;
                    var p1 = new Point3d(Math.Cos(angle) * radius, Math.Sin(angle) * radius, 0.0);
                    var p0 = new Point3d(p1.X, p1.Y, _height);
                    p1.Transform(_targetTransform);
                    p0.Transform(_targetTransform);
                    return new Line(p1, p0);
                })
                .ToArray();

            // Four short chords at base height, each spanning ±10 degrees around one quarter
            // angle. The side-hover fallback raises a chord to the hit height.
            _baseLines = Enumerable.Range(0, 4)
                .Select(i =>
                {
                    var angle = i * Math.PI * 0.5;
                    const double coneOffset = 10.0 * Math.PI / 180.0;
                    var p1 = new Point3d(Math.Cos(angle - coneOffset) * radius, Math.Sin(angle - coneOffset) * radius, 0.0);
                    var p0 = new Point3d(Math.Cos(angle + coneOffset) * radius, Math.Sin(angle + coneOffset) * radius, 0.0);
                    p1.Transform(_targetTransform);
                    p0.Transform(_targetTransform);

                    return new Line(p1, p0);
                })
                .ToArray();
            // The collision mesh is replaced only after every other field has been rebuilt.
            _boxMesh = cylinderMesh;
        }

        /// <summary>
        /// The eight corners of the square prism that bounds the cylinder in local space, mapped to
        /// world.
        /// </summary>
        private Point3d[] BuildCylinderBoundingCorners(double radius)
        {
            var points = new[]
            {
                new Point3d(-radius, -radius, 0.0),
                new Point3d(radius, -radius, 0.0),
                new Point3d(radius, radius, 0.0),
                new Point3d(-radius, radius, 0.0),
                new Point3d(-radius, -radius, _height),
                new Point3d(radius, -radius, _height),
                new Point3d(radius, radius, _height),
                new Point3d(-radius, radius, _height)
            };

            for (var i = 0; i < points.Length; i++)
                points[i].Transform(_targetTransform);

            return points;
        }

        /// <summary>
        /// Builds all grip meshes in the local frame, sized by screenFactor and oriented toward the
        /// camera-facing side, then maps them to world. sideIndex (0 to 3) chooses where the
        /// rotation arrow and scale grips go. The grip lists are replaced on every call.
        /// </summary>
        private void ConstructAlignedGrips(double screenFactor, int sideIndex, bool includeScaleGrips, Color gripColor)
        {
            InitializeGripsGeometry();

            var grips = new List<Mesh>();
            var scaleGrips = new List<Mesh>();
            var basePoints = new List<Point3d>();
            var halfWidth = _width * 0.5;
            var halfDepth = _depth * 0.5;
            var guideXOffset = halfWidth + screenFactor;
            var guideYOffset = halfDepth + screenFactor;

            // Grips use full screen size; the cross, rotation and scale arrows use 75%.
            var sFactor = Transform.Scale(Point3d.Origin, screenFactor);
            var sFactor2 = Transform.Scale(Point3d.Origin, screenFactor * 0.75);

            // Rhino transform products apply right to left: each grip is scaled first, then moved
            // out, then rotated about the origin.
            var tAlongX = Transform.Translation(new Vector3d(guideXOffset, 0.0, 0.0));
            var tAlongY = Transform.Translation(new Vector3d(guideYOffset, 0.0, 0.0));
            var tOffsetZ = Transform.Translation(new Vector3d(0.0, 0.0, screenFactor * 0.1));
            var tToMiddle = Transform.Translation(new Vector3d(0.0, 0.0, _height * 0.5));
            // The scale cubes sit two grip sizes outside the smaller half-dimension.
            var scaleRadius = Math.Min(halfWidth, halfDepth) + screenFactor * 2.0;
            // Corner offsets for the rotation arrow; the switch below picks one per camera-facing
            // side.
            var tNegativeX = Transform.Translation(new Vector3d(-guideXOffset, guideYOffset, 0.0));
            var tPositiveX = Transform.Translation(new Vector3d(guideXOffset, guideYOffset, 0.0));
            var tNegativeNegative = Transform.Translation(new Vector3d(-guideXOffset, -guideYOffset, 0.0));
            var tPositiveNegative = Transform.Translation(new Vector3d(guideXOffset, -guideYOffset, 0.0));
            var rotateForSide = Transform.Rotation(sideIndex * Math.PI * 0.5, Vector3d.ZAxis, Point3d.Origin);
            // Applied right to left: 90 degrees about Z, then 90 degrees about X, then the side
            // rotation. This stands the flat arrow upright before it is placed.
            var baseToCorners = rotateForSide * Transform.Rotation(Math.PI * 0.5, Vector3d.XAxis, Point3d.Origin) * Transform.Rotation(Math.PI * 0.5, Vector3d.ZAxis, Point3d.Origin);

            // Four side arrows at mid-height, one per quarter turn; even indices use the X offset
            // and odd ones the Y offset, which match while width equals depth.
            for (var i = 0; i < 4; i++)
            {
                var rotT = Transform.Rotation(i * Math.PI * 0.5, Vector3d.ZAxis, Point3d.Origin);
                var p = Point3d.Origin;
                var g = _arrowMesh.DuplicateMesh();

                if (i % 2 == 0)
                {
                    g.Transform(rotT * tToMiddle * tAlongX * sFactor);
                    p.Transform(rotT * tToMiddle * tAlongX * sFactor);
                }
                else
                {
                    g.Transform(rotT * tToMiddle * tAlongY * sFactor);
                    p.Transform(rotT * tToMiddle * tAlongY * sFactor);
                }

                grips.Add(g);
                // Each grip's local origin is mapped to world, so the hover fallback can shift
                // that grip from this point onto the hit chord.
                basePoints.Add(_targetTransform * p);
            }

            // The cross goes at index 4, at the base centre, lifted by 0.1 grip size.
            var crossG = _arrowCrossMesh.DuplicateMesh();
            crossG.Transform(tOffsetZ * sFactor2);
            grips.Add(crossG);

            var rotG = _arrowRotationMesh.DuplicateMesh();
            var tRot = Transform.Identity;
            // A sideIndex outside 0 to 3 leaves the rotation arrow at the base centre, turned only
            // by rotateForSide.
            switch (sideIndex)
            {
                case 0: tRot = tPositiveNegative; break;
                case 1: tRot = tPositiveX; break;
                case 2: tRot = tNegativeX; break;
                case 3: tRot = tNegativeNegative; break;
            }

            rotG.Transform(tRot * rotateForSide * sFactor2);
            grips.Add(rotG);

            // Only built when the camera is more than 30 degrees off vertical (see
            // DrawSelectorVisuals); the list then gains indices 6 and 7.
            if (includeScaleGrips)
            {
                const double cubeHalf = 0.5;
                var boundingBoxCube = new BoundingBox(new Point3d(-cubeHalf, -cubeHalf, -cubeHalf), new Point3d(cubeHalf, cubeHalf, cubeHalf));
                var scaleCube = Mesh.CreateFromBox(boundingBoxCube, 1, 1, 1);
                var rotAlongCorner = Transform.Identity;
                // The cube pair sits 15 degrees past the start of the camera-facing side, on the
                // circle of radius scaleRadius.
                var sideOffsetRadians = sideIndex * Math.PI * 0.5 + Math.PI / 12.0;
                var sinA = Math.Sin(sideOffsetRadians);
                var cosA = Math.Cos(sideOffsetRadians);
                rotAlongCorner = Transform.Translation(new Vector3d(cosA * scaleRadius, sinA * scaleRadius, 0.0));
                var offsetX = cosA * screenFactor;
                var offsetY = sinA * screenFactor;
                var topScaleCube = scaleCube.DuplicateMesh();
                // Scaling about the unit cube's top face and then lifting by _height − 0.5 keeps
                // the top face at _height, so the cube grows downward. The bottom cube is scaled
                // about its bottom face, which stays at 0.
                topScaleCube.Transform(rotAlongCorner *
                                 Transform.Translation(new Vector3d(0.0, 0.0, _height - cubeHalf)) *
                                 Transform.Scale(new Point3d(0.0, 0.0, cubeHalf), screenFactor * 0.5));
                var bottomScaleCube = scaleCube.DuplicateMesh();
                bottomScaleCube.Transform(rotAlongCorner *
                                 Transform.Translation(new Vector3d(0.0, 0.0, cubeHalf)) *
                                 Transform.Scale(new Point3d(0.0, 0.0, -cubeHalf), screenFactor * 0.5));
                grips.Add(topScaleCube);
                grips.Add(bottomScaleCube);

                // Arrows 0 and 1 sit at the top and 2 and 3 at the bottom, with odd indices
                // flipped 180 degrees about X. HitGripIndex 6 highlights the top pair and 7 the
                // bottom pair.
                for (var i = 0; i < 4; i++)
                {
                    var rotFlip = Transform.Rotation(i * Math.PI, Vector3d.XAxis, Point3d.Origin);
                    var arrow04 = _arrowMesh.DuplicateMesh();

                    arrow04.Transform(rotAlongCorner *
                                      Transform.Translation(new Vector3d(offsetX, offsetY, (i < 2) ? _height : 0.0)) *
                                      Transform.Rotation(Math.PI * 0.25, Vector3d.ZAxis, Point3d.Origin) *
                                      rotFlip *
                                      tOffsetZ *
                                      baseToCorners *
                                      sFactor2);
                    scaleGrips.Add(arrow04);
                }
            }

            // Colour and the world transform are applied only after all local placement, so each
            // local transform above stays relative to the base centre.
            foreach (var g in grips!)
            {
                g.VertexColors.AddRange(Enumerable.Repeat(gripColor, g.Vertices.Count));
                g.Transform(_targetTransform);
            }

            foreach (var g in scaleGrips!)
            {
                g.VertexColors.AddRange(Enumerable.Repeat(gripColor, g.Vertices.Count));
                g.Transform(_targetTransform);
            }

            // When scale grips are not built, _scaleLine keeps whatever value it had before.
            if (includeScaleGrips) _scaleLine = new Line(grips[6].GetBoundingBox(false).Center, grips[7].GetBoundingBox(false).Center);


            _grips = grips.ToArray();
            _gripsExtra = scaleGrips.ToArray();
            _gripsBasePoints = basePoints.ToArray();

            // Two arrows at the base centre, the second flipped about X, turned to the side's
            // 45-degree diagonal. On cap hover, DrawSelectorVisuals moves this mesh onto the hit
            // point.
            var finalMesh = new Mesh();
            for (var i = 0; i < 2; i++)
            {
                var rotT = Transform.Rotation(i * Math.PI, Vector3d.XAxis, Point3d.Origin);
                var g = _arrowMesh.DuplicateMesh();
                g.Transform(_targetTransform *
                            Transform.Rotation(sideIndex * Math.PI * 0.5 + Math.PI * 0.25, Vector3d.ZAxis, Point3d.Origin) *
                            rotT *
                            tOffsetZ *
                            baseToCorners *
                            sFactor2);
                g.VertexColors.AddRange(Enumerable.Repeat(gripColor, g.Vertices.Count));
                finalMesh.Append(g);
            }

            _arrowScaleMesh = finalMesh;
        }

        /// <summary>
        /// The deltas are added to the base centre, the geometry is rebuilt and the active document
        /// is redrawn.
        /// </summary>
        public void SetPosition(double translationDeltaX, double translationDeltaY, double translationDeltaZ)
        {
            _center.X += translationDeltaX;
            _center.Y += translationDeltaY;
            _center.Z += translationDeltaZ;
            ConstructDisplayGeometry();
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// The angle is added in radians to the current rotation.
        /// </summary>
        public void SetRotation(double angle)
        {
            _angle += angle;
            ConstructDisplayGeometry();
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// A delta, not an absolute height. Example: height 5 with delta −10 gives −5, which is
        /// clamped to 1.
        /// </summary>
        public void SetHeight(double height)
        {
            _height += height;
            if (_height < MinimumHeight) _height = MinimumHeight;
            ConstructDisplayGeometry();
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// Only the part of extend along the radial direction changes the radius. Example: radius
        /// 100, direction +X, extend (5,3,0) gives radius 105 and width and depth 210. Shrinking
        /// below 1 is clamped.
        /// </summary>
        public void SetSide(Vector3d extend, int side)
        {
            var radialDirection = GetResizeRadialDirection(side);
            var radialDelta = extend * radialDirection;
            SetRadius(GetRadius() + radialDelta);
            ConstructDisplayGeometry();
            RhinoDoc.ActiveDoc.RedrawFast();
        }

        /// <summary>
        /// Prefers the flattened direction from the centre to HitPoint. Without a usable hit it
        /// uses side·90 degrees turned by _angle, and if that cannot be unitized it uses the X
        /// axis.
        /// </summary>
        private Vector3d GetResizeRadialDirection(int side)
        {
            var radialDirection = HitPoint.IsValid ? HitPoint - _center : Vector3d.Unset;
            radialDirection.Z = 0.0;
            if (!radialDirection.IsValid || radialDirection.Length <= RhinoMath.ZeroTolerance)
            {
                var angle = side * Math.PI * 0.5;
                radialDirection = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
                radialDirection.Rotate(_angle, Vector3d.ZAxis);
            }

            if (!radialDirection.Unitize()) radialDirection = Vector3d.XAxis;
            return radialDirection;
        }

        /// <summary>
        /// Measures the angle of the horizontal direction toward the camera in the selector's local
        /// frame, then maps [0,90) to 1, [90,180) to 2, [180,270) to 3 and the rest to 0. Example:
        /// _angle 0 with the camera looking along −X gives angle 0 and side 1.
        /// </summary>
        int GetCameraVisibleSide(Vector3d cameraDirection)
        {
            var screenDirection = cameraDirection;
            screenDirection.Reverse();
            screenDirection.Z = 0.0;
            screenDirection.Unitize();

            var sideAngle = ((Math.Atan2(screenDirection.Y, screenDirection.X) + Math.PI * 2.0) % (Math.PI * 2.0));
            var localSideAngle = ((sideAngle - _angle + Math.PI * 2.0) % (Math.PI * 2.0));
            if (localSideAngle < Math.PI * 0.5) return 1;
            if (localSideAngle < Math.PI) return 2;
            if (localSideAngle < Math.PI * 1.5) return 3;
            return 0;
        }

        /// <summary>
        /// True when the view direction is within the tolerance of vertical. Example: at 30 degrees
        /// this needs |Z| ≥ 0.866.
        /// </summary>
        bool IsFlatView(Vector3d cameraDirection, double toleranceDegrees)
        {
            return Math.Abs(cameraDirection.Z) >= Math.Cos(toleranceDegrees * Math.PI / 180.0);
        }

        public void PickSideAction()
        {
            HoveredCorner = 0;
        }

        /// <summary>
        /// Bottom and top cap hits retract the arc. A side hit stores the local angle and height of
        /// the hit and grows the arc toward full length.
        /// </summary>
        internal void SetHitFromCollisionFace(int faceId, Point3d hitPoint)
        {
            HitPoint = hitPoint;
            if (faceId >= _bottomFaceStart && faceId < _topFaceStart)
            {
                HitFace = 0;
                StartSideHoverArcAnimation(0.0f);
                return;
            }

            if (faceId >= _topFaceStart && faceId < _sideFaceStart)
            {
                HitFace = 1;
                StartSideHoverArcAnimation(0.0f);
                return;
            }

            // The side quadrant 0 to 3 is offset by 2, so HitFace 2 to 5 means a side.
            HitFace = 2 + GetHitQuadrant(hitPoint);
            CaptureSideHoverArc(hitPoint);
            StartSideHoverArcAnimation(1.0f);
        }

        /// <summary>
        /// Stores the hit's local polar angle and clamped height for the arc. It does nothing when
        /// the transform cannot be inverted or the hit lies on the axis.
        /// </summary>
        private bool CaptureSideHoverArc(Point3d hitPoint)
        {
            if (!_targetTransform.TryGetInverse(out var targetInverse)) return false;

            var localPoint = hitPoint;
            localPoint.Transform(targetInverse);
            var radial = new Vector3d(localPoint.X, localPoint.Y, 0.0);
            if (!radial.IsValid || radial.Length <= RhinoMath.ZeroTolerance) return false;

            _sideHoverArcAngle = Math.Atan2(radial.Y, radial.X);
            _sideHoverArcZ = Math.Max(0.0, Math.Min(_height, localPoint.Z));
            return true;
        }

        /// <summary>
        /// Clamps the target to [0,1] and first brings the progress up to date. It returns early if
        /// the animation is already heading to that target, and snaps to the target if it is
        /// already within 0.001. Otherwise it restarts from the current progress, so reversing
        /// mid-animation has no jump. The timer runs only while the wind simulation refresh is off;
        /// otherwise the animation advances only when other redraws call
        /// UpdateSideHoverArcProgress.
        /// </summary>
        private void StartSideHoverArcAnimation(float targetProgress)
        {
            EnsureSideHoverArcTimer();
            targetProgress = Math.Max(0.0f, Math.Min(1.0f, targetProgress));
            UpdateSideHoverArcProgress();

            if (Math.Abs(_sideHoverArcTargetProgress - targetProgress) <= 0.001f && _sideHoverArcAnimationActive)
            {
                return;
            }

            if (Math.Abs(_sideHoverArcProgress - targetProgress) <= 0.001f)
            {
                _sideHoverArcProgress = targetProgress;
                _sideHoverArcTargetProgress = targetProgress;
                _sideHoverArcAnimationActive = false;
                UpdateSideHoverArcTimer(false);
                return;
            }

            _sideHoverArcStartProgress = _sideHoverArcProgress;
            _sideHoverArcTargetProgress = targetProgress;
            _sideHoverArcAnimationStartSeconds = _sideHoverArcClock.Elapsed.TotalSeconds;
            _sideHoverArcAnimationActive = true;
            UpdateSideHoverArcTimer(!WindConduit.IsSimulationRefreshActive);
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Linear time is clamped to 1 and then eased. Example: 0.08 s after the start, linear time
        /// is 0.5. When it reaches 1, progress snaps to the target and the timer stops.
        /// </summary>
        private void UpdateSideHoverArcProgress()
        {
            if (!_sideHoverArcAnimationActive) return;

            var elapsedSeconds = (float)Math.Max(0.0, _sideHoverArcClock.Elapsed.TotalSeconds - _sideHoverArcAnimationStartSeconds);
            var linearT = Math.Min(1.0f, elapsedSeconds / SideHoverArcAnimationDurationSeconds);
            var easedT = Helpers.ApplyEasing(linearT, EasingType.SineInOut);
            _sideHoverArcProgress = _sideHoverArcStartProgress + (_sideHoverArcTargetProgress - _sideHoverArcStartProgress) * easedT;

            if (linearT >= 1.0f)
            {
                _sideHoverArcProgress = _sideHoverArcTargetProgress;
                _sideHoverArcAnimationActive = false;
                UpdateSideHoverArcTimer(false);
            }
            else
            {
                UpdateSideHoverArcTimer(!WindConduit.IsSimulationRefreshActive);
            }
        }

        /// <summary>
        /// Created lazily and left stopped; UpdateSideHoverArcTimer starts and stops it.
        /// </summary>
        private void EnsureSideHoverArcTimer()
        {
            if (_sideHoverArcTimer != null) return;
            _sideHoverArcTimer = new Timer(SideHoverArcAnimationIntervalMs);
            _sideHoverArcTimer.Elapsed += OnSideHoverArcAnimationTimerElapsed;
        }

        private void UpdateSideHoverArcTimer(bool shouldAnimate)
        {
            EnsureSideHoverArcTimer();
            if (shouldAnimate)
            {
                if (!_sideHoverArcTimer.Enabled) _sideHoverArcTimer.Start();
                return;
            }

            if (_sideHoverArcTimer.Enabled) _sideHoverArcTimer.Stop();
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the progress update and the redraw are
        /// sent to the UI thread. The queued flag drops ticks while a redraw is still pending.
        /// </summary>
        private void OnSideHoverArcAnimationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (WindConduit.IsSimulationRefreshActive)
            {
                UpdateSideHoverArcTimer(false);
                return;
            }

            if (_sideHoverArcRedrawQueued) return;
            if (!_sideHoverArcAnimationActive)
            {
                UpdateSideHoverArcTimer(false);
                return;
            }

            _sideHoverArcRedrawQueued = true;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    UpdateSideHoverArcProgress();
                    RhinoDoc.ActiveDoc?.RedrawFast();
                }
                finally
                {
                    _sideHoverArcRedrawQueued = false;
                }
            }));
        }

        /// <summary>
        /// Rounds the local polar angle to the nearest quarter turn and wraps it into 0 to 3.
        /// Examples: 100 degrees gives 1; −100 gives −1, then 3; ±180 gives 2. Without an inverse,
        /// the world point is used as it is.
        /// </summary>
        int GetHitQuadrant(Point3d hitPoint)
        {
            var localPoint = hitPoint;
            if (_targetTransform.TryGetInverse(out var targetInverse)) localPoint.Transform(targetInverse);

            var angle = Math.Atan2(localPoint.Y, localPoint.X);
            var quadrant = (int)Math.Round(angle / (Math.PI * 0.5));
            quadrant %= 4;
            if (quadrant < 0) quadrant += 4;
            return quadrant;
        }

        /// <summary>
        /// Depth testing and depth writing are off so the edges show through other geometry; the
        /// finally block pops them in reverse order even if a pass throws.
        /// </summary>
        void DrawSelectorEdges(DisplayPipeline display)
        {
            if (display == null || _bottomRectangle == null || _topRectangle == null || _cornerLines == null) return;
            display.PushDepthTesting(false);
            display.PushDepthWriting(false);
            try
            {
                DrawSelectorEdgePass(display, SelectorEdgeGlowColor, SelectorEdgeGlowThickness);
                DrawSelectorEdgePass(display, SelectorEdgeAccentColor, SelectorEdgeAccentThickness);
                DrawSelectorEdgePass(display, SelectorEdgeCoreColor, SelectorEdgeCoreThickness);
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        void DrawSelectorEdgePass(DisplayPipeline display, Color color, int thickness)
        {
            display.DrawPolyline(_bottomRectangle, color, thickness);
            display.DrawPolyline(_topRectangle, color, thickness);
            foreach (var line in _cornerLines) display.DrawLine(line, color, thickness);
        }

        /// <summary>
        /// Draws the translucent magenta fill with immediate-mode OpenGL: two cap fans and a band
        /// of side quads. It returns without drawing if the rings are missing or unequal, or if
        /// GLWrapper is unavailable. The active state uses higher alpha than the idle one.
        /// </summary>
        void DrawSelectorFaces(DrawEventArgs e, Color color, bool active)
        {
            if (e?.Display == null || _bottomRing == null || _topRing == null || _bottomRing.Length == 0 || _topRing.Length != _bottomRing.Length) return;
            if (!GLWrapper.Initialized) GLWrapper.Initialize();
            if (!GLWrapper.IsAvailable) return;

            var capAlpha = active ? 0.16f : 0.11f;
            var sideAlpha = active ? 0.32f : 0.24f;
            var red = color.R / 255.0f;
            var green = color.G / 255.0f;
            var blue = color.B / 255.0f;
            var display = e.Display;
            display.PushDepthTesting(false);
            display.PushDepthWriting(false);
            display.PushCullFaceMode(CullFaceMode.DrawBoth);
            try
            {
                // The raw GL state changes are made inside an OpenGLStateScope, and Rhino's depth
                // and cull settings are pushed around it.
                using (new OpenGLStateScope(true))
                {
                    GLWrapper.glUseProgram(0);
                    GLWrapper.glDisable(GlTexture2D);
                    GLWrapper.glDisable(GlLighting);
                    GLWrapper.glDisable(GlCullFace);
                    GLWrapper.glEnable(GlBlend);
                    GLWrapper.glBlendFunc(GlSrcAlpha, GlOneMinusSrcAlpha);
                    GLWrapper.glDepthMask(0);
                    // Loading Rhino's camera-to-clip and world-to-camera matrices lets the
                    // world-space ring points be sent unchanged.
                    GLWrapper.glMatrixMode(GlProjection);
                    GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());
                    GLWrapper.glMatrixMode(GlModelview);
                    GLWrapper.glLoadMatrixf(display.GetOpenGLWorldToCamera(true));

                    GLWrapper.glColor4f(red, green, blue, capAlpha);
                    // The bottom fan walks the ring in reverse and repeats its first emitted
                    // vertex (the last ring point) to close the fan.
                    GLWrapper.glBegin(GlTriangleFan);
                    DrawVertex(_center);
                    for (var i = _bottomRing.Length - 1; i >= 0; i--) DrawVertex(_bottomRing[i]);
                    DrawVertex(_bottomRing[_bottomRing.Length - 1]);
                    GLWrapper.glEnd();

                    GLWrapper.glBegin(GlTriangleFan);
                    // The top centre is _center raised in world Z, which matches the local top
                    // because the frame only turns about Z.
                    DrawVertex(new Point3d(_center.X, _center.Y, _center.Z + _height));
                    for (var i = 0; i < _topRing.Length; i++) DrawVertex(_topRing[i]);
                    DrawVertex(_topRing[0]);
                    GLWrapper.glEnd();

                    // Side colour is set inside the quad batch, before the first vertex; each
                    // segment is one quad running bottom i, bottom next, top next, top i.
                    GLWrapper.glBegin(GlQuads);
                    GLWrapper.glColor4f(red, green, blue, sideAlpha);
                    for (var i = 0; i < _bottomRing.Length; i++)
                    {
                        var next = (i + 1) % _bottomRing.Length;
                        DrawVertex(_bottomRing[i]);
                        DrawVertex(_bottomRing[next]);
                        DrawVertex(_topRing[next]);
                        DrawVertex(_topRing[i]);
                    }

                    GLWrapper.glEnd();
                }
            }
            finally
            {
                display.PopCullFaceMode();
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        static void DrawVertex(Point3d point)
        {
            GLWrapper.glVertex3f((float)point.X, (float)point.Y, (float)point.Z);
        }

        /// <summary>
        /// Replaces any existing vertex colours with one colour per vertex; a null mesh is ignored.
        /// </summary>
        static void SetVertexColor(Mesh mesh, Color color)
        {
            if (mesh == null) return;
            mesh.VertexColors.Clear();
            mesh.VertexColors.AddRange(Enumerable.Repeat(color, mesh.Vertices.Count));
        }

        /// <summary>
        /// Advances the animation first, so the result reflects the current time: true while
        /// animating or while the progress is above 0.001.
        /// </summary>
        bool HasVisibleSideHoverArc()
        {
            UpdateSideHoverArcProgress();
            return _sideHoverArcAnimationActive || _sideHoverArcProgress > 0.001f;
        }

        /// <summary>
        /// Builds an arc of ±10 degrees times progress around the captured angle, at the captured
        /// height on the rim. Example: progress 0.5 gives ±5 degrees over 6 segments (7 points);
        /// progress 0 gives 1 segment with both ends at the same point. When asked, it also places
        /// an arrow one grip size outside the rim, pointing along that angle.
        /// </summary>
        bool TryCreateSideHoverVisuals(double screenFactor, Color gripColor, bool includeGrip, out Mesh grip, out Polyline perimeterCurve)
        {
            grip = null;
            perimeterCurve = null;
            UpdateSideHoverArcProgress();
            if (double.IsNaN(_sideHoverArcAngle)) return false;

            var radius = GetRadius();
            var progress = Math.Max(0.0f, Math.Min(1.0f, _sideHoverArcProgress));
            var z = Math.Max(0.0, Math.Min(_height, _sideHoverArcZ));
            var centerAngle = _sideHoverArcAngle;

            if (includeGrip)
            {
                if (_arrowMesh == null) return false;
                var arrowRotation = Transform.Rotation(centerAngle, Vector3d.ZAxis, Point3d.Origin);
                var arrowPosition = Transform.Translation(new Vector3d(radius + screenFactor, 0.0, z));
                var arrowScale = Transform.Scale(Point3d.Origin, screenFactor);
                grip = _arrowMesh.DuplicateMesh();
                grip.Transform(arrowRotation * arrowPosition * arrowScale);
                grip.Transform(_targetTransform);
                SetVertexColor(grip, gripColor);
            }

            const double halfArc = 10.0 * Math.PI / 180.0;
            var visibleHalfArc = halfArc * progress;
            var segmentCount = Math.Max(1, (int)Math.Ceiling(12 * progress));
            var points = new List<Point3d>(segmentCount + 1);
            for (var i = 0; i <= segmentCount; i++)
            {
                var angle = centerAngle - visibleHalfArc + (2.0 * visibleHalfArc * i) / segmentCount;
                var p = new Point3d(Math.Cos(angle) * radius, Math.Sin(angle) * radius, z);
                p.Transform(_targetTransform);
                points.Add(p);
            }

            perimeterCurve = new Polyline(points);
            // Succeeds unless a grip was built and turned out invalid.
            return grip == null || grip.IsValid;
        }

        internal void DrawInConduit(DrawEventArgs e) => DrawSelectorVisuals(e);

        /// <summary>
        /// When the selector conduit is enabled it draws the selector, so this path returns early
        /// to avoid drawing it twice.
        /// </summary>
        protected override void OnDraw(DrawEventArgs e)
        {
            if (SyrarixData.SelectorConduit?.Enabled ?? false) return;
            DrawSelectorVisuals(e);
        }

        /// <summary>
        /// Fill and edges are drawn in every viewport. Grips are rebuilt and drawn only in the
        /// active viewport, and only when the selector is selected, hovered or still showing the
        /// arc.
        /// </summary>
        private void DrawSelectorVisuals(DrawEventArgs e)
        {
            var white = Color.White;
            DrawSelectorFaces(e, SelectorMagentaColor, Selected || Hovered);
            DrawSelectorEdges(e.Display);

            if (e.Viewport.Id != e.RhinoDoc.Views.ActiveView.ActiveViewport.Id) return;

            e.Viewport.GetWorldToScreenScale(_center, out var worldToScreen);
            // Example: 24 px at 4 px per world unit gives grips 6 world units in size.
            var screenFactor = _desiredPixelSize / worldToScreen;

            var visibleSideIndex = GetCameraVisibleSide(e.Viewport.CameraDirection);
            // isFlat is true when the camera is more than 30 degrees from vertical; only then are
            // scale grips built.
            var isFlat = !IsFlatView(e.Viewport.CameraDirection, 30.0);

            ConstructAlignedGrips(screenFactor, visibleSideIndex, isFlat, white);

            var hasVisibleSideHoverArc = HasVisibleSideHoverArc();
            if (!Selected && !Hovered && !hasVisibleSideHoverArc) return;

            e.Display.PushDepthTesting(false);
            e.Display.PushDepthWriting(false);
            if (GLWrapper.IsAvailable) GLWrapper.glDepthMask(0);
            try
            {
                if (Selected)
                {
                    // Grip 5, the rotation arrow, is skipped; the scale cubes at 6 and 7 are
                    // recoloured magenta. Without scale grips the array has six entries, so those
                    // cases never occur.
                    for (var i = 0; i < _grips.Length; i++)
                    {
                        switch (i)
                        {
                            case 5:
                                continue;
                            case 6:
                            case 7:
                                SetVertexColor(_grips[i], SelectorMagentaColor);
                                break;
                        }
                        e.Display.DrawMeshFalseColors(_grips[i]);
                    }

                    if (isFlat)
                    {
                        e.Display.DrawLine(_scaleLine, SelectorMagentaColor, 3);
                        if (HitGripIndex == 6)
                        {
                            SetVertexColor(_gripsExtra[0], SelectorMagentaColor);
                            SetVertexColor(_gripsExtra[1], SelectorMagentaColor);
                            e.Display.DrawMeshFalseColors(_gripsExtra[0]);
                            e.Display.DrawMeshFalseColors(_gripsExtra[1]);
                        }
                        else if (HitGripIndex == 7)
                        {
                            SetVertexColor(_gripsExtra[2], SelectorMagentaColor);
                            SetVertexColor(_gripsExtra[3], SelectorMagentaColor);
                            e.Display.DrawMeshFalseColors(_gripsExtra[2]);
                            e.Display.DrawMeshFalseColors(_gripsExtra[3]);
                        }
                    }
                }
                else if (Hovered || hasVisibleSideHoverArc)
                {
                    // A cap hover shows the move arrows at the hit point and the outline of the
                    // hovered cap, plus any arc that is still retracting from an earlier side
                    // hover.
                    if (Hovered && HitFace < 2)
                    {
                        var moveMesh = _arrowScaleMesh.DuplicateMesh();
                        var moveTranslation = Transform.Translation(DragVector);
                        // _arrowScaleMesh is built at the base centre, so moving it by HitPoint −
                        // _center puts it on the hit point, and DragVector adds the drag offset.
                        moveMesh.Transform(moveTranslation * Transform.Translation(HitPoint - _center));
                        e.Display.DrawMeshFalseColors(moveMesh);

                        if (HitFace == 0)
                            e.Display.DrawPolyline(_bottomRectangle, white, 3);
                        else
                            e.Display.DrawPolyline(_topRectangle, white, 3);
                        if (hasVisibleSideHoverArc && TryCreateSideHoverVisuals(screenFactor, white, false, out _, out var verticalPerimeter))
                            e.Display.DrawPolyline(verticalPerimeter, white, 3);
                    }
                    else
                    {
                        // A side hover draws the animated arc, with its arrow while still hovered.
                        // If no arc can be built, the base chord of that quadrant is raised to the
                        // hit height and the matching side grip is moved onto it.
                        var sideIndex = HitFace - 2;
                        var includeHoveredSideHandle = Hovered && HitFace >= 2;
                        if (TryCreateSideHoverVisuals(screenFactor, white, includeHoveredSideHandle, out var sideGrip, out var perimeterCurve))
                        {
                            e.Display.DrawPolyline(perimeterCurve, white, 3);
                            if (sideGrip != null) e.Display.DrawMeshFalseColors(sideGrip);
                        }
                        else if (includeHoveredSideHandle)
                        {
                            var horizontalLine = _baseLines[sideIndex];
                            horizontalLine.FromZ = HitPoint.Z;
                            horizontalLine.ToZ = HitPoint.Z;
                            e.Display.DrawLine(horizontalLine, white, 3);
                            var baseGripIndex = sideIndex;
                            var translatedMoveMesh = _grips[baseGripIndex].DuplicateMesh();
                            // The grip is moved from its base point to the point on the chord
                            // segment closest to the hit; the true argument limits that point to
                            // the segment.
                            translatedMoveMesh.Transform(Transform.Translation(horizontalLine.ClosestPoint(HitPoint, true) - _gripsBasePoints[baseGripIndex]));
                            e.Display.DrawMeshFalseColors(translatedMoveMesh);
                        }
                    }
                }
            }
            finally
            {
                // Restores the depth mask that was cleared above, then pops Rhino's depth state in
                // reverse order.
                if (GLWrapper.IsAvailable) GLWrapper.glDepthMask(1);
                e.Display.PopDepthWriting();
                e.Display.PopDepthTesting();
            }
        }

        /// <summary>
        /// Reports the padded display box, so the viewport's bounds include grips drawn outside the
        /// cylinder.
        /// </summary>
        protected override BoundingBox GetBoundingBox(RhinoViewport viewport)
        {
            return GetDisplayBoundingBox(viewport);
        }

        /// <summary>
        /// Registers the selector once in the shared list (Contains prevents duplicates), then lets
        /// the conduit update its enabled state.
        /// </summary>
        protected override void OnAddToDocument(RhinoDoc doc)
        {
            base.OnAddToDocument(doc);
            var selectors = SyrarixData.ObjectSelectors;
            if (!selectors.Contains(this))
                selectors.Add(this);

            SyrarixData.SelectorConduit?.RefreshEnabled();
        }

        /// <summary>
        /// Stops the animation timer before unregistering, so no further ticks request redraws for
        /// this object.
        /// </summary>
        protected override void OnDeleteFromDocument(RhinoDoc doc)
        {
            UpdateSideHoverArcTimer(false);
            SyrarixData.ObjectSelectors.Remove(this);
            SyrarixData.SelectorConduit?.RefreshEnabled();
            base.OnDeleteFromDocument(doc);
        }

        /// <summary>
        /// IsSelected returns a positive value for any selected state, so Selected is true whenever
        /// Rhino reports this object as selected.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            if (IsSelected(true) > 0)
            {
                Selected = true;
            }
            else
            {
                Selected = false;
            }
        }


        /// <summary>
        /// Empty override: base OnDuplicate is not called and no selector fields are set here.
        /// </summary>
        protected override void OnDuplicate(RhinoObject source)
        {
        }

        /// <summary>
        /// Encoded outline point arrays, decoded by ExtensionMethods.DecodeB64ToPoint3dArray and
        /// extruded to a thickness of 0.1 to make the arrow, cross and rotation templates.
        /// </summary>
        private static readonly string _b64Arrow = @"CAAAAAAAAAAAAAAAAAAAAAAA0L8AAAAAAAAAAAAAAAAAAOA/AAAAAAAA0L8AAAAAAAAAAAAAAAAAAOA/AAAAAAAA4L8AAAAAAAAAAAAAAAAAAPA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAOA/AAAAAAAA4D8AAAAAAAAAAAAAAAAAAOA/AAAAAAAA0D8AAAAAAAAAAAAAAAAAAAAAAAAAAAAA0D8AAAAAAAAAAAAAAAAAAAAAAAAAAAAA0L8AAAAAAAAAAA==";
        private static readonly string _b64ArrowCross = "GQAAAAAAAAAAAOg/AQAAAAAA0D8AAAAAAAAAAAAAAAAAANA/AAAAAAAA0D8AAAAAAAAAAP7//////88/AAAAAAAA6D8AAAAAAAAAAP///////98/AQAAAAAA6D8AAAAAAAAAAAEAAAAAAKC8AAAAAAAA9D8AAAAAAAAAAAEAAAAAAOC/AAAAAAAA6D8AAAAAAAAAAAEAAAAAANC/AAAAAAAA6D8AAAAAAAAAAAAAAAAAANC/AAAAAAAA0D8AAAAAAAAAAAAAAAAAAOi//v//////zz8AAAAAAAAAAAEAAAAAAOi/////////3z8AAAAAAAAAAAAAAAAAAPS/AQAAAAAAoLwAAAAAAAAAAAAAAAAAAOi/AQAAAAAA4L8AAAAAAAAAAAAAAAAAAOi/AQAAAAAA0L8AAAAAAAAAAAAAAAAAANC/AAAAAAAA0L8AAAAAAAAAAP7//////8+/AAAAAAAA6L8AAAAAAAAAAP///////9+/AQAAAAAA6L8AAAAAAAAAAAEAAAAAAKA8AAAAAAAA9L8AAAAAAAAAAAEAAAAAAOA/AAAAAAAA6L8AAAAAAAAAAAEAAAAAANA/AAAAAAAA6L8AAAAAAAAAAAAAAAAAANA/AAAAAAAA0L8AAAAAAAAAAAAAAAAAAOg//v//////z78AAAAAAAAAAAEAAAAAAOg/////////378AAAAAAAAAAAAAAAAAAPQ/AQAAAAAAoDwAAAAAAAAAAAAAAAAAAOg/AQAAAAAA4D8AAAAAAAAAAAAAAAAAAOg/AQAAAAAA0D8AAAAAAAAAAA==\r\n";
        private static readonly string _b64ArrowRotation = @"LQAAAAIAAAAAANA/+P//////3z8AAAAAAAAAALDapR17os8/OIIpxQfR2z8AAAAAAAAAADhHOqiiis4/0FRuGDaq1z8AAAAAAAAAALys0dWXusw/qL/BrqGT0z8AAAAAAAAAAEz2Yc3iNco/0DnUYoMqzz8AAAAAAAAAALzjno9rAcc/cG41y7ttxz8AAAAAAAAAAHTTfr1wI8M/YOC5BwAAwD8AAAAAAAAAACBO9CL2Rr0/YPrdPpLfsT8AAAAAAAAAAEDWE8udFLM/gIrOLtBWkj8AAAAAAAAAAAC/x2jZDp8/gHcTz9kOn78AAAAAAAAAAEA8o2vQVpK/4JjW150Us78AAAAAAAAAAIB5xzeS37G/oMb9HfZGvb8AAAAAAAAAAGbG8gYAAMC/0N8LvXAjw78AAAAAAAAAAAKqK9q7bce/4PSYlmsBx78AAAAAAAAAAGqmjWWDKs+/wM1fzuI1yr8AAAAAAAAAAJ7ZbsWhk9O/YJ744Ze6zL8AAAAAAAAAAJzWxhI2qte/cNA7pqKKzr8AAAAAAAAAADR84b8H0du/8Ee5HHuiz78AAAAAAAAAAAEAAAAAAOC/AAAAAAAA0L8AAAAAAAAAAPb//////9+/AAAAAAAAAAAAAAAAAAAAAPn//////++/BAAAAAAA4L8AAAAAAAAAAO3//////9+/AAAAAAAA8L8AAAAAAAAAAAEAAAAAAOC/AAAAAAAA6L8AAAAAAAAAAFouRfMMB9m/xMWvoQjZ578AAAAAAAAAAAg4DX6vG9K//PLCcG5k578AAAAAAAAAALQp25vFlsa/TF0XmRSj5r8AAAAAAAAAAKzGGPS1jbK/PHyT1XOW5b8AAAAAAAAAAEDpjGqN85w/kInXe5dA5L8AAAAAAAAAAEgUP+b//78/cC1KpBmk4r8AAAAAAAAAACBanMuwxcs/lOXy8R3E4L8AAAAAAAAAAM4mdVBKbNM/YJmdFJdI3b8AAAAAAAAAAAgHkgWMkdg/+CPq+ouR2L8AAAAAAAAAANK/7hmXSN0/CP8eSkps078AAAAAAAAAABA06vAdxOA/IHCE0bDFy78AAAAAAAAAAPhHGqQZpOI/gL/W6P//v78AAAAAAAAAAFa7v36XQOQ/gCMPo4zznL8AAAAAAAAAAFpA/dVzluU/YH8t/bWNsj8AAAAAAAAAAFaXJ54Uo+Y/AIBx58WWxj8AAAAAAAAAAH5B7m9uZOc/ALugdK8b0j8AAAAAAAAAAE4zTaEI2ec/AM936gwH2T8AAAAAAAAAAAQAAAAAAOg/AAAAAAAA4D8AAAAAAAAAAAQAAAAAAPA/AgAAAAAA4D8AAAAAAAAAAAQAAAAAAOA/AAAAAAAA8D8AAAAAAAAAAAAAAAAAANA8AAAAAAAA4D8AAAAAAAAAAAIAAAAAANA/+P//////3z8AAAAAAAAAAA==";
    }
}
