using System;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Top-level tutorial layer above all documentation modes. When there is no content page
/// (no open script or theory note), a dim "tour available" scrim fades in; content pages use
/// <see cref="TutorialOverlayPanel"/> instead.
/// </summary>
public sealed class TutorialHudOverlayPanel : Panel
{
    /// <summary>
    /// Scrim strength while tutorial mode is active without an open content page — lighter than
    /// the content tour so the sidebar stays visible but still reads as "tour available".
    /// </summary>
    private const float ScrimStrength = 0.6f;

    private enum Phase { Hidden, Shown, Hiding }

    private readonly BooleanBinding _tutorialActive;
    private readonly PropertyChangedEventHandler _tutorialActiveChangedHandler;
    private Phase _phase = Phase.Hidden;
    private float _elapsedSeconds;
    private float _hideElapsedSeconds;

    public TutorialHudOverlayPanel(BooleanBinding tutorialActive)
    {
        _tutorialActive = tutorialActive;
        BackgroundColor = SKColors.Transparent;
        SuppressDocumentationTooltip = true;
        Visible = false;

        // The handler is kept in a field so Dispose can detach the same delegate.
        _tutorialActiveChangedHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
                OnTutorialModeChanged(_tutorialActive.Active);
        };
        _tutorialActive.PropertyChanged += _tutorialActiveChangedHandler;

        // Starting already active runs the same path as a later switch-on, so the scrim fades in
        // from zero.
        if (tutorialActive.Active)
            OnTutorialModeChanged(true);
    }

    /// <summary>True while the scrim is visible (shown or fading out).</summary>
    public bool IsTourVisible => _phase != Phase.Hidden;

    private void OnTutorialModeChanged(bool active)
    {
        if (active)
        {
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

    private float MasterFade => _phase == Phase.Hiding
        ? 1f - TutorialSketch.EaseOutCubic(_hideElapsedSeconds / TutorialSketch.HideSeconds)
        : 1f;

    public override bool UpdateAnimation(float deltaTime)
    {
        var needsMore = base.UpdateAnimation(deltaTime);
        if (_phase == Phase.Hidden)
            return needsMore;

        _elapsedSeconds += deltaTime;
        if (_phase == Phase.Hiding)
        {
            _hideElapsedSeconds += deltaTime;
            if (_hideElapsedSeconds >= TutorialSketch.HideSeconds)
            {
                CompleteHide();
                // Returning the base result lets the animation manager stop once this panel is
                // unregistered.
                return needsMore;
            }

            MarkDirty();
            return true;
        }

        // The scrim fade settles within ScrimFadeSeconds, which is shorter than PopSeconds, so
        // redrawing stops at 0.45 s once it is stable.
        if (_elapsedSeconds <= TutorialSketch.PopSeconds)
            MarkDirty();
        return true;
    }

    public override void Measure(SizeF availableSize) => DesiredSize = Visible ? availableSize : SizeF.Empty;

    public override void Arrange(RectangleF finalRect) => Bounds = finalRect;

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
            return;

        // At full fade the scrim uses 60% of the theme's scrim alpha.
        var alpha = TutorialSketch.ScrimFade(_elapsedSeconds) * MasterFade * ScrimStrength;
        TutorialSketch.DrawScrim(canvas, Bounds.Size, Array.Empty<RectangleF>(), alpha);
        IsDirty = false;
    }

    /// <summary>
    /// Returning null lets every click pass through to the controls underneath.
    /// </summary>
    protected override Control? HitTest(PointF localPoint) => null;

    public override void Dispose()
    {
        _tutorialActive.PropertyChanged -= _tutorialActiveChangedHandler;
        AnimationManager.Instance.Unregister(this);
        base.Dispose();
    }
}
