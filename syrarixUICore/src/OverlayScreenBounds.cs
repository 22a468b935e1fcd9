/*
 * Computes screen rectangles for overlays and docked views across several monitors, working from
 * the virtual desktop, per-monitor bounds and working areas (a monitor minus its taskbar or app
 * bar). ResolveViewportDockBounds is the main path. It asks LooksLikeVirtualDesktopSpan whether
 * native dock bounds stretch over the whole desktop, swaps in the view's own rectangle when they
 * do or when native bounds are tiny, and then clamps the result through
 * ClampPhysicalToContainingWorkingArea. Span detection reuses CoversTaskbarBand, which splits each
 * monitor into four edge strips outside its working area. Integer (physical pixel) and float
 * overloads share logic through ToRectF, and the class holds no state beyond constants.
 */
using System.Drawing;

namespace syrarix.UI.Core
{
    /// <summary>
    /// Multi-monitor overlay geometry helpers.
    /// </summary>
    public static class OverlayScreenBounds
    {
        /// <summary>Pixel tolerance when comparing overlay bounds with the virtual desktop.</summary>
        public const int SpanTolerancePixels = 8;

        /// <summary>Minimum size of a work-area gap (taskbar / app bar) that counts as a band.</summary>
        public const int TaskbarMinBandPixels = 8;

        /// <summary>Minimum intersection with the virtual desktop to treat native dock as a span stub.</summary>
        public const double SpanAreaRatio = 0.9;

        /// <summary>
        /// Desktop-overlay anchor: <b>union of per-monitor <c>WorkingArea</c> rectangles</b>.
        /// Falls back to the virtual screen when the union is empty.
        /// </summary>
        public static RectangleF DesktopOverlayBounds(RectangleF virtualScreen, IReadOnlyList<RectangleF> workingAreas)
        {
            // Union skips degenerate entries, so one valid working area is enough to anchor the
            // overlay; the virtual screen is used only when every entry is under a pixel wide or
            // tall, or the list is null or empty.
            RectangleF work = Union(workingAreas);
            if (work.Width >= 1f && work.Height >= 1f)
                return work;

            return virtualScreen;
        }

        /// <summary>
        /// Physical pixel rectangle for docking. Replaces spanning or empty native bounds with the
        /// view's screen rectangle, then clamps the result to the containing working area.
        /// </summary>
        public static Rectangle ResolveViewportDockBounds(
            Rectangle nativeDockBounds,
            Rectangle viewScreenRectangle,
            IReadOnlyList<Rectangle> workingAreas,
            Rectangle virtualScreen)
        {
            // Native bounds are kept unless one of the two replacements below applies.
            Rectangle resolved = nativeDockBounds;

            // Replacing a desktop-wide span needs a view rectangle of at least 32x32; for example,
            // native bounds 0,0,3840,1080 on a 3840x1080 virtual screen with view rectangle
            // 1920,0,1920,1040 resolve to the view rectangle. A span with a smaller view rectangle
            // falls to the next branch, which keeps the span because it is not small, and only the
            // clamp then trims it.
            if (LooksLikeVirtualDesktopSpan(nativeDockBounds, virtualScreen, workingAreas)
                && !viewScreenRectangle.IsEmpty
                && viewScreenRectangle.Width >= 32
                && viewScreenRectangle.Height >= 32)
            {
                resolved = viewScreenRectangle;
            }
            else if (nativeDockBounds.IsEmpty
                      || nativeDockBounds.Width < 32
                      || nativeDockBounds.Height < 32)
            {
                // Native bounds that are empty or under 32 pixels on either side are replaced by
                // any non-empty view rectangle, with no minimum size required here.
                if (!viewScreenRectangle.IsEmpty)
                    resolved = viewScreenRectangle;
            }

            // Clamping runs on every path, so when working areas are given, even an unchanged
            // native rectangle ends up limited to a single working area.
            return ClampPhysicalToContainingWorkingArea(resolved, workingAreas);
        }

