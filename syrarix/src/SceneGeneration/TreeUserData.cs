/*
 * Stores a tree's generation parameters, its orientation plane and a trunk-face count on a Rhino
 * object, so they are copied with the object and saved in 3dm files. Write and Read must walk the
 * fields in exactly the same order. Read rebuilds the parameters from the stream and uses the
 * chunk's minor version to decide whether Season and Transparency are present.
 */
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.FileIO;
using syrarix.Core.GIS;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Per-object UserData carrying a tree's parameters, its ground
    /// orientation plane, and the trunk-face count.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A7C3E21F-8B4D-4F9A-B5D2-1E6A8C7F4B3D")]
    public sealed class TreeUserData : UserData
    {
        public TreeParameters Params { get; set; }
        public Plane Orientation { get; set; }
        /// <summary>Number of trunk faces.</summary>
        public int TrunkFaceCount { get; set; }
        /// <summary>
        /// Derived from Orientation rather than stored separately, so it always follows the current
        /// plane.
        /// </summary>
        public Point3d Origin => Orientation.Origin;

        public TreeUserData() { }

        public TreeUserData(TreeParameters p, Plane orientation, int trunkFaceCount)
        {
            Params = p;
            Orientation = orientation;
            TrunkFaceCount = trunkFaceCount;
        }

        public override string Description => "Syrarix Tree Parameters";

        public override bool ShouldWrite => true;

        protected override void OnDuplicate(UserData source)
        {
            if (source is not TreeUserData s) return;
            Params = s.Params;
            Orientation = s.Orientation;
            TrunkFaceCount = s.TrunkFaceCount;
        }

        /// <summary>
        /// Minor version written by Write; Read accepts any minor under major 1 and gates the later
        /// fields on it.
        /// </summary>
        const int ChunkVersion = 2;

        protected override bool Write(BinaryArchiveWriter archive)
        {
            // Major 1, minor ChunkVersion. The fields after this header depend on their order and
            // must mirror Read exactly.
            archive.Write3dmChunkVersion(1, ChunkVersion);
            archive.WriteDouble(Params.Height);
            archive.WriteDouble(Params.CrownWidth);
            archive.WriteDouble(Params.Bulge);
            archive.WriteInt(Params.Seed);
            archive.WriteInt(Params.Complexity);
            archive.WriteInt(TrunkFaceCount);
            archive.WriteDouble(Params.Lift);
            archive.WriteInt((int)Params.CrownStyle);
            // Only the origin and the X and Y axes are stored; the Plane constructor in Read
            // derives Z from them.
            archive.WritePoint3d(Orientation.Origin);
            archive.WriteVector3d(Orientation.XAxis);
            archive.WriteVector3d(Orientation.YAxis);
            archive.WriteDouble(Params.Porosity);
            archive.WriteInt((int)Params.Season);
            archive.WriteDouble(Params.Transparency);
            return true;
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            archive.Read3dmChunkVersion(out var major, out var minor);
            // A different major version means an incompatible layout, so reading stops and the
            // data is rejected.
            if (major != 1) return false;
            var p = new TreeParameters
            {
                Height = archive.ReadDouble(),
                CrownWidth = archive.ReadDouble(),
                Bulge = archive.ReadDouble(),
                Seed = archive.ReadInt(),
                Complexity = archive.ReadInt()
            };
            TrunkFaceCount = archive.ReadInt();
            p.Lift = archive.ReadDouble();
            p.CrownStyle = (CrownStyle)archive.ReadInt();
            var o = archive.ReadPoint3d();
            var x = archive.ReadVector3d();
            var y = archive.ReadVector3d();
            Orientation = new Plane(o, x, y);
            p.Porosity = archive.ReadDouble();
            // Season is stored from minor version 1 on; older data falls back
            // to the default season.
            p.Season = minor >= 1 ? (TreeSeason)archive.ReadInt() : default(TreeSeason);
            // Transparency is present only from minor 2 on; older chunks get 0.0.
            p.Transparency = minor >= 2 ? archive.ReadDouble() : 0.0;
            Params = p;
            return true;
        }
    }
}
