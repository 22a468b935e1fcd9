/*
 * Estimates daylight illuminance at sensor points by tracing rays through the attached scene.
 * Every trace looks up per-mesh daylight materials in a dictionary guarded by a lock. Sensors are
 * built per mesh from its valid points, placed by optional 3x4 per-mesh transforms. There are two
 * routes to a value. ComputeDaylightEnvironmentsBatched traces one path per sensor and direction
 * and sums sky radiance for every environment at once, optionally ending diffuse hits through a
 * precomputed irradiance atlas. Alternatively, TraceDaylightEscapes records where paths leave the
 * scene, and DaylightIlluminance later weighs them under any environment and adds the sun's beam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// Daylight transport over the attached scene: sensors taken from the analysis meshes, paths
    /// traced from them with the engine's single-ray query, and the illuminance those paths give
    /// under a sky. Surfaces reflect and transmit after their daylight material; a hit's surface
    /// is taken to face the ray that reached it.
    /// </summary>
    public partial class OptixManager
    {
        /// <summary>
        /// A path from a sensor that left the scene: the direction it met the sky in and the share
        /// of the sensor's illuminance it carries (its throughput over the sample count).
        /// </summary>
        public readonly record struct DaylightEscape(Vector3f Direction, float Weight);

        /// <summary>
        /// Materials keyed by mesh geometry id. Every read and write locks the dictionary itself,
        /// and ids with no entry fall back to a diffuse material built from the albedo passed to
        /// the lookup.
        /// </summary>
        private readonly Dictionary<uint, DaylightMaterial> _daylightMaterials = new();

        /// <summary>
        /// The receivers of a daylight study: position, facing normal, the mesh they came from
        /// (Provenance), the instance they belong to (SelfIds), the triangle they lie on (FaceIds,
        /// uint.MaxValue for none) and each mesh's share and bitmap indices.
        /// </summary>
        public sealed class DaylightSensors
        {
            public Vector3f[] Points { get; init; } = Array.Empty<Vector3f>();
            /// <summary>
            /// Filled with the facing normals, which are the transformed normals negated when
            /// invertNormals is set; every trace offsets and orients from these.
            /// </summary>
            public Vector3f[] Normals { get; init; } = Array.Empty<Vector3f>();
            /// <summary>
            /// Filled with the transformed normals before any inversion.
            /// </summary>
            public Vector3f[] Directions { get; init; } = Array.Empty<Vector3f>();
            /// <summary>
            /// One count per input mesh, 0 for a null mesh. Sensors are stored mesh after mesh in
            /// input order, so these counts split the flat arrays back into meshes.
            /// </summary>
            public uint[] MeshCounts { get; init; } = Array.Empty<uint>();
            /// <summary>
            /// For each sensor, the entry of its mesh's valid-index list that it came from.
            /// </summary>
            public uint[] ValidIndices { get; init; } = Array.Empty<uint>();
            public uint[] Provenance { get; init; } = Array.Empty<uint>();
            public uint[] SelfIds { get; init; } = Array.Empty<uint>();
            public uint[] FaceIds { get; init; } = Array.Empty<uint>();
        }

        /// <summary>
        /// Mean sky radiance reaching each atlas point, per environment. A path that meets a
        /// diffuse surface within the filter radius of a point takes that point's value instead of
        /// bouncing on.
        /// </summary>
        public sealed class DaylightIrradianceAtlas : IDisposable
        {
            /// <summary>
            /// Keeps the given arrays as they are; Radiance[i] belongs to Positions[i] and holds
            /// one value per environment, in environment order.
            /// </summary>
            internal DaylightIrradianceAtlas(Vector3f[] positions, float[][] radiance, float filterRadius)
            {
                Positions = positions;
                Radiance = radiance;
                FilterRadius = filterRadius;
            }

            public Vector3f[] Positions { get; private set; }
            internal float[][] Radiance { get; private set; }
            public float FilterRadius { get; }

            /// <summary>
            /// Linear scan for the nearest atlas point within FilterRadius. A point exactly at the
            /// radius counts, and because the test is &lt;=, the later of two equally near points
            /// wins. Returns false when nothing is within reach, and always after Dispose.
            /// </summary>
            internal bool TryLookup(Vector3f point, out float[] radiance)
            {
                radiance = null;
                float best = FilterRadius * FilterRadius;
                for (int i = 0; i < Positions.Length; i++)
                {
                    float d = Distance2(Positions[i], point);
                    if (d <= best)
                    {
                        best = d;
                        radiance = Radiance[i];
                    }
                }
                return radiance is not null;
            }

            /// <summary>
            /// Swaps in empty arrays rather than nulls, so TryLookup still runs afterwards and
            /// simply finds nothing.
            /// </summary>
            public void Dispose()
            {
                Positions = Array.Empty<Vector3f>();
                Radiance = Array.Empty<float[]>();
            }
        }

        /// <summary>
        /// Replaces any material set before for the same id; it is read by every later trace that
        /// hits that mesh.
        /// </summary>
        public void SetDaylightMaterial(uint geomID, DaylightMaterial material)
        {
            EnsureInitialized();
            lock (_daylightMaterials)
                _daylightMaterials[geomID] = material;
        }

        /// <summary>
        /// Drops the daylight state kept for the scene's meshes; they take their materials again
        /// when next attached.
        /// </summary>
        public void ReleaseDaylightStorage()
        {
            // After this, every mesh falls back to the diffuse albedo default until
            // SetDaylightMaterial is called again.
            lock (_daylightMaterials)
                _daylightMaterials.Clear();
        }

        /// <summary>
        /// Shared by TracePathRadiance, Scatter and Transmittance. Transmittance passes albedo 0,
        /// so a mesh without a set material is looked up there as DaylightMaterial.Diffuse(0).
        /// </summary>
        private DaylightMaterial DaylightMaterialOf(uint geomID, float albedo)
        {
            lock (_daylightMaterials)
                return _daylightMaterials.TryGetValue(geomID, out var material) ? material : DaylightMaterial.Diffuse(albedo);
        }

        /// <summary>
        /// Walks the meshes in order and makes one sensor per valid index, up to the number of
        /// point triplets. For example, 9 point floats and 2 valid indices give 2 sensors. Points
        /// are transformed with w = 1 and normals with w = 0. A missing normal triplet becomes +Z.
        /// SelfIds gets uint.MaxValue when instanceIds is null or too short. The face id is looked
        /// up with the untransformed point, since the packed mesh geometry is also untransformed.
        /// </summary>
        public DaylightSensors PrepareDaylightSensors(CoreMesh[] meshes, IntPtr[] deviceValidPoints, IntPtr[] deviceValidIndices,
            uint[] instanceIds, float[] sampleTransforms, bool invertNormals = false)
        {
            EnsureInitialized();
            var points = new List<Vector3f>();
            var normals = new List<Vector3f>();
            var facing = new List<Vector3f>();
            var indices = new List<uint>();
            var provenance = new List<uint>();
            var selfIds = new List<uint>();
            var faceIds = new List<uint>();
            var counts = new uint[meshes.Length];
            for (int m = 0; m < meshes.Length; m++)
            {
                var mesh = meshes[m];
                if (mesh is null)
                    continue;
                float[] p = mesh.GetValidPoints();
                float[] n = mesh.GetValidNormals();
                int[] valid = mesh.GetValidIndices();
                // Takes the smaller count so both p[3 * i + 2] and valid[i] stay in range.
                int count = Math.Min(p.Length / 3, valid.Length);
                var (vertices, triangles) = mesh.CopyPackedGeometry();
                for (int i = 0; i < count; i++)
                {
                    var point = TransformPoint(sampleTransforms, m, new Vector3f(p[3 * i], p[3 * i + 1], p[3 * i + 2]), 1f);
                    var normal = 3 * i + 2 < n.Length
                        ? Normalize(TransformPoint(sampleTransforms, m, new Vector3f(n[3 * i], n[3 * i + 1], n[3 * i + 2]), 0f))
                        : new Vector3f(0f, 0f, 1f);
                    points.Add(point);
                    normals.Add(normal);
                    facing.Add(invertNormals ? Scale(normal, -1f) : normal);
                    indices.Add((uint)valid[i]);
                    provenance.Add((uint)m);
                    selfIds.Add(instanceIds is not null && m < instanceIds.Length ? instanceIds[m] : uint.MaxValue);
                    faceIds.Add(NearestTriangle(vertices, triangles, new Vector3f(p[3 * i], p[3 * i + 1], p[3 * i + 2])));
                }
                counts[m] = (uint)count;
            }
            return new DaylightSensors
            {
                Points = points.ToArray(),
                Normals = facing.ToArray(),
                Directions = normals.ToArray(),
                MeshCounts = counts,
                ValidIndices = indices.ToArray(),
                Provenance = provenance.ToArray(),
                SelfIds = selfIds.ToArray(),
                FaceIds = faceIds.ToArray(),
            };
        }

        /// <summary>
        /// Lists every point triplet of each mesh with no valid-index limit, so for a mesh with
        /// fewer valid indices than points it gives more positions than PrepareDaylightSensors
        /// does.
        /// </summary>
        public Vector3f[] DaylightSensorPositions(CoreMesh[] meshes, float[] sampleTransforms)
        {
            var positions = new List<Vector3f>();
            for (int m = 0; m < meshes.Length; m++)
            {
                float[] p = meshes[m]?.GetValidPoints() ?? Array.Empty<float>();
                for (int i = 0; i + 2 < p.Length; i += 3)
                    positions.Add(TransformPoint(sampleTransforms, m, new Vector3f(p[i], p[i + 1], p[i + 2]), 1f));
            }
            return positions.ToArray();
        }

        /// <summary>
        /// Atlas points one per texel of the filter radius; the atlas fits while points times the
        /// hours with sun stay within MaxAtlasTexels.
        /// </summary>
        public (long Triangles, bool Fits) EstimateDaylightTexelFit(Vector3f[] positions, float minimumSpacing, float filterRadius, int sunHours)
        {
            // The hour count is floored at 1, and the product is in long so large scenes do not
            // overflow. For example, 1,000,000 positions over 20 sun hours gives 20,000,000
            // texels, which is over the 16,777,216 limit, so Fits is false and Triangles is
            // 40,000,000.
            long texels = (long)positions.Length * Math.Max(1, sunHours);
            return (texels * 2, texels <= MaxAtlasTexels);
        }

        private const long MaxAtlasTexels = 1L << 24;

        public DaylightIrradianceAtlas CreateDaylightIrradianceAtlas(Vector3f[] positions, DaylightEnvironment[] environments,
            int samples, DaylightIrradianceSettings settings, float filterRadius, uint seed)
        {
            EnsureInitialized();
            // The direction count is capped by the sample count, which is itself floored at 1. If
            // settings.Directions is 0 the loop is skipped and every sum stays 0.
            int directions = Math.Min(settings.Directions, Math.Max(1, samples));
            var radiance = new float[positions.Length][];
            for (int i = 0; i < positions.Length; i++)
            {
                var sums = new float[environments.Length];
                for (int k = 0; k < directions; k++)
                {
                    // Directions cover the whole sphere: the upper and lower hemispheres alternate.
                    var d = CosineDirection(k / 2, seed);
                    if ((k & 1) == 1) d = new Vector3f(d.X, d.Y, -d.Z);
                    // The ray starts one filter radius out along d so geometry right at the atlas
                    // point does not block it. A blocked direction adds nothing but still counts
                    // in the divisor, which lowers the mean.
                    if (IntersectSingle(Offset(positions[i], d, filterRadius), d).hit)
                        continue;
                    for (int e = 0; e < environments.Length; e++)
                        sums[e] += environments[e].SkyLuminance(d) / directions;
                }
                radiance[i] = sums;
            }
            return new DaylightIrradianceAtlas(positions, radiance, filterRadius);
        }

        /// <summary>
        /// One estimate per sensor and environment (environment fastest) from this batch of local
        /// directions, scaled by skyScale: π / count gives illuminance.
        /// </summary>
        public void ComputeDaylightEnvironmentsBatched(CoreMesh[] meshes, Vector3f[] directions, IntPtr[] deviceValidPoints,
            IntPtr[] deviceValidIndices, uint[] instanceIds, float unitsMultiplier, float skyScale, int maxBounces, float albedo,
            bool invertNormals, out float[] values, out uint[] meshValidCounts, out uint[] validIndicesOut,
            float[] sampleTransforms, DaylightEnvironment[] environments, uint seed, uint start, DaylightIrradianceAtlas atlas)
        {
            var sensors = PrepareDaylightSensors(meshes, deviceValidPoints, deviceValidIndices, instanceIds, sampleTransforms, invertNormals);
            float offset = RayOffset(unitsMultiplier);
            int envCount = environments.Length;
            // Environment varies fastest: with 3 environments, sensor 2 under environment 1 is at
            // index 2 * 3 + 1 = 7.
            values = new float[sensors.Points.Length * envCount];
            for (int s = 0; s < sensors.Points.Length; s++)
            {
                var (tangent, bitangent) = Basis(sensors.Normals[s]);
                // Mixes the seed, the batch start and the sensor index so that each sensor in each
                // batch draws its own random stream. The unchecked cast wraps the 32-bit value
                // into an int.
                var random = new Random(unchecked((int)(seed ^ start * 2654435761u ^ (uint)s * 40503u)));
                for (int d = 0; d < directions.Length; d++)
                {
                    var local = directions[d];
                    // Maps the local direction, given about +Z, into the frame of the sensor's
                    // facing normal.
                    var world = Normalize(Add(Add(Scale(tangent, local.X), Scale(bitangent, local.Y)), Scale(sensors.Normals[s], local.Z)));
                    var radiance = TracePathRadiance(Offset(sensors.Points[s], sensors.Normals[s], offset), world, environments,
                        maxBounces, albedo, offset, random, atlas);
                    for (int e = 0; e < envCount; e++)
                        values[s * envCount + e] += radiance[e] * skyScale;
                }
            }
            meshValidCounts = sensors.MeshCounts;
            validIndicesOut = sensors.ValidIndices;
        }

        /// <summary>
        /// The sky escapes of cosine-weighted paths from a sensor, each of weight throughput over
        /// samples. Kept, they give the sensor's sky illuminance under any environment.
        /// </summary>
        public DaylightEscape[] TraceDaylightEscapes(Vector3f point, Vector3f normal, int samples, int maxBounces, float albedo,
            uint seed, float rayOffset)
        {
            // Floors the offset at 1e-4 so the ray never starts on the surface it leaves.
            float offset = Math.Max(rayOffset, 1e-4f);
            var (tangent, bitangent) = Basis(normal);
            // The same seed drives both the direction sequence and this Random, so equal seeds
            // give equal escapes.
            var random = new Random(unchecked((int)seed));
            var escapes = new List<DaylightEscape>(samples);
            for (int i = 0; i < samples; i++)
            {
                var local = CosineDirection(i, seed);
                var direction = Normalize(Add(Add(Scale(tangent, local.X), Scale(bitangent, local.Y)), Scale(normal, local.Z)));
                var origin = Offset(point, normal, offset);
                float throughput = 1f;
                for (int bounce = 0; ; bounce++)
                {
                    var hit = IntersectSingle(origin, direction);
                    if (!hit.hit)
                    {
                        // Records only escaping paths; absorbed ones add nothing. For example,
                        // with 4 samples, a path that escapes after one bounce off a surface with
                        // reflectance 0.5 carries weight 0.5 / 4 = 0.125.
                        escapes.Add(new DaylightEscape(direction, throughput / samples));
                        break;
                    }
                    // With maxBounces 0, a path that hits anything ends, so only directly visible
                    // sky counts.
                    if (bounce >= maxBounces || !Scatter(ref origin, ref direction, ref throughput, hit, albedo, offset, random))
                        break;
                }
            }
            return escapes.ToArray();
        }

        /// <summary>
        /// Sky illuminance of the kept escapes plus the sun's beam where it reaches the sensor.
        /// </summary>
        public float DaylightIlluminance(Vector3f point, Vector3f normal, DaylightEscape[] escapes, DaylightEnvironment environment,
            float rayOffset)
        {
            double sky = 0;
            foreach (var escape in escapes)
                sky += escape.Weight * environment.SkyLuminance(escape.Direction);
            float illuminance = (float)(Math.PI * sky);
            if (environment.BeamNormalIlluminance > 0f)
            {
                float cos = Dot(normal, environment.SunDirection);
                // Only a sun above the sensor's plane adds beam light. The beam is scaled by the
                // cosine and by the share that passes through transmitting surfaces along the sun
                // ray.
                if (cos > 0f)
                    illuminance += environment.BeamNormalIlluminance * cos
                        * Transmittance(Offset(point, normal, Math.Max(rayOffset, 1e-4f)), environment.SunDirection, Math.Max(rayOffset, 1e-4f));
            }
            return illuminance;
        }

        private float[] TracePathRadiance(Vector3f origin, Vector3f direction, DaylightEnvironment[] environments, int maxBounces,
            float albedo, float offset, Random random, DaylightIrradianceAtlas atlas)
        {
            var radiance = new float[environments.Length];
            float throughput = 1f;
            for (int bounce = 0; ; bounce++)
            {
                var hit = IntersectSingle(origin, direction);
                if (!hit.hit)
                {
                    for (int e = 0; e < radiance.Length; e++)
                        radiance[e] += throughput * environments[e].SkyLuminance(direction);
                    return radiance;
                }
                var material = DaylightMaterialOf(hit.meshId, albedo);
                var hitPoint = Add(origin, Scale(direction, hit.tfar));
                // The atlas ends only paths at hits that transmit nothing, and only when an atlas
                // point lies within the filter radius. That includes the first hit, so paths can
                // stop there before any bounce.
                if (atlas is not null && material.Transmittance <= 0f && atlas.TryLookup(hitPoint, out var cached))
                {
                    for (int e = 0; e < radiance.Length; e++)
                        radiance[e] += throughput * material.Reflectance * cached[e];
                    return radiance;
                }
                // Reaching the bounce limit or a Scatter that stops ends the path with whatever
                // sky it has gathered, which may be none.
                if (bounce >= maxBounces || !Scatter(ref origin, ref direction, ref throughput, hit, albedo, offset, random))
                    return radiance;
            }
        }

        /// <summary>
        /// Continues a path at a hit: through the surface with its transmittance's share, else
        /// diffusely back the way it came with its reflectance's share. False once no light goes on.
        /// </summary>
        private bool Scatter(ref Vector3f origin, ref Vector3f direction, ref float throughput, RayHit hit, float albedo, float offset,
            Random random)
        {
            var material = DaylightMaterialOf(hit.meshId, albedo);
            float total = material.Reflectance + material.Transmittance;
            if (total <= 0f)
                return false;
            var hitPoint = Add(origin, Scale(direction, hit.tfar));
            // Throughput is scaled by the whole of reflectance plus transmittance, while the
            // branch is chosen with chance T / total. The expected transmitted share is then (T /
            // total) * total = T, and likewise for reflection.
            throughput *= total;
            if (random.NextDouble() * total < material.Transmittance)
            {
                // Transmission keeps the direction and restarts just past the hit point.
                origin = Offset(hitPoint, direction, offset);
                return true;
            }
            // The hit's own normal is not used; the surface is taken to face the incoming ray, so
            // the reflected direction is drawn about the reversed ray.
            var facing = Scale(direction, -1f);
            var (tangent, bitangent) = Basis(facing);
            var local = CosineDirection(random.Next(), (uint)random.Next());
            direction = Normalize(Add(Add(Scale(tangent, local.X), Scale(bitangent, local.Y)), Scale(facing, local.Z)));
            origin = Offset(hitPoint, facing, offset);
            return true;
        }

        /// <summary>
        /// Share of light that passes along a ray: the product of the transmittances it crosses,
        /// 0 at the first surface that transmits nothing.
        /// </summary>
        private float Transmittance(Vector3f origin, Vector3f direction, float offset)
        {
            float transmitted = 1f;
            // Crosses at most 16 surfaces. A ray still inside geometry after that returns 0. For
            // example, two panes of transmittance 0.7 give 0.49.
            for (int crossing = 0; crossing < 16; crossing++)
            {
                var hit = IntersectSingle(origin, direction);
                if (!hit.hit)
                    return transmitted;
                transmitted *= DaylightMaterialOf(hit.meshId, 0f).Transmittance;
                if (transmitted <= 0f)
                    return 0f;
                origin = Offset(Add(origin, Scale(direction, hit.tfar)), direction, offset);
            }
            return 0f;
        }

        /// <summary>
        /// Cosine-weighted direction about +Z for a sample index: a Hammersley point, its radical
        /// inverse scrambled by the seed.
        /// </summary>
        public static Vector3f CosineDirection(int index, uint seed)
        {
            uint bits = (uint)index;
            bits = (bits << 16) | (bits >> 16);
            bits = ((bits & 0x55555555u) << 1) | ((bits & 0xAAAAAAAAu) >> 1);
            bits = ((bits & 0x33333333u) << 2) | ((bits & 0xCCCCCCCCu) >> 2);
            bits = ((bits & 0x0F0F0F0Fu) << 4) | ((bits & 0xF0F0F0F0u) >> 4);
            bits = ((bits & 0x00FF00FFu) << 8) | ((bits & 0xFF00FF00u) >> 8);
            // The shifts and masks reverse the 32 bits of the index. XOR with the seed scrambles
            // the result, and the factor 2^-32 maps it to [0, 1). For example, index 1 reverses to
            // 0x80000000, giving u = 0.5 with seed 0.
            double u = (bits ^ seed) * 2.3283064365386963e-10;
            // Second coordinate: the fractional part of the index times 0.618..., shifted by the
            // seed's low 16 bits over 65536. Index 1 with seed 0 gives v ≈ 0.618.
            double v = ((index * 0.6180339887498949) + (seed & 0xFFFF) / 65536.0) % 1.0;
            double r = Math.Sqrt(u);
            double phi = 2 * Math.PI * v;
            // A radius of √u and a height of √(1 - u) give cosine-weighted directions on the upper
            // hemisphere. For u = 0.5, both r and z are about 0.707.
            return new Vector3f((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)Math.Sqrt(Math.Max(0, 1 - u)));
        }

        /// <summary>
        /// The offset shrinks as the unit multiplier grows: 1000 gives 1e-6 and 0.001 gives 1. The
        /// floor of 1e-6 keeps a zero or negative multiplier from dividing by zero.
        /// </summary>
        private static float RayOffset(float unitsMultiplier) => 1e-3f / Math.Max(unitsMultiplier, 1e-6f);

        /// <summary>
        /// Picks the triangle whose centroid is closest, not the one at the least true distance.
        /// Ties keep the earlier triangle, and uint.MaxValue comes back when there are no
        /// triangles.
        /// </summary>
        private static uint NearestTriangle(float[] vertices, uint[] triangles, Vector3f point)
        {
            uint best = uint.MaxValue;
            float bestDistance = float.MaxValue;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                var a = Vertex(vertices, triangles[t]);
                var b = Vertex(vertices, triangles[t + 1]);
                var c = Vertex(vertices, triangles[t + 2]);
                var centroid = Scale(Add(Add(a, b), c), 1f / 3f);
                float d = Distance2(centroid, point);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = (uint)(t / 3);
                }
            }
            return best;
        }

        private static Vector3f Vertex(float[] vertices, uint index) =>
            new(vertices[3 * index], vertices[3 * index + 1], vertices[3 * index + 2]);

        /// <summary>
        /// A 3x4 row-major transform of the mesh when the transforms are given; w = 0 for a normal.
        /// </summary>
        private static Vector3f TransformPoint(float[] transforms, int mesh, Vector3f p, float w)
        {
            // Returns the point unchanged when there are no transforms, or too few to cover this
            // mesh's 12 floats.
            if (transforms is null || transforms.Length < (mesh + 1) * 12)
                return p;
            int o = mesh * 12;
            return new Vector3f(
                transforms[o] * p.X + transforms[o + 1] * p.Y + transforms[o + 2] * p.Z + transforms[o + 3] * w,
                transforms[o + 4] * p.X + transforms[o + 5] * p.Y + transforms[o + 6] * p.Z + transforms[o + 7] * w,
                transforms[o + 8] * p.X + transforms[o + 9] * p.Y + transforms[o + 10] * p.Z + transforms[o + 11] * w);
        }

        private static (Vector3f Tangent, Vector3f Bitangent) Basis(Vector3f n)
        {
            // Crosses with Z unless the normal is near Z, so the cross product never gets close to
            // zero. For n = +Z, the tangent is (0, -1, 0) and the bitangent is (1, 0, 0).
            var helper = Math.Abs(n.Z) < 0.9f ? new Vector3f(0f, 0f, 1f) : new Vector3f(1f, 0f, 0f);
            var tangent = Normalize(Cross(helper, n));
            return (tangent, Cross(n, tangent));
        }

        private static Vector3f Add(Vector3f a, Vector3f b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        private static Vector3f Scale(Vector3f a, float s) => new(a.X * s, a.Y * s, a.Z * s);
        private static float Dot(Vector3f a, Vector3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        private static Vector3f Cross(Vector3f a, Vector3f b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        private static Vector3f Offset(Vector3f p, Vector3f direction, float distance) => Add(p, Scale(direction, distance));

        private static float Distance2(Vector3f a, Vector3f b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        private static Vector3f Normalize(Vector3f a)
        {
            float length = MathF.Sqrt(Dot(a, a));
            // A near-zero vector becomes +Z instead of dividing by a tiny length.
            return length > 1e-12f ? Scale(a, 1f / length) : new Vector3f(0f, 0f, 1f);
        }
    }
}