        /// <summary>
        /// Reports whether bounds cover the virtual desktop closely enough to be a full-desktop
        /// stub rather than a real view rectangle. Virtual screens under 32 pixels on a side never
        /// count.
        /// </summary>
        public static bool LooksLikeVirtualDesktopSpan(
            Rectangle bounds,
            Rectangle virtualScreen,
            IReadOnlyList<Rectangle>? workingAreas = null,
            int tolerance = SpanTolerancePixels)
        {
            if (bounds.IsEmpty || virtualScreen.Width < 32 || virtualScreen.Height < 32)
                return false;

            // Fast path: every measure is within tolerance of the virtual screen, e.g.
            // 2,0,3836,1080 against 0,0,3840,1080 with a tolerance of 8.
            if (Math.Abs(bounds.Left - virtualScreen.Left) <= tolerance
                && Math.Abs(bounds.Top - virtualScreen.Top) <= tolerance
                && Math.Abs(bounds.Width - virtualScreen.Width) <= tolerance
                && Math.Abs(bounds.Height - virtualScreen.Height) <= tolerance)
                return true;

            // Areas are computed in double so that width times height of a large desktop cannot
            // overflow int.
            double virtualArea = Math.Max(0, virtualScreen.Width) * (double)Math.Max(0, virtualScreen.Height);
            if (virtualArea <= 0)
                return false;

            Rectangle inter = Rectangle.Intersect(bounds, virtualScreen);
            double overlapArea = Math.Max(0, inter.Width) * (double)Math.Max(0, inter.Height);
            // Anything covering less than SpanAreaRatio of the desktop counts as a normal window;
            // for example, bounds 0,0,3840,1060 on a 3840x1080 desktop cover about 98% and go on
            // to the next test.
            if (overlapArea < SpanAreaRatio * virtualArea)
                return false;

            // Without working areas, near-full height stands in for the band test.
            if (workingAreas == null || workingAreas.Count == 0)
                return bounds.Height >= virtualScreen.Height - tolerance;

            // The whole virtual screen is treated as one monitor and the union of working areas as
            // its work area, so only gaps along the outer edges of that union count as taskbar
            // bands. Continuing the example, a union of 0,0,3840,1040 leaves a 40-pixel bottom
            // band, and bounds reaching down to 1060 overlap it by 20 rows across the full width,
            // so the result is true.
            return CoversTaskbarBand(
                ToRectF(bounds),
                new[] { ToRectF(virtualScreen) },
                new[] { ToRectF(Union(workingAreas)) });
        }

        /// <summary>
        /// Clamps a physical (Screen-space) rect to the working area that
        /// contains its center (falling back to the nearest work area).
        /// </summary>
        public static Rectangle ClampPhysicalToContainingWorkingArea(
            Rectangle physical,
            IReadOnlyList<Rectangle> workingAreas)
        {
            // Empty input or a missing list of working areas leaves the rectangle as it is.
            if (physical.IsEmpty || workingAreas == null || workingAreas.Count == 0)
                return physical;

            // The area is chosen by the rectangle's center alone, so a window lying mostly on one
            // monitor but centered on another is clamped to the other.
            Rectangle work = FindContainingOrNearest(physical, workingAreas);
            Rectangle clamped = Rectangle.Intersect(physical, work);
            // When Intersect finds no overlap it returns Rectangle.Empty, and the whole chosen
            // working area is returned instead.
            return clamped.IsEmpty ? work : clamped;
        }

        /// <summary>
        /// Float counterpart that clamps against the union of all working areas rather than a
        /// single area, so a rect spanning two monitors keeps both parts plus any gap that the
        /// union's bounding box takes in.
        /// </summary>
        public static RectangleF ClampToWorkingAreas(RectangleF bounds, IReadOnlyList<RectangleF> workingAreas)
        {
            RectangleF work = Union(workingAreas);
            // A degenerate union leaves nothing to clamp against, so the input is returned.
            if (work.Width < 1f || work.Height < 1f)
                return bounds;

            RectangleF clamped = RectangleF.Intersect(bounds, work);
            // Bounds with less than a pixel of overlap snap to the whole union.
            if (clamped.Width < 1f || clamped.Height < 1f)
                return work;

            return clamped;
        }

