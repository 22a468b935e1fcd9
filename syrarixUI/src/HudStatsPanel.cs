/*
 * Shows analysis statistics in a heads-up panel that morphs between a small toggle handle and a
 * fixed-width card, both anchored at the bottom-right of its bounds. The card holds a header with
 * a close button, a histogram, an optional note and a copy button. The display binding's Active
 * flag drives expand and collapse through SetExpanded. UpdateAnimation then advances, frame by
 * frame, the size morph, a height resize after the content changes size, a content fade out and in
 * around a data swap, and an icon fade after a collapse. Incoming statistics are routed by the
 * current state: held while collapsed or collapsing, deferred while a resize or fade runs, swapped
 * behind a fade when the variant and layout both change, or applied directly. During the morph the
 * card is drawn from a snapshot rendered at full expanded size into the current, smaller
 * rectangle.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reactive;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI;

internal sealed class HudStatsPanel : Panel
{
    /// <summary>
    /// Used as the morph and height-resize duration when the style's PanelSlide duration is zero or
    /// negative. Like the fade durations below, it is in the same time unit as the deltaTime passed
    /// to UpdateAnimation.
    /// </summary>
    private const float AnimationDurationFallback = 0.2f;
    private const float ContentFadeOutDuration = 0.08f;
    private const float ContentFadeInDuration = 0.12f;
    private const float IconFadeInDuration = 0.1f;

    private readonly BooleanBinding _displayBinding;
    private readonly IClipboardService _clipboardService;
    /// <summary>
    /// When the copy button is clicked, the result from this provider is preferred; _currentResult
    /// is used only when the provider is null or returns null.
    /// </summary>
    private readonly Func<AnalysisStatisticsResult?> _currentStatisticsProvider;
    private readonly Icon _toggleIcon;
    private readonly Button _toggleButton;
    private readonly StackPanel _statsCard;
    private readonly StackPanel _contentPanel;
    private readonly HistogramControl _histogramControl;
    private readonly Label _noteLabel;
    private readonly Button _copyButton;
    /// <summary>
    /// Holds the snapshot used by TryDrawMorphSnapshot. It is invalidated whenever a morph starts
    /// or ends, so each morph renders the card as it currently stands.
    /// </summary>
    private readonly ControlBitmapCache _morphCache = new();
    private readonly float _expandedWidth;
    /// <summary>
    /// Latest update that arrived while a resize or fade was running. It is replayed when that
    /// transition finishes, and a newer arrival overwrites it.
    /// </summary>
    private StatisticsUpdate? _deferredStatisticsUpdate;
    /// <summary>
    /// Latest update that arrived while the panel was collapsed or collapsing. It is applied just
    /// before the next expand.
    /// </summary>
    private StatisticsUpdate? _pendingHiddenStatisticsUpdate;
    /// <summary>
    /// Update waiting for the content fade-out to finish. When the fade completes,
    /// ApplyScheduledContentSwap applies it, unless a deferred update has since replaced it.
    /// </summary>
    private StatisticsUpdate? _scheduledContentSwap;
    private AnalysisStatisticsResult? _currentResult;
    private SKPaint _framePaint;
    /// <summary>
    /// Measured height of the full card, never below Settings.IconSize once it has been set. A
    /// height resize animates this value between _heightResizeStart and _heightResizeTarget.
    /// </summary>
    private float _expandedHeight;
    /// <summary>
    /// Morph factor: 0 is the bare handle, 1 is the full card. GetCurrentVisualSize uses it to
    /// interpolate the drawn size.
    /// </summary>
    private float _expandedProgress;
    private float _startProgress;
    private float _targetProgress;
    /// <summary>
    /// Raw time fraction of the current morph, which runs from 0 to 1 and is then eased into
    /// _expandedProgress.
    /// </summary>
    private float _animationProgress;
    /// <summary>
    /// Time fraction shared by the fade-out and the fade-in. Each of them resets it to 0 when it
    /// starts.
    /// </summary>
    private float _contentFadeProgress;
    private float _iconFadeProgress;
    private float _heightResizeStart;
    private float _heightResizeTarget;
    private float _heightResizeProgress;
    private bool _isAnimating;
    private bool _hideAfterCollapse;
    private bool _isHeightResizing;
    private bool _isContentFadingOut;
    private bool _isContentFadingIn;
    private bool _isIconFadingIn;
    /// <summary>
    /// Set when new content was applied while a height resize was still running. UpdateHeightResize
    /// fades the content in once the resize ends.
    /// </summary>
    private bool _revealContentAfterHeightResize;
    /// <summary>
    /// When true, the toggle button fades out as the content fades in; when false, the handle stays
    /// hidden for the whole fade.
    /// </summary>
    private bool _fadeHandleDuringContentFade;
    /// <summary>
    /// Forces Measure to re-measure the card. It starts true so the first Measure computes
    /// _expandedHeight.
    /// </summary>
    private bool _contentLayoutDirty = true;
    /// <summary>
    /// Set by the hide-for-pending-update calls. It is cleared by the next non-null result or by an
    /// immediate update.
    /// </summary>
    private bool _isWaitingForStatistics;
    /// <summary>
    /// Header, note and row labels of the last applied result. HasLayoutSnapshotChanged compares
    /// against them to decide whether the card needs re-measuring and its scroll reset.
    /// </summary>
    private string? _layoutHeaderLabel = string.Empty;
    private string[] _layoutRowLabels = Array.Empty<string>();
    private string? _layoutNote;
    private string _areaUnitLabel = "m²";
    /// <summary>
    /// Callback from CollapseForAvailability. It is invoked once by CompleteAvailabilityCollapse
    /// and dropped by expand or cancel.
    /// </summary>
    private Action? _availabilityCollapseCompleted;

    public HudStatsPanel(int padding, BooleanBinding displayBinding, IClipboardService clipboardService, Func<AnalysisStatisticsResult?> currentStatisticsProvider)
    {
        _displayBinding = displayBinding;
        _clipboardService = clipboardService;
        _currentStatisticsProvider = currentStatisticsProvider;
        // The card width is fixed at the HudLegend widget width for this padding. Both the
        // measured footprint and the morph's end width use it.
        _expandedWidth = HudLegend.GetWidgetWidth(padding);
        _framePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = StyleManager.GetColor(ColorKey.PopupBackground)
        };

        _toggleIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.HUD_Stats.svg");
        _toggleIcon.TintColor = StyleManager.GetColor(ColorKey.Text);
        // The handle icon starts hidden when the panel starts expanded, so the two states never
        // overlap on the first frame.
        _toggleIcon.Opacity = displayBinding.Active ? 0.0f : 1.0f;
        _toggleButton = ButtonExtensions.CreateHUDButton(_toggleIcon, Strings.DisplayStatistics_Tooltip, null);
        // The toggle and close buttons only flip the binding. The actual animation starts in
        // OnDisplayBindingChanged.
        _toggleButton.Clicked.Subscribe(_ => _displayBinding.Active = true);

        Button closeButton = new(CreateCloseIcon(), null)
        {
            FixedWidth = 22f,
            FixedHeight = 22f,
            Padding = new Padding(4f),
            TooltipAnchor = Anchor.Top,
            TooltipOffset = new SizeF(0f, -5f),
            TooltipText = "Hide statistics"
        };
        closeButton.Clicked.Subscribe(_ => _displayBinding.Active = false);

        // The histogram's own height animation is turned off because this panel animates the card
        // height itself. Value animation stays on, except while ApplyStatisticsUpdate swaps data
        // out of view.
        _histogramControl = new HistogramControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LabelColumnWidth = 0f,
            AnimateHeight = false,
            AnimateValues = true
        };
        _noteLabel = new Label(string.Empty)
        {
            Font = LabelFont.Small,
            IsEditable = false,
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _copyButton = ButtonExtensions.CreateStandardButton(Strings.Copy_Label, _ =>
        {
            // The copy action reads its result only at click time, so it copies whatever the
            // provider reports now rather than what was last shown.
            AnalysisStatisticsResult? result = _currentStatisticsProvider?.Invoke() ?? _currentResult;
            if (result != null)
            {
                _clipboardService.SetTable(StatisticsClipboardFormatter.CreateTable(result, AreaUnitLabel));
            }
        }, Strings.CopyStatistics_Tooltip);

        // The card is scrollable and fixed to the expanded width. Its padding adds HUDSpacing to
        // the caller's padding.
        _statsCard = new StackPanel
        {
            BackgroundColor = SKColors.Transparent,
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsScrollable = true,
            Padding = new Padding(padding + Settings.HUDSpacing),
            CornerRadius = 4f,
            FixedWidth = _expandedWidth
        };

        // The content panel starts visible only when the binding is active. Its Opacity is the
        // value the fades animate.
        _contentPanel = new StackPanel
        {
            BackgroundColor = SKColors.Transparent,
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = Settings.SpaceHalf,
            Opacity = displayBinding.Active ? 1.0f : 0.0f,
            Visible = displayBinding.Active
        };

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = Settings.SpaceHalf
        };
        header.AddChild(new Label(Strings.Statistics_Label)
        {
            Font = LabelFont.Regular,
            IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        header.AddChild(closeButton);
        _contentPanel.AddChild(header);
        _contentPanel.AddChild(_histogramControl);
        _contentPanel.AddChild(_noteLabel);
        _contentPanel.AddChild(_copyButton);
        _statsCard.AddChild(_contentPanel);

        AddChild(_statsCard);
        AddChild(_toggleButton);

        // The panel starts at rest in the binding's state; _targetProgress matches, so SetExpanded
        // treats a same-state request as a no-op.
        _expandedProgress = displayBinding.Active ? 1f : 0f;
        _targetProgress = _expandedProgress;

        // Unsubscribed in Dispose, so the binding does not keep calling into a disposed panel.
        _displayBinding.PropertyChanged += OnDisplayBindingChanged;
    }

    /// <summary>
    /// Unit text shown in the histogram header and passed to the clipboard table formatter.
    /// </summary>
    public string AreaUnitLabel
    {
        get => _areaUnitLabel;
        set
        {
            // Null or whitespace falls back to "m²". Setting the same value again skips the
            // histogram update.
            string normalizedValue = string.IsNullOrWhiteSpace(value) ? "m²" : value;
            if (_areaUnitLabel == normalizedValue)
            {
                return;
            }

            _areaUnitLabel = normalizedValue;
            _histogramControl.HeaderArea = normalizedValue;
        }
    }

    /// <summary>
    /// Main entry for new statistics; the branches are checked in order, and the first that matches
    /// handles the update.
    /// </summary>
    public void UpdateStatistics(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        // Captured before the flag is cleared, because the hidden-reveal branch below and the
        // fade-in at the end both depend on whether this result ends a wait.
        bool wasWaitingForStatistics = _isWaitingForStatistics && result != null;
        if (result != null)
        {
            _isWaitingForStatistics = false;
        }

        // While collapsed, or while collapsing, the update is only stored. SetExpanded applies it
        // before the next expand so the morph shows current data.
        if (ShouldHoldStatisticsUpdateUntilExpanded())
        {
            StorePendingHiddenStatisticsUpdate(result, headerLabel, copyDocumentationId);
            return;
        }

        // While a resize or fade runs in the expanded state, only the newest update is kept. It is
        // replayed when that transition completes.
        if (ShouldDeferStatisticsUpdate())
        {
            DeferStatisticsUpdate(result, headerLabel, copyDocumentationId);
            return;
        }

        // A result that ends a wait, arriving while the content is invisible, is applied behind
        // the hidden panel and then faded in.
        if (wasWaitingForStatistics && result != null && IsContentHidden())
        {
            ApplyHiddenStatisticsUpdate(new StatisticsUpdate(result, headerLabel, copyDocumentationId));
            return;
        }

        // Only a change of variant together with a change of layout gets the fade-out, swap,
        // fade-in sequence. For example, the same rows with new numbers fall through and update in
        // place, with the histogram animating the values.
        if (ShouldScheduleContentSwap() && HasVariantChanged(result) && HasLayoutSnapshotChanged(result, headerLabel))
        {
            BeginScheduledContentSwap(result, headerLabel, copyDocumentationId);
            return;
        }

        // Updating the snapshot also sets _contentLayoutDirty, so the next Measure re-measures and
        // can start a height resize.
        bool layoutChanged = UpdateLayoutSnapshot(result, headerLabel);
        if (layoutChanged)
        {
            ResetStatsScroll();
        }

        UpdateStatisticsControls(result, headerLabel, copyDocumentationId);
        if (layoutChanged)
        {
            NeedsLayout?.Invoke();
        }

        // This path is reached only when the wait ended while the content was still partly
        // visible, so the content is faded in again without the handle.
        if (wasWaitingForStatistics && ShouldScheduleContentSwap())
        {
            StartContentFadeIn(false);
        }

        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Snaps to the binding's state with no animation. Queued updates and running transitions,
    /// including any availability callback, are discarded.
    /// </summary>
    public void UpdateStatisticsImmediately(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        _isWaitingForStatistics = false;
        ClearPendingStatisticsUpdates();
        CancelVisualTransitions();

        bool isExpanded = _displayBinding.Active;
        _expandedProgress = isExpanded ? 1f : 0f;
        _startProgress = _expandedProgress;
        _targetProgress = _expandedProgress;
        _animationProgress = 1f;

        ApplyStatisticsUpdate(new StatisticsUpdate(result, headerLabel, copyDocumentationId));
        // Passing false makes the new height apply at once instead of starting a resize animation.
        MeasureExpandedContent(false);

        // With a null result the card frame is still drawn while expanded, but the content stays
        // hidden.
        _contentPanel.Visible = isExpanded && result != null;
        _contentPanel.Opacity = _contentPanel.Visible ? 1f : 0f;
        _toggleIcon.Opacity = isExpanded ? 0f : 1f;
        _toggleButton.Visible = !isExpanded;
        _toggleButton.Opacity = isExpanded ? 0f : 1f;

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Applies the data but leaves the panel fully collapsed with the handle icon shown, whatever
    /// the binding says.
    /// </summary>
    public void UpdateStatisticsCollapsedForAvailability(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        _isWaitingForStatistics = false;
        ClearPendingStatisticsUpdates();
        CancelVisualTransitions();

        ApplyStatisticsUpdate(new StatisticsUpdate(result, headerLabel, copyDocumentationId));
        MeasureExpandedContent(false);

        _expandedProgress = 0f;
        _startProgress = 0f;
        _targetProgress = 0f;
        _animationProgress = 1f;
        _contentPanel.Visible = false;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = 1f;
        _toggleButton.Visible = true;
        _toggleButton.Opacity = 1f;

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Cancels any collapse still waiting to complete, and its callback is dropped. The panel
    /// expands only if the user's binding still wants it shown.
    /// </summary>
    public void ExpandForAvailability()
    {
        _availabilityCollapseCompleted = null;
        _hideAfterCollapse = false;
        if (!_displayBinding.Active)
        {
            return;
        }

        SetExpanded(true, animate: true);
    }

    /// <summary>
    /// The callback runs at the end of the collapse animation, or at once if the panel is already
    /// fully collapsed and idle.
    /// </summary>
    public void CollapseForAvailability(Action onComplete)
    {
        _availabilityCollapseCompleted = onComplete;
        _hideAfterCollapse = true;

        // Progress at or below 0.001 with no morph running counts as fully collapsed.
        if (_expandedProgress <= 0.001f && !_isAnimating)
        {
            CompleteAvailabilityCollapse();
            return;
        }

        SetExpanded(false, animate: true);
    }

    public void HideContentForPendingUpdate()
    {
        // The request is ignored while any transition runs, while the panel is collapsed, or while
        // a wait is already in progress.
        if (!_displayBinding.Active || _isAnimating || _isHeightResizing || _isContentFadingOut || _isContentFadingIn || _isWaitingForStatistics)
        {
            return;
        }

        _isWaitingForStatistics = true;
        // Visible content fades out first; content that is already invisible switches straight to
        // the hidden waiting state.
        if (_contentPanel.Visible && _contentPanel.Opacity > 0.001f)
        {
            BeginPendingContentFadeOut();
        }
        else
        {
            ApplyHiddenWaitingState();
        }
    }

    /// <summary>
    /// Unlike HideContentForPendingUpdate, this runs in any state. It cancels transitions and
    /// queued updates, then blanks the content at once.
    /// </summary>
    public void HideContentImmediatelyForPendingUpdate()
    {
        _isWaitingForStatistics = true;
        ClearPendingStatisticsUpdates();
        CancelVisualTransitions();

        bool isExpanded = _displayBinding.Active;
        _expandedProgress = isExpanded ? 1f : 0f;
        _startProgress = _expandedProgress;
        _targetProgress = _expandedProgress;
        _animationProgress = 1f;

        _contentPanel.Visible = false;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = isExpanded ? 0f : 1f;
        _toggleButton.Visible = !isExpanded;
        _toggleButton.Opacity = isExpanded ? 0f : 1f;
        // Keeps the card frame at least handle-sized when nothing has been measured yet, so an
        // empty card is still drawn while waiting.
        if (_expandedHeight <= 0f)
        {
            _expandedHeight = Settings.IconSize;
        }

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Copies one result into the child controls. Callers decide on the layout and redraw requests.
    /// </summary>
    private void UpdateStatisticsControls(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        // The layout callback is cleared while the controls are set and restored in finally, so
        // the individual property setters have no callback to raise. This holds even if a setter
        // throws.
        Action? parentNeedsLayout = NeedsLayout;
        PropagateNeedsLayout(null);
        try
        {
            _currentResult = result;
            _histogramControl.HeaderLabel = headerLabel;
            // A null result clears the rows and the note and hides the copy button.
            _histogramControl.Rows = result?.Items;
            _noteLabel.Text = result?.Note ?? string.Empty;
            _noteLabel.Visible = !string.IsNullOrWhiteSpace(result?.Note);
            _copyButton.DocumentationId = copyDocumentationId;
            _copyButton.Visible = result != null;
            _copyButton.ShowExtendedDocumentationTooltip = !string.IsNullOrWhiteSpace(copyDocumentationId);
        }
        finally
        {
            PropagateNeedsLayout(parentNeedsLayout);
        }
    }

    /// <summary>
    /// The desired size is always the full expanded footprint, not the current morph size. The
    /// parent therefore reserves the same space in every state, and Arrange and Draw shrink the
    /// visuals inside it.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        float toggleSize = Settings.IconSize;
        // Re-measures only when the layout snapshot changed or no height is known yet.
        // Re-measuring can start an animated height resize.
        if (_contentLayoutDirty || _expandedHeight <= 0f)
        {
            MeasureExpandedContent();
        }

        // The toggle is made visible so it measures at icon size, then its real visibility is set
        // from the handle rule.
        _toggleButton.Visible = true;
        _toggleButton.Measure(new SizeF(toggleSize, toggleSize));
        _statsCard.Visible = true;
        _toggleButton.Visible = ShouldShowHandle();
        DesiredSize = GetDesiredFootprint(availableSize);
    }

    /// <summary>
    /// Both children are anchored to the bottom-right corner of the final rectangle.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
        {
            return;
        }

        Bounds = finalRect;

        float toggleSize = Settings.IconSize;
        SizeF visualSize = GetCurrentVisualSize();
        _statsCard.Visible = true;
        _toggleButton.Visible = ShouldShowHandle();
        // During the morph the card keeps its full expanded layout, because the snapshot is drawn
        // scaled. Otherwise it is arranged at the current visual size.
        SizeF statsLayoutSize = _isAnimating ? new SizeF(_expandedWidth, MathF.Max(toggleSize, _expandedHeight)) : visualSize;
        _statsCard.Arrange(new RectangleF(
            Bounds.Width - statsLayoutSize.Width,
            Bounds.Height - statsLayoutSize.Height,
            statsLayoutSize.Width,
            statsLayoutSize.Height));
        _toggleButton.Arrange(new RectangleF(Bounds.Width - toggleSize, Bounds.Height - toggleSize, toggleSize, toggleSize));
    }

    /// <summary>
    /// Returns whether another frame is needed. The fades advance only when neither the morph nor a
    /// height resize is running; if a geometry animation is active, any fade waits for it to
    /// finish.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool baseNeedsMoreTime = base.UpdateAnimation(deltaTime);
        if (!_isAnimating && !_isHeightResizing)
        {
            bool changed = baseNeedsMoreTime;
            if (_isContentFadingOut)
            {
                UpdateContentFadeOut(deltaTime);
                changed = true;
            }

            if (_isContentFadingIn)
            {
                UpdateContentFadeIn(deltaTime);
                changed = true;
            }

            if (_isIconFadingIn)
            {
                UpdateIconFadeIn(deltaTime);
                changed = true;
            }

            // With no geometry animation, this is true only if a fade advanced this frame or the
            // base still needs time. Once every fade flag has cleared, it returns false.
            return changed;
        }

        bool geometryChanged = false;
        if (_isAnimating)
        {
            float geometryDuration = GetGeometryAnimationDuration();
            // For example, with the 0.2 fallback duration and a deltaTime of 0.05, the morph
            // reaches progress 1 on its fourth frame.
            _animationProgress += deltaTime / geometryDuration;
            float progress = Math.Clamp(_animationProgress, 0f, 1f);
            float eased = Helpers.ApplyEasing(progress, StyleManager.GetAnimationEasing(AnimationKey.PanelSlide));
            _expandedProgress = Helpers.Lerp(_startProgress, _targetProgress, eased);

            // The last frame snaps to the exact target and picks the follow-up: reveal the content
            // after an expand, finish an availability collapse, or fade the handle icon in after a
            // normal collapse.
            if (progress >= 1f)
            {
                _expandedProgress = _targetProgress;
                _isAnimating = false;
                if (_targetProgress > 0.999f)
                {
                    _hideAfterCollapse = false;
                    FinishExpandReveal();
                }
                else if (_hideAfterCollapse)
                {
                    CompleteAvailabilityCollapse();
                }
                else
                {
                    StartIconFadeIn();
                }
            }

            geometryChanged = true;
        }

        if (_isHeightResizing)
        {
            geometryChanged = UpdateHeightResize(deltaTime) || geometryChanged;
        }

        if (geometryChanged)
        {
            NeedsLayout?.Invoke();
        }

        MarkDirty();
        NeedsRedraw?.Invoke();

        // A geometry frame always asks for another frame, even the final one. On the next call the
        // fade-only branch decides.
        return true;
    }

    /// <summary>
    /// Only the handle area and the current visual card rectangle, clipped to the bounds, accept
    /// hits. Transparent space in the reserved footprint returns null so input passes through.
    /// </summary>
    protected override Control? HitTest(PointF localPoint)
    {
        if (!Visible || localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
        {
            return null;
        }

        bool hitsHandle = ShouldShowHandle() && localPoint.X >= _toggleButton.Bounds.Left && localPoint.X < _toggleButton.Bounds.Right && localPoint.Y >= _toggleButton.Bounds.Top && localPoint.Y < _toggleButton.Bounds.Bottom;
        SizeF visualSize = GetCurrentVisualSize();
        float statsLeft = Bounds.Width - visualSize.Width;
        float statsTop = Bounds.Height - visualSize.Height;
        bool hitsStats = localPoint.X >= MathF.Max(0, statsLeft) && localPoint.X < MathF.Min(Bounds.Width, statsLeft + visualSize.Width)
                      && localPoint.Y >= MathF.Max(0, statsTop) && localPoint.Y < MathF.Min(Bounds.Height, statsTop + visualSize.Height);

        if (!hitsHandle && !hitsStats)
        {
            return null;
        }

        Control? baseResult = base.HitTest(localPoint);
        // A hit that resolves to the panel itself, rather than a child, is also treated as a miss.
        return !ReferenceEquals(baseResult, this) ? baseResult : null;
    }

    internal bool ContainsInteractivePoint(PointF localPoint) => HitTest(localPoint) != null;

    public override void Dispose()
    {
        _displayBinding.PropertyChanged -= OnDisplayBindingChanged;
        _framePaint.Dispose();
        _morphCache.Dispose();
        base.Dispose();
    }

    private void OnDisplayBindingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BooleanBinding.Active))
        {
            SetExpanded(_displayBinding.Active, animate: true);
        }
    }

    /// <summary>
    /// Targets progress 1 for expanded or 0 for collapsed. When animate is true it starts the
    /// morph; when false it snaps to the target.
    /// </summary>
    private void SetExpanded(bool expanded, bool animate)
    {
        if (expanded)
        {
            // Expanding cancels any pending availability hide and scrolls the card back to the
            // top.
            _hideAfterCollapse = false;
            ResetStatsScroll();
        }

        float target = expanded ? 1f : 0f;
        // If the panel already has this target and is idle, nothing moves. An expand request still
        // applies a held update, so data that arrived while collapsed is not lost.
        if (MathF.Abs(_targetProgress - target) < 0.001f && !_isAnimating)
        {
            if (expanded && _pendingHiddenStatisticsUpdate != null)
            {
                ApplyPendingHiddenStatisticsUpdate();
                MarkDirty();
                NeedsRedraw?.Invoke();
            }

            return;
        }

        // Held data is applied before the morph starts, so the snapshot shows it. On collapse,
        // queued and scheduled updates move to the held slot, because the fades that would apply
        // them are about to be cancelled.
        if (expanded)
        {
            ApplyPendingHiddenStatisticsUpdate();
        }
        else
        {
            MoveDeferredStatisticsToPending();
        }

        _targetProgress = target;
        if (!animate)
        {
            _expandedProgress = target;
            _isAnimating = false;
            _isHeightResizing = false;
            _isContentFadingOut = false;
            _isContentFadingIn = false;
            _isIconFadingIn = false;
            _revealContentAfterHeightResize = false;
            _fadeHandleDuringContentFade = false;
            _contentPanel.Visible = expanded;
            _contentPanel.Opacity = expanded ? 1f : 0f;
            _toggleIcon.Opacity = expanded ? 0f : 1f;
            _toggleButton.Opacity = expanded ? 0f : 1f;
            NeedsLayout?.Invoke();
            MarkDirty();
            NeedsRedraw?.Invoke();
            return;
        }

        _startProgress = _expandedProgress;
        _animationProgress = 0f;
        _isAnimating = true;
        _isHeightResizing = false;
        _isContentFadingOut = false;
        _isContentFadingIn = false;
        _isIconFadingIn = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        // During the morph the content is fully opaque, because the snapshot renders it. The
        // toggle button is drawn on top with its icon transparent, and the icon fades in only
        // after a normal collapse finishes.
        _contentPanel.Visible = true;
        _contentPanel.Opacity = 1f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = true;
        _toggleButton.Opacity = 1f;
        // The morph cache is cleared so the snapshot is rendered from the content as it is now.
        _morphCache.Invalidate();
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Leaves the panel collapsed with the toggle button visible but its icon transparent, so the
    /// handle shows no icon after an availability collapse.
    /// </summary>
    private void CompleteAvailabilityCollapse()
    {
        _expandedProgress = 0f;
        _targetProgress = 0f;
        _isAnimating = false;
        _isHeightResizing = false;
        _isContentFadingOut = false;
        _isContentFadingIn = false;
        _isIconFadingIn = false;
        _hideAfterCollapse = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _contentPanel.Visible = false;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = true;
        _toggleButton.Opacity = 1f;
        // The callback is cleared before it is invoked, so a call to CollapseForAvailability from
        // inside it keeps its own new callback.
        Action? completed = _availabilityCollapseCompleted;
        _availabilityCollapseCompleted = null;
        completed?.Invoke();
    }

    /// <summary>
    /// Interpolates width from the icon size to _expandedWidth, and height from the icon size to
    /// the expanded height capped by the bounds. For example, with _expandedHeight 300,
    /// Bounds.Height 250 and t 0.5, the height is taken halfway between IconSize and 250.
    /// </summary>
    private SizeF GetCurrentVisualSize()
    {
        float toggleSize = Settings.IconSize;
        float t = Math.Clamp(_expandedProgress, 0f, 1f);
        float fullAnimatedHeight = MathF.Max(toggleSize, _expandedHeight);
        if (IsFinite(Bounds.Height))
        {
            fullAnimatedHeight = MathF.Min(fullAnimatedHeight, MathF.Max(toggleSize, Bounds.Height));
        }

        return new SizeF(Helpers.Lerp(toggleSize, _expandedWidth, t), Helpers.Lerp(toggleSize, fullAnimatedHeight, t));
    }

    /// <summary>
    /// Height is capped at 640 and at the available height, but never below the icon size. For
    /// example, an infinite available height gives 640, and an available height of 400 gives 400.
    /// </summary>
    private SizeF GetDesiredFootprint(SizeF availableSize)
    {
        const float maxInitialHeight = 640f;
        float maxHeight = maxInitialHeight;
        if (IsFinite(availableSize.Height))
        {
            maxHeight = MathF.Min(maxHeight, MathF.Max(Settings.IconSize, availableSize.Height));
        }

        return new SizeF(_expandedWidth, maxHeight);
    }

    /// <summary>
    /// Also returns false for zero and negative values, so an unset or empty bound counts as "no
    /// limit".
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;

    /// <summary>
    /// Marks the card dirty only when there was a scroll offset to reset.
    /// </summary>
    private void ResetStatsScroll()
    {
        if (_statsCard.VerticalScrollOffset <= 0f)
        {
            return;
        }

        _statsCard.VerticalScrollOffset = 0f;
        _statsCard.MarkDirty();
    }

    /// <summary>
    /// The handle is shown during the morph and its icon fade, during a content fade that includes
    /// the handle, and whenever the panel is collapsed, collapsing or switched off by the binding.
    /// </summary>
    private bool ShouldShowHandle()
    {
        return _isAnimating
               || _isIconFadingIn
               || (_isContentFadingIn && _fadeHandleDuringContentFade)
               || _targetProgress <= 0.001f
               || _expandedProgress <= 0.001f
               || !_displayBinding.Active;
    }

    /// <summary>
    /// Swaps fade only when the panel is fully expanded and at rest; otherwise there is no visible
    /// content to fade.
    /// </summary>
    private bool ShouldScheduleContentSwap() => _displayBinding.Active && !_isAnimating && _expandedProgress >= 0.999f;

    /// <summary>
    /// Starts fading the content out. UpdateContentFadeOut applies the stored update when the fade
    /// completes, and the handle stays hidden throughout.
    /// </summary>
    private void BeginScheduledContentSwap(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        _scheduledContentSwap = new StatisticsUpdate(result, headerLabel, copyDocumentationId);
        _contentFadeProgress = 0f;
        _isContentFadingOut = true;
        _isContentFadingIn = false;
        _isIconFadingIn = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = false;
        _toggleButton.Opacity = 0f;
        _contentPanel.Visible = true;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Same fade-out as a swap, but with nothing scheduled. The content stays hidden afterwards
    /// unless an update is deferred during the fade.
    /// </summary>
    private void BeginPendingContentFadeOut()
    {
        _scheduledContentSwap = null;
        _contentFadeProgress = 0f;
        _isContentFadingOut = true;
        _isContentFadingIn = false;
        _isIconFadingIn = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = false;
        _toggleButton.Opacity = 0f;
        _contentPanel.Visible = true;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Stops every transition at once and unregisters from animation. An availability collapse
    /// callback is discarded, not invoked.
    /// </summary>
    private void CancelVisualTransitions()
    {
        _isAnimating = false;
        _isHeightResizing = false;
        _isContentFadingOut = false;
        _isContentFadingIn = false;
        _isIconFadingIn = false;
        _hideAfterCollapse = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _availabilityCollapseCompleted = null;
        _morphCache.Invalidate();
        _contentFadeProgress = 0f;
        _iconFadeProgress = 0f;
        _heightResizeProgress = 1f;
        AnimationManager.Unregister(this);
    }

    private void ClearPendingStatisticsUpdates()
    {
        _deferredStatisticsUpdate = null;
        _pendingHiddenStatisticsUpdate = null;
        _scheduledContentSwap = null;
    }

    /// <summary>
    /// The card is measured with its content forced visible but transparent, so hidden content
    /// still counts toward the height. The previous visibility and opacity are then restored.
    /// </summary>
    private void MeasureExpandedContent(bool animateHeight = true)
    {
        bool statsVisible = _statsCard.Visible;
        bool contentVisible = _contentPanel.Visible;
        float contentOpacity = _contentPanel.Opacity;

        _statsCard.Visible = true;
        _contentPanel.Visible = true;
        _contentPanel.Opacity = 0f;
        // An infinite height lets the card report its natural content height instead of a
        // scroll-limited one.
        _statsCard.Measure(new SizeF(_expandedWidth, float.PositiveInfinity));
        SetMeasuredExpandedHeight(MathF.Max(Settings.IconSize, _statsCard.DesiredSize.Height), animateHeight);

        _contentPanel.Opacity = contentOpacity;
        _contentPanel.Visible = contentVisible;
        _statsCard.Visible = statsVisible;
        _contentLayoutDirty = false;
    }

    /// <summary>
    /// Animates to the new height only when the panel is fully expanded and idle. In any other
    /// state the height is set at once, which also ends any resize in progress.
    /// </summary>
    private void SetMeasuredExpandedHeight(float measuredHeight, bool animateHeight = true)
    {
        measuredHeight = MathF.Max(Settings.IconSize, measuredHeight);
        if (animateHeight && ShouldAnimateHeightResize(measuredHeight))
        {
            _heightResizeStart = MathF.Max(Settings.IconSize, _expandedHeight);
            _heightResizeTarget = measuredHeight;
            _heightResizeProgress = 0f;
            _isHeightResizing = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            return;
        }

        _expandedHeight = measuredHeight;
        _heightResizeStart = measuredHeight;
        _heightResizeTarget = measuredHeight;
        _heightResizeProgress = 1f;
        _isHeightResizing = false;
    }

    /// <summary>
    /// Changes of 0.5 or less are applied directly; for example, going from 200 to 200.3 never
    /// animates.
    /// </summary>
    private bool ShouldAnimateHeightResize(float measuredHeight)
    {
        return _displayBinding.Active
               && !_isAnimating
               && !_isContentFadingIn
               && !_isIconFadingIn
               && _expandedProgress >= 0.999f
               && _expandedHeight > 0f
               && MathF.Abs(_expandedHeight - measuredHeight) > 0.5f;
    }

    /// <summary>
    /// Advances the resize by the same duration and easing as the morph. When it finishes, it
    /// either reveals content that was waiting on it or replays the deferred update.
    /// </summary>
    private bool UpdateHeightResize(float deltaTime)
    {
        float duration = GetGeometryAnimationDuration();
        _heightResizeProgress += deltaTime / duration;
        float progress = Math.Clamp(_heightResizeProgress, 0f, 1f);
        float eased = Helpers.ApplyEasing(progress, StyleManager.GetAnimationEasing(AnimationKey.PanelSlide));
        _expandedHeight = Helpers.Lerp(_heightResizeStart, _heightResizeTarget, eased);

        if (progress < 1f)
        {
            return true;
        }

        _expandedHeight = _heightResizeTarget;
        _isHeightResizing = false;
        // A deferred update that arrived during the resize is applied first, while the content is
        // still hidden. If that starts yet another resize, the reveal waits again; otherwise the
        // content fades in.
        if (_revealContentAfterHeightResize && _displayBinding.Active && !_isAnimating)
        {
            if (ApplyDeferredStatisticsWhileHidden())
            {
                return true;
            }

            _revealContentAfterHeightResize = false;
            StartContentFadeIn(false);
        }
        else if (_deferredStatisticsUpdate != null && _displayBinding.Active && !_isAnimating)
        {
            StatisticsUpdate update = _deferredStatisticsUpdate.Value;
            _deferredStatisticsUpdate = null;
            // The replay goes back through UpdateStatistics, so the normal routing, including a
            // possible swap fade, applies to it.
            UpdateStatistics(update.Result, update.HeaderLabel, update.CopyDocumentationId);
        }

        return true;
    }

    private static float GetGeometryAnimationDuration()
    {
        float styleDuration = StyleManager.GetAnimationDuration(AnimationKey.PanelSlide);
        return styleDuration > 0f ? styleDuration : AnimationDurationFallback;
    }

    /// <summary>
    /// The variant counts as changed when exactly one of the two results is null, or when their
    /// VariantKey values differ in an ordinal comparison.
    /// </summary>
    private bool HasVariantChanged(AnalysisStatisticsResult? result)
    {
        return _currentResult == null != (result == null)
               || !string.Equals(_currentResult?.VariantKey, result?.VariantKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// A pending dirty flag counts as changed. Otherwise the header, the note, the row count and
    /// then each row label are compared in order; for example, previous labels A, B against new
    /// rows A, C differ at index 1.
    /// </summary>
    private bool HasLayoutSnapshotChanged(AnalysisStatisticsResult? result, string? headerLabel)
    {
        string? note = result?.Note;
        IReadOnlyList<AnalysisStatistic>? items = result?.Items;
        int itemCount = items?.Count ?? 0;
        bool changed = _contentLayoutDirty
                       || !string.Equals(_layoutHeaderLabel, headerLabel, StringComparison.Ordinal)
                       || !string.Equals(_layoutNote, note, StringComparison.Ordinal)
                       || _layoutRowLabels.Length != itemCount;
        if (!changed && items != null)
        {
            for (int i = 0; i < itemCount; i++)
            {
                if (!string.Equals(_layoutRowLabels[i], items[i].Label, StringComparison.Ordinal))
                {
                    changed = true;
                    break;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Copies the new labels so later comparisons do not depend on the result object, and marks the
    /// layout dirty for the next Measure.
    /// </summary>
    private bool UpdateLayoutSnapshot(AnalysisStatisticsResult? result, string? headerLabel)
    {
        if (!HasLayoutSnapshotChanged(result, headerLabel))
        {
            return false;
        }

        string? note = result?.Note;
        IReadOnlyList<AnalysisStatistic>? items = result?.Items;
        int itemCount = items?.Count ?? 0;
        _layoutHeaderLabel = headerLabel;
        _layoutNote = note;
        // Both zero rows and a null list store an empty array, so a row count of 0 matches either.
        if (itemCount == 0 || items == null)
        {
            _layoutRowLabels = Array.Empty<string>();
        }
        else
        {
            _layoutRowLabels = new string[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                _layoutRowLabels[i] = items[i].Label;
            }
        }

        _contentLayoutDirty = true;
        return true;
    }

    /// <summary>
    /// Deferral applies only while the panel is shown and a resize or fade is running, or while a
    /// reveal waits for a resize to finish.
    /// </summary>
    private bool ShouldDeferStatisticsUpdate()
    {
        return _displayBinding.Active
               && (_isHeightResizing
                   || _isContentFadingOut
                   || _isContentFadingIn
                   || _revealContentAfterHeightResize);
    }

    /// <summary>
    /// Updates are held while the binding is off, or while the morph is heading toward collapsed.
    /// </summary>
    private bool ShouldHoldStatisticsUpdateUntilExpanded()
    {
        return !_displayBinding.Active || (_isAnimating && _targetProgress <= 0.001f);
    }

    /// <summary>
    /// Opacity at or below 0.001 counts as hidden, matching the thresholds used elsewhere.
    /// </summary>
    private bool IsContentHidden()
    {
        return !_contentPanel.Visible || _contentPanel.Opacity <= 0.001f;
    }

    private void DeferStatisticsUpdate(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        _deferredStatisticsUpdate = new StatisticsUpdate(result, headerLabel, copyDocumentationId);
    }

    private void StorePendingHiddenStatisticsUpdate(AnalysisStatisticsResult? result, string? headerLabel, string? copyDocumentationId)
    {
        _pendingHiddenStatisticsUpdate = new StatisticsUpdate(result, headerLabel, copyDocumentationId);
    }

    /// <summary>
    /// If both a scheduled swap and a deferred update exist, the deferred one overwrites it,
    /// because it was the later arrival.
    /// </summary>
    private void MoveDeferredStatisticsToPending()
    {
        if (_scheduledContentSwap != null)
        {
            _pendingHiddenStatisticsUpdate = _scheduledContentSwap;
            _scheduledContentSwap = null;
        }

        if (_deferredStatisticsUpdate == null)
        {
            return;
        }

        _pendingHiddenStatisticsUpdate = _deferredStatisticsUpdate.Value;
        _deferredStatisticsUpdate = null;
    }

    /// <summary>
    /// Re-measures only when the layout changed; new values in the same rows keep the current
    /// height.
    /// </summary>
    private void ApplyPendingHiddenStatisticsUpdate()
    {
        if (_pendingHiddenStatisticsUpdate == null)
        {
            return;
        }

        StatisticsUpdate update = _pendingHiddenStatisticsUpdate.Value;
        _pendingHiddenStatisticsUpdate = null;
        if (!ApplyStatisticsUpdate(update))
        {
            return;
        }

        MeasureExpandedContent();
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Returns true only when the applied update started a new height resize. In that case the
    /// reveal is postponed until that resize completes.
    /// </summary>
    private bool ApplyDeferredStatisticsWhileHidden()
    {
        if (_deferredStatisticsUpdate == null)
        {
            return false;
        }

        StatisticsUpdate update = _deferredStatisticsUpdate.Value;
        _deferredStatisticsUpdate = null;
        if (!ApplyStatisticsUpdate(update))
        {
            return false;
        }

        MeasureExpandedContent();
        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();

        if (_isHeightResizing)
        {
            _revealContentAfterHeightResize = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Always re-measures, and fades the content in now, or after any running height resize ends.
    /// </summary>
    private void ApplyHiddenStatisticsUpdate(StatisticsUpdate update)
    {
        ApplyStatisticsUpdate(update);
        MeasureExpandedContent();
        if (_isHeightResizing)
        {
            _revealContentAfterHeightResize = true;
        }
        else
        {
            _revealContentAfterHeightResize = false;
            StartContentFadeIn(false);
        }

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    private void ApplyScheduledContentSwap()
    {
        // A deferred update takes precedence over the scheduled swap; both slots are cleared. With
        // neither present, the content stays hidden, which is the waiting case.
        StatisticsUpdate? update = _deferredStatisticsUpdate ?? _scheduledContentSwap;
        _deferredStatisticsUpdate = null;
        _scheduledContentSwap = null;
        if (update == null)
        {
            return;
        }

        ApplyStatisticsUpdate(update.Value);
        MeasureExpandedContent();
        if (!_isHeightResizing)
        {
            _revealContentAfterHeightResize = false;
            StartContentFadeIn(false);
        }
        else
        {
            _revealContentAfterHeightResize = true;
        }

        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Hides both the content and the handle completely, leaving only the card frame while new
    /// statistics are awaited.
    /// </summary>
    private void ApplyHiddenWaitingState()
    {
        _isIconFadingIn = false;
        _isContentFadingOut = false;
        _isContentFadingIn = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _contentPanel.Visible = false;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = false;
        _toggleButton.Opacity = 0f;

        NeedsLayout?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    private void ApplyDeferredStatisticsAfterReveal()
    {
        if (_deferredStatisticsUpdate == null)
        {
            return;
        }

        StatisticsUpdate update = _deferredStatisticsUpdate.Value;
        _deferredStatisticsUpdate = null;
        UpdateStatistics(update.Result, update.HeaderLabel, update.CopyDocumentationId);
    }

    /// <summary>
    /// Applies data without the histogram's value animation, since this runs while the content is
    /// not shown. The previous flag is restored even if an update throws; the return value reports
    /// whether the layout changed.
    /// </summary>
    private bool ApplyStatisticsUpdate(StatisticsUpdate update)
    {
        bool layoutChanged = UpdateLayoutSnapshot(update.Result, update.HeaderLabel);
        if (layoutChanged)
        {
            ResetStatsScroll();
        }

        bool animateValues = _histogramControl.AnimateValues;
        _histogramControl.AnimateValues = false;
        try
        {
            UpdateStatisticsControls(update.Result, update.HeaderLabel, update.CopyDocumentationId);
        }
        finally
        {
            _histogramControl.AnimateValues = animateValues;
        }

        return layoutChanged;
    }

    /// <summary>
    /// Called once the expand morph ends: the card content takes over from the handle, then any
    /// update deferred during the morph is replayed.
    /// </summary>
    private void FinishExpandReveal()
    {
        _morphCache.Invalidate();
        _contentPanel.Visible = true;
        _contentPanel.Opacity = 1f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = false;
        _toggleButton.Opacity = 0f;
        ApplyDeferredStatisticsAfterReveal();
    }

    /// <summary>
    /// Starts the content at opacity 0. With fadeHandle the toggle button starts opaque and fades
    /// out as the content fades in; without it, the toggle is hidden for the whole fade.
    /// </summary>
    private void StartContentFadeIn(bool fadeHandle = true)
    {
        _contentFadeProgress = 0f;
        _isContentFadingOut = false;
        _isContentFadingIn = true;
        _isIconFadingIn = false;
        _fadeHandleDuringContentFade = fadeHandle;
        _contentPanel.Visible = true;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Visible = fadeHandle;
        _toggleButton.Opacity = fadeHandle ? 1f : 0f;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    private void UpdateContentFadeOut(float deltaTime)
    {
        // For example, with ContentFadeOutDuration 0.08 and frames of about 0.0167, the fade takes
        // five frames.
        _contentFadeProgress += deltaTime / ContentFadeOutDuration;
        float t = Math.Clamp(_contentFadeProgress, 0f, 1f);
        _contentPanel.Opacity = 1f - Helpers.ApplyEasing(t, EasingType.EaseOut);

        // At completion the content is fully hidden before the swap is applied, so the new data is
        // never shown half-faded.
        if (t >= 1f)
        {
            _contentPanel.Opacity = 0f;
            _contentPanel.Visible = false;
            _isContentFadingOut = false;
            ApplyScheduledContentSwap();
        }

        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Shows the toggle button with a transparent icon, and UpdateIconFadeIn then raises the icon's
    /// opacity to 1.
    /// </summary>
    private void StartIconFadeIn()
    {
        _iconFadeProgress = 0f;
        _isIconFadingIn = true;
        _isContentFadingOut = false;
        _isContentFadingIn = false;
        _revealContentAfterHeightResize = false;
        _fadeHandleDuringContentFade = false;
        _contentPanel.Visible = false;
        _contentPanel.Opacity = 0f;
        _toggleIcon.Opacity = 0f;
        _toggleButton.Opacity = 1f;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    private void UpdateContentFadeIn(float deltaTime)
    {
        _contentFadeProgress += deltaTime / ContentFadeInDuration;
        float t = Math.Clamp(_contentFadeProgress, 0f, 1f);
        _contentPanel.Opacity = Helpers.ApplyEasing(t, EasingType.EaseOut);
        // With the handle included, the button's opacity mirrors the content's; at a content
        // opacity of 0.3 the button is at 0.7.
        _toggleButton.Opacity = _fadeHandleDuringContentFade ? 1f - _contentPanel.Opacity : 0f;

        if (t >= 1f)
        {
            _contentPanel.Opacity = 1f;
            _toggleButton.Visible = false;
            _toggleButton.Opacity = 0f;
            _isContentFadingIn = false;
            _fadeHandleDuringContentFade = false;
            // An update that arrived during the fade-in is replayed only once the content is fully
            // shown.
            ApplyDeferredStatisticsAfterReveal();
        }

        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    private void UpdateIconFadeIn(float deltaTime)
    {
        _iconFadeProgress += deltaTime / IconFadeInDuration;
        float t = Math.Clamp(_iconFadeProgress, 0f, 1f);
        _toggleIcon.Opacity = Helpers.ApplyEasing(t, EasingType.EaseOut);

        if (t >= 1f)
        {
            _toggleIcon.Opacity = 1f;
            _toggleButton.Visible = true;
            _isIconFadingIn = false;
        }

        MarkDirty();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// During the morph the snapshot replaces normal drawing. If the snapshot cannot be drawn,
    /// drawing falls back to the frame and handle.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
        {
            return;
        }

        if (_isAnimating && TryDrawMorphSnapshot(canvas))
        {
            DrawHandle(canvas);
            IsDirty = false;
            return;
        }

        if (ShouldDrawStatsFrame())
        {
            SKRect statsCardRect = new(_statsCard.Bounds.Left, _statsCard.Bounds.Top, _statsCard.Bounds.Right, _statsCard.Bounds.Bottom);
            _framePaint.Color = StyleManager.GetColor(ColorKey.PopupBackground);
            canvas.DrawRoundRect(statsCardRect, _statsCard.CornerRadius, _statsCard.CornerRadius, _framePaint);
            // Live content is drawn only when the panel is fully expanded and at rest. During
            // fades the frame stays, and the content is drawn with its current opacity.
            if (ShouldDrawStatsContent())
            {
                canvas.Save();
                canvas.Translate(_statsCard.Bounds.X, _statsCard.Bounds.Y);
                _statsCard.Draw(canvas);
                canvas.Restore();
            }
        }

        DrawHandle(canvas);
        IsDirty = false;
    }

    /// <summary>
    /// The handle is drawn last, so it sits above the card frame or the snapshot.
    /// </summary>
    private void DrawHandle(SKCanvas canvas)
    {
        if (!ShouldShowHandle())
        {
            return;
        }

        canvas.Save();
        canvas.Translate(_toggleButton.Bounds.X, _toggleButton.Bounds.Y);
        _toggleButton.Draw(canvas);
        canvas.Restore();
    }

    /// <summary>
    /// The destination rectangle is the current morph size at the bottom-right, while the source is
    /// rendered at full expanded size. The content is forced fully visible only for this draw, so
    /// the snapshot always includes it.
    /// </summary>
    private bool TryDrawMorphSnapshot(SKCanvas canvas)
    {
        float snapshotWidth = MathF.Max(1f, _expandedWidth);
        float snapshotHeight = MathF.Max(Settings.IconSize, _expandedHeight);
        SizeF visualSize = GetCurrentVisualSize();
        if (visualSize.Width < 1f || visualSize.Height < 1f)
        {
            return false;
        }

        SKRect dest = new(Bounds.Width - visualSize.Width, Bounds.Height - visualSize.Height, Bounds.Width, Bounds.Height);
        bool oldVisible = _contentPanel.Visible;
        float oldOpacity = _contentPanel.Opacity;
        _contentPanel.Visible = true;
        _contentPanel.Opacity = 1f;
        bool drawn = _morphCache.Draw(canvas, new SizeF(snapshotWidth, snapshotHeight), RenderStatsSnapshot, dest, 1f, 0f, true);
        _contentPanel.Visible = oldVisible;
        _contentPanel.Opacity = oldOpacity;
        return drawn;
    }

    /// <summary>
    /// Renders at the card's own origin, with no translate, because the cache supplies the snapshot
    /// surface.
    /// </summary>
    private void RenderStatsSnapshot(SKCanvas canvas)
    {
        float width = MathF.Max(1f, _expandedWidth);
        float height = MathF.Max(Settings.IconSize, _expandedHeight);
        SKRect statsCardRect = new(0f, 0f, width, height);
        _framePaint.Color = StyleManager.GetColor(ColorKey.PopupBackground);
        canvas.DrawRoundRect(statsCardRect, _statsCard.CornerRadius, _statsCard.CornerRadius, _framePaint);
        _statsCard.Draw(canvas);
    }

    /// <summary>
    /// The frame stays drawn during any transition, and also while progress is above 0.001 after
    /// the binding turns off, so the collapse stays visible.
    /// </summary>
    private bool ShouldDrawStatsFrame()
    {
        return _displayBinding.Active || _isAnimating || _isHeightResizing || _isContentFadingOut || _isContentFadingIn || _expandedProgress > 0.001f;
    }

    /// <summary>
    /// Returns false for any running geometry animation; in that case the frame alone or the
    /// snapshot stands in for the content.
    /// </summary>
    private bool ShouldDrawStatsContent()
    {
        return _contentPanel.Visible && _contentPanel.Opacity > 0.001f && !_isAnimating && !_isHeightResizing && _expandedProgress >= 0.999f;
    }

    private static Icon CreateCloseIcon() => CreateIcon("<path d=\"M18 6 6 18\"/><path d=\"M6 6l12 12\"/>");

    /// <summary>
    /// Wraps the given path markup in a 24 by 24 SVG with a round 2-unit black stroke, then tints
    /// it with the current text color.
    /// </summary>
    private static Icon CreateIcon(string content)
    {
        return new Icon(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
            + content
            + "</svg>")
            { TintColor = StyleManager.GetColor(ColorKey.Text) };
    }

    /// <summary>
    /// Bundles the three UpdateStatistics arguments so that held, deferred and scheduled updates
    /// can be stored and replayed unchanged.
    /// </summary>
    private readonly record struct StatisticsUpdate(AnalysisStatisticsResult? Result, string? HeaderLabel, string? CopyDocumentationId);
}
