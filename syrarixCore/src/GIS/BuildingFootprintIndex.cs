/*
 * Indexes building footprints as 2D triangles so that one XY point can be tested for being inside
 * any footprint. A nested Builder collects triangles and drops non-finite and sliver ones. Its
 * Build method sizes a uniform grid from the overall bounds and the average triangle size, then
 * stores each triangle's index in every cell its bounding box touches, using a count pass and a
 * fill pass. Contains maps the point to a single cell and runs exact point-in-triangle tests only
 * on that cell's list. After construction no state changes.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Core.GIS
{
    /// <summary>
    /// Static 2D triangle index for horizontal footprint queries. Triangles are
    /// accumulated once and bucketed into immutable XY grid cells, which answer
    /// point queries with point/triangle tests.
    /// </summary>
    public sealed class BuildingFootprintIndex
    {
        /// <summary>
        /// Shared result for a builder with no triangles. Contains returns false on the empty
        /// triangle array before it reads the grid arrays, so the one-entry cellStart here is never
        /// indexed.
        /// </summary>
        public static BuildingFootprintIndex Empty { get; } =
            new(Array.Empty<double>(), new[] { 0 }, Array.Empty<int>(), 0, 0, 0, 0, 1, 1, 1);

        /// <summary>
        /// Caps the grid at 1024 x 1024 cells, so cellStart holds at most about a million entries
        /// whatever the triangle count or world extent.
        /// </summary>
        private const int MaxCellsPerAxis = 1024;
        /// <summary>
        /// A triangle is dropped when twice its area is at most 1e-9 times the squared bounding-box
        /// diagonal. For example, a sliver 1000 long has a squared diagonal near 1e6 and a
        /// threshold of 1e-3, so it is rejected when its height is 1e-6 or less.
        /// </summary>
        private const double DegenerateAreaFactor = 1e-9;

        /// <summary>Triangle-major world XY positions: ax,ay,bx,by,cx,cy.</summary>
        private readonly double[] _triangles;

        /// <summary>CSR prefix into <c>_cellItems</c>; one trailing sentinel.</summary>
        private readonly int[] _cellStart;

        /// <summary>Triangle indices grouped by all XY cells each triangle overlaps.</summary>
        private readonly int[] _cellItems;

        /// <summary>
        /// Union of the bounding boxes of accepted triangles. Both ends are inclusive in Contains.
        /// </summary>
        private readonly double _minX, _minY, _maxX, _maxY;
        /// <summary>
        /// Square cell edge in world units; cell indices are floor((coord - min) / _cellSize).
        /// </summary>
        private readonly double _cellSize;
        private readonly int _cellsX, _cellsY;

        private BuildingFootprintIndex(
            double[] triangles, int[] cellStart, int[] cellItems,
            double minX, double minY, double maxX, double maxY,
            double cellSize, int cellsX, int cellsY)
        {
            _triangles = triangles;
            _cellStart = cellStart;
            _cellItems = cellItems;
            _minX = minX;
            _minY = minY;
            _maxX = maxX;
            _maxY = maxY;
            _cellSize = cellSize;
            _cellsX = cellsX;
            _cellsY = cellsY;
        }

        public int TriangleCount => _triangles.Length / 6;
        public bool IsEmpty => _triangles.Length == 0;

        /// <summary>
        /// One bucket contains all triangles overlapping its cell, so the first triangle
        /// containing the point is sufficient. Boundary contact is inclusive.
        /// </summary>
        public bool Contains(double x, double y)
        {
            // Points outside the bounds can't hit any triangle. The empty check also keeps Empty's
            // minimal grid from being indexed.
            if (_triangles.Length == 0 || x < _minX || x > _maxX || y < _minY || y > _maxY)
                return false;

            // The clamp handles points on the max edge when the per-axis cap was hit. With a span
            // of 1024 and a cell size of 1, Build makes 1024 cells, and x == _maxX gives index
            // 1024, which is clamped to 1023. GetCellRange clamps the same way, so triangles on
            // that edge are bucketed into the same cell.
            int cx = Math.Min(_cellsX - 1, Math.Max(0, (int)Math.Floor((x - _minX) / _cellSize)));
            int cy = Math.Min(_cellsY - 1, Math.Max(0, (int)Math.Floor((y - _minY) / _cellSize)));
            // Cells are row-major, matching the layout that Build fills.
            int cell = cy * _cellsX + cx;
            int first = _cellStart[cell];
            int last = _cellStart[cell + 1];
            // A bucket lists every triangle whose bounding box overlaps the cell, which is a
            // superset of the triangles that actually cover it. The exact test below filters out
            // the false candidates.
            for (int i = first; i < last; i++)
            {
                int t = _cellItems[i] * 6;
                if (PointInTriangle(x, y,
                    _triangles[t], _triangles[t + 1],
                    _triangles[t + 2], _triangles[t + 3],
                    _triangles[t + 4], _triangles[t + 5])) return true;
            }
            return false;
        }

        private static bool PointInTriangle(double px, double py,
            double ax, double ay, double bx, double by, double cx, double cy)
        {
            // Each d is the 2D cross product of an edge with the point, so its sign gives the side
            // of that edge. For triangle (0,0),(1,0),(0,1) and point (0.25,0.25), d0=0.25, d1=0.5,
            // d2=0.25. All are positive, so the point is inside.
            double d0 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            double d1 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            double d2 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool hasNeg = d0 < 0 || d1 < 0 || d2 < 0;
            bool hasPos = d0 > 0 || d1 > 0 || d2 > 0;
            // Rejects only when both signs appear, so the test works for either winding. A zero on
            // an edge or vertex counts as inside.
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// Accumulates triangles once, then emits an immutable CSR grid. The resolution is
        /// limited to 1024 cells per axis, which keeps memory bounded independently of
        /// footprint count.
        /// </summary>
        public sealed class Builder
        {
            private readonly List<double> _triangles = new();
            /// <summary>
            /// Starts at the extreme values so that the first accepted triangle sets all four
            /// bounds.
            /// </summary>
            private double _minX = double.MaxValue;
            private double _minY = double.MaxValue;
            private double _maxX = double.MinValue;
            private double _maxY = double.MinValue;
            /// <summary>
            /// Sum of each accepted triangle's larger bounding-box side. Build divides it by the
            /// count to get the average triangle size, which sets a lower bound on the cell size.
            /// </summary>
            private double _extentSum;

            public int TriangleCount => _triangles.Count / 6;

            public void AddTriangle(double ax, double ay, double bx, double by, double cx, double cy)
            {
                // NaN or infinite corners would corrupt the bounds and cell math, so such
                // triangles are silently skipped.
                if (!IsFinite(ax) || !IsFinite(ay) || !IsFinite(bx) || !IsFinite(by) || !IsFinite(cx) || !IsFinite(cy))
                    return;

                double minX = Math.Min(ax, Math.Min(bx, cx));
                double maxX = Math.Max(ax, Math.Max(bx, cx));
                double minY = Math.Min(ay, Math.Min(by, cy));
                double maxY = Math.Max(ay, Math.Max(by, cy));
                double dx = maxX - minX;
                double dy = maxY - minY;
                double extentSquared = dx * dx + dy * dy;
                double twiceArea = Math.Abs((bx - ax) * (cy - ay) - (cx - ax) * (by - ay));
                // Zero-area and sliver triangles are skipped before they touch the bounds or the
                // extent sum.
                if (twiceArea <= DegenerateAreaFactor * extentSquared || twiceArea <= 0)
                    return;

                _triangles.Add(ax); _triangles.Add(ay);
                _triangles.Add(bx); _triangles.Add(by);
                _triangles.Add(cx); _triangles.Add(cy);
                if (minX < _minX) _minX = minX;
                if (minY < _minY) _minY = minY;
                if (maxX > _maxX) _maxX = maxX;
                if (maxY > _maxY) _maxY = maxY;
                _extentSum += Math.Max(dx, dy);
            }

            /// <summary>
            /// Adds two triangles for a quad A,B,C,D.
            /// </summary>
            public void AddQuad(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
            {
                AddTriangle(ax, ay, bx, by, cx, cy);
                // Fans the quad from A along diagonal A–C, so A,B,C,D are expected in order around
                // the quad.
                AddTriangle(ax, ay, cx, cy, dx, dy);
            }

            public BuildingFootprintIndex Build()
            {
                int triangleCount = TriangleCount;
                if (triangleCount == 0) return Empty;

                double spanX = _maxX - _minX;
                double spanY = _maxY - _minY;
                double avgExtent = _extentSum / triangleCount;
                // The cell size is the larger of span/1024 and the average triangle size. For a
                // 2000 x 500 span with an average extent of 10, span/1024 is about 1.95, so 10 is
                // used. That gives 201 x 51 cells, and a typical triangle covers only a few cells.
                double cellSize = Math.Max(spanX, spanY) / MaxCellsPerAxis;
                cellSize = Math.Max(avgExtent, cellSize);
                // Falls back to 1 if the size came out zero, negative, NaN or infinite, so the
                // divisions below stay defined.
                if (!(cellSize > 0) || !IsFinite(cellSize)) cellSize = 1;

                int cellsX = CellCount(spanX, cellSize);
                int cellsY = CellCount(spanY, cellSize);
                // List.ToArray copies the buffer, so calling Build again or adding more triangles
                // doesn't affect an index already returned.
                var triangles = _triangles.ToArray();
                var cellStart = new int[cellsX * cellsY + 1];

                for (int t = 0; t < triangleCount; t++)
                {
                    GetCellRange(triangles, t, _minX, _minY, cellSize, cellsX, cellsY,
                        out int cx0, out int cy0, out int cx1, out int cy1);
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        int row = cy * cellsX;
                        // Counts go into slot cell+1, so the prefix sum below turns them directly
                        // into start offsets.
                        for (int cx = cx0; cx <= cx1; cx++) cellStart[row + cx + 1]++;
                    }
                }
                // Prefix sum: counts [_,2,0,3] become cellStart [0,2,2,5], so cell 1 holds items
                // 2..1 (empty) and cell 2 holds items 2..4.
                for (int i = 1; i < cellStart.Length; i++) cellStart[i] += cellStart[i - 1];

                var cellItems = new int[cellStart[cellStart.Length - 1]];
                var cursor = new int[cellsX * cellsY];
                // Second pass with the same GetCellRange, so each cell receives exactly the number
                // of entries counted. Triangles land in each bucket in ascending index order.
                for (int t = 0; t < triangleCount; t++)
                {
                    GetCellRange(triangles, t, _minX, _minY, cellSize, cellsX, cellsY,
                        out int cx0, out int cy0, out int cx1, out int cy1);
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        int row = cy * cellsX;
                        for (int cx = cx0; cx <= cx1; cx++)
                        {
                            int cell = row + cx;
                            cellItems[cellStart[cell] + cursor[cell]++] = t;
                        }
                    }
                }

                return new BuildingFootprintIndex(
                    triangles, cellStart, cellItems, _minX, _minY, _maxX, _maxY,
                    cellSize, cellsX, cellsY);
            }

            private static int CellCount(double span, double cellSize)
            {
                if (!(span > 0)) return 1;
                // The +1 adds a cell for coordinates exactly at the max edge. For example, span 10
                // with cell size 10 gives 2 cells.
                double count = Math.Floor(span / cellSize) + 1;
                return (int)Math.Max(1, Math.Min(MaxCellsPerAxis, count));
            }

            private static void GetCellRange(
                double[] triangles, int triangleIndex,
                double minX, double minY, double cellSize, int cellsX, int cellsY,
                out int x0, out int y0, out int x1, out int y1)
            {
                int i = triangleIndex * 6;
                double ax = triangles[i], ay = triangles[i + 1];
                double bx = triangles[i + 2], by = triangles[i + 3];
                double cx = triangles[i + 4], cy = triangles[i + 5];
                // Uses the triangle's bounding box rather than its exact shape, so a cell may list
                // triangles that don't cover it. The clamp keeps results inside the grid, the same
                // way Contains does.
                x0 = Clamp((int)Math.Floor((Math.Min(ax, Math.Min(bx, cx)) - minX) / cellSize), cellsX);
                x1 = Clamp((int)Math.Floor((Math.Max(ax, Math.Max(bx, cx)) - minX) / cellSize), cellsX);
                y0 = Clamp((int)Math.Floor((Math.Min(ay, Math.Min(by, cy)) - minY) / cellSize), cellsY);
                y1 = Clamp((int)Math.Floor((Math.Max(ay, Math.Max(by, cy)) - minY) / cellSize), cellsY);
            }

            private static int Clamp(int value, int count)
            {
                if (value < 0) return 0;
                if (value >= count) return count - 1;
                return value;
            }

            private static bool IsFinite(double value)
                => !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