        /// <summary>
        /// Divides every component by the scale; at 1.5, physical 1920x1080 at 0,0 becomes
        /// 1280x720. Zero, negative, NaN or infinite scales are treated as 1.0, which leaves the
        /// values unchanged.
        /// </summary>
        public static RectangleF PhysicalToDip(Rectangle physical, double dipScale)
        {
            if (dipScale <= 0 || double.IsNaN(dipScale) || double.IsInfinity(dipScale))
                dipScale = 1.0;

            return new RectangleF(
                (float)(physical.X / dipScale),
                (float)(physical.Y / dipScale),
                (float)(physical.Width / dipScale),
                (float)(physical.Height / dipScale));
        }

        /// <summary>
        /// Bounding box of the rectangles, ignoring any under one pixel wide or tall. The first
        /// entry seeds the result even when it is degenerate and is replaced by the next valid
        /// entry, so [Empty, A, B] yields A∪B, while a list of only degenerate entries returns the
        /// first one unchanged.
        /// </summary>
        public static RectangleF Union(IReadOnlyList<RectangleF> rects)
        {
            if (rects == null || rects.Count == 0)
                return RectangleF.Empty;

            RectangleF u = rects[0];
            for (int i = 1; i < rects.Count; i++)
            {
                if (rects[i].Width < 1f || rects[i].Height < 1f)
                    continue;
                u = u.Width < 1f || u.Height < 1f
                    ? rects[i]
                    : RectangleF.Union(u, rects[i]);
            }

            return u;
        }

        /// <summary>
        /// Integer version with the same seeding, but it skips only entries equal to
        /// Rectangle.Empty (all four fields zero), not every rectangle under a pixel in size.
        /// </summary>
        public static Rectangle Union(IReadOnlyList<Rectangle> rects)
        {
            if (rects == null || rects.Count == 0)
                return Rectangle.Empty;

            Rectangle u = rects[0];
            for (int i = 1; i < rects.Count; i++)
            {
                if (rects[i].IsEmpty)
                    continue;
                u = u.IsEmpty ? rects[i] : Rectangle.Union(u, rects[i]);
            }

            return u;
        }

        /// <summary>
        /// True when the overlay rect overlaps any monitor's taskbar band (full monitor minus
        /// its working area on that edge). False when the overlay is strictly
        /// inside the combined working rects.
        /// </summary>
        public static bool CoversTaskbarBand(
            RectangleF overlay,
            IReadOnlyList<RectangleF> monitorBounds,
            IReadOnlyList<RectangleF> workingAreas,
            float minBand = TaskbarMinBandPixels)
        {
            // Overlays under a pixel on either side never cover a band.
            if (overlay.Width < 1f || overlay.Height < 1f)
                return false;

            if (monitorBounds == null || monitorBounds.Count == 0)
                return false;

            for (int i = 0; i < monitorBounds.Count; i++)
            {
                RectangleF monitor = monitorBounds[i];
                // Working areas pair with monitors by index. A monitor without a matching working
                // area is compared with itself, which makes all four of its bands zero-thick, so
                // it can never report a band.
                RectangleF work = i < (workingAreas?.Count ?? 0) ? workingAreas![i] : monitor;

                if (OverlapsBand(overlay, monitor, work, minBand))
                    return true;
            }

            return false;
        }

        public static bool CoversTaskbarBand(
            Rectangle overlay,
            IReadOnlyList<Rectangle> monitorBounds,
            IReadOnlyList<Rectangle> workingAreas,
            float minBand = TaskbarMinBandPixels)
        {
            // Converts to float and delegates; null or empty lists become empty arrays, which the
            // float overload treats as no monitors or no working areas.
            return CoversTaskbarBand(
                ToRectF(overlay),
                ToRectF(monitorBounds),
                ToRectF(workingAreas),
                minBand);
        }

