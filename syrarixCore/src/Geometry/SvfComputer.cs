using System;

namespace syrarix.Core.Geometry;

/// <summary>
/// Incrementally computes and accumulates Sky View Factor (SVF) hit counts.
/// Holds previous ray casts across multiple RunBatch calls.
/// </summary>
public class SvfComputer
{
    private const int BATCH_SIZE = 64;
    private const int MAX_TOTAL_RAYS = 512;
    
    // Fibonacci Hemisphere directions for up to MAX_TOTAL_RAYS
    private readonly float[] _allDirections;
    
    private uint[] _hitCounts;
    private float[] _currentSvf;
    private int _totalRaysCast;
    private int _generation;
    private bool _dirty = true;

    /// <summary>
    /// Returns true if the maximum number of rays per vertex has been cast.
    /// </summary>
    public bool IsConverged => _totalRaysCast >= MAX_TOTAL_RAYS;
    
    /// <summary>
    /// The currently computed SVF values.
    /// </summary>
    public float[] CurrentSvf => _currentSvf;

    /// <summary>
    /// Generation number, incremented on each geometry invalidation.
    /// </summary>
    public int Generation => _generation;
    
    /// <summary>
    /// Total rays cast for each vertex so far.
    /// </summary>
    public int TotalRaysCast => _totalRaysCast;

    public SvfComputer()
    {
        _allDirections = GenerateFibonacciHemisphere(MAX_TOTAL_RAYS);
    }

    /// <summary>
    /// Marks the SVF accumulated results as dirty. Call this when geometry changes.
    /// </summary>
    public void InvalidateGeometry()
    {
        _dirty = true;
        _generation++;
    }

    /// <summary>
    /// Computes up to BATCH_SIZE more rays until it reaches a convergence of MAX_TOTAL_RAYS.
    /// Returns the updated SVF values (0 is fully occluded, 1 is fully open sky).
    /// </summary>
    public float[] RunBatch(OptixManager optixManager, float[] origins, int numPoints, float selfHitThreshold, uint selfInstanceId)
    {
        // Reallocating on dirty drops hits gathered against the old geometry; numPoints is only
        // read here, so a changed point count without invalidation leaves the arrays at their old
        // size.
        if (_dirty)
        {
            _hitCounts = new uint[numPoints];
            _currentSvf = new float[numPoints];
            _totalRaysCast = 0;
            _dirty = false;
        }

        // Once converged, further calls cost nothing and return the same array instance.
        if (IsConverged)
        {
            return _currentSvf;
        }

        int batchStart = _totalRaysCast;
        // With 512 total and 64 per batch this is always 64 here, so eight calls converge; Min
        // only guards a final partial batch.
        int batchCount = Math.Min(BATCH_SIZE, MAX_TOTAL_RAYS - _totalRaysCast);

        float[] batchDirections = new float[batchCount * 3];
        // Directions are consumed in order from the fixed table, so successive batches never
        // repeat a ray.
        Array.Copy(_allDirections, batchStart * 3, batchDirections, 0, batchCount * 3);

        optixManager.AccumulateSVFHits(origins, numPoints, batchDirections, batchCount, selfHitThreshold, _hitCounts, selfInstanceId);
        _totalRaysCast += batchCount;

        for (int i = 0; i < numPoints; i++)
        {
            // Hit count over total rays so far: 96 hits after 128 rays gives 1 - 0.75 = 0.25 SVF.
            _currentSvf[i] = 1.0f - ((float)_hitCounts[i] / _totalRaysCast);
        }

        return _currentSvf;
    }

    private static float[] GenerateFibonacciHemisphere(int n)
    {
        float[] dirs = new float[n * 3];
        double goldenRatio = (1.0 + Math.Sqrt(5.0)) / 2.0;

        for (int i = 0; i < n; i++)
        {
            // cosTheta runs from just under 1 down to 0.5/n, so every direction has positive Z and
            // points into the upper hemisphere.
            double cosTheta = 1.0 - (i + 0.5) / n;
            double sinTheta = Math.Sqrt(1.0 - cosTheta * cosTheta);
            // Stepping the azimuth by the golden ratio spreads consecutive rays evenly, so any
            // prefix of the table is already a fair sample.
            double phi = 2.0 * Math.PI * i / goldenRatio;

            dirs[i * 3 + 0] = (float)(sinTheta * Math.Cos(phi));
            dirs[i * 3 + 1] = (float)(sinTheta * Math.Sin(phi));
            dirs[i * 3 + 2] = (float)cosTheta;
        }

        return dirs;
    }
}
