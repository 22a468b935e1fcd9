using System.Drawing;
using System.Reactive.Linq;
using syrarix.Data;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Full-viewport panel that draws the tour's sketchy label cards and arrows
/// above the module content, plus a "Got it" button that ends the tour.
/// Labels are published by whichever panel currently hosts the tour
/// (TutorialTourState.Publish).
/// </summary>
public sealed class TutorialAnnotationsPanel : Panel
{
    const float BodyWrapWidth = 230f;
    const float EdgeMargin = 14f;
    const float CardSpacing = 12f;

    // Space kept free at the right edge of the viewport.
    const float SidebarReserve = 64f;

    private readonly BooleanBinding _tutorialActive;
    private readonly System.ComponentModel.PropertyChangedEventHandler _tutorialActiveChangedHandler;
    private readonly Button _gotIt;
    private Phase _phase = Phase.Hidden;

    private float _elapsedSeconds;
    private float _hideElapsedSeconds;

    private enum Phase
    {
        Hidden,
        Shown,
        Hiding,
    }

    /// <summary>Per-card layout recomputed from the current annotations and bounds.</summary>
    private sealed class CardLayout
    {
        public TutorialAnnotation Annotation;
        public RectangleF CardRect;
        public PointF ArrowStart;
        public PointF ArrowTip;
        public bool HasArrow;
        public List<string> BodyLines = [];
    }

    private readonly List<CardLayout> _cards = [];
    private int _seenAnnotationVersion = -1;
    private int _seenReplayToken = -1;

