/*
 * Hosts a floating assistant widget that switches between a small collapsed icon and an expanded
 * chat surface, which is a prompt bar with a scrollable conversation panel above it. Prompts typed
 * into the bar go to an AI chat session. The session's status, streamed chunks, final response and
 * completion events are posted back through the captured UI synchronization context and written
 * into conversation bubbles. Voice mode runs through a LiveVoiceController, and transcriptions
 * from the AI service are added to the conversation while it is active. Size changes are animated
 * by interpolating between start and target sizes in UpdateAnimation, and Measure, Arrange and the
 * dirty-region helpers all read those shared size fields. An optional auth service can block the
 * assistant for an organization, which disables input and voice and posts a notice bubble.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using syrarix.UI.Core.Services;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Panel that owns every child surface and computes its own size. Hosts read Mode, IsSizeAnimating
/// and the resize and hit helpers, and listen to LayoutChanged and MinimizeRequested to reposition
/// or hide the widget.
/// </summary>
public sealed class AssistantWidgetPanel : UI.Core.Panel
{
    private const float CollapsedPadding = 2f;
    /// <summary>
    /// Side of the square collapsed widget. The literal 34f used as a lower bound in GetVisualRect,
    /// ArrangeMinimal and GetMinimalInputShellWidth has the same value.
    /// </summary>
    private const float CollapsedSize = 34f;
    /// <summary>
    /// Lower bound for the conversation width when neither the arranged bounds nor the current
    /// expanded width qualify (see GetConversationWidth).
    /// </summary>
    private const float MinimalWidth = 420f;
    private const float MinimalBarHeight = 34f;
    /// <summary>
    /// Upper clamp for the composer height when the prompt wraps to several lines. The lower clamp
    /// is MinimalBarHeight.
    /// </summary>
    private const float MinimalExpandedBarMaxHeight = 132f;
    private const float MinimalCornerRadius = 17f;
    private const float MinimalLeftPadding = 16f;
    private const float MinimalRightPadding = 10f;
    private const float MinimalTextTopPadding = 8f;
    private const float MinimalTextBottomPadding = 8f;
    private const float MinimalButtonSize = 24f;
    private const float MinimalButtonGap = 8f;
    private const float MinimalButtonPairGap = 4f;
    private const float MinimalTextWrapGuard = 8f;
    private const float MinimalResponseGap = 8f;
    /// <summary>
    /// MeasureMinimalResponse clamps the visible response panel height between
    /// MinimalResponseMinHeight plus the docked input height and this maximum.
    /// </summary>
    private const float MinimalResponseMaxHeight = 460f;
    private const float MinimalResponseMinHeight = 126f;
    private const float MinimalResponsePadding = 10f;
    /// <summary>
    /// Also the side length of the logo glyph, the assistant bubble icon and the collapsed glyph
    /// host, so changing it resizes all of those icons.
    /// </summary>
    private const float MinimalResponseRightGutter = 18f;
    private const float MinimalResponseInputInset = 8f;
    private const float MinimalResponseInputBottom = 8f;
    private const float MinimalConversationSpacing = 12f;
    private const float ExpandedCornerRadius = 17f;
    private const float ExtendedWidth = 430f;
    private const float ExtendedHeight = 420f;
    private const float ExtendedMinWidth = 320f;
    /// <summary>
    /// Added on every side of a rectangle before it is marked dirty or tested against the draw
    /// clip, so edge pixels just outside a child's bounds are repainted too.
    /// </summary>
    private const float DirtyPadding = 4f;
    private const string InputPlaceholder = "Ask syrarix";

    private readonly IAIService _aiService;
    private readonly IAuthService? _authService;
    private readonly IAIChatSession _chatSession;
    private readonly LiveVoiceController _voiceController;
    private readonly SkiaSharp.SKBitmap? _assistantIcon;
    /// <summary>
    /// Captured on the constructing thread. PostToUi posts background chat and voice callbacks to
    /// it so controls are touched on that thread. When it is null, PostToUi runs actions inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    private readonly UI.Core.Panel _collapsedFrame;
    private readonly UI.Core.Button _collapsedButton;
    private readonly UI.Core.Panel _inputShell;
    private readonly UI.Core.Button _minimalIconButton;
    private readonly WindowsCloseGlyph _minimalCloseGlyph;
    private readonly UI.Core.TextBox _minimalInput;
    private readonly UI.Core.Button _minimalVoiceButton;
    private readonly UI.Core.Panel _responsePanel;
    private readonly UI.Core.StackPanel _conversationStack;
    private readonly AssistantLogoGlyph _logoGlyph;
    /// <summary>
    /// Mirrors the children added to _conversationStack. Used for theming and drag hit testing, and
    /// its count decides whether the response panel shows.
    /// </summary>
    private readonly List<ConversationBubble> _conversationBubbles = new();
    /// <summary>
    /// Icons created by CreateEmbeddedIconButton; RefreshTheme retints them.
    /// </summary>
    private readonly List<UI.Core.Icon> _themedIcons = new();
    private AssistantWidgetMode _mode;
    /// <summary>
    /// Set when a prompt is submitted and cleared by the final response, the completion event or
    /// the failure callback. While set, a second submission is ignored.
    /// </summary>
    private bool _minimalBusy;
    /// <summary>
    /// volatile because the background voice task and transcription callbacks read it, while the UI
    /// thread writes it.
    /// </summary>
    private volatile bool _voiceModeRequested;
    /// <summary>
    /// True once any bubble exists. It drives response panel visibility and whether the target
    /// height comes from the conversation or only the composer.
    /// </summary>
    private bool _responseVisible;
    /// <summary>
    /// Height of the prompt bar. MeasureMinimalControls recomputes it and clamps it to
    /// MinimalBarHeight..MinimalExpandedBarMaxHeight.
    /// </summary>
    private float _minimalComposerHeight = MinimalBarHeight;
    private bool _minimalInputExpanded;
    private bool _scrollConversationToBottom;
    /// <summary>
    /// Bubble that receives the reply in progress. _streamingResponse holds the chunk text gathered
    /// for it so far. Both are cleared when a reply ends or a new prompt starts.
    /// </summary>
    private ConversationBubble? _activeAssistantBubble;
    private StringBuilder? _streamingResponse;
    /// <summary>
    /// Non-null while an organization notice is on screen. ShowOrganizationNotice uses it to avoid
    /// duplicates, and ApplyOrganizationAccess rewrites that bubble when access returns.
    /// </summary>
    private ConversationBubble? _organizationNoticeBubble;
    /// <summary>
    /// Current voice transcript bubble, its accumulated text and its speaker. Consecutive fragments
    /// from the same speaker extend one bubble.
    /// </summary>
    private ConversationBubble? _voiceTranscriptBubble;
    private StringBuilder? _voiceTranscriptText;
    private bool _voiceTranscriptIsUser;
    /// <summary>
    /// Minimum height to keep while a conversation is shown. Zero means no preference, and the
    /// height then follows the measured content.
    /// </summary>
    private float _preferredExpandedHeight;
    /// <summary>
    /// Size displayed right now. During an animation UpdateAnimation interpolates it on every
    /// frame.
    /// </summary>
    private float _currentWidth = CollapsedSize;
    private float _currentHeight = CollapsedSize;
    /// <summary>
    /// Animation start time, endpoints and eased progress. _sizeAnimationProgress stays at 1 when
    /// no animation runs.
    /// </summary>
    private DateTime _sizeAnimationStart;
    private float _startWidth = CollapsedSize;
    private float _startHeight = CollapsedSize;
    private float _targetWidth = CollapsedSize;
    private float _targetHeight = CollapsedSize;
    private bool _isSizeAnimating;
    private float _sizeAnimationProgress = 1f;
    /// <summary>
    /// Modes at the start and end of the current animation. They are set equal when an animation
    /// finishes or is skipped, which is what IsModeTransitioning checks.
    /// </summary>
    private AssistantWidgetMode _transitionFromMode;
    private AssistantWidgetMode _transitionToMode;

    /// <summary>
    /// Raised when a size animation starts or ends, and when a size is applied without animation,
    /// so the host can reposition its window.
    /// </summary>
    public event Action? LayoutChanged;
    /// <summary>
    /// Raised by the close button and by Escape. The panel does not change its own mode in
    /// response; the subscriber decides.
    /// </summary>
    public event Action? MinimizeRequested;

    public AssistantWidgetMode Mode => _mode;
    public MicrophoneService MicrophoneService => _voiceController.MicrophoneService;
    public bool IsSizeAnimating => _isSizeAnimating;

    /// <summary>
    /// Creates its own LiveVoiceController around the same AI service.
    /// </summary>
    public AssistantWidgetPanel(IAIService aiService, SkiaSharp.SKBitmap? assistantIcon, IAuthService? authService = null)
        : this(aiService, assistantIcon, new LiveVoiceController(aiService, true), authService)
    {
    }

    /// <summary>
    /// Builds the child tree and wires events. The AddChild order (collapsed frame, response panel,
    /// input shell, logo) is also the order Draw paints in, so the input shell paints over the
    /// bottom of the response panel where it is docked.
    /// </summary>
    internal AssistantWidgetPanel(IAIService aiService, SkiaSharp.SKBitmap? assistantIcon, LiveVoiceController voiceController, IAuthService? authService = null)
    {
        _aiService = aiService;
        _authService = authService;
        // One chat session per panel; Dispose disposes it.
        _chatSession = aiService.CreateChatSession();
        _voiceController = voiceController;
        _assistantIcon = assistantIcon;
        // Captures the current context, so construction has to happen on the UI thread for
        // PostToUi to marshal correctly.
        _uiContext = SynchronizationContext.Current;
        BackgroundColor = SkiaSharp.SKColors.Transparent;
        SuppressDocumentationTooltip = true;
        AnimationKey = AnimationKey.Generic;
        OverrideDuration = 0.22f;
        OverrideEasing = EasingType.CubicInOut;

        // Clicking the collapsed icon animates the widget open.
        _collapsedButton = CreateAssistantIconButton("Assistant", () => SetMode(AssistantWidgetMode.Expanded, animate: true));
        _collapsedFrame = new UI.Core.Panel
        {
            Padding = new Padding(CollapsedPadding),
            CornerRadius = 4f
        };
        _collapsedFrame.AddChild(_collapsedButton);

        _minimalCloseGlyph = new WindowsCloseGlyph
        {
            FixedWidth = MinimalLeftPadding,
            FixedHeight = MinimalLeftPadding
        };
        // The close button only raises MinimizeRequested; any mode change is left to the host.
        _minimalIconButton = CreateCloseIconButton(_minimalCloseGlyph, "Close", () => MinimizeRequested?.Invoke());
        _minimalIconButton.FixedWidth = MinimalButtonSize;
        _minimalIconButton.FixedHeight = MinimalButtonSize;
        _minimalIconButton.Padding = new Padding(4f);
        _minimalIconButton.TooltipAnchor = Anchor.BelowCenter;
        _minimalIconButton.TooltipOffset = new SizeF(0f, -5f);
        ApplyIconOnlyButtonStyle(_minimalIconButton);

        // Toggle button. ToggleVoiceMode reads its IsOn after the click has flipped it.
        _minimalVoiceButton = CreateEmbeddedIconButton("syrarix.UI.Core.Icons.HUD_Mic.svg", "Voice mode", ToggleVoiceMode);
        _minimalVoiceButton.IsToggle = true;
        ApplyVoiceButtonStyle(_minimalVoiceButton);

        _minimalInput = new UI.Core.TextBox
        {
            Placeholder = InputPlaceholder,
            Font = LabelFont.Body,
            MaxVisibleLines = 4,
            Padding = new Padding(0f),
            ShowPlaceholderWhileEditing = true,
            CenterContentVertically = true
        };
        _minimalInput.TextChanged += HandleMinimalInputTextChanged;
        // Return without Shift submits the prompt, leaving Shift+Return for a new line. Escape
        // requests minimize. Both keys are marked handled.
        _minimalInput.KeyDown += (_, e) =>
        {
            if (e.Key == ControlKey.Return && !e.Shift)
            {
                e.Handled = true;
                SubmitMinimalPrompt();
            }
            else if (e.Key == ControlKey.Escape)
            {
                e.Handled = true;
                MinimizeRequested?.Invoke();
            }
        };

        _inputShell = new UI.Core.Panel
        {
            CornerRadius = MinimalCornerRadius,
            Padding = new Padding(0f),
            EnableDropShadow = true,
            ShadowDy = 1f,
            ShadowSigmaX = 2f,
            ShadowSigmaY = 2f
        };
        // A press anywhere on the shell, including the margins around the text box, starts editing
        // with all text selected.
        _inputShell.MouseDown.Subscribe(_ => _minimalInput.StartEditing(selectAll: true));
        _inputShell.AddChild(_minimalInput);
        _inputShell.AddChild(_minimalVoiceButton);
        _inputShell.AddChild(_minimalIconButton);

        _responsePanel = new UI.Core.Panel
        {
            CornerRadius = ExpandedCornerRadius,
            Padding = new Padding(MinimalResponsePadding),
            EnableDropShadow = true,
            ShadowDy = 2f,
            ShadowSigmaX = 5f,
            ShadowSigmaY = 5f,
            IsScrollable = true,
            AutoHideScrollbar = true
        };
        _conversationStack = new UI.Core.StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = MinimalConversationSpacing,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Padding(0f)
        };
        _responsePanel.AddChild(_conversationStack);

        // AssistantLogoGlyph disposes the bitmap it is given, so it receives its own decoded copy
        // rather than _assistantIcon, which Dispose disposes separately.
        _logoGlyph = new AssistantLogoGlyph(CloneAssistantIcon())
        {
            FixedWidth = MinimalResponseRightGutter,
            FixedHeight = MinimalResponseRightGutter
        };

        AddChild(_collapsedFrame);
        AddChild(_responsePanel);
        AddChild(_inputShell);
        AddChild(_logoGlyph);

        // Each of these subscriptions is removed in Dispose. The handlers route their work through
        // PostToUi before touching controls.
        _chatSession.OnAiResponse += HandleAiResponse;
        _chatSession.OnSystemStatus += HandleSystemStatus;
        _chatSession.OnAiResponseChunk += HandleAiResponseChunk;
        _chatSession.OnResponseComplete += HandleResponseComplete;
        _aiService.OnTranscription += HandleVoiceTranscription;
        _voiceController.StateChanged += HandleVoiceStateChanged;
        if (_authService != null)
        {
            _authService.OrganizationFeatureAccessChanged += ApplyOrganizationAccess;
        }
        StyleManager.ColorChanged += HandleThemeChanged;
        // Theme, visibility for the initial mode and organization state are applied only after
        // every child exists, since each of these touches several children.
        RefreshTheme();
        ApplyModeVisibility();
        ApplyOrganizationAccess();
    }

    /// <summary>
    /// If the widget is already expanded, this only refocuses the prompt. Otherwise it animates
    /// open, and SetMode also focuses the prompt.
    /// </summary>
    public void Activate()
    {
        if (_mode == AssistantWidgetMode.Expanded)
        {
            _minimalInput.StartEditing(selectAll: true);
            return;
        }

        SetMode(AssistantWidgetMode.Expanded, animate: true);
    }

    /// <summary>
    /// Collapsed and settled gives exactly 34x34. Otherwise the minimum width is 320 and the
    /// minimum height is the composer height, plus the gap and bottom inset when a conversation
    /// shows. For example, a single-line composer of 34 with a conversation gives 34 + 8 + 8 = 50.
    /// </summary>
    public SizeF GetMinimumResizeSize()
    {
        if (_mode == AssistantWidgetMode.Collapsed && !_isSizeAnimating)
        {
            return new SizeF(CollapsedSize, CollapsedSize);
        }

        var minimumWidth = ExtendedMinWidth;
        var minimumHeight = Math.Max(MinimalBarHeight, _minimalComposerHeight);
        // The expanded-to-collapsed transition also keeps the larger minimum, so the host does not
        // shrink the window below the docked layout while the collapse animates.
        if (_responseVisible || IsModeTransition(AssistantWidgetMode.Expanded, AssistantWidgetMode.Collapsed))
        {
            minimumHeight = Math.Max(minimumHeight, _minimalComposerHeight + MinimalResponseGap + MinimalResponseInputBottom);
        }

        return new SizeF(minimumWidth, minimumHeight);
    }

    /// <summary>
    /// Returns early only when the mode is unchanged and no animation runs, so calling it
    /// mid-animation with the same mode retargets to that mode's size. Collapsing clears the
    /// prompt, scroll offset, composer height and preferred height, but leaves the conversation
    /// bubbles in place. Expanding from collapsed keeps the current size at least 34 so the
    /// animation starts from the collapsed square.
    /// </summary>
    public void SetMode(AssistantWidgetMode mode, bool animate = true)
    {
        if (_mode == mode && !_isSizeAnimating)
        {
            return;
        }

        var previousMode = _mode;
        _transitionFromMode = previousMode;
        _transitionToMode = mode;
        _mode = mode;
        if (mode == AssistantWidgetMode.Collapsed)
        {
            _minimalInput.Text = string.Empty;
            _responsePanel.VerticalScrollOffset = 0f;
            _minimalComposerHeight = MinimalBarHeight;
            _minimalInputExpanded = false;
            _preferredExpandedHeight = 0f;
        }
        else if (previousMode == AssistantWidgetMode.Collapsed)
        {
            _minimalComposerHeight = Math.Max(_minimalComposerHeight, MinimalBarHeight);
            _currentWidth = Math.Max(_currentWidth, CollapsedSize);
            _currentHeight = Math.Max(_currentHeight, CollapsedSize);
        }

        // Visibility is updated first, so both modes' surfaces are shown for the transition. Then
        // the target size is computed for the new mode.
        ApplyModeVisibility();
        AnimateToTarget(animate);

        if (mode == AssistantWidgetMode.Expanded)
        {
            // While the organization blocks the assistant, expanding shows the notice bubble.
            // ShowOrganizationNotice adds it only if none is already tracked.
            if (IsBlockedByOrganization)
            {
                ShowOrganizationNotice();
            }

            _minimalInput.StartEditing(selectAll: true);
        }
    }

    /// <summary>
    /// A collapsed widget never reports a drag surface here. An expanded one defers to
    /// IsMinimalDragSurface.
    /// </summary>
    public bool IsDragSurface(PointF point)
    {
        if (_mode == AssistantWidgetMode.Collapsed)
        {
            return false;
        }

        return IsMinimalDragSurface(point);
    }

    /// <summary>
    /// True only when expanded, with no conversation panel visible, and the panel-local point lands
    /// on the text box after conversion into the shell's content coordinates.
    /// </summary>
    public bool IsMinimalPromptInputSurface(PointF point)
    {
        if (_mode == AssistantWidgetMode.Collapsed ||
            _responsePanel.Visible ||
            !_inputShell.Visible ||
            !GetVisiblePanelBounds(_inputShell).Contains(point))
        {
            return false;
        }

        var localPoint = ToPanelContentPoint(_inputShell, point);
        return _minimalInput.Bounds.Contains(localPoint);
    }

    /// <summary>
    /// The point is panel-local. Only the collapsed frame and the shells' visible areas (bounds
    /// without shadow padding) count, so shadow margins and the empty corner of the host area are
    /// not part of the surface.
    /// </summary>
    public bool ContainsVisibleSurface(PointF point)
    {
        if (point.X < 0f || point.X >= Bounds.Width || point.Y < 0f || point.Y >= Bounds.Height)
        {
            return false;
        }

        if (_collapsedFrame.Visible && _collapsedFrame.Bounds.Contains(point))
        {
            return true;
        }

        if (_inputShell.Visible && GetVisiblePanelBounds(_inputShell).Contains(point))
        {
            return true;
        }

        return _responsePanel.Visible && GetVisiblePanelBounds(_responsePanel).Contains(point);
    }

    public Control? HitInteractive(PointF localPoint)
    {
        return HitTest(localPoint);
    }

    /// <summary>
    /// Forwards the wheel delta to the response panel, translated into its local coordinates. If
    /// the panel handles it, auto-scroll-to-bottom is cancelled so the next arrange keeps the
    /// reader's offset, and the panel area is repainted. Returns false when the point is outside
    /// the visible panel or the event went unhandled.
    /// </summary>
    public bool TryScrollConversation(PointF point, float delta)
    {
        if (!_responsePanel.Visible || !GetVisiblePanelBounds(_responsePanel).Contains(point))
        {
            return false;
        }

        var localEvent = new MouseEvent
        {
            Location = new PointF(point.X - _responsePanel.Bounds.X, point.Y - _responsePanel.Bounds.Y),
            Delta = delta
        };

        _responsePanel.MouseWheel.OnNext(localEvent);
        if (!localEvent.Handled)
        {
            return false;   
        }

        _scrollConversationToBottom = false;
        MarkResponseDirty();
        return true;
    }

    /// <summary>
    /// When expanded with a finite offered size and no animation running, the panel adopts the
    /// offered width (at least 320) and height as both current and target size. In every other case
    /// it reports GetHostSize rounded up.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        ApplyModeVisibility();
        _collapsedFrame.Measure(new SizeF(CollapsedSize, CollapsedSize));

        // Requires both dimensions to be finite, and IsFinite also rejects zero and negative
        // values.
        var hasFiniteExpandedAvailableWidth = _mode == AssistantWidgetMode.Expanded &&
            IsFinite(availableSize.Width) &&
            IsFinite(availableSize.Height);
        var shouldAdoptAvailableSize = hasFiniteExpandedAvailableWidth && !_isSizeAnimating;
        float? availableWidthOverride = null;
        // The width override is computed even during an animation so child controls measure
        // against the offered width. The offered size only becomes the current size when no
        // animation runs.
        if (hasFiniteExpandedAvailableWidth)
        {
            availableWidthOverride = Math.Max(ExtendedMinWidth, availableSize.Width);
        }
        if (shouldAdoptAvailableSize && availableWidthOverride.HasValue)
        {
            _currentWidth = availableWidthOverride.Value;
        }

        MeasureMinimalControls(availableWidthOverride);

        if (shouldAdoptAvailableSize)
        {
            // With a conversation, the height is the offered height but at least the minimum
            // resize height. Without one, it snaps to the composer height and ignores the offered
            // height. For example, offered 500 gives 500 when a conversation is shown, and 34 for
            // a single-line bar without one.
            var responseWasVisible = _responseVisible;
            _currentHeight = Math.Max(GetMinimumResizeSize().Height, availableSize.Height);
            if (!responseWasVisible)
            {
                _currentHeight = _minimalComposerHeight;
            }
            // Remembered so later refreshes through GetTargetSize keep the height the host gave
            // the panel.
            _preferredExpandedHeight = _responseVisible ? _currentHeight : 0f;
            // Start and target are aligned with the adopted size so a later animation starts from
            // here.
            CommitCurrentSizeAsTarget();
            DesiredSize = new SizeF(_currentWidth, _currentHeight);
        }
        else
        {
            // During an animation GetHostSize returns the larger of start and target, so the host
            // reserves room for the whole animation instead of resizing on every frame.
            var hostSize = GetHostSize();
            DesiredSize = new SizeF(MathF.Ceiling(hostSize.Width), MathF.Ceiling(hostSize.Height));
        }
    }

    /// <summary>
    /// Aligns both animation endpoints with the displayed size, so no stale start or target
    /// survives a host-driven resize.
    /// </summary>
    private void CommitCurrentSizeAsTarget()
    {
        _targetWidth = _currentWidth;
        _targetHeight = _currentHeight;
        _startWidth = _currentWidth;
        _startHeight = _currentHeight;
    }

    /// <summary>
    /// Surfaces are placed inside a visual rect anchored to the bottom-right corner of the bounds,
    /// so growth extends up and to the left. The dirty region is taken before and after arranging,
    /// and only movement of more than half a pixel invalidates their union.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        var previousVisualBounds = GetVisibleSurfacesDirtyBounds();
        Bounds = finalRect;

        var localBounds = new RectangleF(0f, 0f, finalRect.Width, finalRect.Height);
        var visualRect = GetVisualRect(localBounds);
        if (_collapsedFrame.Visible)
        {
            // The collapsed frame sits in the bottom-right corner of the visual rect. Math.Max
            // keeps it inside the bounds when the rect is smaller than 34.
            _collapsedFrame.Arrange(new RectangleF(
                Math.Max(0f, visualRect.Right - CollapsedSize),
                Math.Max(0f, visualRect.Bottom - CollapsedSize),
                CollapsedSize,
                CollapsedSize));
            // Button position is local to the frame, inset by the frame padding.
            _collapsedButton.Arrange(new RectangleF(CollapsedPadding, CollapsedPadding, Settings.IconSize, Settings.IconSize));
        }

        if (_inputShell.Visible || _responsePanel.Visible)
        {
            ArrangeMinimal(visualRect);
        }

        // Opacities are set after arranging because the logo glyph reads the collapsed button's
        // new bounds and the fade depends on the transition state.
        UpdateTransitionVisualState();
        ArrangeLogoGlyph();

        var newVisualBounds = GetVisibleSurfacesDirtyBounds();
        if (!RectanglesClose(previousVisualBounds, newVisualBounds))
        {
            MarkLocalDirty(Union(previousVisualBounds, newVisualBounds));
        }
    }

    /// <summary>
    /// Progress is wall-clock time since the start divided by the effective duration (at least 1
    /// ms, so no division by zero), clamped to 0..1, eased, and used to interpolate width and
    /// height. For example, halfway from 34x34 to 430x420 with eased value e gives width 34 + 396e.
    /// On the last frame the size snaps to the target, the transition modes are set equal so
    /// outgoing surfaces hide, and LayoutChanged fires. Returns true while still animating.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        var baseChanged = base.UpdateAnimation(deltaTime);
        if (!_isSizeAnimating)
        {
            return baseChanged;
        }

        var previousBounds = GetVisibleSurfacesDirtyBounds();
        var effectiveDuration = Math.Max(0.001f, GetEffectiveDuration());
        var elapsed = (float)(DateTime.Now - _sizeAnimationStart).TotalSeconds;
        var progress = Math.Clamp(elapsed / effectiveDuration, 0f, 1f);
        var easedProgress = Helpers.ApplyEasing(progress, GetEffectiveEasing());
        _sizeAnimationProgress = easedProgress;
        _currentWidth = Helpers.Lerp(_startWidth, _targetWidth, easedProgress);
        _currentHeight = Helpers.Lerp(_startHeight, _targetHeight, easedProgress);

        var isStillAnimating = progress < 1f;
        if (!isStillAnimating)
        {
            _currentWidth = _targetWidth;
            _currentHeight = _targetHeight;
            _isSizeAnimating = false;
            _sizeAnimationProgress = 1f;
        }

        // Layout is requested on every frame so Measure and Arrange pick up the interpolated size.
        NeedsLayout?.Invoke();
        if (!isStillAnimating)
        {
            LayoutChanged?.Invoke();
            _transitionFromMode = _mode;
            _transitionToMode = _mode;
            ApplyModeVisibility();
        }
        // The union of the before and after regions repaints both shrinking and growing edges.
        MarkLocalDirty(Union(previousBounds, GetVisibleSurfacesDirtyBounds()));

        return baseChanged || isStillAnimating;
    }

    /// <summary>
    /// Paints visible children in the order they were added, each translated to its bounds. A child
    /// is skipped when its inflated bounds miss the clip. The clip test is dropped when the clip is
    /// empty or has a non-finite edge, so then every visible child is drawn.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var clip = canvas.LocalClipBounds;
        var hasFiniteClip = IsFiniteCoordinate(clip.Left) &&
            IsFiniteCoordinate(clip.Top) &&
            IsFiniteCoordinate(clip.Right) &&
            IsFiniteCoordinate(clip.Bottom) &&
            !clip.IsEmpty;
        foreach (Control child in Children)
        {
            if (!child.Visible)
            {
                continue;
            }

            var childDirtyBounds = InflateForDirty(child.Bounds);
            if (hasFiniteClip && !Intersects(clip, childDirtyBounds))
            {
                continue;
            }

            canvas.Save();
            canvas.Translate(child.Bounds.X, child.Bounds.Y);
            child.Draw(canvas);
            canvas.Restore();
        }

        IsDirty = false;
    }

    /// <summary>
    /// Removes the constructor's subscriptions, including the theme and organization handlers. It
    /// then disposes the voice controller, chat session and source icon, and unregisters from the
    /// animation manager that AnimateToTarget registered with. The IsDisposed check makes repeated
    /// calls return immediately.
    /// </summary>
    public override void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        StyleManager.ColorChanged -= HandleThemeChanged;
        _minimalInput.TextChanged -= HandleMinimalInputTextChanged;
        _chatSession.OnAiResponse -= HandleAiResponse;
        _chatSession.OnSystemStatus -= HandleSystemStatus;
        _chatSession.OnAiResponseChunk -= HandleAiResponseChunk;
        _chatSession.OnResponseComplete -= HandleResponseComplete;
        _aiService.OnTranscription -= HandleVoiceTranscription;
        _voiceController.StateChanged -= HandleVoiceStateChanged;
        if (_authService != null)
        {
            _authService.OrganizationFeatureAccessChanged -= ApplyOrganizationAccess;
        }
        _voiceController.Dispose();
        _chatSession.Dispose();
        _assistantIcon?.Dispose();
        AnimationManager.Unregister(this);
        base.Dispose();
    }

    /// <summary>
    /// Measures the text box at the single-line width first, leaving room for both buttons. It
    /// switches to the wrapped layout when the text has a newline or the estimated line count
    /// exceeds one. For example, a 430-wide prompt gives 430 - 16 - 10 - 48 - 8 - 4 = 344 on one
    /// line and 430 - 26 = 404 wrapped. A wrapped text height h gives a composer height of h + 48,
    /// so 40 yields 88 and 100 clamps to 132.
    /// </summary>
    private void MeasureMinimalControls(float? widthOverride = null)
    {
        var panelWidth = widthOverride ?? GetComposerMeasureWidth();
        var inputShellWidth = GetMinimalInputShellWidth(panelWidth);
        var inputShadow = _inputShell.GetShadowPadding();
        var promptWidth = Math.Max(0f, inputShellWidth);
        var singleLineInputWidth = promptWidth - MinimalLeftPadding - MinimalRightPadding - (MinimalButtonSize * 2f) - MinimalButtonGap - MinimalButtonPairGap;
        var wrappedMultilineInputWidth = promptWidth - MinimalLeftPadding - MinimalRightPadding;

        _minimalIconButton.Measure(new SizeF(MinimalButtonSize, MinimalButtonSize));
        _minimalVoiceButton.Measure(new SizeF(MinimalButtonSize, MinimalButtonSize));
        // FixedHeight is cleared so the text box reports its natural height on every pass.
        _minimalInput.FixedHeight = null;
        _minimalInput.MaxVisibleLines = 4;

        // Both candidate widths are floored at 80 so very narrow hosts still give the text box
        // room.
        var singleLineTextWidth = Math.Max(80f, singleLineInputWidth);
        var wrappedTextWidth = Math.Max(80f, wrappedMultilineInputWidth);
        // The estimate uses the single-line width less 8 (but at least 40), so text within 8
        // pixels of filling the line already counts as multi-line.
        var clampedReadableTextWidth = Math.Max(
            MinimalTextWrapGuard * 5f,
            singleLineTextWidth - MinimalTextWrapGuard);
        var estimatedLines = _minimalInput.EstimatePlainTextLineCountForWidth(clampedReadableTextWidth);
        _minimalInput.FixedWidth = singleLineTextWidth;
        _minimalInput.Measure(new SizeF(_minimalInput.FixedWidth!.Value, float.PositiveInfinity));
        var retainsMultilineStableWidth = _minimalInput.Text.Contains('\n') || estimatedLines > 1;
        _minimalInputExpanded = retainsMultilineStableWidth;
        if (_minimalInputExpanded)
        {
            _minimalInput.FixedWidth = wrappedTextWidth;
            _minimalInput.Measure(new SizeF(_minimalInput.FixedWidth!.Value, float.PositiveInfinity));
        }

        var textHeight = Math.Max(MinimalButtonSize, _minimalInput.DesiredSize.Height);
        var singleLineBarHeight = Math.Max(MinimalBarHeight, MinimalButtonSize);
        _minimalComposerHeight = _minimalInputExpanded
            ? textHeight + MinimalResponseInputBottom + MinimalResponseGap + MinimalButtonSize + MinimalResponseInputInset
            : singleLineBarHeight;
        _minimalComposerHeight = Math.Clamp(_minimalComposerHeight, MinimalBarHeight, MinimalExpandedBarMaxHeight);

        // Wrapped text is laid out from the top. Single-line text is centered in the bar.
        _minimalInput.CenterContentVertically = !_minimalInputExpanded;
        _inputShell.CornerRadius = MinimalCornerRadius;
        // The shell is measured with its shadow padding added, so its visible part is
        // inputShellWidth by _minimalComposerHeight.
        _inputShell.Measure(new SizeF(inputShellWidth + inputShadow.Left + inputShadow.Right, _minimalComposerHeight + inputShadow.Top + inputShadow.Bottom));
        // The response is measured last because its docked input area depends on the composer
        // height just computed.
        MeasureMinimalResponse();
    }

    /// <summary>
    /// With a conversation showing, the shell is docked inside the response panel and is 16
    /// narrower (minimum 34), matching ArrangeMinimal. Without one it takes the full width.
    /// </summary>
    private float GetMinimalInputShellWidth(float conversationWidth)
    {
        if (!_responseVisible)
        {
            return conversationWidth;
        }

        return Math.Max(34f, conversationWidth - MinimalLeftPadding);
    }

    /// <summary>
    /// Returns the visible panel height without shadow, or 0 when no conversation shows. The stack
    /// width is the conversation width minus 2x10 padding and the 18 gutter. The stack's bottom
    /// padding reserves the docked input area so the last bubble can scroll clear of the shell. For
    /// example, width 430 gives a stack of 392, and composer 34 gives a docked height of 8 + 34 + 8
    /// = 50. The height is then clamped between 176 and 460, so a stack of 300 gives 320.
    /// </summary>
    private float MeasureMinimalResponse()
    {
        if (!_responseVisible)
        {
            return 0f;
        }

        var conversationWidth = GetConversationWidth();
        var shadow = _responsePanel.GetShadowPadding();
        var panelContentWidth = Math.Max(0f, conversationWidth);
        var conversationWidthForMeasure = Math.Max(
            0f,
            panelContentWidth - (MinimalResponsePadding * 2f) - MinimalResponseRightGutter);
        var dockedInputHeight = MinimalResponseGap + _minimalComposerHeight + MinimalResponseInputBottom;
        _conversationStack.FixedWidth = conversationWidthForMeasure;
        _conversationStack.Padding = new Padding(0f, 0f, 0f, dockedInputHeight);
        _conversationStack.Measure(new SizeF(conversationWidthForMeasure, float.PositiveInfinity));
        var panelHeight = Math.Clamp(
            _conversationStack.DesiredSize.Height + (MinimalResponsePadding * 2f),
            MinimalResponseMinHeight + dockedInputHeight,
            MinimalResponseMaxHeight);
        // FixedHeight includes the shadow, so the panel keeps the clamped height instead of its
        // content height.
        _responsePanel.FixedHeight = panelHeight + shadow.Top + shadow.Bottom;
        _responsePanel.Measure(new SizeF(conversationWidth + shadow.Left + shadow.Right, panelHeight + shadow.Top + shadow.Bottom));
        return panelHeight;
    }

    private void ArrangeMinimal(RectangleF finalRect)
    {
        var panelX = finalRect.X;
        var panelY = finalRect.Y;
        var panelWidth = Math.Max(34f, finalRect.Width);
        // With a conversation, the composer keeps its measured height (capped to the rect).
        // Without one, the bar fills the whole visual rect height.
        var composerHeight = _responsePanel.Visible
            ? Math.Min(_minimalComposerHeight, finalRect.Height)
            : finalRect.Height;
        if (_responsePanel.Visible)
        {
            PrepareConversationStackBounds(panelWidth);
            // A scroll-to-bottom request is applied on this arrange and then cleared, so it takes
            // effect once per conversation refresh.
            if (_scrollConversationToBottom)
            {
                _responsePanel.VerticalScrollOffset = float.MaxValue;
            }
            _responsePanel.Arrange(BoundsFromVisibleRect(
                _responsePanel,
                new RectangleF(panelX, panelY, panelWidth, finalRect.Height)));
            _scrollConversationToBottom = false;
            // Docked layout inside a 430x420 rect with a 34 composer: the shell is 414 wide at x +
            // 8 and y + 420 - 8 - 34 = y + 378, so it has an 8-pixel margin on each side and at
            // the bottom.
            var inputWidth = Math.Max(34f, panelWidth - MinimalLeftPadding);
            var x = panelX + MinimalResponseInputInset;
            var y = panelY + Math.Max(0f, finalRect.Height - MinimalResponseInputBottom - composerHeight);
            ArrangeMinimalInputShell(x, y, inputWidth, composerHeight);
        }
        else
        {
            ArrangeMinimalInputShell(panelX, panelY + Math.Max(0f, finalRect.Height - composerHeight), panelWidth, composerHeight);
        }
    }

    /// <summary>
    /// Children are laid out in shell content coordinates. The close button's right edge is 10 from
    /// the shell edge, and the voice button sits 4 to its left. Wrapped: the buttons form a bottom
    /// row 8 above the edge, and the text runs from the 8 inset to 8 above that row. Single line:
    /// for width 430 and height 34, the close button is at 396, the voice button at 368, the text
    /// box at 16 with width 344, and everything is vertically centered at y 5.
    /// </summary>
    private void ArrangeMinimalInputShell(float x, float y, float width, float height)
    {
        _inputShell.Arrange(BoundsFromVisibleRect(_inputShell, new RectangleF(x, y, width, height)));

        var localX = 0f;
        var localY = 0f;
        var localWidth = Math.Max(0f, width);
        var localHeight = Math.Max(0f, height);
        var iconRight = localX + localWidth - MinimalRightPadding - MinimalButtonSize;
        var voiceRight = iconRight - MinimalButtonPairGap - MinimalButtonSize;
        var inputX = localX + MinimalLeftPadding;

        float inputWidth;
        float inputHeight;
        float iconY;
        if (_minimalInputExpanded)
        {
            iconY = localY + localHeight - MinimalResponseInputBottom - MinimalButtonSize;
            inputWidth = Math.Max(40f, localWidth - MinimalLeftPadding - MinimalRightPadding);
            var inputY = localY + MinimalResponseInputInset;
            inputHeight = Math.Max(MinimalButtonSize, iconY - MinimalResponseGap - inputY);
            _minimalInput.Arrange(new RectangleF(inputX, inputY, inputWidth, inputHeight));
        }
        else
        {
            iconY = localY + CenterY(localHeight, MinimalButtonSize);
            inputWidth = Math.Max(40f, voiceRight - MinimalButtonGap - inputX);
            inputHeight = Math.Min(localHeight, MinimalButtonSize);
            _minimalInput.Arrange(new RectangleF(inputX, localY + CenterY(localHeight, inputHeight), inputWidth, inputHeight));
        }

        _minimalVoiceButton.Arrange(new RectangleF(voiceRight, iconY, MinimalButtonSize, MinimalButtonSize));
        _minimalIconButton.Arrange(new RectangleF(iconRight, iconY, MinimalButtonSize, MinimalButtonSize));
    }

    /// <summary>
    /// Expands a visible rect by the panel's shadow padding to get the bounds to arrange. It is the
    /// inverse of GetVisiblePanelBounds.
    /// </summary>
    private static RectangleF BoundsFromVisibleRect(UI.Core.Panel panel, RectangleF visibleRect)
    {
        var shadow = panel.GetShadowPadding();
        return new RectangleF(
            visibleRect.X - shadow.Left,
            visibleRect.Y - shadow.Top,
            visibleRect.Width + shadow.Left + shadow.Right,
            visibleRect.Height + shadow.Top + shadow.Bottom);
    }

    /// <summary>
    /// Offset that centers the child vertically. It is negative when the child is taller than the
    /// parent.
    /// </summary>
    private static float CenterY(float parentHeight, float childHeight)
    {
        return (parentHeight - childHeight) * 0.5f;
    }

    /// <summary>
    /// During a mode transition, expanded opacity follows progress when heading to Expanded and 1 -
    /// progress when leaving it. The collapsed frame gets the complement. Outside a transition the
    /// values are 1 or 0 by mode, and hidden surfaces are forced to 0.
    /// </summary>
    private void UpdateTransitionVisualState()
    {
        var progress = GetModeTransitionProgress();
        var expandedVisible = _transitionToMode == AssistantWidgetMode.Expanded;
        var transitioning = IsModeTransitioning;
        var expandedOpacity = _mode == AssistantWidgetMode.Expanded ? 1f : 0f;
        if (transitioning)
        {
            expandedOpacity = expandedVisible ? progress : 1f - progress;
        }

        var collapsedOpacity = 1f - expandedOpacity;

        _collapsedFrame.Opacity = _collapsedFrame.Visible ? collapsedOpacity : 0f;
        _inputShell.Opacity = _inputShell.Visible ? expandedOpacity : 0f;
        _responsePanel.Opacity = _responsePanel.Visible ? expandedOpacity : 0f;
    }

    /// <summary>
    /// Centers the 18-pixel logo on the collapsed button and fades it in step with the collapsed
    /// frame. Rotation is reset to 0 on every arrange.
    /// </summary>
    private void ArrangeLogoGlyph()
    {
        var center = GetButtonCenter(_collapsedFrame, _collapsedButton);
        var opacity = _mode == AssistantWidgetMode.Collapsed ? 1f : 0f;
        if (IsModeTransitioning)
        {
            var progress = GetModeTransitionProgress();
            opacity = _transitionToMode == AssistantWidgetMode.Collapsed
                ? progress
                : 1f - progress;
        }
        _logoGlyph.Rotation = 0f;
        _logoGlyph.Opacity = opacity;
        _logoGlyph.Arrange(new RectangleF(center.X - (MinimalResponseRightGutter * 0.5f), center.Y - (MinimalResponseRightGutter * 0.5f), MinimalResponseRightGutter, MinimalResponseRightGutter));
    }

    /// <summary>
    /// Converts the button's center from frame-local to panel coordinates, adding the host's shadow
    /// padding offset.
    /// </summary>
    private static PointF GetButtonCenter(UI.Core.Panel host, UI.Core.Button button)
    {
        var shadow = host.GetShadowPadding();
        return new PointF(
            host.Bounds.Left + shadow.Left + button.Bounds.Left + (button.Bounds.Width * 0.5f),
            host.Bounds.Top + shadow.Top + button.Bounds.Top + (button.Bounds.Height * 0.5f));
    }

    /// <summary>
    /// Places the stack at the panel's content padding with the same width rule as
    /// MeasureMinimalResponse. The height comes from the last measure.
    /// </summary>
    private void PrepareConversationStackBounds(float panelWidth)
    {
        var panelContentWidth = Math.Max(0f, panelWidth);
        var contentWidth = Math.Max(0f, panelContentWidth - (MinimalResponsePadding * 2f) - MinimalResponseRightGutter);
        _conversationStack.Bounds = new RectangleF(
            MinimalResponsePadding,
            MinimalResponsePadding,
            contentWidth,
            _conversationStack.DesiredSize.Height);
    }

    /// <summary>
    /// False when no auth service was supplied.
    /// </summary>
    private bool IsBlockedByOrganization => _authService?.IsCapabilityBlockedByOrganization(OrganizationCapability.Assistant) ?? false;

    /// <summary>
    /// Runs at construction and on every access change. When blocked, it changes the placeholder,
    /// disables voice, stops any running voice in the background, and posts a notice if expanded.
    /// When access returns, an existing notice is rewritten to the restored message and forgotten,
    /// so a later block adds a new bubble.
    /// </summary>
    private void ApplyOrganizationAccess()
    {
        if (IsDisposed)
        {
            return;
        }

        var blocked = IsBlockedByOrganization;
        _minimalInput.Placeholder = blocked ? "Blocked by your organization" : InputPlaceholder;
        _minimalVoiceButton.IsEnabled = !blocked;
        MarkInputDirty();

        if (!blocked)
        {
            if (_organizationNoticeBubble != null)
            {
                _organizationNoticeBubble.UpdateText("Your organization has restored access to the assistant.");
                _organizationNoticeBubble = null;
                RequestConversationRefresh(animate: true);
            }

            return;
        }

        // The flag and button are reset immediately on the UI thread while the stop runs in the
        // background.
        if (_voiceModeRequested || _voiceController.IsRunningOrStarting)
        {
            _voiceModeRequested = false;
            UpdateVoiceButtonState(isActive: false);
            AsyncTaskHelper.FireAndForget(() => _voiceController.StopAsync(), "AssistantWidgetPanel.StopVoiceForOrganization");
        }

        if (_mode == AssistantWidgetMode.Expanded)
        {
            ShowOrganizationNotice();
        }
    }

    private void ShowOrganizationNotice()
    {
        if (_organizationNoticeBubble != null)
        {
            return;
        }

        _organizationNoticeBubble = AddConversationBubble(QuotaOverlay.OrganizationBlockedMessage("the assistant"), isUser: false);
    }

    /// <summary>
    /// Checks run in this order: the organization block (even while busy), then busy, then empty
    /// input. The trimmed prompt is sent and the input cleared. A user bubble and a "Thinking..."
    /// placeholder are added, and the placeholder becomes the active assistant bubble that status
    /// and chunk events overwrite. If the background call fails, the placeholder gets an error text
    /// and busy is cleared.
    /// </summary>
    private void SubmitMinimalPrompt()
    {
        if (IsBlockedByOrganization)
        {
            ShowOrganizationNotice();
            RequestConversationRefresh(animate: true);
            return;
        }

        if (_minimalBusy)
        {
            return;
        }

        // Whitespace-only input returns without clearing the text box.
        var prompt = _minimalInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return;
        }

        _minimalInput.Text = string.Empty;
        _minimalBusy = true;
        ResetActiveResponse();
        AddConversationBubble(prompt, isUser: true);
        _activeAssistantBubble = AddConversationBubble("Thinking...", isUser: false);

        AsyncTaskHelper.FireAndForget(
            () => _chatSession.ChatAsync(prompt),
            "AssistantWidgetPanel.ChatAsync",
            ex => PostToUi(() =>
            {
                _minimalBusy = false;
                EnsureActiveAssistantBubble().UpdateText("I couldn't finish that request.");
                RequestConversationRefresh(animate: true);
            }));
    }

    /// <summary>
    /// The button's new IsOn state becomes the request, and switching on starts a fresh transcript
    /// bubble. In the background, a failed start or a toggle-off during startup stops whatever did
    /// start and resets the button. Switching off awaits the stop and then marks the button
    /// inactive. Any exception also resets the request and button.
    /// </summary>
    private void ToggleVoiceMode()
    {
        _voiceModeRequested = _minimalVoiceButton.IsOn;
        if (_voiceModeRequested)
        {
            ResetVoiceTranscript();
        }
        UpdateVoiceButtonState(_voiceModeRequested);
        AsyncTaskHelper.FireAndForget(async () =>
        {
            if (_voiceModeRequested)
            {
                var started = await _voiceController.StartAsync();
                // The volatile flag is read again after the await because the user may have
                // toggled off while the controller was starting.
                if (!started || !_voiceModeRequested)
                {
                    if (started)
                    {
                        await _voiceController.StopAsync();
                    }

                    PostToUi(() =>
                    {
                        _voiceModeRequested = false;
                        UpdateVoiceButtonState(isActive: false);
                    });
                }
            }
            else
            {
                await _voiceController.StopAsync();
                PostToUi(() => UpdateVoiceButtonState(isActive: false));
            }
        }, "AssistantWidgetPanel.ToggleVoiceMode", ex => PostToUi(() =>
        {
            _voiceModeRequested = false;
            UpdateVoiceButtonState(isActive: false);
        }));
    }

    /// <summary>
    /// Idle ends the current transcript so the next speech opens a new bubble. The button shows on
    /// only while voice is both requested and starting or running.
    /// </summary>
    private void HandleVoiceStateChanged(LiveVoiceState state)
    {
        PostToUi(() =>
        {
            if (state == LiveVoiceState.Idle)
            {
                ResetVoiceTranscript();
            }

            var isActive = state is LiveVoiceState.Starting or LiveVoiceState.Running;
            UpdateVoiceButtonState(_voiceModeRequested && isActive);
        });
    }

    /// <summary>
    /// Checked both before and after posting, because voice may stop in between. A transcript that
    /// arrives while collapsed expands the widget first.
    /// </summary>
    private void HandleVoiceTranscription(string text, bool isUser)
    {
        if (string.IsNullOrWhiteSpace(text) || !_voiceModeRequested || !_voiceController.IsRunningOrStarting)
        {
            return;
        }

        PostToUi(() =>
        {
            if (!_voiceModeRequested || !_voiceController.IsRunningOrStarting)
            {
                return;
            }

            if (_mode != AssistantWidgetMode.Expanded)
            {
                SetMode(AssistantWidgetMode.Expanded, animate: true);
            }

            AppendVoiceTranscript(text, isUser);
        });
    }

    /// <summary>
    /// Opens a new bubble when there is none or the speaker changed; otherwise it appends to the
    /// current one. For example, user fragments "Hel" then "lo" produce one bubble "Hello", and a
    /// following assistant fragment starts a second bubble.
    /// </summary>
    private void AppendVoiceTranscript(string text, bool isUser)
    {
        if (_voiceTranscriptBubble == null || _voiceTranscriptIsUser != isUser)
        {
            _voiceTranscriptBubble = null;
            _voiceTranscriptText = new StringBuilder();
            _voiceTranscriptIsUser = isUser;
            _voiceTranscriptBubble = AddConversationBubble(string.Empty, isUser);
        }

        _voiceTranscriptText ??= new StringBuilder();
        _voiceTranscriptText.Append(text);
        _voiceTranscriptBubble.UpdateText(_voiceTranscriptText.ToString());
        RequestConversationRefresh(animate: true);
    }

    private void ResetVoiceTranscript()
    {
        _voiceTranscriptBubble = null;
        _voiceTranscriptText = null;
    }

    /// <summary>
    /// Sets the toggle state and tooltip directly without raising Clicked, then repaints the input
    /// area.
    /// </summary>
    private void UpdateVoiceButtonState(bool isActive)
    {
        _minimalVoiceButton.IsOn = isActive;
        _minimalVoiceButton.TooltipText = isActive ? "Stop voice mode" : "Voice mode";
        MarkInputDirty();
    }

    /// <summary>
    /// Ignored unless expanded, so the clear done while collapsing has no effect here. Re-measures
    /// at the arranged width. A composer height change over 0.5 triggers an animated resize;
    /// smaller changes only relayout and repaint the bar.
    /// </summary>
    private void HandleMinimalInputTextChanged(object? sender, EventArgs e)
    {
        if (_mode != AssistantWidgetMode.Expanded)
        {
            return;
        }

        var previousComposerHeight = _minimalComposerHeight;
        MeasureMinimalControls(GetArrangedWidthOverride());
        if (!_responseVisible)
        {
            // Without a conversation the preferred height is dropped so the target height follows
            // the composer alone.
            _preferredExpandedHeight = 0f;
        }
        if (Math.Abs(previousComposerHeight - _minimalComposerHeight) > 0.5f)
        {
            ResizeToTargetIfNeeded(animate: true);
        }
        else
        {
            NeedsLayout?.Invoke();
            MarkInputDirty();
        }
    }

    /// <summary>
    /// A status message replaces whatever the active bubble shows, creating one if none is active.
    /// </summary>
    private void HandleSystemStatus(string message)
    {
        PostToUi(() =>
        {
            EnsureActiveAssistantBubble().UpdateText(message);
            RequestConversationRefresh(animate: true);
        });
    }

    /// <summary>
    /// Chunks accumulate, and the bubble always shows the full text received so far.
    /// </summary>
    private void HandleAiResponseChunk(string chunk)
    {
        PostToUi(() =>
        {
            _streamingResponse ??= new StringBuilder();
            _streamingResponse.Append(chunk);
            EnsureActiveAssistantBubble().UpdateText(_streamingResponse.ToString());
            RequestConversationRefresh(animate: true);
        });
    }

    /// <summary>
    /// The final response text is used only when nothing was streamed; otherwise the streamed text
    /// stays. Then the active reply is closed and busy cleared.
    /// </summary>
    private void HandleAiResponse(string response)
    {
        PostToUi(() =>
        {
            var activeBubble = EnsureActiveAssistantBubble();
            if (_streamingResponse == null || string.IsNullOrWhiteSpace(_streamingResponse.ToString()))
            {
                activeBubble.UpdateText(response);
            }

            _streamingResponse = null;
            _activeAssistantBubble = null;
            _minimalBusy = false;
            RequestConversationRefresh(animate: true);
        });
    }

    /// <summary>
    /// Closes the active reply and clears busy without changing any bubble text.
    /// </summary>
    private void HandleResponseComplete()
    {
        PostToUi(() =>
        {
            _streamingResponse = null;
            _activeAssistantBubble = null;
            _minimalBusy = false;
            RequestConversationRefresh(animate: true);
        });
    }

    /// <summary>
    /// Only drops the references; the previous assistant bubble stays in the conversation.
    /// </summary>
    private void ResetActiveResponse()
    {
        _streamingResponse = null;
        _activeAssistantBubble = null;
    }

    /// <summary>
    /// Adds an empty assistant bubble when a response event arrives with none active, for example
    /// after the previous reply already finished.
    /// </summary>
    private ConversationBubble EnsureActiveAssistantBubble()
    {
        _activeAssistantBubble ??= AddConversationBubble(string.Empty, isUser: false);
        return _activeAssistantBubble;
    }

    /// <summary>
    /// Assistant bubbles get their own icon copy and align left. User bubbles get no icon and align
    /// right. Every addition triggers a conversation refresh.
    /// </summary>
    private ConversationBubble AddConversationBubble(string text, bool isUser)
    {
        var bubble = new ConversationBubble(text, isUser, isUser ? null : CloneAssistantIcon())
        {
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        bubble.RefreshTheme();
        _conversationBubbles.Add(bubble);
        _conversationStack.AddChild(bubble);
        RequestConversationRefresh(animate: true);
        return bubble;
    }

    /// <summary>
    /// The first bubble raises the preferred height to at least 420 so the panel opens to a usable
    /// height. Every refresh requests scroll-to-bottom, updates visibility, re-measures at the
    /// computed width, and resizes if needed. The response panel's pre-refresh bounds are used as
    /// the repaint region when the size does not change.
    /// </summary>
    private void RequestConversationRefresh(bool animate)
    {
        var responseWasVisible = _responseVisible;
        _responseVisible = _conversationBubbles.Count > 0;
        if (_responseVisible && !responseWasVisible)
        {
            _preferredExpandedHeight = Math.Max(_preferredExpandedHeight, ExtendedHeight);
        }
        _scrollConversationToBottom = true;
        ApplyModeVisibility();
        MeasureMinimalControls();
        ResizeToTargetIfNeeded(animate, _responsePanel.Bounds);
    }

    /// <summary>
    /// During an animation it compares against the current target and retargets only if that moved.
    /// When idle it compares against the displayed size. Differences up to 0.5 count as unchanged,
    /// and then it only relayouts and repaints.
    /// </summary>
    private void ResizeToTargetIfNeeded(bool animate, RectangleF? stableDirtyBounds = null)
    {
        var targetSize = GetTargetSize();
        var hasTargetSizeChanged = Math.Abs(targetSize.Width - _targetWidth) > 0.5f ||
            Math.Abs(targetSize.Height - _targetHeight) > 0.5f;
        var hasCurrentSizeChanged = Math.Abs(targetSize.Width - _currentWidth) > 0.5f ||
            Math.Abs(targetSize.Height - _currentHeight) > 0.5f;

        if (_isSizeAnimating)
        {
            if (hasTargetSizeChanged)
            {
                AnimateToTarget(animate);
            }
            else
            {
                NeedsLayout?.Invoke();
                MarkLocalDirty(stableDirtyBounds ?? GetVisibleSurfacesDirtyBounds());
            }

            return;
        }

        if (hasCurrentSizeChanged)
        {
            AnimateToTarget(animate);
        }
        else
        {
            NeedsLayout?.Invoke();
            MarkLocalDirty(stableDirtyBounds ?? GetVisibleSurfacesDirtyBounds());
        }
    }

    /// <summary>
    /// Without animation it snaps to the target, ends any transition, notifies the host and
    /// repaints. With animation it starts from the displayed size and registers with the animation
    /// manager so UpdateAnimation is driven each frame. The old bounds are repainted now, and the
    /// new ones as frames run.
    /// </summary>
    private void AnimateToTarget(bool animate)
    {
        var targetSize = GetTargetSize();

        _targetWidth = targetSize.Width;
        _targetHeight = targetSize.Height;

        if (!animate)
        {
            _isSizeAnimating = false;
            _sizeAnimationProgress = 1f;
            _currentWidth = _targetWidth;
            _currentHeight = _targetHeight;
            _transitionFromMode = _mode;
            _transitionToMode = _mode;
            NeedsLayout?.Invoke();
            LayoutChanged?.Invoke();
            ApplyModeVisibility();
            MarkVisibleSurfacesDirty();
            return;
        }

        var previousDirtyBounds = GetVisibleSurfacesDirtyBounds();

        _startWidth = _currentWidth;
        _startHeight = _currentHeight;
        _sizeAnimationStart = DateTime.Now;
        _isSizeAnimating = true;
        _sizeAnimationProgress = 0f;
        ApplyModeVisibility();

        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        LayoutChanged?.Invoke();
        NeedsLayout?.Invoke();
        MarkLocalDirty(previousDirtyBounds);
    }

    /// <summary>
    /// Collapsed gives 34x34. Expanded gives the conversation width by either the response height
    /// (raised to the preferred height) or the composer height. For example, a measured 176 with a
    /// preferred 420 gives 420. Calling it re-measures the conversation stack as a side effect.
    /// </summary>
    private SizeF GetTargetSize()
    {
        var responseHeight = _responseVisible ? MeasureMinimalResponse() : _minimalComposerHeight;
        if (_responseVisible && _preferredExpandedHeight > 0f)
        {
            responseHeight = Math.Max(responseHeight, _preferredExpandedHeight);
        }

        var conversationWidth = GetConversationWidth();
        SizeF targetSize = _mode == AssistantWidgetMode.Collapsed
            ? new SizeF(CollapsedSize, CollapsedSize)
            : new SizeF(conversationWidth, responseHeight);

        return targetSize;
    }

    private SizeF GetHostSize()
    {
        if (!_isSizeAnimating)
        {
            return new SizeF(_currentWidth, _currentHeight);
        }

        return new SizeF(
            Math.Max(_startWidth, _targetWidth),
            Math.Max(_startHeight, _targetHeight));
    }

    /// <summary>
    /// Anchored to the bottom-right corner. The width is the displayed width, or the host width
    /// when settled expanded at 320 or more. Each side is clamped between 34 and the host extent.
    /// For example, a 430x420 host showing 232x227 mid-animation gives a rect at (198, 193).
    /// </summary>
    private RectangleF GetVisualRect(RectangleF hostRect)
    {
        var visualWidth = _currentWidth;
        if (_mode == AssistantWidgetMode.Expanded && !_isSizeAnimating && IsFinite(hostRect.Width) && hostRect.Width >= ExtendedMinWidth)
        {
            visualWidth = hostRect.Width;
        }
        var effectiveWidth = Math.Clamp(visualWidth, 34f, Math.Max(34f, hostRect.Width));
        var effectiveHeight = Math.Clamp(_currentHeight, 34f, Math.Max(34f, hostRect.Height));

        return new RectangleF(
            hostRect.Right - effectiveWidth,
            hostRect.Bottom - effectiveHeight,
            effectiveWidth,
            effectiveHeight);
    }

    /// <summary>
    /// Checked in this order: the arranged bounds width when settled expanded and at least 320,
    /// then the displayed width if at least 320. Otherwise the target width (while animating) or
    /// the displayed width, raised to at least 420. For example, animating toward 430 gives 430.
    /// </summary>
    private float GetConversationWidth()
    {
        if (_mode == AssistantWidgetMode.Expanded && !_isSizeAnimating)
        {
            var arrangedWidth = GetArrangedWidthOverride();
            if (arrangedWidth.HasValue)
            {
                return arrangedWidth.Value;
            }
        }

        if (_mode == AssistantWidgetMode.Expanded && !_isSizeAnimating && _currentWidth >= ExtendedMinWidth)
        {
            return _currentWidth;
        }

        return Math.Max(MinimalWidth, _isSizeAnimating ? _targetWidth : _currentWidth);
    }

    /// <summary>
    /// While expanding, the composer measures at the displayed width, clamped between 320 and
    /// max(target, 320), so it reflows as the panel grows. For example, a displayed width of 200
    /// toward 430 gives 320.
    /// </summary>
    private float GetComposerMeasureWidth()
    {
        if (_mode == AssistantWidgetMode.Expanded && _isSizeAnimating)
        {
            var displayedSize = _currentWidth > 0f ? _currentWidth : _targetWidth;
            var limit = Math.Max(_targetWidth, ExtendedMinWidth);
            return Math.Max(ExtendedMinWidth, Math.Min(Math.Max(displayedSize, ExtendedMinWidth), limit));
        }

        return GetConversationWidth();
    }

    /// <summary>
    /// Null unless settled in expanded mode with a finite bounds width of at least 320.
    /// </summary>
    private float? GetArrangedWidthOverride()
    {
        if (_mode != AssistantWidgetMode.Expanded || _isSizeAnimating || !IsFinite(Bounds.Width) || Bounds.Width < ExtendedMinWidth)
        {
            return null;
        }

        return Bounds.Width;
    }

    /// <summary>
    /// Also false for zero and negative values, so it means a usable size, not just a finite
    /// number.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0;
    }

    /// <summary>
    /// During a transition the surfaces of both modes stay visible for the crossfade. The response
    /// panel additionally needs a conversation, and the logo follows the collapsed frame.
    /// </summary>
    private void ApplyModeVisibility()
    {
        var showCollapsed = _mode == AssistantWidgetMode.Collapsed ||
            (IsModeTransitioning && InvolvesMode(AssistantWidgetMode.Collapsed));
        var showExpanded = _mode == AssistantWidgetMode.Expanded ||
            (IsModeTransitioning && InvolvesMode(AssistantWidgetMode.Expanded));

        _collapsedFrame.Visible = showCollapsed;
        _inputShell.Visible = showExpanded;
        _responsePanel.Visible = showExpanded && _responseVisible;
        _logoGlyph.Visible = showCollapsed;
    }

    /// <summary>
    /// True only while a size animation runs between two different modes. A resize within one mode
    /// does not count.
    /// </summary>
    private bool IsModeTransitioning => _isSizeAnimating && _transitionFromMode != _transitionToMode;

    private bool InvolvesMode(AssistantWidgetMode mode)
    {
        return _transitionFromMode == mode || _transitionToMode == mode;
    }

    private bool IsModeTransition(AssistantWidgetMode from, AssistantWidgetMode to)
    {
        return _transitionFromMode == from && _transitionToMode == to;
    }

    /// <summary>
    /// 1 outside a transition, otherwise the eased animation progress.
    /// </summary>
    private float GetModeTransitionProgress()
    {
        if (!IsModeTransitioning)
        {
            return 1f;
        }

        return Math.Clamp(_sizeAnimationProgress, 0f, 1f);
    }

    /// <summary>
    /// Over the input shell, everything except the two buttons and the text box drags. Over the
    /// response panel, the right-edge scrollbar strip and protected bubble content do not drag,
    /// while gaps between bubbles do. The point is converted by removing the panel bounds and
    /// shadow, adding the scroll offset, then removing the stack and bubble origins.
    /// </summary>
    private bool IsMinimalDragSurface(PointF point)
    {
        if (point.X < 0f || point.X >= Bounds.Width || point.Y < 0f || point.Y >= Bounds.Height)
        {
            return false;
        }

        if (GetVisiblePanelBounds(_inputShell).Contains(point))
        {
            var inputLocalPoint = ToPanelContentPoint(_inputShell, point);
            if (_minimalVoiceButton.Bounds.Contains(inputLocalPoint) ||
                _minimalIconButton.Bounds.Contains(inputLocalPoint) ||
                _minimalInput.Bounds.Contains(inputLocalPoint))
            {
                return false;
            }

            return true;
        }

        if (_responsePanel.Visible && GetVisiblePanelBounds(_responsePanel).Contains(point))
        {
            if (IsOverResponseScrollbar(point))
            {
                return false;
            }

            var responseContentLocalPoint = ToPanelContentPoint(_responsePanel, point);
            var scrollOffset = _responsePanel.VerticalScrollOffset;
            var conversationPoint = new PointF(
                responseContentLocalPoint.X,
                responseContentLocalPoint.Y + scrollOffset);
            var stackLocalPoint = new PointF(
                conversationPoint.X - _conversationStack.Bounds.X,
                conversationPoint.Y - _conversationStack.Bounds.Y);
            foreach (var bubble in _conversationBubbles)
            {
                if (!bubble.Bounds.Contains(stackLocalPoint))
                {
                    continue;
                }

                var bubblePoint = new PointF(
                    stackLocalPoint.X - bubble.Bounds.X,
                    stackLocalPoint.Y - bubble.Bounds.Y);
                // The first bubble containing the point decides the result.
                return !bubble.IsProtectedDragContent(bubblePoint);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts a panel-local point into the panel's content coordinates by removing its position
    /// and top-left shadow padding.
    /// </summary>
    private static PointF ToPanelContentPoint(UI.Core.Panel panel, PointF point)
    {
        var shadow = panel.GetShadowPadding();
        return new PointF(
            point.X - panel.Bounds.X - shadow.Left,
            point.Y - panel.Bounds.Y - shadow.Top);
    }

    /// <summary>
    /// Visible rectangle without the shadow padding. The right and bottom are never less than the
    /// left and top, so the size never goes negative.
    /// </summary>
    private static RectangleF GetVisiblePanelBounds(UI.Core.Panel panel)
    {
        var shadow = panel.GetShadowPadding();
        return RectangleF.FromLTRB(
            panel.Bounds.Left + shadow.Left,
            panel.Bounds.Top + shadow.Top,
            Math.Max(panel.Bounds.Left + shadow.Left, panel.Bounds.Right - shadow.Right),
            Math.Max(panel.Bounds.Top + shadow.Top, panel.Bounds.Bottom - shadow.Bottom));
    }

    /// <summary>
    /// Includes the logo glyph bounds along with the shell.
    /// </summary>
    private void MarkInputDirty()
    {
        MarkLocalDirty(Union(_inputShell.Bounds, _logoGlyph.Bounds));
    }

    private void MarkResponseDirty()
    {
        MarkLocalDirty(_responsePanel.Bounds);
    }

    private void MarkVisibleSurfacesDirty()
    {
        MarkLocalDirty(GetVisibleSurfacesDirtyBounds());
    }

    /// <summary>
    /// Includes surfaces that are visible or still above 0.001 opacity, so a fading surface is
    /// repainted until it is gone.
    /// </summary>
    private RectangleF GetVisibleSurfacesDirtyBounds()
    {
        var dirty = RectangleF.Empty;
        if (_collapsedFrame.Visible || _collapsedFrame.Opacity > 0.001f)
        {
            dirty = Union(dirty, _collapsedFrame.Bounds);
        }
        if (_inputShell.Visible || _inputShell.Opacity > 0.001f)
        {
            dirty = Union(dirty, _inputShell.Bounds);
        }
        if (_responsePanel.Visible || _responsePanel.Opacity > 0.001f)
        {
            dirty = Union(dirty, _responsePanel.Bounds);
        }
        if (_logoGlyph.Visible || _logoGlyph.Opacity > 0.001f)
        {
            dirty = Union(dirty, _logoGlyph.Bounds);
        }

        return dirty;
    }

    /// <summary>
    /// Empty or zero-size regions are ignored. The rest are inflated by 4 and their top-left is
    /// mapped through GetVisualPosition, keeping the size.
    /// </summary>
    private void MarkLocalDirty(RectangleF localBounds)
    {
        if (localBounds.IsEmpty || localBounds.Width <= 0 || localBounds.Height <= 0)
        {
            return;
        }

        var inflated = InflateForDirty(localBounds);
        var visualPos = GetVisualPosition(new PointF(inflated.X, inflated.Y));
        MarkDirty(new RectangleF(visualPos.X, visualPos.Y, inflated.Width, inflated.Height));
    }

    /// <summary>
    /// An empty rectangle acts as identity, whereas RectangleF.Union would stretch the result to
    /// include an empty rectangle's position.
    /// </summary>
    private static RectangleF Union(RectangleF a, RectangleF b)
    {
        if (a.IsEmpty)
        {
            return b;
        }

        if (b.IsEmpty)
        {
            return a;
        }

        return RectangleF.Union(a, b);
    }

    /// <summary>
    /// RectangleF is a struct, so Inflate changes only this local copy.
    /// </summary>
    private static RectangleF InflateForDirty(RectangleF rect)
    {
        if (rect.IsEmpty)
        {
            return rect;
        }

        rect.Inflate(DirtyPadding, DirtyPadding);
        return rect;
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only touch at an edge do not intersect.
    /// </summary>
    private static bool Intersects(SKRect a, RectangleF b)
    {
        return a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;
    }

    private static bool IsFiniteCoordinate(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Half-pixel tolerance on every component avoids invalidating for rounding noise.
    /// </summary>
    private static bool RectanglesClose(RectangleF a, RectangleF b)
    {
        return Math.Abs(a.X - b.X) <= 0.5f &&
               Math.Abs(a.Y - b.Y) <= 0.5f &&
               Math.Abs(a.Width - b.Width) <= 0.5f &&
               Math.Abs(a.Height - b.Height) <= 0.5f;
    }

    /// <summary>
    /// Treats a 12-wide strip at the right edge of the visible content area as the scrollbar, over
    /// the full content height.
    /// </summary>
    private bool IsOverResponseScrollbar(PointF point)
    {
        var shadow = _responsePanel.GetShadowPadding();
        var contentTop = _responsePanel.Bounds.Top + shadow.Top;
        var contentBottom = _responsePanel.Bounds.Bottom - shadow.Bottom;
        var contentRight = _responsePanel.Bounds.Right - shadow.Right;
        return point.Y >= contentTop &&
               point.Y <= contentBottom &&
               point.X >= contentRight - MinimalConversationSpacing &&
               point.X <= contentRight;
    }

    /// <summary>
    /// Collapsed widgets have no resize margin. Otherwise the margin is the shadow padding of
    /// whichever panel forms the outer edge.
    /// </summary>
    public Padding GetResizeHitPadding()
    {
        if (_mode == AssistantWidgetMode.Collapsed)
        {
            return new Padding(0f);
        }

        if (!_responsePanel.Visible)
        {
            return _inputShell.GetShadowPadding();
        }

        return _responsePanel.GetShadowPadding();
    }

    /// <summary>
    /// Collapsed returns the whole bounds. Otherwise it returns the outer panel's bounds including
    /// its shadow.
    /// </summary>
    public RectangleF GetResizeHitBounds()
    {
        if (_mode == AssistantWidgetMode.Collapsed)
        {
            return new RectangleF(0f, 0f, Bounds.Width, Bounds.Height);
        }

        if (!_responsePanel.Visible)
        {
            return _inputShell.Bounds;
        }

        return _responsePanel.Bounds;
    }

    /// <summary>
    /// Falls back to the whole bounds when no surface is visible.
    /// </summary>
    public RectangleF GetVisualDirtyBounds()
    {
        var dirty = GetVisibleSurfacesDirtyBounds();
        if (!dirty.IsEmpty)
        {
            return dirty;
        }

        return new RectangleF(0f, 0f, Bounds.Width, Bounds.Height);
    }

    /// <summary>
    /// The button's content is an empty transparent 18-pixel panel; ArrangeLogoGlyph draws the logo
    /// over its center. The tooltip shows with no delay, to the right.
    /// </summary>
    private Button CreateAssistantIconButton(string tooltip, Action onClick)
    {
        var glyphHost = new UI.Core.Panel
        {
            BackgroundColor = SkiaSharp.SKColors.Transparent,
            FixedWidth = MinimalResponseRightGutter,
            FixedHeight = MinimalResponseRightGutter
        };
        var button = new Button(glyphHost)
        {
            FixedWidth = Settings.IconSize,
            FixedHeight = Settings.IconSize,
            Padding = new Padding(Settings.HUDSpacing),
            TooltipText = tooltip,
            TooltipAnchor = Anchor.RightCenter,
            TooltipDelay = 0,
            TooltipOffset = new SizeF(-10f, 0f)
        };
        button.Clicked.Subscribe(_ => onClick());
        return button;
    }

    /// <summary>
    /// The icon is registered so RefreshTheme retints it, and it starts with the secondary text
    /// color.
    /// </summary>
    private Button CreateEmbeddedIconButton(string resourceName, string tooltip, Action onClick)
    {
        var icon = Icon.FromEmbeddedResource(resourceName);
        icon.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
        icon.FixedWidth = 14f;
        icon.FixedHeight = 14f;
        _themedIcons.Add(icon);
        var button = new Button(icon)
        {
            FixedWidth = MinimalButtonSize,
            FixedHeight = MinimalButtonSize,
            CornerRadius = 8f,
            Padding = new Padding(5f),
            TooltipText = tooltip,
            TooltipAnchor = Anchor.BelowCenter,
            TooltipOffset = new SizeF(0f, -5f)
        };
        button.Clicked.Subscribe(_ => onClick());
        return button;
    }

    /// <summary>
    /// Static because it only styles the content it is given.
    /// </summary>
    private static Button CreateCloseIconButton(Control content, string tooltip, Action onClick)
    {
        var button = new Button(content)
        {
            FixedWidth = MinimalButtonSize,
            FixedHeight = MinimalButtonSize,
            CornerRadius = 8f,
            Padding = new Padding(4f),
            TooltipText = tooltip,
            TooltipAnchor = Anchor.BelowCenter,
            TooltipDelay = 0,
            TooltipOffset = new SizeF(0f, -5f)
        };
        button.Clicked.Subscribe(_ => onClick());
        return button;
    }

    /// <summary>
    /// All four background states are transparent, so only the glyph is visible.
    /// </summary>
    private static void ApplyIconOnlyButtonStyle(Button button)
    {
        button.OffColor = SKColors.Transparent;
        button.OnColor = SKColors.Transparent;
        button.OffHoverColor = SKColors.Transparent;
        button.OnHoverColor = SKColors.Transparent;
    }

    /// <summary>
    /// Only the off states are cleared. The on colors are left as Button sets them, so active voice
    /// mode can look different.
    /// </summary>
    private static void ApplyVoiceButtonStyle(Button button)
    {
        button.OffColor = SKColors.Transparent;
        button.OffHoverColor = SKColors.Transparent;
    }

    /// <summary>
    /// Round-trips through PNG encoding at quality 100 to produce a separate bitmap the caller
    /// owns. Returns null when there is no icon or encoding yields nothing.
    /// </summary>
    private SkiaSharp.SKBitmap? CloneAssistantIcon()
    {
        if (_assistantIcon == null)
        {
            return null;
        }

        using var image = SKImage.FromBitmap(_assistantIcon);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data == null ? null : SKBitmap.Decode(data);
    }

    private void HandleThemeChanged(ColorKey _)
    {
        RefreshTheme();
    }

    /// <summary>
    /// Applies the current palette. The response panel background is chosen by dark mode with fixed
    /// alpha. Existing bubbles and registered icons are refreshed, and all visible surfaces are
    /// repainted.
    /// </summary>
    private void RefreshTheme()
    {
        _collapsedFrame.BackgroundColor = StyleManager.GetColor(ColorKey.HUDFooter);
        _inputShell.BackgroundColor = StyleManager.GetColor(ColorKey.HUDWindow).WithAlpha(236);
        _responsePanel.BackgroundColor = StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(42, 42, 42, 248)
            : new SKColor(245, 245, 245, 248);
        _responsePanel.ShadowColor = StyleManager.GetColor(ColorKey.Shadow);
        _inputShell.ShadowColor = StyleManager.GetColor(ColorKey.Shadow);
        _minimalInput.OverrideTextColor = StyleManager.GetColor(ColorKey.Text);
        _logoGlyph.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
        _minimalCloseGlyph.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
        foreach (var bubble in _conversationBubbles)
        {
            bubble.RefreshTheme();
        }
        foreach (var icon in _themedIcons)
        {
            icon.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
            icon.MarkDirty();
        }
        MarkVisibleSurfacesDirty();
    }

    /// <summary>
    /// The disposal check runs when the posted action executes, not when it is posted. Without a
    /// captured context the action runs synchronously on the calling thread.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (_uiContext != null)
        {
            _uiContext.Post(_ =>
            {
                if (!IsDisposed)
                {
                    action();
                }
            }, null);
            return;
        }

        if (!IsDisposed)
        {
            action();
        }
    }

    /// <summary>
    /// Draws the icon bitmap faded by paint alpha, or an embedded fallback icon when no bitmap was
    /// given. HitTest returns null, so the glyph itself never becomes the hit target.
    /// </summary>
    private sealed class AssistantLogoGlyph : Control
    {
        private readonly SKBitmap? _bitmap;
        private readonly Icon? _fallbackIcon;
        private readonly SKPaint _paint = new()
        {
            IsAntialias = true
        };
        private float _rotation;
        private float _opacity = 1f;

        public AssistantLogoGlyph(SKBitmap? bitmap)
        {
            _bitmap = bitmap;
            if (_bitmap == null)
            {
                _fallbackIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.HUD_Message.svg");
                _fallbackIcon.FixedWidth = MinimalResponseRightGutter;
                _fallbackIcon.FixedHeight = MinimalResponseRightGutter;
            }
        }

        public float Opacity
        {
            get => _opacity;
            set
            {
                var nextOpacity = Math.Clamp(value, 0f, 1f);
                // The value is clamped to 0..1, and changes under 0.001 are ignored so no repaint
                // is requested for them.
                if (Math.Abs(_opacity - nextOpacity) > 0.001f)
                {
                    _opacity = nextOpacity;
                    if (_fallbackIcon != null)
                    {
                        _fallbackIcon.Opacity = _opacity;
                    }
                    MarkDirty();
                }
            }
        }

        public float Rotation
        {
            get => _rotation;
            set
            {
                if (Math.Abs(_rotation - value) > 0.001f)
                {
                    _rotation = value;
                    MarkDirty();
                }
            }
        }

        public SKColor TintColor
        {
            set
            {
                if (_fallbackIcon != null)
                {
                    _fallbackIcon.TintColor = value;
                }
                MarkDirty();
            }
        }

        public override void Measure(SizeF availableSize)
        {
            DesiredSize = new SizeF(
                FixedWidth ?? Math.Min(MinimalResponseRightGutter, availableSize.Width),
                FixedHeight ?? Math.Min(MinimalResponseRightGutter, availableSize.Height));
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            _fallbackIcon?.Arrange(new RectangleF(0f, 0f, finalRect.Width, finalRect.Height));
        }

        protected override Control? HitTest(PointF localPoint)
        {
            return null;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0 || _opacity <= 0.001f)
            {
                return;
            }

            canvas.Save();
            // Rotates about the glyph center by translating to it, rotating, and translating back.
            canvas.Translate(Bounds.Width / 2f, Bounds.Height / 2f);
            canvas.RotateDegrees(_rotation);
            canvas.Translate(-Bounds.Width / 2f, -Bounds.Height / 2f);
            if (_bitmap != null)
            {
                // A new image wrapper is created for each draw and disposed at the end of the
                // block.
                using var image = SKImage.FromBitmap(_bitmap);
                // Opacity becomes paint alpha, for example 0.5 * 255 = 127.5, which the byte cast
                // truncates to 127.
                _paint.Color = SKColors.White.WithAlpha((byte)Math.Clamp(_opacity * 255f, 0f, 255f));
                canvas.DrawImage(image, new SKRect(0f, 0f, Bounds.Width, Bounds.Height), new SKSamplingOptions(SKCubicResampler.Mitchell), _paint);
            }
            else
            {
                _fallbackIcon?.Draw(canvas);
            }
            canvas.Restore();
            IsDirty = false;
        }

        public override void Dispose()
        {
            _bitmap?.Dispose();
            _fallbackIcon?.Dispose();
            _paint.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Draws one character from an icon font, centered in its bounds. It does not take part in hit
    /// testing.
    /// </summary>
    private sealed class WindowsCloseGlyph : Control
    {
        private const float GlyphFontSize = 10f;
        private const string CloseGlyph = "\uE8BB";
        private readonly SKTypeface _typeface;
        private readonly SKFont _font;
        private readonly SKPaint _paint;
        private SKColor _tintColor = SKColors.White;

        public WindowsCloseGlyph()
        {
            // The first family is accepted only if the returned typeface reports that same family
            // name, since FromFamilyName can return another family. Otherwise the second family is
            // tried, then the default typeface.
            _typeface = SKTypeface.FromFamilyName("Segoe Fluent Icons") is { } fluent && fluent.FamilyName == "Segoe Fluent Icons"
                ? fluent
                : SKTypeface.FromFamilyName("Segoe MDL2 Assets") ?? SKTypeface.Default;
            _font = new SKFont(_typeface, GlyphFontSize, 1f, 0f)
            {
                Subpixel = true,
                Hinting = SKFontHinting.Full,
                Edging = SKFontEdging.Antialias
            };
            _paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
        }

        public SKColor TintColor
        {
            set
            {
                if (_tintColor != value)
                {
                    _tintColor = value;
                    MarkDirty();
                }
            }
        }

        public override void Measure(SizeF availableSize)
        {
            DesiredSize = new SizeF(
                FixedWidth ?? Math.Min(MinimalLeftPadding, availableSize.Width),
                FixedHeight ?? Math.Min(MinimalLeftPadding, availableSize.Height));
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
        }

        protected override Control? HitTest(PointF localPoint)
        {
            return null;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            _paint.Color = _tintColor;
            // Horizontal centering uses the measured advance width of the glyph.
            var advanceWidth = _font.MeasureText(CloseGlyph);
            var metrics = _font.Metrics;
            var glyphX = (Bounds.Width - advanceWidth) * 0.5f;
            // Skia reports Ascent as negative, so this baseline centers the ascent-to-descent box.
            // For instance, height 16 with ascent -9 and descent 2 gives (16 + 9 - 2) / 2 = 11.5.
            var glyphY = (Bounds.Height - metrics.Ascent - metrics.Descent) * 0.5f;
            canvas.DrawText(CloseGlyph, glyphX, glyphY, _font, _paint);
            IsDirty = false;
        }

        public override void Dispose()
        {
            _font.Dispose();
            _paint.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// User bubbles are padded, rounded, filled boxes sized to their text. Assistant bubbles span
    /// the full width with a transparent background, an icon on the left and text offset by 34.
    /// </summary>
    private sealed class ConversationBubble : UI.Core.Panel
    {
        private readonly bool _isUser;
        private readonly TextBlock _textBlock;
        private readonly BitmapPanel? _icon;

        public ConversationBubble(string text, bool isUser, SkiaSharp.SKBitmap? assistantIcon)
        {
            _isUser = isUser;
            Padding = isUser ? new Padding(MinimalConversationSpacing, 9f) : new Padding(0f);
            CornerRadius = isUser ? MinimalConversationSpacing : 0f;
            BackgroundColor = isUser ? GetUserBubbleColor() : SkiaSharp.SKColors.Transparent;

            _textBlock = new TextBlock(text)
            {
                Font = LabelFont.Body,
                LineHeightMultiplier = isUser ? 1.2f : 1.28f,
                TextAlignment = TextAlignment.Left,
                IsSelectable = true,
                Padding = new Padding(0f)
            };
            AddChild(_textBlock);

            if (!isUser)
            {
                _icon = new BitmapPanel
                {
                    Bitmap = assistantIcon,
                    FixedWidth = MinimalResponseRightGutter,
                    FixedHeight = MinimalResponseRightGutter
                };
                AddChild(_icon);
            }
        }

        /// <summary>
        /// Identical text returns early, so repeated status or chunk updates do not trigger
        /// relayout.
        /// </summary>
        public void UpdateText(string text)
        {
            if (_textBlock.Text == text)
            {
                return;
            }

            _textBlock.Text = text;
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void RefreshTheme()
        {
            BackgroundColor = _isUser ? GetUserBubbleColor() : SkiaSharp.SKColors.Transparent;
            _textBlock.OverrideTextColor = StyleManager.GetColor(ColorKey.Text);
            MarkDirty();
        }

        /// <summary>
        /// A user bubble protects its whole area. An assistant bubble protects its icon and the
        /// text's measured size rather than its arranged width, so empty space to the right of
        /// short lines still drags the widget.
        /// </summary>
        public bool IsProtectedDragContent(PointF localPoint)
        {
            if (_isUser)
            {
                return localPoint.X >= 0f && localPoint.X <= Bounds.Width && localPoint.Y >= 0f && localPoint.Y <= Bounds.Height;
            }

            if (_icon != null && _icon.Bounds.Contains(localPoint))
            {
                return true;
            }

            if (!_textBlock.Bounds.Contains(localPoint))
            {
                return false;
            }

            var textPoint = new PointF(localPoint.X - _textBlock.Bounds.X, localPoint.Y - _textBlock.Bounds.Y);
            return textPoint.X >= 0f &&
                textPoint.X <= _textBlock.DesiredSize.Width &&
                textPoint.Y >= 0f &&
                textPoint.Y <= _textBlock.DesiredSize.Height;
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // Falls back to 400 when the offered width is infinite, NaN or not positive.
            var availableWidth = IsFiniteWidth(availableSize.Width) ? availableSize.Width : 400f;
            if (_isUser)
            {
                // A user bubble is at most 72% of the available width, capped at 320. For example,
                // 392 available gives 282.24, and the text width is that minus the horizontal
                // padding.
                var maxBubbleWidth = Math.Min(availableWidth * 0.72f, ExtendedMinWidth);
                var textWidth = Math.Max(40f, maxBubbleWidth - Padding.Left - Padding.Right);
                _textBlock.Measure(new SizeF(textWidth, float.PositiveInfinity));
                DesiredSize = new SizeF(
                    MathF.Ceiling(_textBlock.DesiredSize.Width + Padding.Left + Padding.Right),
                    MathF.Ceiling(_textBlock.DesiredSize.Height + Padding.Top + Padding.Bottom));
                return;
            }

            // Assistant text gets the width minus a 34 column reserved for the icon (at least 40),
            // and the bubble is at least 22 tall.
            var leftContentWidth = Math.Max(40f, availableWidth - 34f);
            _icon?.Measure(new SizeF(MinimalResponseRightGutter, MinimalResponseRightGutter));
            _textBlock.Measure(new SizeF(leftContentWidth, float.PositiveInfinity));
            DesiredSize = new SizeF(
                availableWidth,
                MathF.Ceiling(Math.Max(22f, _textBlock.DesiredSize.Height)));
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            if (_isUser)
            {
                _textBlock.Arrange(new RectangleF(
                    Padding.Left,
                    Padding.Top,
                    Math.Max(0f, finalRect.Width - Padding.Left - Padding.Right),
                    Math.Max(0f, finalRect.Height - Padding.Top - Padding.Bottom)));
                return;
            }

            // The icon sits 2 below the top, and the text starts at x 34 to match the column
            // reserved in Measure.
            _icon?.Arrange(new RectangleF(0f, 2f, MinimalResponseRightGutter, MinimalResponseRightGutter));
            _textBlock.Arrange(new RectangleF(34f, 0f, Math.Max(0f, finalRect.Width - 34f), Math.Max(0f, finalRect.Height)));
        }

        private static bool IsFiniteWidth(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0;
        }

        private static SKColor GetUserBubbleColor()
        {
            return StyleManager.CurrentTheme.IsDarkMode
                ? new SKColor(70, 70, 70, 245)
                : new SKColor(224, 224, 224, 245);
        }
    }
}
