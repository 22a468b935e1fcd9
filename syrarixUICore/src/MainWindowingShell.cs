/*
 * Lays out a root area in which one main content control fills the space left by up to two
 * full-width dock strips, one at the top and one at the bottom. Each strip is a DockHostPanel that
 * is created on the first dock at its edge and removed when its last area is extracted.
 * ResolveStripRects turns host thicknesses and any reserved preview edge into strip rectangles,
 * and Measure, Arrange, GetStripLocalRect and ResolveDrop all go through it. During a drag,
 * callers use ResolveDrop, SetEdgePreview and SetDropZoneHintsVisible, then CommitDock or
 * ExtractArea; each change raises Changed and requests layout. When a strip is released, the main
 * content animates from its previous bounds through UpdateAnimation, with gradient distortion
 * paused until the animation ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SkiaSharp;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// Root layout: optional strips (up to two, one per host at one edge) + main content fills the rest.
/// </summary>
public sealed class MainWindowingShell : Panel
{
    /// <summary>
    /// Smallest strip thickness that is enforced, unless 70% of the shell height is smaller.
    /// </summary>
    public const float MinStripSize = 120f;
    /// <summary>
    /// Preview strip thickness as a share of shell height when no thickness is reserved; a 600 px
    /// shell gives 192.
    /// </summary>
    public const float DefaultStripFraction = 0.32f;
    /// <summary>Fraction of shell height for main-edge insert hints.</summary>
    public const float MainEdgeZoneFraction = 0.12f;
    /// <summary>
    /// Space between a strip and the main content; ResolveStripRects counts it twice when both
    /// strips exist.
    /// </summary>
    public const float InterfaceGap = 6f;
    public const float InterfaceCornerRadius = 6f;
    /// <summary>
    /// Progress advances by deltaTime divided by this value, so a full transition takes this many
    /// deltaTime units.
    /// </summary>
    private const float ContentLayoutAnimationDuration = 0.22f;

    private readonly Control _mainContent;
    private DockHostPanel? _topDockHost;
    private DockHostPanel? _bottomDockHost;
    /// <summary>
    /// Preview state reserves strip space at an edge that has no areas; a thickness of 0 means the
    /// default fraction is used.
    /// </summary>
    private PlaceholderDock _previewEdge = PlaceholderDock.Bottom;
    private bool _previewActive;
    private float _previewThickness;
    /// <summary>
    /// Cached corner flags let UpdateMainContentInterfaceCorners skip reassigning CornerRadii when
    /// nothing changed.
    /// </summary>
    private bool _mainContentRoundsTop;
    private bool _mainContentRoundsBottom;
    private RectangleF _contentLayoutAnimationFrom;
    /// <summary>
    /// Progress stays at 1 while idle and runs from 0 to 1 during a content transition.
    /// </summary>
    private float _contentLayoutAnimationProgress = 1f;
    private bool _contentLayoutAnimating;
    private bool _dropZoneHintsVisible;
    private DockDropTarget _dropZonePreview = DockDropTarget.None;
    /// <summary>
    /// Records whether this shell turned distortion off, so restoring only re-enables what it
    /// disabled.
    /// </summary>
    private bool _pausedContentGradientDistortion;

    public MainWindowingShell(Control mainContent)
    {
        // The main content is the first child and is never removed by this class.
        _mainContent = mainContent ?? throw new ArgumentNullException(nameof(mainContent));
        BackgroundColor = SKColors.Transparent;
        HorizontalAlignment = Core.HorizontalAlignment.Stretch;
        VerticalAlignment = Core.VerticalAlignment.Stretch;
        AddChild(_mainContent);
    }

    /// <summary>
    /// Hosts with no areas do not count, because they reserve no strip.
    /// </summary>
    public bool HasDockedAreas => (_topDockHost?.AreaCount ?? 0) > 0 || (_bottomDockHost?.AreaCount ?? 0) > 0;
    public bool IsContentLayoutAnimating => _contentLayoutAnimating;
    public RectangleF MainContentBounds => _mainContent.Bounds;
    public bool DropZoneHintsVisible => _dropZoneHintsVisible;

    public event Action? Changed;

    /// <summary>
    /// The strip currently reserving space at the requested edge, if any.
    /// This is the authoritative mapping from shell edge to dock host.
    /// </summary>
    public DockHostPanel? GetDockHost(PlaceholderDock edge) => edge switch
    {
        PlaceholderDock.Top => _topDockHost,
        PlaceholderDock.Bottom => _bottomDockHost,
        _ => null,
    };

    /// <summary>Enumerate up to two hosts (top, bottom).</summary>
    public IEnumerable<DockHostPanel> EnumerateDockHosts()
    {
        if (_topDockHost is not null) yield return _topDockHost;
        if (_bottomDockHost is not null) yield return _bottomDockHost;
    }

    public IEnumerable<DockablePanel> EnumerateDockedAreas()
    {
        // Top host areas are yielded before bottom host areas.
        foreach (var host in EnumerateDockHosts())
        {
            foreach (var area in host.EnumerateAreas())
                yield return area;
        }
    }

    public DockHostPanel? FindDockHostForArea(DockablePanel area)
    {
        foreach (var host in EnumerateDockHosts())
        {
            foreach (var a in host.EnumerateAreas())
            {
                // Matching uses reference identity; the method returns null when the area is not
                // docked here.
                if (ReferenceEquals(a, area)) return host;
            }
        }

        return null;
    }

    /// <summary>
    /// Local rectangle for the full-width strip at an edge, or empty when absent.
    /// </summary>
    public RectangleF GetStripLocalRect(SizeF shellSize, PlaceholderDock edge, bool includePreview = true)
    {
        // With includePreview false, a reserved empty edge is ignored, so only strips that hold
        // areas are returned.
        ResolveStripRects(shellSize, includePreview, out var top, out var bottom);
        return edge switch
        {
            PlaceholderDock.Top => top,
            PlaceholderDock.Bottom => bottom,
            _ => RectangleF.Empty,
        };
    }

    public DockDropTarget ResolveDrop(PointF mainLocalCenter)
    {
        var shell = Bounds.Size;
        // A shell under 8 px in either dimension, or a point outside the shell, gives no target.
        if (shell.Width < 8f || shell.Height < 8f) return DockDropTarget.None;
        if (mainLocalCenter.X < 0 || mainLocalCenter.Y < 0 ||
            mainLocalCenter.X > shell.Width || mainLocalCenter.Y > shell.Height)
        {
            return DockDropTarget.None;
        }

        // Existing strip: splice into that strip.
        foreach (var host in EnumerateDockHosts())
        {
            // Empty hosts occupy no strip, so they cannot accept a merge.
            if (host.AreaCount == 0) continue;
            var strip = GetStripLocalRect(shell, host.Edge, includePreview: false);
            if (strip.IsEmpty || !strip.Contains(mainLocalCenter)) continue;
            // The point is moved into strip coordinates because the insert index is derived from
            // its vertical position within the strip.
            var stripLocal = new PointF(mainLocalCenter.X - strip.X, mainLocalCenter.Y - strip.Y);
            var insertIndex = ComputeInsertIndexInStrip(host, stripLocal, strip.Size);
            return DockDropTarget.MainMerge(host, MainStackOrientation, insertIndex);
        }

        // Otherwise the edge zones decide. An edge that already has a host, even an empty one,
        // yields no target. Example: in a 600 px shell the zone is 72 px, so y = 30 gives Top and
        // y = 560 gives Bottom.
        var edge = HitTestMainEdge(mainLocalCenter, shell);
        if (edge == PlaceholderDock.Free || GetDockHost(edge) is not null)
            return DockDropTarget.None;

        return DockDropTarget.MainEdgeStack(edge);
    }

    public void SetEdgePreview(bool active, PlaceholderDock edge = PlaceholderDock.Bottom)
    {
        if (!active)
        {
            // Deactivating is a no-op when nothing is previewed. Clearing the thickness makes a
            // later preview use the default fraction.
            if (!_previewActive) return;
            _previewActive = false;
            _previewThickness = 0f;
            UpdateMainContentInterfaceCorners();
            NeedsLayout?.Invoke();
            MarkDirty();
            Changed?.Invoke();
            return;
        }

        // Only the top and bottom edges can hold strips.
        if (edge is not (PlaceholderDock.Top or PlaceholderDock.Bottom))
            return;
        // An edge that already has a host cancels any preview instead of reserving space over it.
        if (GetDockHost(edge) is not null)
        {
            if (_previewActive)
                SetEdgePreview(false);
            return;
        }

        // Repeating the current preview raises no layout or Changed events.
        if (_previewActive && _previewEdge == edge)
            return;

        _previewActive = true;
        _previewEdge = edge;
        UpdateMainContentInterfaceCorners();
        NeedsLayout?.Invoke();
        MarkDirty();
        Changed?.Invoke();
    }

    public void ClearEdgePreview() => SetEdgePreview(false);

    public void SetDropZoneHintsVisible(bool visible, DockDropTarget activeDrop = default)
    {
        // Hiding forces the preview to None, so the equality check below compares hidden state
        // consistently.
        if (!visible)
            activeDrop = DockDropTarget.None;

        // Hint changes need only a redraw, not a layout pass.
        if (_dropZoneHintsVisible == visible && _dropZonePreview.Equals(activeDrop))
            return;

        _dropZoneHintsVisible = visible;
        _dropZonePreview = activeDrop;
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    public IReadOnlyList<DockDropZoneHint> GetDropZoneHints()
    {
        if (!_dropZoneHintsVisible || Bounds.Width < 8f || Bounds.Height < 8f)
            return [];

        // Both edge hints are always returned, each flagged as occupied or previewed.
        var top = CreateEdgeHint(PlaceholderDock.Top);
        var bottom = CreateEdgeHint(PlaceholderDock.Bottom);
        return [top, bottom];
    }

    /// <summary>Insert (or merge) an area into the strip at an edge.</summary>
    public void CommitDock(
        DockablePanel area,
        PlaceholderDock edge,
        int insertIndex,
        RectangleF? animateFromMainLocal = null)
    {
        if (area is null) throw new ArgumentNullException(nameof(area));
        // Free is ignored, and Left or Right falls back to Bottom because strips exist only at the
        // top and bottom.
        if (edge == PlaceholderDock.Free) return;
        if (edge is PlaceholderDock.Left or PlaceholderDock.Right) edge = PlaceholderDock.Bottom;

        // The preview is dropped because the edge now holds a real area.
        _previewActive = false;
        var host = GetDockHost(edge);
        if (host is null)
        {
            // A new host is at least MinStripSize thick; an area reporting 80 starts at 120.
            host = new DockHostPanel($"main-windowing-host-{edge.ToString().ToLowerInvariant()}")
            {
                Edge = edge,
                Thickness = Math.Max(MinStripSize, area.GetLayoutThickness()),
            };
            // The subscription lets host changes reclamp thickness; RemoveDockHost undoes it.
            host.Changed += OnHostChanged;
            SetDockHost(edge, host);
            AddChild(host);
        }

        // An occupied host splices the area in at insertIndex as rows, while an empty host takes
        // it as its only area.
        if (host.AreaCount > 0)
            host.MergeAreaAt(area, insertIndex, MainStackOrientation);
        else
            host.SetSingle(area);

        UpdateMainContentInterfaceCorners();
        // Clamping keeps the host within 70% of the shell height.
        ClampHostThickness(host);

        if (animateFromMainLocal is { Width: > 1f, Height: > 1f })
        {
            // Before the first arrange the bounds may be empty, so a fixed fallback size is used
            // to place the strip.
            var shell = Bounds.Width > 1f ? Bounds.Size : new SizeF(400f, 600f);
            var stripRect = GetStripLocalRect(shell, edge, includePreview: false);
            // The start rectangle is converted from main-local to strip-local coordinates for the
            // area's transition.
            var startStrip = new RectangleF(
                animateFromMainLocal.Value.X - stripRect.X,
                animateFromMainLocal.Value.Y - stripRect.Y,
                animateFromMainLocal.Value.Width,
                animateFromMainLocal.Value.Height);
            area.StartLayoutTransitionFrom(startStrip);
        }

        NeedsLayout?.Invoke();
        MarkDirty();
        Changed?.Invoke();
    }

    public int ExtractArea(DockablePanel area, bool reserveReleasedEdge = false)
    {
        var host = FindDockHostForArea(area);
        // An area that is not docked here returns 0 and raises no events.
        if (host is null) return 0;

        // Captured before any layout change so the content can animate from where it was.
        var previousMainBounds = _mainContent.Bounds;
        var remaining = host.ExtractArea(area);
        // Removing the last area disposes the host. With reserveReleasedEdge, the edge stays
        // reserved as a preview at least MinStripSize thick, so content does not jump during a
        // drag. Otherwise the content animates to fill the freed space.
        if (remaining == 0)
        {
            var releasedEdge = host.Edge;
            var releasedThickness = host.Thickness;
            RemoveDockHost(releasedEdge, host);

            if (reserveReleasedEdge && releasedEdge is PlaceholderDock.Top or PlaceholderDock.Bottom)
            {
                _previewActive = true;
                _previewEdge = releasedEdge;
                _previewThickness = Math.Max(MinStripSize, releasedThickness);
            }
            else
            {
                _previewActive = false;
                _previewThickness = 0f;
                BeginContentLayoutAnimation(previousMainBounds);
            }
        }
        else if (!reserveReleasedEdge)
        {
            // When areas remain and no reservation is requested, any pending preview is cleared;
            // with a reservation, an existing preview is kept.
            _previewActive = false;
            _previewThickness = 0f;
        }

        UpdateMainContentInterfaceCorners();
        NeedsLayout?.Invoke();
        MarkDirty();
        Changed?.Invoke();

        return remaining;
    }

    public void ReleaseReservedEdge()
    {
        if (!_previewActive)
            return;

        // Dropping the reservation animates the content from its current bounds to fill the edge.
        var previousMainBounds = _mainContent.Bounds;
        _previewActive = false;
        _previewThickness = 0f;
        UpdateMainContentInterfaceCorners();
        BeginContentLayoutAnimation(previousMainBounds);
        NeedsLayout?.Invoke();
        MarkDirty();
        Changed?.Invoke();
    }

    public override void Measure(SizeF availableSize)
    {
        // Unbounded or non-positive sizes are measured as 1. A host without a strip is measured at
        // the full shell size.
        DesiredSize = availableSize;
        var shell = new SizeF(
            IsFinite(availableSize.Width) ? availableSize.Width : 1f,
            IsFinite(availableSize.Height) ? availableSize.Height : 1f);
        ResolveStripRects(shell, includePreview: true, out var top, out var bottom);
        _mainContent.Measure(ComputeMainContentRect(shell, top, bottom).Size);
        _topDockHost?.Measure(top.IsEmpty ? shell : top.Size);
        _bottomDockHost?.Measure(bottom.IsEmpty ? shell : bottom.Size);
        DesiredSize = shell;
    }

    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;
        var shell = finalRect.Size;
        ResolveStripRects(shell, includePreview: true, out var top, out var bottom);

        var mainRect = ComputeMainContentRect(shell, top, bottom);
        // While animating, the main content receives an interpolated rectangle instead of its
        // target.
        _mainContent.Arrange(ResolveAnimatedContentRect(mainRect));
        ArrangeHost(_topDockHost, top);
        ArrangeHost(_bottomDockHost, bottom);
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        var childChanged = base.UpdateAnimation(deltaTime);
        if (!_contentLayoutAnimating)
            return childChanged;

        // With deltaTime 0.05, each tick adds about 0.227, so the transition finishes on the fifth
        // tick. Layout is still requested on that final tick so the content lands exactly on its
        // target.
        _contentLayoutAnimationProgress += deltaTime / ContentLayoutAnimationDuration;
        if (_contentLayoutAnimationProgress >= 1f)
        {
            _contentLayoutAnimationProgress = 1f;
            _contentLayoutAnimating = false;
            RestoreContentGradientDistortion();
            AnimationManager.Unregister(this);
        }

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
        return _contentLayoutAnimating || childChanged;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;
        // Children are drawn in child order, each translated to its own bounds; hints are drawn
        // last, on top.
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            canvas.Save();
            canvas.Translate(child.Bounds.X, child.Bounds.Y);
            child.Draw(canvas);
            canvas.Restore();
        }

        if (_dropZoneHintsVisible)
            DockDropZoneOverlay.Draw(canvas, GetDropZoneHints());

        IsDirty = false;
    }

    private DockDropZoneHint CreateEdgeHint(PlaceholderDock edge)
    {
        var entry = GetDockHost(edge);
        var occupied = entry is not null && entry.AreaCount > 0;

        var main = _mainContent.Bounds;
        // Main bounds smaller than 8 px fall back to the whole shell, so hints still have an area
        // to sit in.
        if (main.Width < 8f || main.Height < 8f)
            main = new RectangleF(0, 0, Bounds.Width, Bounds.Height);

        // A hint is highlighted only when the active drop targets the main surface at this same
        // edge.
        var preview = _dropZonePreview.Kind != DockDropKind.None &&
                      _dropZonePreview.Surface == DockDropSurface.Main &&
                      _dropZonePreview.Edge == edge;
        return DockDropZoneOverlay.CreateHint(main, edge, occupied, preview);
    }

    private void OnHostChanged()
    {
        // Both hosts are reclamped because one host changing can affect the space left for the
        // other.
        foreach (var host in EnumerateDockHosts())
            ClampHostThickness(host);
        Changed?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    private void SetDockHost(PlaceholderDock edge, DockHostPanel? host)
    {
        if (edge == PlaceholderDock.Top) _topDockHost = host;
        else if (edge == PlaceholderDock.Bottom) _bottomDockHost = host;
    }

    private void RemoveDockHost(PlaceholderDock edge, DockHostPanel host)
    {
        // Unsubscribing first keeps disposal from calling back into OnHostChanged. The field is
        // cleared only if it still holds this host.
        host.Changed -= OnHostChanged;
        Children.Remove(host);
        if (!host.IsDisposed) host.Dispose();

        if (edge == PlaceholderDock.Top && ReferenceEquals(_topDockHost, host))
            _topDockHost = null;
        else if (edge == PlaceholderDock.Bottom && ReferenceEquals(_bottomDockHost, host))
            _bottomDockHost = null;
    }

    private static void ArrangeHost(DockHostPanel? host, RectangleF strip)
    {
        if (host is null || strip.IsEmpty) return;
        // The strip height can differ from the host's thickness after clamping or proportional
        // scaling. It is written back only when off by more than 0.25 px, to avoid churn from
        // rounding.
        var syncThickness = strip.Height;
        if (Math.Abs(host.Thickness - syncThickness) > 0.25f)
            host.Thickness = syncThickness;
        host.SyncAreaDockThicknessFromHost();
        host.Arrange(strip);
    }

    private void ClampHostThickness(DockHostPanel host)
    {
        var shell = Bounds.Size;
        // Before the first arrange the height is under 1, so clamping is deferred. Example: a 300
        // px shell allows 120 to 210; a 150 px shell forces exactly 105.
        if (shell.Height < 1f) return;
        var max = Math.Max(1f, shell.Height * 0.70f);
        var minEnforced = Math.Min(MinStripSize, max);
        var clamped = Math.Clamp(host.Thickness, minEnforced, max);
        if (Math.Abs(clamped - host.Thickness) > 0.25f)
            host.Thickness = clamped;
        host.SyncAreaDockThicknessFromHost();
    }

    private void ResolveStripRects(SizeF shell, bool includePreview, out RectangleF top, out RectangleF bottom)
    {
        top = RectangleF.Empty;
        bottom = RectangleF.Empty;

        // Only hosts with areas reserve space, and a preview applies only to an edge that has no
        // occupied host.
        var topOccupied = (_topDockHost?.AreaCount ?? 0) > 0;
        var bottomOccupied = (_bottomDockHost?.AreaCount ?? 0) > 0;

        var previewTop = includePreview && _previewActive && _previewEdge == PlaceholderDock.Top && !topOccupied;
        var previewBottom = includePreview && _previewActive && _previewEdge == PlaceholderDock.Bottom && !bottomOccupied;

        var topThickness = topOccupied
            ? ResolveStripThickness(shell.Height, _topDockHost!.Thickness)
            : previewTop ? ResolveStripThickness(shell.Height, PreviewThickness(shell.Height)) : 0f;
        var bottomThickness = bottomOccupied
            ? ResolveStripThickness(shell.Height, _bottomDockHost!.Thickness)
            : previewBottom ? ResolveStripThickness(shell.Height, PreviewThickness(shell.Height)) : 0f;

        // With both strips present, their total is limited so the main content keeps min(120, 30%)
        // plus two gaps. Example: in a 400 px shell, two 280 px strips exceed the 268 px limit and
        // scale to about 134 each.
        if (topThickness > 0f && bottomThickness > 0f)
        {
            var minMain = Math.Min(MinStripSize, shell.Height * 0.30f);
            var gap = InterfaceGap * 2f;
            var maxStripSum = Math.Max(0f, shell.Height - minMain - gap);
            var sum = topThickness + bottomThickness;
            if (sum > maxStripSum && sum > 0f)
            {
                var scale = maxStripSum / sum;
                topThickness *= scale;
                bottomThickness *= scale;
            }
        }

        if (topThickness > 0f)
            top = new RectangleF(0f, 0f, shell.Width, topThickness);
        if (bottomThickness > 0f)
            bottom = new RectangleF(0f, shell.Height - bottomThickness, shell.Width, bottomThickness);
    }

    private static float ResolveStripThickness(float available, float requested)
    {
        // Clamps to between min(120, 70%) and 70% of the available height; with 1000 available, a
        // request of 900 gives 700.
        if (available <= 0f) return 0f;
        var hardMax = Math.Max(1f, available * 0.70f);
        var minEnforced = Math.Min(MinStripSize, hardMax);
        return Math.Clamp(requested, minEnforced, hardMax);
    }

    private static RectangleF ComputeMainContentRect(SizeF shell, RectangleF top, RectangleF bottom)
    {
        const float gap = InterfaceGap;
        var yMin = top.IsEmpty ? 0f : top.Bottom + gap;
        // yMax is the height taken from the bottom. Example: a 600 px shell with a 120 px top
        // strip and no bottom strip gives y = 126 and height 474.
        var yMax = bottom.IsEmpty ? 0f : bottom.Height + gap;
        return new RectangleF(0f, yMin, shell.Width, Math.Max(0f, shell.Height - yMin - yMax));
    }

    private void UpdateMainContentInterfaceCorners()
    {
        // Corners are rounded on a side facing a real strip or a reserved preview; only Panel
        // content receives radii.
        bool roundTop = (_topDockHost?.AreaCount ?? 0) > 0 || (_previewActive && _previewEdge == PlaceholderDock.Top);
        bool roundBottom = (_bottomDockHost?.AreaCount ?? 0) > 0 || (_previewActive && _previewEdge == PlaceholderDock.Bottom);
        if (_mainContentRoundsTop == roundTop && _mainContentRoundsBottom == roundBottom)
            return;

        _mainContentRoundsTop = roundTop;
        _mainContentRoundsBottom = roundBottom;
        if (_mainContent is not Panel panel) return;

        if (!roundTop && !roundBottom)
        {
            panel.CornerRadii = null;
            return;
        }

        var square = new SKPoint(0f, 0f);
        var rounded = new SKPoint(InterfaceCornerRadius, InterfaceCornerRadius);
        // The first two radii follow the top flag and the last two follow the bottom flag.
        panel.CornerRadii = new[]
        {
            roundTop ? rounded : square,
            roundTop ? rounded : square,
            roundBottom ? rounded : square,
            roundBottom ? rounded : square,
        };
    }

    private float PreviewThickness(float shellHeight)
    {
        return _previewThickness > 1f ? _previewThickness : shellHeight * DefaultStripFraction;
    }

    private void BeginContentLayoutAnimation(RectangleF from)
    {
        // A degenerate start rectangle skips the animation, and the content snaps to its target.
        if (from.Width <= 1f || from.Height <= 1f) return;

        _contentLayoutAnimationFrom = from;
        _contentLayoutAnimationProgress = 0f;
        _contentLayoutAnimating = true;
        PauseContentGradientDistortion();
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    private void PauseContentGradientDistortion()
    {
        // Distortion is paused only if it was on, which leaves the paused flag false otherwise.
        if (_mainContent is not Panel panel || !panel.EnableGradientDistortion) return;
        panel.EnableGradientDistortion = false;
        _pausedContentGradientDistortion = true;
    }

    private void RestoreContentGradientDistortion()
    {
        if (!_pausedContentGradientDistortion) return;
        _pausedContentGradientDistortion = false;
        if (_mainContent is Panel panel)
            panel.EnableGradientDistortion = true;
    }

    private RectangleF ResolveAnimatedContentRect(RectangleF target)
    {
        if (!_contentLayoutAnimating) return target;

        // Progress is eased with a cubic ease-out, so most of the movement happens early.
        var t = Helpers.ApplyEasing(
            Math.Clamp(_contentLayoutAnimationProgress, 0f, 1f),
            EasingType.EaseOutCubic);
        return LerpRect(_contentLayoutAnimationFrom, target, t);
    }

    private static RectangleF LerpRect(RectangleF from, RectangleF to, float t) => new(
        Helpers.Lerp(from.X, to.X, t),
        Helpers.Lerp(from.Y, to.Y, t),
        Helpers.Lerp(from.Width, to.Width, t),
        Helpers.Lerp(from.Height, to.Height, t));

    private static SplitOrientation MainStackOrientation => SplitOrientation.Rows;

    private static PlaceholderDock HitTestMainEdge(PointF local, SizeF size)
    {
        // Zones are at least 48 px deep. The nearer edge wins, and negative distances from points
        // outside the shell are ignored.
        var zone = Math.Max(48f, size.Height * MainEdgeZoneFraction);
        var best = PlaceholderDock.Free;
        var bestDistance = float.MaxValue;

        void Consider(PlaceholderDock edge, float distance)
        {
            if (distance < 0f || distance >= zone) return;
            if (distance >= bestDistance) return;
            bestDistance = distance;
            best = edge;
        }

        Consider(PlaceholderDock.Top, local.Y);
        Consider(PlaceholderDock.Bottom, size.Height - local.Y);

        return best;
    }

    private static int ComputeInsertIndexInStrip(DockHostPanel host, PointF hostLocal, SizeF stripSize)
    {
        // Example: in a 300 px strip with 2 areas, y = 160 gives t = 0.533 and slot 1. Capping t
        // at 0.999 lets the very bottom map to AreaCount.
        var t = Math.Clamp(hostLocal.Y / Math.Max(1f, stripSize.Height), 0f, 0.999f);
        var n = host.AreaCount + 1;
        var raw = (int)Math.Floor(t * n);
        return Math.Clamp(raw, 0, host.AreaCount);
    }

    /// <summary>
    /// Rejects zero and negative values as well as NaN and infinity.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;

    public override void Dispose()
    {
        // Animation registration and paused distortion are undone before the hosts are removed and
        // disposed.
        AnimationManager.Unregister(this);
        RestoreContentGradientDistortion();
        if (_topDockHost is not null) RemoveDockHost(PlaceholderDock.Top, _topDockHost);
        if (_bottomDockHost is not null) RemoveDockHost(PlaceholderDock.Bottom, _bottomDockHost);
        base.Dispose();
    }
}
