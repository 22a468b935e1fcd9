// Stand-in for Rhino's PointCloud (RhinoCommon Rhino.Geometry): points with optional colors and values.
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class PointCloud : GeometryBase
    {
        internal Point3d[] P = new Point3d[0];
        internal int[] Colors;      // ARGB per point, or null
        internal double[] Values;   // one value per point, or null
        internal int N;

        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }

        public override ObjectType ObjectType => ObjectType.PointSet;
        public int Count => N;
        public bool ContainsColors => Colors != null;
        public bool ContainsPointValues => Values != null;
        /// <summary>
        /// Gives the Point3d itself, where RhinoCommon's indexer gives a PointCloudItem. An index
        /// at or past Count that is still inside the spare capacity reads a zero point here instead
        /// of throwing.
        /// </summary>
        public Point3d this[int index] => P[index];

        private void Grow()
        {
            if (N < P.Length) return;
            int cap = Math.Max(16, P.Length * 2);
            Array.Resize(ref P, cap);
            if (Colors != null) Array.Resize(ref Colors, cap);
            if (Values != null) Array.Resize(ref Values, cap);
        }
        public void Add(Point3d point) { Grow(); P[N++] = point; }
        public void Add(Point3d point, Color color)
        {
            Grow();
            Colors ??= new int[P.Length];
            Colors[N] = color.ToArgb();
            P[N++] = point;
        }
        public void AddRange(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }
        public Point3d[] GetPoints() => P.Take(N).ToArray();
        public Color[] GetColors() => Colors == null ? Array.Empty<Color>() : Colors.Take(N).Select(Color.FromArgb).ToArray();
        public double[] GetPointValues() => Values == null ? Array.Empty<double>() : Values.Take(N).ToArray();

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P.Take(N));
        public override bool Transform(Transform xform) { for (int i = 0; i < N; i++) P[i] = xform * P[i]; return true; }
        protected override GeometryBase DuplicateShallowCore() => new PointCloud
        {
            P = (Point3d[])P.Clone(), Colors = (int[])Colors?.Clone(), Values = (double[])Values?.Clone(), N = N,
        };

        public PointCloudUnsafeLock GetUnsafeLock(bool writeLock) => new PointCloudUnsafeLock(this);
        public void ReleaseUnsafeLock(PointCloudUnsafeLock pointCloudLock) => pointCloudLock.Release();
    }

    /// <summary>Pins the cloud's arrays and hands out pointers to them until released.</summary>
    public unsafe sealed class PointCloudUnsafeLock : IDisposable
    {
        private readonly PointCloud _cloud;
        private readonly List<GCHandle> _pins = new List<GCHandle>();
        internal PointCloudUnsafeLock(PointCloud cloud) { _cloud = cloud; }

        private void* Pin(Array a)
        {
            var h = GCHandle.Alloc(a, GCHandleType.Pinned);
            _pins.Add(h);
            return (void*)h.AddrOfPinnedObject();
        }
        public Point3d* PointArray(out int length) { length = _cloud.N; return length == 0 ? null : (Point3d*)Pin(_cloud.P); }
        public int* ColorArray(ref int length) { length = _cloud.Colors == null ? 0 : _cloud.N; return length == 0 ? null : (int*)Pin(_cloud.Colors); }
        public double* ValueArray(out int length) { length = _cloud.Values == null ? 0 : _cloud.N; return length == 0 ? null : (double*)Pin(_cloud.Values); }
        public void Release() { foreach (var h in _pins) h.Free(); _pins.Clear(); }
        public void Dispose() => Release();
    }
}
