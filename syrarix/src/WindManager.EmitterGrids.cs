/*
 * Manages the wind emitter grids and the lookups that turn probe results into hover labels. Add,
 * delete, select and visibility calls edit the _emitters list and the active and selected ids,
 * then publish the count and refresh the overlay. Gizmo drags call the edge and move setters,
 * which clamp against the simulation cylinder, store the shared grid offsets, write size percents
 * silently into the bindings, and refresh only when live is true. BuildSeedPositions turns every
 * emitter into a flat xyz float array and records each emitter's point range. The label methods
 * take _solverLock with TryEnter, so they give up at once and report "N/A" while the solver holds
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// An id that is already active, or that is not in _emitters, changes nothing. Otherwise
        /// the emitter's own width and height percents are copied into the size bindings through
        /// the silent setter. This method does not touch _selectedEmitterId.
        /// </summary>
        internal void SetActiveEmitter(Guid id)
        {
            // Returning early keeps the bindings from being rewritten when the same emitter is
            // chosen again.
            if (_activeEmitterId == id)
            {
                return;
            }

            var emitter = _emitters.Find(e => e.Id == id);
            if (emitter == null)
            {
                return;
            }

            _activeEmitterId = id;
            SetEmitterGridSizeBindingSilently(EmitterGridWidth, emitter.WidthPercent);
            SetEmitterGridSizeBindingSilently(EmitterGridHeight, emitter.HeightPercent);
        }

        /// <summary>
        /// EnsureEmitterGrid runs first, and its result is ignored. Names come from the current
        /// list position, so "Emitter 3" becomes "Emitter 2" once an earlier emitter is deleted.
        /// The selected flag is true only for the entry matching _selectedEmitterId.
        /// </summary>
        public IReadOnlyList<WindEmitterObjectInfo> GetEmitterObjects()
        {
            EnsureEmitterGrid();
            var objects = new List<WindEmitterObjectInfo>(_emitters.Count);
            for (int i = 0; i < _emitters.Count; i++)
            {
                var emitter = _emitters[i];
                objects.Add(new WindEmitterObjectInfo(
                    emitter.Id,
                    $"Emitter {i + 1}",
                    emitter.Visible,
                    emitter.Id == _selectedEmitterId));
            }

            return objects;
        }

        /// <summary>
        /// The new emitter is appended and becomes both active and selected. Setting
        /// _emittersDefaulted marks the list as populated. The count binding is updated before the
        /// live refresh.
        /// </summary>
        public void AddEmitter()
        {
            var emitter = CreateDefaultEmitter();
            _emitters.Add(emitter);
            _activeEmitterId = emitter.Id;
            _selectedEmitterId = emitter.Id;
            _emittersDefaulted = true;
            NotifyEmitterListChanged();
            RefreshEmitterGridLive(true);
        }

        /// <summary>
        /// An unknown id is ignored, with no notification or refresh.
        /// </summary>
        public void DeleteEmitter(Guid id)
        {
            int index = _emitters.FindIndex(e => e.Id == id);
            if (index < 0)
            {
                return;
            }

            _emitters.RemoveAt(index);
            if (_activeEmitterId == id)
            {
                // The active emitter moves to the neighbour at the removed slot, or to the last
                // entry if the removed one was last. For [A,B,C], deleting C (index 2) leaves two
                // items, Math.Min(2,1)=1 gives B. Deleting A (index 0) gives the new item at 0,
                // which is B. An empty list leaves Guid.Empty.
                _activeEmitterId = _emitters.Count > 0
                    ? _emitters[Math.Min(index, _emitters.Count - 1)].Id
                    : Guid.Empty;
            }

            // Selection is cleared rather than moved to a neighbour, unlike the active id above.
            if (_selectedEmitterId == id)
            {
                _selectedEmitterId = Guid.Empty;
            }

            NotifyEmitterListChanged();
            RefreshEmitterGridLive(true);
        }

        public void SetEmitterVisibility(Guid id, bool visible)
        {
            var emitter = _emitters.Find(e => e.Id == id);
            // An unchanged flag returns early, which skips the streamline, conduit and redraw work
            // below.
            if (emitter == null || emitter.Visible == visible)
            {
                return;
            }

            emitter.Visible = visible;
            UpdateVisibleStreamlineRuns();
            RefreshEmitterGridConduit();
            AnalysisViewportUpdateScheduler.RequestRedraw(null, false, false);
        }

        public void SelectEmitter(Guid id)
        {
            // The selection is stored before SetActiveEmitter looks the id up. An unknown id still
            // becomes the selected id, while the active emitter stays as it was.
            _selectedEmitterId = id;
            SetActiveEmitter(id);
            RefreshEmitterGridConduit();
        }

        public void ZoomEmitter(Guid id)
        {
            var emitter = _emitters.Find(e => e.Id == id);
            if (emitter == null)
            {
                return;
            }

            // The dot budget is split the same way BuildSeedPositions splits it. For example, a
            // total of 1200 dots shared by 3 emitters gives 400 each. The inner Math.Max keeps the
            // division away from zero when the list is empty.
            int dotsPerEmitter = Math.Max(1, EmitterMaxTotalDots / Math.Max(1, _emitters.Count));
            if (!TryBuildEmitterOverlay(emitter, dotsPerEmitter, out var overlay) || overlay.Dots.Count == 0)
            {
                return;
            }

            // The zoom frames the emitter's overlay dots, not its nominal rectangle. A failed
            // overlay, no dots, or an invalid box leaves the view untouched.
            var bounds = new BoundingBox(overlay.Dots);
            if (!bounds.IsValid)
            {
                return;
            }

            var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            if (view == null)
            {
                return;
            }

            view.ActiveViewport.ZoomBoundingBox(bounds);
            view.Redraw();
        }

        private void NotifyEmitterListChanged()
        {
            // Add and delete both publish the new count here before their live refresh.
            EmitterObjectCount.CurrentValue = _emitters.Count;
        }

        /// <summary>
        /// This returns the stored offsets unconditionally, so the result is always true.
        /// </summary>
        internal bool TryGetEmitterGridCoords(out double along, out double height)
        {
            along = _emitterGridAlong;
            height = _emitterGridHeight;
            return true;
        }

        /// <summary>
        /// With a cylinder available, the offset is kept inside the radius minus a margin. The
        /// margin is 3 m in document units, capped at half the radius. With radius 100 and a scale
        /// of 1, the margin is 3 and the limit is ±97. With radius 4, the margin is min(3,2)=2 and
        /// the limit is ±2. Without a cylinder, the value is stored unclamped.
        /// </summary>
        internal void SetEmitterGridAlong(double along, bool live)
        {
            if (TryGetSimulationCylinder(out _, out var radius, out _, out _))
            {
                double margin = Math.Min(3.0 * GetMetersToDocScale(), radius * 0.5);
                double limit = Math.Max(0.0, radius - margin);
                along = Math.Clamp(along, -limit, limit);
            }

            _emitterGridAlong = along;
            if (live)
            {
                RefreshEmitterGridLive(false);
            }
        }

        /// <summary>
        /// The percent is clamped to 0–100, and a null grid uses 90%. The result is that fraction
        /// of the cylinder diameter, never less than 2 m in document units. For radius 50 at 90%,
        /// the width is 0.9×100=90; at 0%, the 2 m floor applies.
        /// </summary>
        private double EmitterGridWidthDoc(EmitterGrid grid, double radius)
        {
            double percent = Math.Clamp(grid != null ? grid.WidthPercent : 90.0, 0.0, 100.0);
            return Math.Max(percent * 0.01 * (radius * 2.0), 2.0 * GetMetersToDocScale());
        }

        private double EmitterGridHeightDoc(EmitterGrid grid, double domainHeight)
        {
            double percent = Math.Clamp(grid != null ? grid.HeightPercent : 90.0, 0.0, 100.0);
            // A negative domain height counts as zero, so the result then falls back to the 2 m
            // floor.
            return Math.Max(percent * 0.01 * Math.Max(0.0, domainHeight), 2.0 * GetMetersToDocScale());
        }

        /// <summary>
        /// This computes the rectangle actually drawn: the nominal grid clipped laterally to the
        /// cylinder chord at the grid's along offset, and vertically to [minZ,maxZ].
        /// </summary>
        private bool TryGetEmitterGridDisplayedExtent(
            EmitterGrid grid,
            out double leftLateral,
            out double rightLateral,
            out double bottomZ,
            out double topZ)
        {
            leftLateral = rightLateral = bottomZ = topZ = 0.0;
            if (grid == null || !TryGetSimulationCylinder(out _, out var radius, out var minZ, out var maxZ))
            {
                return false;
            }

            // A plane at distance Along from the axis cuts the circle in a chord of half-length
            // sqrt(r²−a²). For r=10 and a=6, that is 8. At or beyond the rim, it is 0.
            double halfChord = radius * radius > grid.Along * grid.Along
                ? Math.Sqrt(radius * radius - grid.Along * grid.Along)
                : 0.0;
            double halfWidth = EmitterGridWidthDoc(grid, radius) * 0.5;
            // Example: lateral 5, halfWidth 6, halfChord 8 gives left max(−1,−8)=−1 and right
            // min(11,8)=8.
            leftLateral = Math.Max(grid.Lateral - halfWidth, -halfChord);
            rightLateral = Math.Min(grid.Lateral + halfWidth, halfChord);

            // grid.Height is an offset from the domain's mid-height, not an absolute Z.
            double centerZ = (minZ + maxZ) * 0.5 + grid.Height;
            double halfHeight = EmitterGridHeightDoc(grid, maxZ - minZ) * 0.5;
            bottomZ = Math.Max(centerZ - halfHeight, minZ);
            topZ = Math.Min(centerZ + halfHeight, maxZ);
            // The method returns false when clipping leaves no positive span. The out values still
            // hold the clipped numbers in that case.
            return rightLateral > leftLateral && topZ > bottomZ;
        }

        internal bool TryGetEmitterGridWidthEdges(out double leftEdge, out double rightEdge)
        {
            return TryGetEmitterGridDisplayedExtent(ActiveEmitter, out leftEdge, out rightEdge, out _, out _);
        }

        internal bool TryGetEmitterGridHeightEdges(out double bottomEdge, out double topEdge)
        {
            return TryGetEmitterGridDisplayedExtent(ActiveEmitter, out _, out _, out bottomEdge, out topEdge);
        }

        /// <summary>
        /// Dragging one edge keeps the opposite edge at its displayed position. The new edge is
        /// clamped so the width stays at least 2 m and within the chord. Here the chord is computed
        /// from the stored _emitterGridAlong.
        /// </summary>
        internal void SetEmitterGridWidthEdge(bool rightEdge, double newEdgeLateral, bool live)
        {
            if (!TryGetSimulationCylinder(out _, out var radius, out _, out _) ||
                !TryGetEmitterGridDisplayedExtent(ActiveEmitter, out var left, out var right, out _, out _))
            {
                return;
            }

            double halfChord = radius * radius > _emitterGridAlong * _emitterGridAlong
                ? Math.Sqrt(radius * radius - _emitterGridAlong * _emitterGridAlong)
                : 0.0;
            double minSize = 2.0 * GetMetersToDocScale();

            double width;
            double center;
            if (rightEdge)
            {
                // Example: left −1, minSize 2, halfChord 8. Dragging the right edge to 12 clamps
                // it to 8, giving width 9 and centre 3.5.
                double edge = Math.Clamp(newEdgeLateral, left + minSize, halfChord);
                width = edge - left;
                center = (left + edge) * 0.5;
            }
            else
            {
                double edge = Math.Clamp(newEdgeLateral, -halfChord, right - minSize);
                width = right - edge;
                center = (edge + right) * 0.5;
            }

            // The width is expressed as a percent of the full diameter, not of the chord. For
            // width 9 and radius 10, that is 45%. ZeroTolerance keeps a zero radius from dividing
            // by zero.
            double percent = Math.Clamp(
                width / Math.Max(radius * 2.0, RhinoMath.ZeroTolerance) * 100.0,
                0.0,
                100.0);
            // Moving the centre to the midpoint of the fixed and dragged edges is what keeps the
            // fixed edge in place once the percent is applied.
            _emitterGridLateral = center;
            SetActiveEmitterSizePercent(true, percent);
            if (live)
            {
                RefreshEmitterGridLive(false);
            }
        }

        /// <summary>
        /// This works the same way as the width edge, on Z. Example: minZ 0, maxZ 20, bottom 2.
        /// Dragging the top to 25 clamps it to 20, giving span 18, centre 11, offset 11−10=1, and
        /// 90% of the domain height.
        /// </summary>
        internal void SetEmitterGridHeightEdge(bool topEdge, double newEdgeZ, bool live)
        {
            if (!TryGetSimulationCylinder(out _, out _, out var minZ, out var maxZ) ||
                !TryGetEmitterGridDisplayedExtent(ActiveEmitter, out _, out _, out var bottom, out var top))
            {
                return;
            }

            double domainHeight = maxZ - minZ;
            double midZ = (minZ + maxZ) * 0.5;
            double minSize = 2.0 * GetMetersToDocScale();

            double span;
            double center;
            if (topEdge)
            {
                double edge = Math.Clamp(newEdgeZ, bottom + minSize, maxZ);
                span = edge - bottom;
                center = (bottom + edge) * 0.5;
            }
            else
            {
                double edge = Math.Clamp(newEdgeZ, minZ, top - minSize);
                span = top - edge;
                center = (edge + top) * 0.5;
            }

            double percent = Math.Clamp(
                span / Math.Max(domainHeight, RhinoMath.ZeroTolerance) * 100.0,
                0.0,
                100.0);
            _emitterGridHeight = center - midZ;
            SetActiveEmitterSizePercent(false, percent);
            if (live)
            {
                RefreshEmitterGridLive(false);
            }
        }

        /// <summary>
        /// The clamped percent goes onto the active emitter when there is one. The binding is
        /// written silently either way, so the UI follows even with no active emitter.
        /// </summary>
        private void SetActiveEmitterSizePercent(bool width, double percent)
        {
            percent = Math.Clamp(percent, 0.0, 100.0);
            var emitter = ActiveEmitter;
            if (emitter != null)
            {
                if (width)
                {
                    emitter.WidthPercent = percent;
                }
                else
                {
                    emitter.HeightPercent = percent;
                }
            }

            SetEmitterGridSizeBindingSilently(width ? EmitterGridWidth : EmitterGridHeight, percent);
        }

        private void SetEmitterGridSizeBindingSilently(NumericalBinding binding, double value)
        {
            // _suppressEmitterGridChange is true only while the binding setter runs. The finally
            // block lowers it even if the setter throws.
            _suppressEmitterGridChange = true;
            try
            {
                binding.CurrentValue = value;
            }
            finally
            {
                _suppressEmitterGridChange = false;
            }
        }

        /// <summary>
        /// The limit is half the domain height minus half the grid height, so the whole grid stays
        /// inside. With a domain of 20 and a grid of 18, the limit is 10−9=±1. An active emitter at
        /// 100% gets a limit of 0.
        /// </summary>
        internal void SetEmitterGridVerticalMove(double height, bool live)
        {
            if (TryGetSimulationCylinder(out _, out _, out var minZ, out var maxZ))
            {
                double halfGrid = EmitterGridHeightDoc(ActiveEmitter, maxZ - minZ) * 0.5;
                double limit = Math.Max(0.0, (maxZ - minZ) * 0.5 - halfGrid);
                height = Math.Clamp(height, -limit, limit);
            }

            _emitterGridHeight = height;
            if (live)
            {
                RefreshEmitterGridLive(false);
            }
        }

        /// <summary>
        /// Only the centre is clamped, to the chord at the current along offset minus a margin. The
        /// margin is 3 m capped at half the half-chord. The grid's own width is not subtracted
        /// here.
        /// </summary>
        internal void SetEmitterGridLateralMove(double lateral, bool live)
        {
            if (TryGetSimulationCylinder(out _, out var radius, out _, out _))
            {
                double halfChord = radius * radius > _emitterGridAlong * _emitterGridAlong
                    ? Math.Sqrt(radius * radius - _emitterGridAlong * _emitterGridAlong)
                    : 0.0;
                double margin = Math.Min(3.0 * GetMetersToDocScale(), halfChord * 0.5);
                double limit = Math.Max(0.0, halfChord - margin);
                lateral = Math.Clamp(lateral, -limit, limit);
            }

            _emitterGridLateral = lateral;
            if (live)
            {
                RefreshEmitterGridLive(false);
            }
        }

        /// <summary>
        /// This returns the three stored offsets unconditionally.
        /// </summary>
        internal bool TryGetEmitterGridCenter(out double along, out double lateral, out double height)
        {
            along = _emitterGridAlong;
            lateral = _emitterGridLateral;
            height = _emitterGridHeight;
            return true;
        }

        internal bool TryGetEmitterGridAxes(out Vector3d alongAxis, out Vector3d lateralAxis)
        {
            return TryGetEmitterGridFrame(out _, out alongAxis, out lateralAxis, out _, out _, out _);
        }

        /// <summary>
        /// The along offset uses the same margin as SetEmitterGridAlong. The height offset is
        /// limited by half the domain height minus that same margin, not by the grid's size.
        /// </summary>
        private void ClampEmitterGridAlongHeight(ref double along, ref double height)
        {
            if (!TryGetSimulationCylinder(out _, out var radius, out var minZ, out var maxZ))
            {
                return;
            }

            double margin = Math.Min(3.0 * GetMetersToDocScale(), radius * 0.5);
            double alongLimit = Math.Max(0.0, radius - margin);
            along = Math.Clamp(along, -alongLimit, alongLimit);
            double heightLimit = Math.Max(0.0, (maxZ - minZ) * 0.5 - margin);
            height = Math.Clamp(height, -heightLimit, heightLimit);
        }

        /// <summary>
        /// The ranges are cleared first, so every early return leaves them empty and matching the
        /// empty array.
        /// </summary>
        private float[] BuildSeedPositions(out int seedCount)
        {
            seedCount = 0;
            _emitterParticleRanges.Clear();
            if (!EnsureEmitterGrid() ||
                !TryGetEmitterGridFrame(
                    out var frameCenter,
                    out var alongAxis,
                    out var lateralAxis,
                    out var radius,
                    out var minZ,
                    out var maxZ))
            {
                return Array.Empty<float>();
            }

            if (_emitters.Count == 0)
            {
                return Array.Empty<float>();
            }

            // Integer division gives each emitter an equal share, with at least one dot each.
            // Every emitter contributes, whatever its Visible flag.
            int dotsPerEmitter = Math.Max(1, EmitterMaxTotalDots / _emitters.Count);
            var points = new List<Point3d>();
            foreach (var emitter in _emitters)
            {
                int start = points.Count;
                var dots = BuildGridDotPositions(
                    emitter,
                    frameCenter,
                    alongAxis,
                    lateralAxis,
                    radius,
                    minZ,
                    maxZ,
                    dotsPerEmitter,
                    out _,
                    out _,
                    out _);
                points.AddRange(dots);
                // The start and count are point indices into the seed list, not float offsets.
                // Multiply by 3 to reach the array.
                _emitterParticleRanges.Add((emitter.Id, start, dots.Count));
            }

            if (points.Count == 0)
            {
                return Array.Empty<float>();
            }

            // Points are stored interleaved as x,y,z and narrowed to float. seedCount equals the
            // array length divided by 3.
            var seeds = new float[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                seeds[i * 3] = (float)point.X;
                seeds[i * 3 + 1] = (float)point.Y;
                seeds[i * 3 + 2] = (float)point.Z;
            }

            seedCount = points.Count;
            return seeds;
        }

        private List<Point3d> BuildGridDotPositions(
            EmitterGrid grid,
            Point3d frameCenter,
            Vector3d along,
            Vector3d lateral,
            double radius,
            double minZ,
            double maxZ,
            int maxTotalDots,
            out Point3d gridCenter,
            out double halfWidth,
            out double halfHeight)
        {
            // The grid centre is the frame centre shifted by the emitter's along, lateral and
            // height offsets.
            gridCenter = frameCenter + along * grid.Along + lateral * grid.Lateral + Vector3d.ZAxis * grid.Height;
            halfWidth = 0.0;
            halfHeight = 0.0;
            var dots = new List<Point3d>();

            double spacing = EmitterGridSpacing.CurrentValue * GetMetersToDocScale();
            // The negated comparison also rejects NaN spacing. halfWidth and halfHeight then stay
            // 0.
            if (!(spacing > 0.0))
            {
                return dots;
            }

            double width = EmitterGridWidthDoc(grid, radius);
            // This height is the plain percentage of the domain height, without the 2 m floor that
            // EmitterGridWidthDoc applies to the width.
            double height = Math.Clamp(grid.HeightPercent, 0.0, 100.0) * 0.01 * Math.Max(0.0, maxZ - minZ);
            // The counts are computed as long so a tiny spacing cannot overflow the product. Over
            // budget, the spacing grows by the square root of the excess. Example: width 100,
            // height 50, spacing 1 gives 101×51=5151. A budget of 1000 scales the spacing by
            // √5.151≈2.27, giving 45×23=1035 dots, so the result can land slightly above the
            // budget.
            long columns = (long)Math.Floor(width / spacing) + 1L;
            long rows = (long)Math.Floor(height / spacing) + 1L;
            if (columns * rows > maxTotalDots)
            {
                spacing *= Math.Sqrt((double)(columns * rows) / maxTotalDots);
            }

            // Each axis is capped at 1000 and floored at 1, so the lattice always has at least one
            // dot before clipping.
            int columnCount = Math.Clamp((int)Math.Floor(width / spacing) + 1, 1, 1000);
            int rowCount = Math.Clamp((int)Math.Floor(height / spacing) + 1, 1, 1000);
            // The half extents come from the lattice actually laid out, so the dots sit
            // symmetrically about gridCenter.
            halfWidth = (columnCount - 1) * spacing * 0.5;
            halfHeight = (rowCount - 1) * spacing * 0.5;

            var keyedDots = new List<(ulong Key, Point3d Point)>();
            for (int column = 0; column < columnCount; column++)
            {
                double offset = -halfWidth + column * spacing;
                double lateralPosition = grid.Lateral + offset;
                // Whole columns whose horizontal distance from the cylinder axis exceeds the
                // radius are dropped. The rows below drop only dots outside the domain's Z range.
                if (Math.Sqrt(grid.Along * grid.Along + lateralPosition * lateralPosition) > radius)
                {
                    continue;
                }

                for (int row = 0; row < rowCount; row++)
                {
                    double rise = -halfHeight + row * spacing;
                    var point = gridCenter + lateral * offset + Vector3d.ZAxis * rise;
                    if (point.Z < minZ || point.Z > maxZ)
                    {
                        continue;
                    }

                    // The upper 32 bits hold a scrambled hash of the cell, and the lower 32 bits
                    // its linear index. Sorting by this key gives an order that looks random but
                    // repeats for the same column and row counts, with ties broken by the index.
                    ulong key = (ulong)ScrambleCellKey(column, row) << 32 | (uint)(column * rowCount + row);
                    keyedDots.Add((key, point));
                }
            }

            keyedDots.Sort((x, y) => x.Key.CompareTo(y.Key));
            foreach (var keyedDot in keyedDots)
            {
                dots.Add(keyedDot.Point);
            }

            return dots;
        }

        /// <summary>
        /// The column and row are mixed with multiplies, XORs and unsigned right shifts
        /// (&gt;&gt;&gt;). Integer overflow wraps, since the arithmetic is unchecked.
        /// </summary>
        private static uint ScrambleCellKey(int column, int row)
        {
            int hash = column * 73856093 ^ row * 19349663;
            hash = (hash ^ (hash >>> 16)) * 2146121005;
            hash = (hash ^ (hash >>> 15)) * -2073254261;
            return (uint)(hash ^ (hash >>> 16));
        }

        /// <summary>
        /// The wind direction is snapped to the nearest quarter turn to pick a face of the domain
        /// box. Every automatic emitter object then gets that face's rectangle as its new geometry.
        /// The method returns true if any replacement succeeded.
        /// </summary>
        private bool ReplaceAutoEmittersOnDomainFace(
            IReadOnlyList<Guid> autoEmitterIds,
            double directionDegrees)
        {
            if (autoEmitterIds == null || autoEmitterIds.Count == 0)
            {
                return false;
            }

            if (SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
            {
                return false;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return false;
            }

            var corners = SimulationDomain.GetCorners();
            // The direction is rounded to a quarter index. 44° gives 0, 46° gives 1, and a
            // normalized 350° gives round(3.89)=4, which the % 4 wraps to 0.
            int directionIndex =
                (int)Math.Round(NormalizeAngleDegrees(directionDegrees) / 90.0) % 4;

            Plane facePlane;
            Point3d a;
            Point3d b;

            // With Rhino's corner order, these cases pick the box face at largest Y (0), largest X
            // (1), smallest Y (2) and smallest X (default). Each plane's normal points into the
            // box.
            switch (directionIndex)
            {
                case 0:
                    facePlane = new Plane(corners[3], -Vector3d.YAxis);
                    a = corners[3];
                    b = corners[6];
                    break;

                case 1:
                    facePlane = new Plane(corners[1], -Vector3d.XAxis);
                    a = corners[1];
                    b = corners[6];
                    break;

                case 2:
                    facePlane = new Plane(corners[0], Vector3d.YAxis);
                    a = corners[0];
                    b = corners[5];
                    break;

                default:
                    facePlane = new Plane(corners[0], Vector3d.XAxis);
                    a = corners[0];
                    b = corners[7];
                    break;
            }

            var emitter = new Rectangle3d(facePlane, a, b);
            if (!emitter.IsValid)
            {
                return false;
            }

            var polyline = emitter.ToPolyline();
            // The flag is raised only while the replacements run, and the finally block lowers it
            // even if a Replace call throws.
            _isApplyingAutomaticEmitterEdit = true;
            try
            {
                bool replaced = false;
                foreach (var id in autoEmitterIds)
                {
                    replaced |= doc.Objects.Replace(id, polyline);
                }

                return replaced;
            }
            finally
            {
                _isApplyingAutomaticEmitterEdit = false;
            }
        }

        /// <summary>
        /// This overwrites both the ordered id list and the rectangle map, then resyncs the primary
        /// emitter state from them.
        /// </summary>
        private void ApplyEmitterLayout(
            IReadOnlyList<Guid> orderedIds,
            IReadOnlyDictionary<Guid, Rectangle3d> emitterRects)
        {
            _emitterIds.Clear();
            for (int i = 0; i < orderedIds.Count; i++)
            {
                _emitterIds.Add(orderedIds[i]);
            }

            _emitterRects.Clear();
            foreach (var kvp in emitterRects)
            {
                _emitterRects[kvp.Key] = kvp.Value;
            }

            SyncPrimaryEmitterState();
        }

        /// <summary>
        /// The comparison is order-sensitive: the same ids in a different order count as a changed
        /// layout. Rectangles are compared within ZeroTolerance, and an id missing from either map
        /// counts as a difference.
        /// </summary>
        private bool HaveSameEmitterLayout(
            IReadOnlyList<Guid> nextIds,
            IReadOnlyDictionary<Guid, Rectangle3d> nextRects)
        {
            if (_emitterIds.Count != nextIds.Count || _emitterRects.Count != nextRects.Count)
            {
                return false;
            }

            for (int i = 0; i < nextIds.Count; i++)
            {
                var id = nextIds[i];
                if (_emitterIds[i] != id)
                {
                    return false;
                }

                if (!_emitterRects.TryGetValue(id, out var existingRect) ||
                    !nextRects.TryGetValue(id, out var newRect))
                {
                    return false;
                }

                if (!existingRect.EpsilonEquals(newRect, RhinoMath.ZeroTolerance))
                {
                    return false;
                }
            }

            return true;
        }

        private List<Rectangle3d> GetResolvedEmitterRectangles()
        {
            // Results follow _emitterIds order, and ids without a valid rectangle are skipped. The
            // count can therefore be lower than the id count.
            var ids = new List<Guid>(_emitterIds);
            var rects = new List<Rectangle3d>(ids.Count);
            foreach (var id in ids)
            {
                if (_emitterRects.TryGetValue(id, out var rect) && rect.IsValid)
                {
                    rects.Add(rect);
                }
            }

            return rects;
        }

        /// <summary>
        /// Existing valid rectangles from the document are enough. Otherwise an automatic emitter
        /// is created on the largest-Y face (the same face as direction index 0), tagged with the
        /// automatic user string, and registered through SetEmitterObjects. The method returns true
        /// only if that call reports at least one object.
        /// </summary>
        private bool EnsureEmitterSelection()
        {
            RefreshEmitterRectangles();
            var rects = GetResolvedEmitterRectangles();
            if (rects.Count > 0)
            {
                return true;
            }

            if (SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
            {
                return false;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return false;
            }

            var corners = SimulationDomain.GetCorners();
            var emitter = new Rectangle3d(
                new Plane(corners[3], -Vector3d.YAxis),
                corners[3],
                corners[6]);
            if (!emitter.IsValid)
            {
                return false;
            }

            var simLayer = SyrarixLayers.EnsureLayer(
                doc,
                "syrarix::Analysis::Wind::Simulation Objects",
                Color.White);
            var attributes = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = Color.White,
                LayerIndex = simLayer.Index,
                Name = "syrarix wind emitter"
            };
            attributes.SetUserString(AutomaticEmitterUserStringKey, "auto");
            var id = doc.Objects.AddPolyline(emitter.ToPolyline(), attributes);
            if (id == Guid.Empty)
            {
                return false;
            }

            return SetEmitterObjects(new[] { id }, false, false, true) > 0;
        }

        internal bool TryGetWindValueLabelAtUV(
            AnalysisMesh analysisMesh,
            float u,
            float v,
            out int probeIndex,
            out string label)
        {
            // On any failure, the label stays "N/A" and probeIndex is −1.
            label = "N/A";
            if (analysisMesh == null ||
                !TryGetAnalysisSurfaceState(analysisMesh.Id, out var state) ||
                !TryMapUvToProbeIndex(state, u, v, out probeIndex, false))
            {
                probeIndex = -1;
                return false;
            }

            return TryGetWindValueLabelAtProbeIndex(probeIndex, out label);
        }

        internal bool TryGetWindValueLabelAtWorldPoint(
            Point3d worldPoint,
            out int probeIndex,
            out string label)
        {
            probeIndex = -1;
            label = "N/A";
            // TryEnter does not wait. While the solver holds the lock, the query fails at once
            // instead of blocking.
            if (!worldPoint.IsValid || !Monitor.TryEnter(_solverLock))
            {
                return false;
            }

            try
            {
                if (_gridWidth <= 0 || _gridHeight <= 0 || _probePositionsWorld == null)
                {
                    return false;
                }

                var queryPoint = ToScenePoint(worldPoint);
                // The scan is bounded by both the grid size and the buffer length, so a shorter
                // buffer is never read past its end.
                int probeCount = Math.Min(_gridWidth * _gridHeight, _probePositionsWorld.Length / 3);
                double bestDistance = double.MaxValue;
                for (int candidate = 0; candidate < probeCount; candidate++)
                {
                    // A null mask admits every probe. With a mask, indices beyond its length are
                    // skipped.
                    if (_surfaceRasterProbeMask != null &&
                        (candidate >= _surfaceRasterProbeMask.Length || !_surfaceRasterProbeMask[candidate]))
                    {
                        continue;
                    }

                    int idx = candidate * 3;
                    double dx = _probePositionsWorld[idx] - queryPoint.X;
                    double dy = _probePositionsWorld[idx + 1] - queryPoint.Y;
                    double dz = _probePositionsWorld[idx + 2] - queryPoint.Z;
                    double distSquared = dx * dx + dy * dy + dz * dz;
                    if (distSquared < bestDistance)
                    {
                        probeIndex = candidate;
                        bestDistance = distSquared;
                    }
                }

                if (probeIndex < 0)
                {
                    return false;
                }

                // bestDistance holds a squared distance, so it is compared against the square of
                // the threshold. Example: a threshold of max(2×1.5, 0.01)=3 rejects any best
                // squared distance above 9.
                double maxDistance = Math.Max(
                    GetCurrentWindCellSizeUnits() * DomainAnalysisMeshOffsetMeters,
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.0);
                if (bestDistance > maxDistance * maxDistance)
                {
                    probeIndex = -1;
                    return false;
                }

                label = LookupWindValueLabelAtProbeIndexLocked(probeIndex);
                return true;
            }
            finally
            {
                Monitor.Exit(_solverLock);
            }
        }

        /// <summary>
        /// A missing buffer or an out-of-range index returns false. Otherwise only the status
        /// values 2 and 3 return true.
        /// </summary>
        private bool IsSolidOrEnclosedProbe(int index)
        {
            if (_probeDomainStatusBuffer == null ||
                index < 0 ||
                index >= _probeDomainStatusBuffer.Length)
            {
                return false;
            }

            byte status = _probeDomainStatusBuffer[index];
            return status == 2 || status == 3;
        }

        private string GetExcludedProbeLabel(int index)
        {
            return IsSolidOrEnclosedProbe(index)
                ? SolidCellLabel
                : ExcludedFromAnalysisLabel;
        }

        /// <summary>
        /// A label is produced only when the buffer was computed for exactly the currently
        /// requested variant (ordinal match) and the value is finite. The format then depends on
        /// the variant: UTCI formatting, a comfort label, a speed-up such as "1.25x", or otherwise
        /// "m/s".
        /// </summary>
        private bool TryGetStatsFieldValueLabelLocked(int index, out string label)
        {
            label = string.Empty;
            if (_statsFieldBuffer == null || index < 0 || index >= _statsFieldBuffer.Length)
            {
                return false;
            }

            var semanticVariantKey = GetRequestedStatisticsVariantKey();
            if (string.IsNullOrEmpty(semanticVariantKey) ||
                string.IsNullOrEmpty(_statsFieldVariantKey) ||
                !string.Equals(_statsFieldVariantKey, semanticVariantKey, StringComparison.Ordinal))
            {
                return false;
            }

            float statValue = _statsFieldBuffer[index];
            if (float.IsNaN(statValue) || float.IsInfinity(statValue))
            {
                return false;
            }

            if (string.Equals(_statsFieldVariantKey, UtciStatisticsVariantKey, StringComparison.Ordinal))
            {
                label = FormatUtciValueLabel(statValue, index);
                return true;
            }

            if (string.Equals(_statsFieldVariantKey, ComfortStatisticsVariantKey, StringComparison.Ordinal))
            {
                // With no displayed frame, the per-probe assessment label is tried first. If it
                // fails, the stored value is mapped to a comfort bucket.
                if (_displayedFrame == null && TryGetComfortValueLabel(index, out label))
                {
                    return true;
                }

                int bucket = GetComfortBucketIndex(statValue);
                label = FormatComfortBucket(bucket);
                return true;
            }

            if (string.Equals(_statsFieldVariantKey, SpeedupStatisticsVariantKey, StringComparison.Ordinal))
            {
                label = $"{statValue:0.00}x";
                return true;
            }

            label = $"{statValue:0.00} m/s";
            return true;
        }

        /// <summary>
        /// The index is checked only against ProbeCategories. The other assessment arrays are read
        /// with the same index.
        /// </summary>
        private bool TryGetComfortValueLabel(int index, out string label)
        {
            label = string.Empty;
            var assessment = GetActiveAssessment();
            if (assessment == null || index < 0 || index >= assessment.ProbeCategories.Length)
            {
                return false;
            }

            // The safety display shows the safety category and its exceedance, using format P3
            // (percent with three decimals).
            if (IsNenSafetyDisplay)
            {
                label = $"{FormatSafetyCategory(assessment.SafetyCategories[index])} " +
                        $"(P₁₅ = {assessment.SafetyExceedance[index]:P3})";
                return true;
            }

            var category = assessment.ProbeCategories[index];
            string categoryLabel = FormatComfortCategory(category);
            if (category == ComfortCategory.Unsafe)
            {
                float safetyExceedance = assessment.SafetyExceedance[index];
                label = $"{categoryLabel} (P₁₅ = {safetyExceedance:P3})";
                return true;
            }

            float exceedance = assessment.ExceedanceProbabilities[index];
            if (GetActiveStandard() == ComfortStandard.NEN8100)
            {
                label = $"{categoryLabel} (P = {exceedance:P1})";
                // If SafetyCategories is null, the null-conditional comparison is false and no
                // limited-risk suffix is added.
                if (assessment.SafetyCategories?[index] == WindSafetyCategory.LimitedRisk)
                {
                    label += $"; Limited risk (P₁₅ = {assessment.SafetyExceedance[index]:P3})";
                }
            }
            else
            {
                // Outside NEN 8100, the exceedance probability is shown as hours per 8760-hour
                // year. For example, 0.05 gives 438 h.
                int hours = (int)Math.Round(exceedance * 8760f);
                label = $"{categoryLabel} (exceeded by {hours} h)";
            }

            return true;
        }

        internal bool TryGetWindValueLabelAtProbeIndex(int index, out string label)
        {
            label = "N/A";

            // A negative index is rejected before any attempt to take the lock.
            if (index < 0)
            {
                return false;
            }

            // This is non-blocking like the world-point lookup. A busy solver yields false with
            // the label still "N/A".
            if (!Monitor.TryEnter(_solverLock))
            {
                return false;
            }

            try
            {
                label = LookupWindValueLabelAtProbeIndexLocked(index);
                return true;
            }
            finally
            {
                Monitor.Exit(_solverLock);
            }
        }
    }
}