        /// <summary>
        /// Each band spans the full monitor along one edge and reaches to the matching working-area
        /// edge; where the working area touches the monitor edge the band has zero thickness and
        /// TryOverlap rejects it. Bands are checked bottom, top, left, right, and the first hit
        /// wins.
        /// </summary>
        private static bool OverlapsBand(RectangleF overlay, RectangleF monitor, RectangleF work, float minBand)
        {
            // Bottom band below the working-area bottom edge.
            if (TryOverlap(overlay, RectangleF.FromLTRB(monitor.Left, work.Bottom, monitor.Right, monitor.Bottom), minBand))
                return true;

            // Top band above the working-area top edge.
            if (TryOverlap(overlay, RectangleF.FromLTRB(monitor.Left, monitor.Top, monitor.Right, work.Top), minBand))
                return true;

            // Left band (vertical taskbar).
            if (TryOverlap(overlay, RectangleF.FromLTRB(monitor.Left, monitor.Top, work.Left, monitor.Bottom), minBand))
                return true;

            // Right band (vertical taskbar).
            if (TryOverlap(overlay, RectangleF.FromLTRB(work.Right, monitor.Top, monitor.Right, monitor.Bottom), minBand))
                return true;

            return false;
        }

        private static bool TryOverlap(RectangleF overlay, RectangleF band, float minBand)
        {
            // A band that is small in both directions is skipped before intersecting.
            if (band.Width < minBand && band.Height < minBand)
                return false;

            // No overlap gives an empty rectangle, so anything under one pixel in either direction
            // is treated as no contact.
            RectangleF inter = RectangleF.Intersect(overlay, band);
            if (inter.Width < 1f || inter.Height < 1f)
                return false;

            // Contact must reach minBand in at least one direction: an overlay dipping 3 pixels
            // into a 40-pixel bottom band across a 1920-pixel width intersects as 1920x3 and
            // counts, while a 5x5 corner touch does not.
            return inter.Width >= minBand || inter.Height >= minBand;
        }

        /// <summary>Returns the rect containing <paramref name="physical"/>'s center; otherwise the nearest one by Euclidean center distance.</summary>
        private static Rectangle FindContainingOrNearest(Rectangle physical, IReadOnlyList<Rectangle> workingAreas)
        {
            // Centers use at least one pixel of size, so zero-width or zero-height rects center on
            // their left or top edge.
            int cx = physical.Left + Math.Max(physical.Width, 1) / 2;
            int cy = physical.Top + Math.Max(physical.Height, 1) / 2;

            foreach (Rectangle w in workingAreas)
            {
                // Contains includes the left and top edges but not the right and bottom ones, so a
                // center exactly on a shared border goes to the area that starts there; empty
                // areas are skipped in this pass.
                if (!w.IsEmpty && w.Contains(cx, cy))
                    return w;
            }

            // When no area contains the center, the nearest one is picked by squared distance
            // between centers, and ties keep the earlier index.
            Rectangle best = workingAreas[0];
            long bestDistSq = DistanceSquared(cx, cy, best);
            for (int i = 1; i < workingAreas.Count; i++)
            {
                long d = DistanceSquared(cx, cy, workingAreas[i]);
                if (d < bestDistSq)
                {
                    best = workingAreas[i];
                    bestDistSq = d;
                }
            }

            return best;
        }

        private static long DistanceSquared(int x, int y, Rectangle rect)
        {
            int rcx = rect.Left + Math.Max(rect.Width, 1) / 2;
            int rcy = rect.Top + Math.Max(rect.Height, 1) / 2;
            // Differences are widened to long before squaring so that large coordinates cannot
            // overflow int.
            long dx = x - rcx;
            long dy = y - rcy;
            return dx * dx + dy * dy;
        }

        private static RectangleF ToRectF(Rectangle r)
            => new RectangleF(r.X, r.Y, r.Width, r.Height);

        private static RectangleF[] ToRectF(IReadOnlyList<Rectangle> rects)
        {
            if (rects == null || rects.Count == 0)
                return Array.Empty<RectangleF>();
            var arr = new RectangleF[rects.Count];
            for (int i = 0; i < rects.Count; i++)
                arr[i] = ToRectF(rects[i]);
            return arr;
        }
    }
}
