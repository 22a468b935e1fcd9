using System;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// Point-radiance engine sampling the sphere with Fibonacci-distributed directions.
    ///
    /// Owns all wire-format knowledge and delegates the actual ray cast to
    /// <see cref="OptixManager.AccumulateRadianceFactors"/>.  Input is the
    /// 3-floats-per-point origin layout; output is a per-point 42-float
    /// direction-factor array.
    /// </summary>
    public class RadianceProbeComputer
    {
        // --- wire-format constants ---
        // Origins: 3 floats per point (x, y, z).
        // Direction factors out: 42 floats per point.

        // --- sky-sampling constants ---
        private const int BATCH_SIZE = 64;
        /// <summary>
        /// Convergence threshold: after 512 rays RunBatch returns cached values without casting.
        /// 512 / 64 gives 8 batches to convergence.
        /// </summary>
        private const int MAX_TOTAL_RAYS = 512;

        // Pre-generated full sphere directions (512 rays).
        // Generated once per instance; consumed batch by batch.
        private readonly float[] _allDirections;
        /// <summary>
        /// Upper-hemisphere count for the full sphere; RunBatch normalises by the running
        /// _upperDirectionsCast instead.
        /// </summary>
        private readonly int _numUpperDirectionsTotal;

        public bool IsConverged => _totalRaysCast >= MAX_TOTAL_RAYS;

        // Accumulators
        private uint[] _sunlitCounts;
        private uint[] _shadedCounts;
        private uint[] _upperSkyCounts;
        private float[] _albedoSums;
        private float[] _dirFactors;
        private float[] _currentSvf;

        private int _totalRaysCast;
        private int _upperDirectionsCast;

        // Dirty flag: forces accumulator reset when geometry/sun changes.
        // Increments with each invalidation so call-sites can verify they're seeing
        // a fresh engine and not stale values.
        private bool _dirty = true;
        /// <summary>
        /// Both invalidations bump this, letting callers detect that results came from a reset
        /// engine.
        /// </summary>
        private int _generation;
        public float[] CurrentSvf => _currentSvf;
        public int Generation => _generation;
        public int TotalRaysCast => _totalRaysCast;

        public RadianceProbeComputer()
        {
            // Directions are fixed per instance, so successive batches continue the same sequence
            // instead of resampling.
            _allDirections = GenerateFibonacciSphere(MAX_TOTAL_RAYS);

            // Pre-count upper-hemisphere (z>0) directions across the full 512-ray sphere
            int countUpper = 0;
            for (int i = 0; i < MAX_TOTAL_RAYS; i++)
            {
                if (_allDirections[i * 3 + 2] > 0f) countUpper++;
            }
            _numUpperDirectionsTotal = countUpper;
        }

        /// <summary>
        /// Call when building geometry changes (move, rotate, add/remove buildings).
        /// Resets accumulators so the next RunBatch starts from zero.
        /// </summary>
        public void InvalidateGeometry() { _dirty = true; _generation++; }

        /// <summary>
        /// Call when the sun direction changes.
        /// Resets accumulators so direction factors correspond to the new sun.
        /// </summary>
        public void InvalidateSunPosition() { _dirty = true; _generation++; }

        /// <summary>
        /// Run one batch of up to 64 rays over all points.  Updates
        /// <see cref="CurrentSvf"/>, the direction factors and the
        /// sunlit/shaded/albedo counters.
        /// </summary>
        public float[] RunBatch(OptixManager optixManager, float[] origins, int numPoints,
            float selfHitThreshold, float shadowBias, float[] sunDir, uint selfInstanceId)
        {
            // Accumulators are reallocated only when dirty; numPoints must stay constant between
            // invalidations or indexing goes out of range.
            if (_dirty)
            {
                // Geometry / sun changed — wipe all accumulators
                _sunlitCounts = new uint[numPoints];
                _shadedCounts = new uint[numPoints];
                _upperSkyCounts = new uint[numPoints];
                _albedoSums = new float[numPoints];
                _dirFactors = new float[numPoints * 42];
                _currentSvf = new float[numPoints];
                _totalRaysCast = 0;
                _upperDirectionsCast = 0;
                _dirty = false;
            }

            // Once converged, further calls are cheap and return the same array.
            if (IsConverged)
                return _currentSvf; // pre-converged from a previous run with same data

            int rayOffset = _totalRaysCast;
            // Last batch is clipped so the total never exceeds 512.
            int currentBatchCasts = Math.Min(BATCH_SIZE, MAX_TOTAL_RAYS - _totalRaysCast);
            float[] directionsBatch = new float[currentBatchCasts * 3];
            Array.Copy(_allDirections, rayOffset * 3, directionsBatch, 0, currentBatchCasts * 3);

            int batchUpperCount = 0;
            for (int r = 0; r < currentBatchCasts; r++)
            {
                if (directionsBatch[r * 3 + 2] > 0f) batchUpperCount++;
            }

            optixManager.AccumulateRadianceFactors(
                origins, numPoints, directionsBatch, currentBatchCasts,
                sunDir, selfHitThreshold, shadowBias,
                _sunlitCounts, _shadedCounts, _upperSkyCounts, _albedoSums,
                selfInstanceId, _dirFactors);

            _totalRaysCast += currentBatchCasts;
            _upperDirectionsCast += batchUpperCount;

            // Early batches may contain no upward rays; the guard avoids dividing by zero and
            // leaves SVF at 0 meanwhile.
            if (_upperDirectionsCast > 0)
            {
                // Example: 120 sky hits over 256 upward directions cast gives SVF 0.47.
                for (int i = 0; i < numPoints; i++)
                    _currentSvf[i] = (float)_upperSkyCounts[i] / (float)_upperDirectionsCast;
            }

            return _currentSvf;
        }

        /// <summary>Fraction of surface hits that were sunlit. 0–1.</summary>
        public float SunlitFraction(int i)
        {
            // Both fractions return 0 when no surface was hit, so they do not sum to 1 in that
            // case.
            var total = _sunlitCounts[i] + _shadedCounts[i];
            return total > 0 ? (float)_sunlitCounts[i] / total : 0f;
        }

        /// <summary>Fraction of surface hits that were shaded. 0–1.</summary>
        public float ShadedFraction(int i)
        {
            var total = _sunlitCounts[i] + _shadedCounts[i];
            return total > 0 ? (float)_shadedCounts[i] / total : 0f;
        }

        public uint TotalSurfaceHits(int i)
        {
            if (_sunlitCounts == null || _shadedCounts == null || i < 0 || i >= _sunlitCounts.Length) return 0;
            return _sunlitCounts[i] + _shadedCounts[i];
        }

        public float AverageAlbedo(int i)
        {
            uint hits = TotalSurfaceHits(i);
            // 0.2 is the fallback albedo when nothing was hit or accumulators are unallocated.
            if (hits == 0 || _albedoSums == null || i < 0 || i >= _albedoSums.Length) return 0.2f;
            return _albedoSums[i] / hits;
        }

        /// <summary>
        /// Copy the per-point normalized 42-float direction factor array to a
        /// destination buffer.
        /// </summary>
        public void CopyNormalizedDirectionFactors(int i, float[] dest, int destOffset)
        {
            const int OUT = 42;
            // Before any rays are cast, the destination slot is zeroed rather than left stale.
            if (dest == null || _dirFactors == null || _totalRaysCast <= 0)
            {
                if (dest != null)
                {
                    for (int k = 0; k < OUT; k++)
                        if (destOffset + k < dest.Length) dest[destOffset + k] = 0f;
                }
                return;
            }

            int srcOffset = i * OUT;
            if (i < 0 || srcOffset + OUT > _dirFactors.Length) return;

            // Normalised by all rays cast, including downward ones, unlike SVF which uses only
            // upward rays.
            float denom = 1.0f / _totalRaysCast;
            for (int k = 0; k < OUT; k++)
                dest[destOffset + k] = _dirFactors[srcOffset + k] * denom;
        }

        /// <summary>Copy all points' normalized direction factors to a contiguous CPU buffer.</summary>
        public void CopyNormalizedDirectionFactors(float[] dest, int pointCount)
        {
            if (dest == null) return;
            const int DIRS = 42;
            // Clamped to the points actually allocated, so a larger pointCount leaves the tail of
            // dest untouched.
            int n = Math.Min(pointCount, _dirFactors != null ? _dirFactors.Length / DIRS : 0);
            for (int i = 0; i < n; i++)
                CopyNormalizedDirectionFactors(i, dest, i * DIRS);
        }

        private static readonly double GOLDEN_RATIO = (1.0 + Math.Sqrt(5.0)) / 2.0;

        /// <summary>
        /// Fibonacci sphere — returns n directions packed as 3 floats each.
        /// </summary>
        private static float[] GenerateFibonacciSphere(int n)
        {
            float[] dirs = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                // k runs from just under 1 to just above -1 in equal steps, giving equal-area
                // bands; about half the directions have z > 0.
                double k = 1.0 - 2.0 * (i + 0.5) / n;
                double r = Math.Sqrt(1.0 - k * k);
                // Stepping the angle by the golden ratio keeps neighbouring samples from lining up
                // in azimuth.
                double theta = 2.0 * Math.PI * i / GOLDEN_RATIO;
                dirs[i * 3]     = (float)(r * Math.Cos(theta));
                dirs[i * 3 + 1] = (float)(r * Math.Sin(theta));
                dirs[i * 3 + 2] = (float)k;
            }
            return dirs;
        }
    }
}
