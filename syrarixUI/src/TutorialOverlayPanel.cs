/*
 * Follows the tutorial-mode binding to show, or fade out, a full-panel layer over the
 * documentation content. Each draw rebuilds highlight rectangles from the top-bar icons and the
 * active module's tutorial steps, publishes them to TutorialTourState in global coordinates, then
 * paints the scrim with cut-outs and the traced outlines. UpdateAnimation advances the timers and
 * replays the traces when the module slug changes. Hit testing uses the pass-through rectangle
 * left by the latest draw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// The tutorial layer: a transparent, window-sized sibling of the document content that
/// swallows clicks (except over the top-bar icons, which stay usable), forwards wheel scrolling
/// to the scroll host, dims everything except highlighted elements and draws ink outlines
/// around them. The highlights are published as annotations for the callout cards. It resolves
/// its highlight targets fresh every draw against the live layout, so the highlights follow
/// the user's own resizing/collapsing automatically.
/// </summary>
public sealed class TutorialOverlayPanel : Panel
{
    /// <summary>
    /// Scrim strength at full fade, applied to the theme's scrim colour alpha.
    /// </summary>
    private const float ScrimStrength = 0.85f;

    /// <summary>
    /// Activation always enters Shown with reset timers, even mid-fade; deactivation moves only
    /// Shown to Hiding, which ends in Hidden after HideSeconds.
    /// </summary>
    private enum Phase { Hidden, Shown, Hiding }

    private readonly IGlobalSettings _settings;
    private readonly Control _topBarIcons;
    private readonly Panel _scrollHost;
    private readonly Panel _contentWrapper;
    /// <summary>
    /// Rebuilt on every draw; _holes holds the same rectangles in the same order for the scrim.
    /// </summary>
    private readonly List<Highlight> _highlights = new();
    private readonly List<RectangleF> _holes = new();
    private readonly PropertyChangedEventHandler _tutorialModeChangedHandler;
    private Phase _phase = Phase.Hidden;
    /// <summary>
    /// _elapsedSeconds also restarts on a module change and drives the outlines;
    /// _scrimElapsedSeconds restarts only on activation, so a tab switch does not fade the scrim in
    /// again.
    /// </summary>
    private float _elapsedSeconds;
    private float _scrimElapsedSeconds;
    private float _hideElapsedSeconds;
    private string? _lastModuleSlug;
    /// <summary>
    /// Local rectangle of the top-bar highlight from the latest resolve, or empty when there was
    /// none.
    /// </summary>
    private RectangleF _topBarPassThroughRect;

    public TutorialOverlayPanel(IGlobalSettings settings, Control topBarIcons, Panel scrollHost, Panel contentWrapper)
    {
        _settings = settings;
        _topBarIcons = topBarIcons;
        _scrollHost = scrollHost;
        _contentWrapper = contentWrapper;
        BackgroundColor = SKColors.Transparent;
        SuppressDocumentationTooltip = true;
        Visible = false;

        _tutorialModeChangedHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
                OnTutorialModeChanged(_settings.TutorialModeActive.Active);
        };
        _settings.TutorialModeActive.PropertyChanged += _tutorialModeChangedHandler;

        // No change event fires for a binding that is already active, so start here.
        if (settings.TutorialModeActive.Active)
            OnTutorialModeChanged(active: true);
    }

    protected override bool HandlesMouseWheel => true;

    protected override bool HandlesMouseClick => true;

    private void OnTutorialModeChanged(bool active)
    {
        if (active)
        {
            _phase = Phase.Shown;
            _elapsedSeconds = 0f;
            _scrimElapsedSeconds = 0f;
            _hideElapsedSeconds = 0f;
            // Recorded now so the first tick does not see a module change and replay.
            _lastModuleSlug = GetActiveModuleSlug();
            Visible = true;
            AnimationManager.Instance.Register(this);
            NeedsAnimation?.Invoke();
        }
        else if (_phase == Phase.Shown)
        {
            _phase = Phase.Hiding;
            _hideElapsedSeconds = 0f;
        }

        NeedsLayout?.Invoke();
        Parent?.MarkDirty();
        MarkDirty();
    }

    private void CompleteHide()
    {
        _phase = Phase.Hidden;
        Visible = false;
        AnimationManager.Instance.Unregister(this);
        // Replaces the last draw's annotations with an empty list so none remain after the fade.
        TutorialTourState.Publish(Array.Empty<TutorialAnnotation>());
        NeedsLayout?.Invoke();
        Parent?.MarkDirty();
    }

    private string? GetActiveModuleSlug()
    {
        var content = _contentWrapper.Children.Count > 0 ? _contentWrapper.Children[0] : null;
        // A missing or disposed first child yields null, which is compared like any other slug.
        return content?.IsDisposed == false ? content.DocumentationModuleSlug : null;
    }

    /// <summary>Master fade-out multiplier (1 normally, easing to 0 while hiding).</summary>
    private float MasterFade => _phase == Phase.Hiding
        ? 1f - TutorialSketch.EaseOutCubic(_hideElapsedSeconds / TutorialSketch.HideSeconds)
        : 1f;

    /// <summary>
    /// Returns true to keep ticking while Shown or Hiding. With HideSeconds 0.2, two 0.1 s ticks
    /// after deactivation complete the hide.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        var needsMore = base.UpdateAnimation(deltaTime);
        if (_phase == Phase.Hidden) return needsMore;

        _elapsedSeconds += deltaTime;
        _scrimElapsedSeconds += deltaTime;

        if (_phase == Phase.Hiding)
        {
            _hideElapsedSeconds += deltaTime;
            if (_hideElapsedSeconds >= TutorialSketch.HideSeconds)
            {
                CompleteHide();
                return needsMore;
            }
            MarkDirty();
            return true;
        }

        // Tab switched content while tutorial mode is on: drop the stale drawing (it would
        // otherwise ghost briefly onto the new tab) and let the new content's highlights
        // re-run their entry animations — each page feels like its own fresh tour.
        var slug = GetActiveModuleSlug();
        // Case-insensitive; two nulls compare equal, so no replay while nothing is open.
        if (!string.Equals(slug, _lastModuleSlug, StringComparison.OrdinalIgnoreCase))
        {
            _lastModuleSlug = slug;
            // Only the outline timer resets, so the traces redraw while the scrim stays at full
            // strength.
            _elapsedSeconds = 0f;
            TutorialTourState.RequestReplay();
        }

        // After EntrySettleSeconds (2 s), ticks stop forcing redraws, though the panel stays
        // registered.
        if (_elapsedSeconds <= TutorialSketch.EntrySettleSeconds)
            MarkDirty();

        return true;
    }

    public override void Measure(SizeF availableSize) => DesiredSize = Visible ? availableSize : SizeF.Empty;

    public override void Arrange(RectangleF finalRect) => Bounds = finalRect;

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;

        ResolveHighlights();
        PublishAnnotations();

        var fade = MasterFade;
        // Example: 0.175 s after activation, ScrimFade is EaseOutCubic(0.5) = 0.875, giving 0.875
        // × 1 × 0.85 ≈ 0.74 of the theme scrim alpha.
        var scrimAlpha = TutorialSketch.ScrimFade(_scrimElapsedSeconds) * fade * ScrimStrength;
        TutorialSketch.DrawScrim(canvas, Bounds.Size, _holes, scrimAlpha);

        for (var i = 0; i < _highlights.Count; i++)
        {
            var highlight = _highlights[i];
            // Outlines start 0.12 s apart; at 0.64 s the third (delay 0.24) is EaseOutCubic(0.5) =
            // 0.875 traced.
            var delay = i * TutorialSketch.StaggerSeconds;
            var trim = TutorialSketch.Draw(_elapsedSeconds, delay, TutorialSketch.OutlineTraceSeconds);
            TutorialSketch.DrawOutline(canvas, highlight.Hole, trim, fade);
        }

        IsDirty = false;
    }

    private void PublishAnnotations()
    {
        // Holes are stored relative to this panel; adding its global origin gives global
        // coordinates for the cards.
        var origin = ToGlobal(PointF.Empty);
        var annotations = new List<TutorialAnnotation>(_highlights.Count);
        foreach (var highlight in _highlights)
        {
            var hole = highlight.Hole;
            // RectangleF is a struct, so this offsets a copy and the stored hole stays local.
            hole.Offset(origin.X, origin.Y);
            annotations.Add(new TutorialAnnotation(highlight.Title, highlight.Body, hole, highlight.Index));
        }

        TutorialTourState.Publish(annotations);
    }

    private void ResolveHighlights()
    {
        _highlights.Clear();
        _holes.Clear();
        _topBarPassThroughRect = RectangleF.Empty;
        var origin = ToGlobal(PointF.Empty);
        var bounds = new RectangleF(0, 0, Bounds.Width, Bounds.Height);
        var index = 0;
        const string topBarHoleId = "tutorial.topbar.tabs";
        if (_topBarIcons is not null && !_topBarIcons.IsDisposed && _topBarIcons.Visible)
        {
            var raw = TutorialContent.GetGlobalRect(_topBarIcons);
            // Inflate by 4, shift to local, clip to the panel; 8 or less in either dimension
            // counts as not shown and leaves the pass-through empty.
            raw.Inflate(4f, 4f);
            raw.Offset(-origin.X, -origin.Y);
            raw.Intersect(bounds);
            if (raw.Height > 8f && raw.Width > 8f)
            {
                _topBarPassThroughRect = raw;
                _highlights.Add(new Highlight
                {
                    Hole = raw,
                    Title = TutorialContent.GetTitle("tutorial", topBarHoleId, "Analysis tabs"),
                    Body = TutorialContent.GetBody("tutorial", topBarHoleId, TutorialStepBody.Tooltip, ""),
                    Index = index++,
                });
            }
        }

        var content = _contentWrapper.Children.Count > 0 ? _contentWrapper.Children[0] : null;
        if (content is not null && !content.IsDisposed && content.Visible)
        {
            // Step holes are clipped to the visible scroll viewport, so steps scrolled out of view
            // shrink below 24 × 60 and drop out.
            var scrollRect = TutorialContent.GetGlobalRect(_scrollHost);
            scrollRect.Offset(-origin.X, -origin.Y);
            scrollRect.Intersect(bounds);

            var headers = new List<Label>();
            TutorialContent.CollectHeaderLabels(content, headers);
            // Sorted by top so each header's band can end at the header below it.
            var ordered = headers
                .Select(header => (header.Text, Rect: TutorialContent.GetGlobalRect(header)))
                .OrderBy(header => header.Rect.Top)
                .ToList();

            var contentRect = TutorialContent.GetGlobalRect(content);
            foreach (var step in TutorialContent.GetSteps(content.DocumentationModuleSlug))
            {
                var region = ResolveStepRegion(step, ordered, contentRect, content);
                if (region.IsEmpty) continue;

                var hole = region;
                hole.Inflate(4f, 4f);
                hole.Offset(-origin.X, -origin.Y);
                hole.Intersect(scrollRect);
                if (hole.Height < 24f || hole.Width < 60f) continue;

                _highlights.Add(new Highlight
                {
                    Hole = hole,
                    Title = step.Title,
                    Body = step.Text,
                    Index = index++,
                });
            }

            TrimOverlappingHighlights();
        }

        foreach (var highlight in _highlights)
            _holes.Add(highlight.Hole);
    }

    /// <summary>
    /// Shortens an outline that runs into the next one down, so stacked steps don't overlap.
    /// </summary>
    private void TrimOverlappingHighlights()
    {
        // Highlight is a class, so this sorted list shares the entries of _highlights; writing
        // Hole updates them without changing draw order or Index.
        var byTop = _highlights.OrderBy(highlight => highlight.Hole.Top).ToList();
        for (var i = 0; i + 1 < byTop.Count; i++)
        {
            var current = byTop[i].Hole;
            var nextTop = byTop[i + 1].Hole.Top;
            // Only the upper of two outlines closer than 4 apart is shortened.
            if (current.Bottom <= nextTop - 4f) continue;

            // Only trim when the remaining height is still meaningful; otherwise leave it.
            var trimmedHeight = nextTop - 6f - current.Top;
            // Example: top 100, bottom 220, next top 200 give 94, ending at 194; under 24 the
            // overlap is kept.
            if (trimmedHeight < 24f) continue;
            current.Height = trimmedHeight;
            byTop[i].Hole = current;
        }
    }

    /// <summary>
    /// Unions, in global coordinates, full-width bands under every matching header and every
    /// control with one of the step's documentation ids; with no match it stays empty and the step
    /// is skipped.
    /// </summary>
    private static RectangleF ResolveStepRegion(TutorialStep step,
        IReadOnlyList<(string Text, RectangleF Rect)> orderedHeaders, RectangleF contentRect, Control content)
    {
        var region = RectangleF.Empty;
        for (var i = 0; i < orderedHeaders.Count; i++)
        {
            if (!MatchesAnyHeader(orderedHeaders[i].Text, step.HeaderTexts))
                continue;

            // The band runs from 2 above the header to 8 above the next one, or to the content
            // bottom for the last; headers at 300 and 420 give 298 to 412.
            var top = orderedHeaders[i].Rect.Top - 2f;
            var bottom = i + 1 < orderedHeaders.Count
                ? orderedHeaders[i + 1].Rect.Top - 8f
                : contentRect.Bottom;
            // A next header within 6 of this one yields no band.
            if (bottom <= top) continue;

            var band = new RectangleF(contentRect.Left, top, contentRect.Width, bottom - top);
            region = TutorialContent.Union(region, band);
        }

        foreach (var documentationId in step.TargetDocumentationIds)
        {
            var controls = new List<Control>();
            TutorialContent.CollectByDocumentationId(content, documentationId, controls);
            foreach (var control in controls)
                region = TutorialContent.Union(region, TutorialContent.GetGlobalRect(control));
        }

        return region;
    }

    private static bool MatchesAnyHeader(string headerText, IReadOnlyList<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.Equals(headerText, candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    protected override Control? HitTest(PointF localPoint)
    {
        // Outside Shown, including the fade-out, input passes through to the app beneath.
        if (IsDisposed || _phase != Phase.Shown) return null;
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width ||
            localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
            return null;

        // The highlighted top-bar icons stay clickable; everything else inside the panel is
        // captured.
        if (_topBarPassThroughRect.Contains(localPoint))
            return null;

        return this;
    }

    protected override void OnMouseWheel(MouseEvent e)
    {
        // Scrolling still moves the content; the redraw re-resolves highlights against the
        // scrolled layout.
        if (_scrollHost is not null && !_scrollHost.IsDisposed)
            _scrollHost.MouseWheel.OnNext(e);
        e.Handled = true;
        MarkDirty();
    }

    protected override void OnMouseClick(MouseEvent e)
    {
        base.OnMouseClick(e);
        // Clicks landing on the overlay are consumed after the base handling.
        e.Handled = true;
    }

    public override void Dispose()
    {
        // Matches the constructor's subscription, so the binding stops calling back into a
        // disposed panel.
        _settings.TutorialModeActive.PropertyChanged -= _tutorialModeChangedHandler;
        AnimationManager.Instance.Unregister(this);
        base.Dispose();
    }

    /// <summary>
    /// Mutable class, so TrimOverlappingHighlights can shorten holes through its own sorted list.
    /// </summary>
    private sealed class Highlight
    {
        public RectangleF Hole;
        public int Index;
        public string Title = string.Empty;
        public string Body = string.Empty;
    }
}
