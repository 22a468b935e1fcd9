/*
 * Defines a single placement (orientation plane, scale and seed) and the Rhino UserData that
 * stores a vegetation recipe. The recipe holds the placement mode, tree parameters, base
 * orientation, source object ids, spacing, jitter, scale range, count and any precomputed
 * placements. OnDuplicate copies the arrays, and Write emits every field in a fixed order. Read
 * walks that same order and uses the chunk's minor version to supply defaults for fields that
 * older data lacks.
 */
using System;
using Rhino.Geometry;
using syrarix.Core.GIS;

namespace syrarix.SceneGeneration
{
    /// <summary>One generated instance-transform.</summary>
    public readonly struct VegetationPlacement
    {
        public VegetationPlacement(Plane orientation, double scale = 1.0, int seed = 0)
        {
            Orientation = orientation;
            // Non-positive scales are replaced by 1.0, so a scale of 0 or -0.5 becomes 1.0 while
            // 0.3 is kept.
            Scale = scale <= 0.0 ? 1.0 : scale;
            Seed = seed;
        }

        public Plane Orientation { get; }
        public double Scale { get; }
        public int Seed { get; }
    }

    /// <summary>Rhino UserData carrying a vegetation recipe. Reading is version-gated for older 3dm files.</summary>
    [System.Runtime.InteropServices.Guid("7A86C18C-1E84-4E67-B11C-8A4F6E36C68B")]
    public sealed class VegetationUserData : Rhino.DocObjects.Custom.UserData
    {
        public VegetationPlacementMode Mode { get; set; }
        public TreeParameters Params { get; set; }
        public Plane Orientation { get; set; }
        public int TrunkFaceCount { get; set; }
        /// <summary>
        /// Empty rather than null by default; Write and OnDuplicate also treat a null array as
        /// empty.
        /// </summary>
        public Guid[] SourceObjectIds { get; set; } = Array.Empty<Guid>();
        public double Spacing { get; set; }
        public double Jitter { get; set; }
        /// <summary>
        /// These defaults match the fallback values Read uses for chunks older than minor 3.
        /// </summary>
        public double ScaleMin { get; set; } = 0.8;
        public double ScaleMax { get; set; } = 1.2;
        public int Count { get; set; } = 1;
        public VegetationPlacement[] Placements { get; set; } = Array.Empty<VegetationPlacement>();

        public override string Description => "Syrarix Vegetation Parameters";
        public override bool ShouldWrite => true;

        protected override void OnDuplicate(Rhino.DocObjects.Custom.UserData source)
        {
            if (source is not VegetationUserData s) return;
            Mode = s.Mode;
            Params = s.Params;
            Orientation = s.Orientation;
            TrunkFaceCount = s.TrunkFaceCount;
            // The arrays are cloned so the duplicate does not share an array with the source;
            // replacing an element in one leaves the other unchanged.
            SourceObjectIds = s.SourceObjectIds != null ? (Guid[])s.SourceObjectIds.Clone() : Array.Empty<Guid>();
            Spacing = s.Spacing;
            Jitter = s.Jitter;
            ScaleMin = s.ScaleMin;
            ScaleMax = s.ScaleMax;
            Count = s.Count;
            Placements = s.Placements != null ? (VegetationPlacement[])s.Placements.Clone() : Array.Empty<VegetationPlacement>();
        }

        /// <summary>
        /// Minor version written by Write; Read gates placements on 1, Jitter on 2, the scale range
        /// on 3 and Transparency on 4.
        /// </summary>
        const int ChunkVersion = 4;