    public TutorialAnnotationsPanel(BooleanBinding tutorialActive)
    {
        _tutorialActive = tutorialActive;

        BackgroundColor = SKColors.Transparent;
        SuppressDocumentationTooltip = true; // explicit opt-out: see Panel.SuppressDocumentationTooltip
        Visible = false;

        var teal = StyleManager.GetColor(ColorKey.Teal);
        _gotIt = new Button("Got it")
        {
            FixedHeight = Settings.SliderHeight,
            FixedWidth = 90f,
            CornerRadius = 6f,
            OffColor = teal,
            OffHoverColor = StyleManager.CurrentTheme.IsDarkMode
                ? StyleManager.CurrentTheme.Lighten(teal, 0.12f)
                : StyleManager.CurrentTheme.Darken(teal, 0.05f),
        };
        _gotIt.Clicked.Subscribe(_ => _tutorialActive.Active = false);
        AddChild(_gotIt);

        _tutorialActiveChangedHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                OnTutorialModeChanged(_tutorialActive.Active);
            }
        };
        _tutorialActive.PropertyChanged += _tutorialActiveChangedHandler;

        // Construction may happen after the mode is already on: a new panel
        // built mid-tour still gets the full entry animation on itself.
        if (tutorialActive.Active)
        {
            OnTutorialModeChanged(true);
        }
    }

    private void OnTutorialModeChanged(bool active)
    {
        if (active)
        {
            // Entering from any phase, Hiding included, restarts the cascade from zero, so the
            // cards draw in again instead of freezing partway through the fade.
            _phase = Phase.Shown;
            _elapsedSeconds = 0f;
            _hideElapsedSeconds = 0f;
            Visible = true;
            AnimationManager.Instance.Register(this);
            NeedsAnimation?.Invoke();
        }
        else if (_phase == Phase.Shown)
        {
            _phase = Phase.Hiding;
            _hideElapsedSeconds = 0f;
            // Visible stays true until the 200 ms fade completes; the user's
            // next click still lands on their intended control because this
            // panel's HitTest declines once the phase leaves Shown (see below).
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
        NeedsLayout?.Invoke();
        Parent?.MarkDirty();
    }

    /// <summary>
    /// EaseOutCubic runs from 0 to 1 over the 200 ms fade; for example at 0.1 s the argument is
    /// 0.5, and the fade value drops from 1 toward 0 as it grows.
    /// </summary>
    private float MasterFade => _phase == Phase.Hiding
        ? 1f - TutorialSketch.EaseOutCubic(_hideElapsedSeconds / TutorialSketch.HideSeconds)
        : 1f;

    public override bool UpdateAnimation(float deltaTime)
    {
        // Hidden adds nothing to the base result, so a hidden panel asks for frames only when its
        // children do.
        var needsMore = base.UpdateAnimation(deltaTime);

        if (_phase == Phase.Hidden)
        {
            return needsMore;
        }

        _elapsedSeconds += deltaTime;

        if (_phase == Phase.Hiding)
        {
            _hideElapsedSeconds += deltaTime;
            // 0.2 s here must match the divisor in MasterFade, so the fade reaches zero just as
            // the panel is hidden.
            if (_hideElapsedSeconds >= TutorialSketch.HideSeconds)
            {
                CompleteHide();
                return needsMore;
            }
            MarkDirty();
            // Returning true keeps frames coming for the whole fade even though nothing else in
            // this panel is changing.
            return true;
        }

        // Phase.Shown: restart the entry draw-in on "Replay tutorial".
        if (_seenReplayToken != TutorialTourState.ReplayToken)
        {
            _seenReplayToken = TutorialTourState.ReplayToken;
            _elapsedSeconds = 0f;
        }

        // Labels change only on step change; redraw once per change. During the
        // entry draw-in (first ~2 s) redraw every frame; the line animation runs that long.
        if (_seenAnnotationVersion != TutorialTourState.Version)
        {
            _seenAnnotationVersion = TutorialTourState.Version;
            MarkDirty();
        }
        else if (_elapsedSeconds <= TutorialSketch.EntrySettleSeconds)
        {
            MarkDirty();
        }

        return true;
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        DesiredSize = availableSize;
        _gotIt.Measure(new SizeF(_gotIt.FixedWidth ?? 90f, _gotIt.FixedHeight ?? Settings.SliderHeight));
    }

    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;
        if (!Visible)
        {
            return;
        }

        LayoutCards();
    }

    /// <summary>
    /// Each card sits at its anchor's height, aligned to the right edge (minus
    /// SidebarReserve), and is pushed below the previous card so consecutive
    /// cards never overlap. Draw re-runs this every frame, so it must stay cheap.
    /// </summary>
    private void LayoutCards()
    {
        _cards.Clear();

        // Cards are laid out in the tour's visible area; the Got it button is
        // an ordinary child placed below the last card.
        RectangleF viewport;
        if (TutorialTourState.TourViewportRect?.Invoke() is { } rect)
            viewport = rect;
        else
            viewport = new RectangleF(0, 0, Bounds.Width, Bounds.Height);
        var mapToTour = TutorialTourState.PanelToTourSpace; // null = no tour host, no cards

        using var titleFont = TutorialSketch.CreateFont(LabelFont.Heading, 2f);
        using var bodyFont = TutorialSketch.CreateFont(LabelFont.BodySmall, 2f);
        float rightEdge = viewport.Right - SidebarReserve - EdgeMargin;
        float minTop = viewport.Top + EdgeMargin;
        float maxBottom = viewport.Bottom - EdgeMargin;

        float nextTop = minTop;
        foreach (var annotation in TutorialTourState.Annotations)
        {
            var anchor = new PointF(
                annotation.AnchorRect.Left + TutorialContent.HolePadding,
                annotation.AnchorRect.Top + MathF.Min(24f, annotation.AnchorRect.Height / 2f));
            PointF? calloutTip = mapToTour?.Invoke(anchor);
            // Cards whose anchor cannot be mapped are dropped. A missing mapping drops every card,
            // and the Got it button then falls back to rightEdge.
            if (calloutTip == null) continue;
            var card = new CardLayout { Annotation = annotation };
            card.BodyLines = TutorialSketch.WrapText(bodyFont, annotation.Body, BodyWrapWidth);
            var size = TutorialSketch.MeasureCard(titleFont, bodyFont, annotation.Title, card.BodyLines);

            // Centers the card on the arrow tip, then clamps it inside the viewport margins.
            // Max(minTop, ...) keeps the clamp range valid when a card is taller than the
            // viewport; for example, with minTop 14, maxBottom 300 and height 400, the range is
            // 14..14.
            float top = Math.Clamp(calloutTip.Value.Y - size.Height / 2f, minTop, Math.Max(minTop, maxBottom - size.Height));
            // Stacking works only downward: a card that would overlap the one above it is pushed
            // lower, never higher. Later cards can therefore run past maxBottom.
            if (top < nextTop)
            {
                top = nextTop;
            }

            // The card is right-aligned at rightEdge, but it never starts left of the left margin,
            // even when it is wider than the space available.
            card.CardRect = new RectangleF(Math.Max(viewport.Left + EdgeMargin, rightEdge - size.Width), top, size.Width, size.Height);
            nextTop = card.CardRect.Bottom + CardSpacing;

            // Arrow from the card's right edge to the anchor; skipped when too short.
            card.ArrowStart = new PointF(card.CardRect.Right - 2f, card.CardRect.Top + card.CardRect.Height / 2f);
            card.ArrowTip = calloutTip.Value;
            // If the tip is less than 30 px to the right of the card, or lies to its left, no
            // arrow is drawn. The card is kept either way.
            card.HasArrow = card.ArrowTip.X - card.ArrowStart.X >= 30f;

            _cards.Add(card);
        }

        // Got it: right-aligned with the last card (or the right edge when
        // there are none), just below the cards, kept inside the viewport.
        float gotItWidth = _gotIt.FixedWidth ?? 90f;
        float gotItHeight = _gotIt.FixedHeight ?? Settings.SliderHeight;
        float gotItLeft = _cards.Count > 0
            ? _cards[^1].CardRect.Right - gotItWidth
            : rightEdge - gotItWidth;
        float minLeft = viewport.Left + EdgeMargin;
        _gotIt.Arrange(new RectangleF(
            Math.Clamp(gotItLeft, minLeft, Math.Max(minLeft, viewport.Right - gotItWidth - EdgeMargin)),
            Math.Clamp(nextTop + 4f, minTop, Math.Max(minTop, maxBottom - gotItHeight)),
            gotItWidth,
            gotItHeight));
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
        {
            return;
        }

        // Arrange is not re-run when anchors move, so the cards are laid out here again from the
        // current mapping.
        LayoutCards(); // re-layout every frame so arrows follow their anchors

        float masterFade = MasterFade;

        using var titleFont = TutorialSketch.CreateFont(LabelFont.Heading, 2f);
        using var bodyFont = TutorialSketch.CreateFont(LabelFont.BodySmall, 2f);

        foreach (var card in _cards)
        {
            // Each annotation Index delays its card by 0.12 s. Within a step, the card starts 0.1
            // s after that and the arrow 0.15 s after.
            float cascadeStart = card.Annotation.Index * TutorialSketch.StaggerSeconds;
            if (card.HasArrow)
            {
                TutorialSketch.DrawFullArrow(canvas, card.ArrowStart, card.ArrowTip, _elapsedSeconds, cascadeStart + 0.15f, masterFade);
            }

            TutorialSketch.DrawCard(canvas, card.CardRect, card.Annotation.Title, card.BodyLines, titleFont, bodyFont,
                _elapsedSeconds, cascadeStart + 0.1f, masterFade);
        }

        DrawGotIt(canvas, masterFade);

        IsDirty = false;
    }

    private void DrawGotIt(SKCanvas canvas, float fade)
    {
        // Real control, positioned by Arrange: fade + small pop upward at the
        // tail end of the cascade.
        float gotItAppear = (_cards.Count + 1) * TutorialSketch.StaggerSeconds;
        float appear = TutorialSketch.Pop(_elapsedSeconds, gotItAppear) * fade;
        if (appear <= 0f || !_gotIt.Visible)
        {
            return;
        }

        // SaveLayer applies a single alpha to the whole button and its border. The offset slides
        // the button up 10 px as appear goes from 0 to 1.
        using var alphaPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(appear * 255f)) };
        canvas.SaveLayer(alphaPaint);
        canvas.Translate(_gotIt.Bounds.X, _gotIt.Bounds.Y + (1f - appear) * 10f);
        _gotIt.Draw(canvas);
        using var border = new SKPaint
        {
            Color = TutorialSketch.Ink(0.7f),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
        };
        canvas.DrawRoundRect(new SKRect(0, 0, _gotIt.Bounds.Width, _gotIt.Bounds.Height), 6f, 6f, border);
        canvas.Restore();
    }

    protected override Control HitTest(PointF localPoint)
    {
        // Only live while shown: hidden or mid fade-out, clicks pass through
        // to the controls underneath.
        if (IsDisposed || _phase != Phase.Shown)
        {
            return null;
        }
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
        {
            return null;
        }
        // Children are tested from last to first, so the one drawn on top wins.
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            var localChildPoint = new PointF(localPoint.X - child.Bounds.X, localPoint.Y - child.Bounds.Y);
            var hit = child.HitTestDeep(localChildPoint);
            if (hit != null)
            {
                return hit;
            }
        }
        return null;
    }

    public override void Dispose()
    {
        // The binding outlives this panel. Without unhooking, the handler would keep the panel
        // alive and keep calling into it after disposal.
        _tutorialActive.PropertyChanged -= _tutorialActiveChangedHandler;
        AnimationManager.Instance.Unregister(this);
        base.Dispose();
    }
}
