/*
 * Deduplicates trees from canopy segmentation against mapped trees and against each other. Mapped
 * trees go into a grid hash keyed by cell, and each canopy tree then looks for the nearest indexed
 * tree within a crown-based radius. A match counts as a duplicate and may copy the canopy height
 * and crown width onto a mapped tree. A miss is appended to the index, so later canopy trees close
 * to it also count as duplicates, and the caller's mappedTrees list is updated in place.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Core.GIS;

/// <summary>
/// Matches canopy-segmented trees to mapped trees and transfers measured
/// height/crown to the match; leftover canopy trees become new instances.
/// Operates on plain (params,x,y,z) tuples with world-space XY already in
/// document units.
/// </summary>
public static class CanopyTreeReconciler
{
    /// <summary>
    /// Smallest match radius in meters; scaled to document units by
    /// <c>metersToDoc</c>.
    /// </summary>
    public const double MinDuplicateRadiusMeters = 2.5;

    public const double MaxDuplicateRadiusMeters = 6.0;
    /// <summary>
    /// Scales the summed half crown widths of two trees into a match radius before clamping to the
    /// radius limits.
    /// </summary>
    public const double CrownOverlapFactor = 0.85;

    public sealed class Result
    {
        /// <summary>
        /// Canopy trees that matched nothing, in input order; each is also indexed so that later
        /// canopy trees can match it.
        /// </summary>
        public List<(TreeParameters Params, double X, double Y, double Z)> UnmatchedCanopyTrees;
        /// <summary>
        /// Mapped trees that received canopy dimensions, each counted at most once.
        /// </summary>
        public int MeasuredCount;
        /// <summary>
        /// Canopy trees that matched any indexed tree, mapped or earlier canopy, whether or not
        /// dimensions were copied.
        /// </summary>
        public int DuplicateCount;
    }

    public static Result Reconcile(
        List<(TreeParameters Params, double X, double Y, double Z)> mappedTrees,
        List<(TreeParameters Params, double X, double Y, double Z)> canopyTrees,
        bool transferDimensions,
        double metersToDoc)
    {
        var stats = new Result { UnmatchedCanopyTrees = new() };
        if (canopyTrees == null || canopyTrees.Count == 0)
        {
            return stats;
        }

        if (mappedTrees == null || mappedTrees.Count == 0)
        {
            // With no mapped trees, every canopy tree is returned unmatched, without checking
            // canopy trees against each other.
            stats.UnmatchedCanopyTrees = new(canopyTrees);
            return stats;
        }

        // One cell spans the largest match radius, so a 3x3 lookup covers every match.
        var indexCellSize = Math.Max(Math.Abs(metersToDoc) * MaxDuplicateRadiusMeters, 1e-6);
        var spatialIndex = new Dictionary<(long, long), List<int>>();
        // Index positions below mappedCount are mapped trees; unmatched canopy trees are appended
        // after them.
        var indexedTrees = new List<(TreeParameters Params, double X, double Y, double Z)>(mappedTrees);
        for (var treeIndex = 0; treeIndex < indexedTrees.Count; treeIndex++)
        {
            AddToIndex(spatialIndex, indexedTrees[treeIndex], treeIndex, indexCellSize);
        }

        var mappedCount = mappedTrees.Count;
        var consumed = new bool[mappedCount];

        foreach (var canopyTree in canopyTrees)
        {
            if (TryFindOverlapping(spatialIndex, indexedTrees, canopyTree, indexCellSize, metersToDoc, out var matchIndex))
            {
                stats.DuplicateCount++;
                // Only mapped trees receive dimensions, and only from the first canopy tree
                // matched to them; later matches still count as duplicates but copy nothing.
                if (transferDimensions && matchIndex < mappedCount && !consumed[matchIndex])
                {
                    var tuple = mappedTrees[matchIndex];
                    tuple.Params.Height = canopyTree.Params.Height;
                    tuple.Params.CrownWidth = canopyTree.Params.CrownWidth;
                    // The tuple is a copy of the list element, so it is written back into both
                    // lists.
                    mappedTrees[matchIndex] = tuple;
                    indexedTrees[matchIndex] = tuple;
                    consumed[matchIndex] = true;
                    stats.MeasuredCount++;
                }
            }
            else
            {
                AddToIndex(spatialIndex, canopyTree, indexedTrees.Count, indexCellSize);
                indexedTrees.Add(canopyTree);
                stats.UnmatchedCanopyTrees.Add(canopyTree);
            }
        }

        return stats;
    }

    /// <summary>
    /// Sets matchIndex to the nearest indexed tree within its pair radius among the 3x3 cells
    /// around the tree, or to -1 when none is found.
    /// </summary>
    private static bool TryFindOverlapping(
        Dictionary<(long cellX, long cellY), List<int>> spatialIndex,
        List<(TreeParameters Params, double X, double Y, double Z)> indexedTrees,
        (TreeParameters Params, double X, double Y, double Z) tree,
        double indexCellSize,
        double metersToDoc,
        out int matchIndex)
    {
        matchIndex = -1;
        var bestDistanceSq = double.MaxValue;
        var cellX = (long)Math.Floor(tree.X / indexCellSize);
        var cellY = (long)Math.Floor(tree.Y / indexCellSize);

        for (var cellOffsetX = -1L; cellOffsetX <= 1L; cellOffsetX++)
        {
            for (var cellOffsetY = -1L; cellOffsetY <= 1L; cellOffsetY++)
            {
                if (!spatialIndex.TryGetValue((cellX + cellOffsetX, cellY + cellOffsetY), out var candidates))
                {
                    continue;
                }

                foreach (var candidateIndex in candidates)
                {
                    var existing = indexedTrees[candidateIndex];
                    // The radius depends on both crowns, so it is computed for each candidate
                    // pair.
                    var radius = DuplicateRadius(existing, tree, metersToDoc);
                    var deltaX = existing.X - tree.X;
                    var deltaY = existing.Y - tree.Y;
                    var distanceSq = deltaX * deltaX + deltaY * deltaY;

                    // Strict less-than keeps the first-found candidate when two are at equal
                    // distance.
                    if (distanceSq <= radius * radius && distanceSq < bestDistanceSq)
                    {
                        bestDistanceSq = distanceSq;
                        matchIndex = candidateIndex;
                    }
                }
            }
        }

        return matchIndex >= 0;
    }

    private static double DuplicateRadius(
        (TreeParameters Params, double X, double Y, double Z) existing,
        (TreeParameters Params, double X, double Y, double Z) candidate,
        double metersToDoc)
    {
        // The radius is clamped to 2.5 to 6 m in document units, while CrownWidth is used
        // unscaled. Example with metersToDoc 1: crowns 8 and 6 give (4 + 3) * 0.85 = 5.95, and
        // crowns 2 and 2 give 1.7, which is raised to 2.5.
        var safeMetersToDoc = Math.Max(Math.Abs(metersToDoc), 1e-6);
        var baseRadius = MinDuplicateRadiusMeters * safeMetersToDoc;
        var maxRadius = MaxDuplicateRadiusMeters * safeMetersToDoc;
        var existingRadius = Math.Max(0.0, existing.Params.CrownWidth * 0.5);
        var candidateRadius = Math.Max(0.0, candidate.Params.CrownWidth * 0.5);
        var canopyRadius = (existingRadius + candidateRadius) * CrownOverlapFactor;
        return Math.Min(maxRadius, Math.Max(baseRadius, canopyRadius));
    }

    private static void AddToIndex(
        Dictionary<(long cellX, long cellY), List<int>> spatialIndex,
        (TreeParameters Params, double X, double Y, double Z) tree,
        int treeIndex,
        double cellSize)
    {
        // Floor keeps negative coordinates in the right cell, so X -0.5 with cell size 6 goes to
        // cell -1, not 0.
        var cell = (
            (long)Math.Floor(tree.X / cellSize),
            (long)Math.Floor(tree.Y / cellSize));

        if (!spatialIndex.TryGetValue(cell, out var cellEntries))
        {
            cellEntries = new List<int>();
            spatialIndex[cell] = cellEntries;
        }

        cellEntries.Add(treeIndex);
    }
}