        protected override bool Write(Rhino.FileIO.BinaryArchiveWriter archive)
        {
            archive.Write3dmChunkVersion(1, ChunkVersion);
            archive.WriteInt((int)Mode);
            archive.WriteDouble(Params.Height);
            archive.WriteDouble(Params.CrownWidth);
            archive.WriteDouble(Params.Bulge);
            archive.WriteInt(Params.Seed);
            archive.WriteInt(Params.Complexity);
            archive.WriteInt(TrunkFaceCount);
            archive.WriteDouble(Params.Lift);
            archive.WriteInt((int)Params.CrownStyle);
            archive.WritePoint3d(Orientation.Origin);
            archive.WriteVector3d(Orientation.XAxis);
            archive.WriteVector3d(Orientation.YAxis);
            archive.WriteDouble(Params.Porosity);
            archive.WriteInt((int)Params.Season);
            archive.WriteDouble(Spacing);
            archive.WriteDouble(Jitter);
            archive.WriteDouble(ScaleMin);
            archive.WriteDouble(ScaleMax);
            archive.WriteInt(Count);
            // Each list is written as a count followed by its elements. A null list writes a count
            // of 0 and no elements.
            archive.WriteInt(SourceObjectIds?.Length ?? 0);
            if (SourceObjectIds != null)
                foreach (var id in SourceObjectIds) archive.WriteString(id.ToString());
            archive.WriteInt(Placements?.Length ?? 0);
            if (Placements != null)
            {
                foreach (var p in Placements)
                {
                    archive.WritePoint3d(p.Orientation.Origin);
                    archive.WriteVector3d(p.Orientation.XAxis);
                    archive.WriteVector3d(p.Orientation.YAxis);
                    archive.WriteDouble(p.Scale);
                    archive.WriteInt(p.Seed);
                }
            }
            // Transparency comes last, after the variable-length placement list, and Read must
            // consume it in that same position.
            archive.WriteDouble(Params.Transparency);
            return true;
        }

        protected override bool Read(Rhino.FileIO.BinaryArchiveReader archive)
        {
            archive.Read3dmChunkVersion(out var major, out var minor);
            // Any major version other than 1 is rejected before any field is read.
            if (major != 1) return false;
            Mode = (VegetationPlacementMode)archive.ReadInt();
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
            Orientation = new Plane(archive.ReadPoint3d(), archive.ReadVector3d(), archive.ReadVector3d());
            p.Porosity = archive.ReadDouble();
            p.Season = (TreeSeason)archive.ReadInt();
            Params = p;
            Spacing = archive.ReadDouble();
            // Chunks below minor 2 hold no jitter, so the value comes from GetDefaultJitter(Mode).
            Jitter = minor >= 2 ? archive.ReadDouble() : GetDefaultJitter(Mode);
            double lo = minor >= 3 ? archive.ReadDouble() : 0.8;
            double hi = minor >= 3 ? archive.ReadDouble() : 1.2;
            // The range, whether read or defaulted, is passed by reference through
            // NormalizeScaleRange before it is stored.
            VegetationPlacementFactory.NormalizeScaleRange(ref lo, ref hi);
            ScaleMin = lo;
            ScaleMax = hi;
            Count = archive.ReadInt();
            int sourceCount = archive.ReadInt();
            // Math.Max keeps the list capacity from going negative if the stored count is
            // negative; in that case the loop runs zero times.
            var ids = new System.Collections.Generic.List<Guid>(Math.Max(0, sourceCount));
            for (int i = 0; i < sourceCount; i++)
                if (Guid.TryParse(archive.ReadString(), out var id)) ids.Add(id);
            SourceObjectIds = ids.ToArray();
            if (minor >= 1)
            {
                int count = archive.ReadInt();
                var placements = new System.Collections.Generic.List<VegetationPlacement>(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                {
                    var origin = archive.ReadPoint3d();
                    var x = archive.ReadVector3d();
                    var y = archive.ReadVector3d();
                    var scale = archive.ReadDouble();
                    int seed = archive.ReadInt();
                    // Each scale passes through the VegetationPlacement constructor, so a stored
                    // non-positive scale is read back as 1.0.
                    placements.Add(new VegetationPlacement(new Plane(origin, x, y), scale, seed));
                }
                Placements = placements.ToArray();
            }
            else Placements = Array.Empty<VegetationPlacement>();
            if (minor >= 4)
            {
                p.Transparency = archive.ReadDouble();
                // Params is assigned again so that it holds the parameters including the
                // Transparency read here.
                Params = p;
            }
            return true;
        }

        /// <summary>
        /// Area mode maps to 1.0 and every other mode to 0.0.
        /// </summary>
        internal static double GetDefaultJitter(VegetationPlacementMode mode)
            => mode == VegetationPlacementMode.Area ? 1.0 : 0.0;
    }
}
