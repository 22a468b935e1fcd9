/*
 * Shows a translucent drawing overlay with a bottom toolbar, floating conversation windows and a
 * hover tooltip for the toolbar. The canvas handles pen and eraser strokes. Toolbar buttons switch
 * the canvas tool, open a typed conversation window, toggle live voice, clear everything or raise
 * ExitRequested. Each conversation window gets its own chat session from the AI service. That
 * session's response events are posted to the synchronization context captured at construction
 * before they update the window's streaming message. HitTest sends input to the toolbar first,
 * then the conversation layer, then the canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive;
using System.Threading;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Core.Services;
using SkiaSharp;

namespace syrarix.UI;

public sealed class TraceOverlayPanel : Panel
{
  /// <summary>
  /// The voice button's icon switches between these two markups in UpdateVoiceButtonState: MicSvg
  /// while idle, SpeakerSvg while the voice controller is running or starting.
  /// </summary>
  private const string MicSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"9\" y=\"2\" width=\"6\" height=\"11\" rx=\"3\"/><path d=\"M5 10a7 7 0 0 0 14 0\"/><path d=\"M12 17v4\"/><path d=\"M8 21h8\"/></svg>";
  private const string SpeakerSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M11 5 6 9H3v6h3l5 4z\"/><path d=\"M15.5 8.5a5 5 0 0 1 0 7\"/><path d=\"M18.5 5.5a9 9 0 0 1 0 13\"/></svg>";

  /// <summary>
  /// The same accents go to the canvas and to every conversation window, so a participant's strokes
  /// and messages share one color.
  /// </summary>
  private static readonly SKColor UserAccent = new(245, 120, 44);
  private static readonly SKColor AgentAccent = new(40, 150, 220);
  /// <summary>
  /// Alpha 62 of 255, roughly 24 percent, so content under the overlay stays visible.
  /// </summary>
  private static readonly SKColor PaperTint = new(247, 241, 228, 62);

  private readonly IAIService _aiService;
  private readonly LiveVoiceController _voiceController;
  /// <summary>
  /// Captured from the constructing thread. When it is null, InvokeOnUiThread runs handlers inline
  /// on whichever thread raised the event.
  /// </summary>
  private readonly SynchronizationContext? _uiContext;
  private readonly TraceCanvas _canvas;
  private readonly TraceToolbarPanel _toolbar;
  private readonly StackPanel _toolbarTooltip;
  private readonly Label _toolbarTooltipLabel;
  private readonly TraceConversationLayer _conversationLayer;
  /// <summary>
  /// Windows the panel still owns. The response handlers check membership, so late replies for
  /// windows dropped by ClearOverlay are ignored.
  /// </summary>
  private readonly List<TraceConversationWindow> _conversationWindows = new();

  private Button? _penButton;
  private Button? _eraserButton;
  private Button? _typeButton;
  private Button? _voiceButton;
  private Button? _clearButton;
  private Button? _exitButton;
  /// <summary>
  /// Advances only on the fallback path of GetNextConversationOrigin, so windows opened without a
  /// pointer position are cascaded.
  /// </summary>
  private int _threadSpawnIndex;
  /// <summary>
  /// Last pointer position reported by the canvas. The canvas is arranged at the panel origin, so
  /// this is also in panel coordinates.
  /// </summary>
  private PointF? _lastCanvasPointer;
  private Button? _hoveredToolbarButton;
  /// <summary>
  /// Target for AddAgentNote calls without a position. Set by ActivateConversationWindow and
  /// cleared by ClearOverlay and Dispose.
  /// </summary>
  private TraceConversationWindow? _activeConversationWindow;

  public event Action? ExitRequested;

  public TraceOverlayPanel(IAIService aiService)
  {
    _aiService = aiService;
    _uiContext = SynchronizationContext.Current;
    _voiceController = new LiveVoiceController(aiService, false);
    _voiceController.StateChanged += HandleVoiceStateChanged;
    BackgroundColor = PaperTint;
    _canvas = new TraceCanvas
    {
      UserColor = UserAccent,
      AgentColor = AgentAccent,
      Tool = TraceCanvasTool.Draw
    };
    _canvas.PointerMoved += point => _lastCanvasPointer = point;
    _canvas.ExitRequested += () => ExitRequested?.Invoke();
    // BuildToolbar calls SelectTool and UpdateVoiceButtonState, which touch _canvas and
    // _voiceController, so both must be assigned before this line.
    _toolbar = BuildToolbar();
    _toolbarTooltipLabel = new Label(string.Empty)
    {
      Font = LabelFont.Small,
      VerticalAlignment = VerticalAlignment.Center,
      Padding = new Padding(1, 0),
      IsEditable = false
    };
    _toolbarTooltip = new StackPanel
    {
      Padding = new Padding(12f, 4f),
      CornerRadius = 4f,
      EnableDropShadow = true,
      ShadowSigmaX = 4f,
      ShadowSigmaY = 4f,
      ShadowDy = 1f,
      Visible = false
    };
    _toolbarTooltip.AddChild(_toolbarTooltipLabel);
    _conversationLayer = new TraceConversationLayer();

    // HitTest uses its own order (toolbar, conversation layer, canvas) instead of relying on this
    // child order.
    AddChild(_canvas);
    AddChild(_conversationLayer);
    AddChild(_toolbar);
    AddChild(_toolbarTooltip);

    // The handler stays attached until Dispose. The immediate refresh applies the current theme to
    // the toolbar, which was built with light icon tints only.
    StyleManager.ColorChanged += HandleThemeChanged;
    RefreshThemeColors();
  }

  /// <summary>
  /// Strokes are tagged as Agent, so the canvas draws them in AgentColor. A null width is passed
  /// through unchanged to the canvas.
  /// </summary>
  public void AddAgentStroke(IEnumerable<PointF> points, float? width = null) => _canvas.AddStroke(TraceParticipant.Agent, points, width);

  /// <summary>
  /// With no position, the note joins the active window, or a new window at the next origin if none
  /// is active. With a position, a new window is always created there. The composer is not focused
  /// because the user did not start this thread.
  /// </summary>
  public void AddAgentNote(string text, PointF? position = null)
  {
    var window = position is null
      ? _activeConversationWindow ?? CreateConversationWindow(GetNextConversationOrigin(), focusComposer: false)
      : CreateConversationWindow(position.Value, focusComposer: false);
    window.AddMessage(text, TraceParticipant.Agent);
    ActivateConversationWindow(window);
  }

  /// <summary>
  /// The canvas and conversation layer fill the available size. The toolbar and tooltip are
  /// measured unbounded so they report their natural size.
  /// </summary>
  public override void Measure(SizeF availableSize)
  {
    DesiredSize = availableSize;
    _canvas.Measure(availableSize);
    _conversationLayer.Measure(availableSize);
    _toolbar.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
    if (_toolbarTooltip.Visible)
      _toolbarTooltip.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
  }

  /// <summary>
  /// Centers the toolbar horizontally along the bottom edge and clamps it to an 8-pixel inset.
  /// Example: an 800x600 panel with a 240x40 toolbar puts it at (280, 552). A panel narrower than
  /// the toolbar pins it at x = 8.
  /// </summary>
  public override void Arrange(RectangleF finalRect)
  {
    Bounds = finalRect;
    _canvas.Arrange(new RectangleF(0f, 0f, finalRect.Width, finalRect.Height));
    _conversationLayer.Arrange(new RectangleF(0f, 0f, finalRect.Width, finalRect.Height));

    const float inset = 8f;
    var toolbarX = Math.Max(inset, (finalRect.Width - _toolbar.DesiredSize.Width) * 0.5f);
    var toolbarY = Math.Max(inset, finalRect.Height - _toolbar.DesiredSize.Height - inset);
    _toolbar.Arrange(new RectangleF(toolbarX, toolbarY, _toolbar.DesiredSize.Width, _toolbar.DesiredSize.Height));
    ArrangeToolbarTooltip(finalRect);
  }

  /// <summary>
  /// Points outside the panel return null, so input passes through. Each child is tested with the
  /// point shifted into its own space by subtracting its Bounds origin.
  /// </summary>
  protected override Control? HitTest(PointF localPoint)
  {
    if (!Visible)
      return null;

    if (localPoint.X < 0f || localPoint.X >= Bounds.Width || localPoint.Y < 0f || localPoint.Y >= Bounds.Height)
      return null;

    var localToToolbar = new PointF(localPoint.X - _toolbar.Bounds.X, localPoint.Y - _toolbar.Bounds.Y);
    if (_toolbar.HitInteractive(localToToolbar) is { } toolbarControl)
      return toolbarControl;

    var localToConversationLayer = new PointF(
      localPoint.X - _conversationLayer.Bounds.X,
      localPoint.Y - _conversationLayer.Bounds.Y);
    if (_conversationLayer.HitInteractive(localToConversationLayer) is { } conversationControl)
      return conversationControl;

    if (localPoint.X >= _canvas.Bounds.Left && localPoint.X < _canvas.Bounds.Right && localPoint.Y >= _canvas.Bounds.Top && localPoint.Y < _canvas.Bounds.Bottom)
      return _canvas;

    return this;
  }

  /// <summary>
  /// StyleManager.ColorChanged is a static event that holds a reference to this panel, so it is
  /// detached before the voice controller is disposed and the strokes and windows are dropped.
  /// </summary>
  public override void Dispose()
  {
    StyleManager.ColorChanged -= HandleThemeChanged;
    _voiceController.StateChanged -= HandleVoiceStateChanged;
    _voiceController.Dispose();
    _canvas.Clear();
    _conversationLayer.ClearWindows();
    _conversationWindows.Clear();
    _activeConversationWindow = null;
    base.Dispose();
  }

  /// <summary>
  /// Pen, eraser and voice are toggle buttons; type, clear and exit are momentary. The final
  /// SelectTool call sets the initial toggle states, and the constructor's RefreshThemeColors
  /// applies button colors afterwards.
  /// </summary>
  private TraceToolbarPanel BuildToolbar()
  {
    var toolbar = new TraceToolbarPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = Settings.HUDSpacing,
      Padding = new Padding(2f),
      CornerRadius = 4f,
      EnableDropShadow = true,
      ShadowSigmaX = 4f,
      ShadowSigmaY = 4f,
      ShadowDy = 1f,
      HorizontalAlignment = HorizontalAlignment.Left,
      VerticalAlignment = VerticalAlignment.Top
    };

    _penButton = CreateToolbarButton(CreatePenIcon(), "Pen");
    _eraserButton = CreateToolbarButton(CreateEraserIcon(), "Eraser");
    _typeButton = CreateToolbarButton(CreateTypeIcon(), "Type", isToggle: false);
    _voiceButton = CreateToolbarButton(CreateMicIcon(), "Voice");
    _clearButton = CreateToolbarButton(CreateClearIcon(), "Clear", isToggle: false);
    _exitButton = CreateToolbarButton(CreateExitIcon(), "Exit", isToggle: false);

    _penButton.Clicked.Subscribe(_ => SelectTool(TraceCanvasTool.Draw));
    _eraserButton.Clicked.Subscribe(_ => SelectTool(TraceCanvasTool.Erase));
    _typeButton.Clicked.Subscribe(_ => CreateTypedConversationWindow());
    _voiceButton.Clicked.Subscribe(_ => ToggleVoiceCapture());
    _clearButton.Clicked.Subscribe(_ => ClearOverlay());
    _exitButton.Clicked.Subscribe(_ => ExitRequested?.Invoke());

    toolbar.AddChild(_penButton);
    toolbar.AddChild(_eraserButton);
    toolbar.AddChild(_typeButton);
    toolbar.AddChild(_voiceButton);
    toolbar.AddChild(_clearButton);
    toolbar.AddChild(_exitButton);
    // While the pointer is over the toolbar, the cursor is forced to an arrow. Leaving the toolbar
    // hands cursor choice back to the canvas's current tool.
    toolbar.MouseEnter.Subscribe(_ => CursorChanged?.Invoke(CursorType.Arrow));
    toolbar.MouseMove.Subscribe(_ => CursorChanged?.Invoke(CursorType.Arrow));
    toolbar.MouseLeave.Subscribe(_ => UpdateCanvasCursor());
    SelectTool(TraceCanvasTool.Draw);
    UpdateVoiceButtonState();

    return toolbar;
  }

  /// <summary>
  /// The icon starts with the idle tint, and UpdateToolbarButtonIcon re-tints it by state later.
  /// Both enter and move call ShowToolbarTooltip, so the tooltip follows whichever button last
  /// reported the pointer.
  /// </summary>
  private Button CreateToolbarButton(Icon icon, string tooltip, bool isToggle = true)
  {
    icon.TintColor = StyleManager.GetColor(ColorKey.BackgroundLight);
    var button = new Button(icon, null)
    {
      FixedWidth = Settings.IconSize,
      FixedHeight = Settings.IconSize,
      Padding = new Padding(2f),
      CornerRadius = 4f,
      IsToggle = isToggle
    };
    button.MouseEnter.Subscribe(_ =>
    {
      CursorChanged?.Invoke(CursorType.Arrow);
      ShowToolbarTooltip(button, tooltip);
    });
    button.MouseMove.Subscribe(_ => ShowToolbarTooltip(button, tooltip));
    button.MouseLeave.Subscribe(_ =>
    {
      HideToolbarTooltip(button);
      UpdateCanvasCursor();
    });
    return button;
  }

  /// <summary>
  /// Only the pen and eraser buttons reflect the tool. The type button is forced off because it
  /// acts as a one-shot action.
  /// </summary>
  private void SelectTool(TraceCanvasTool tool)
  {
    _canvas.Tool = tool;

    if (_penButton != null)
      _penButton.IsOn = tool == TraceCanvasTool.Draw;
    if (_eraserButton != null)
      _eraserButton.IsOn = tool == TraceCanvasTool.Erase;
    if (_typeButton != null)
      _typeButton.IsOn = false;

    UpdateCanvasCursor();
    UpdateToolbarButtonIcons();
  }

  /// <summary>
  /// Opens a window near the last pointer position with its composer focused, then returns the
  /// canvas to drawing.
  /// </summary>
  private void CreateTypedConversationWindow()
  {
    var window = CreateConversationWindow(GetNextConversationOrigin(), focusComposer: true);
    ActivateConversationWindow(window);
    SelectTool(TraceCanvasTool.Draw);
  }

  /// <summary>
  /// The voice stop is started but not awaited. The list is emptied as well as the layer so pending
  /// responses for the old windows fail the membership check.
  /// </summary>
  private void ClearOverlay()
  {
    StopVoiceConversation();
    _canvas.Clear();
    _conversationLayer.ClearWindows();
    _conversationWindows.Clear();
    _activeConversationWindow = null;
    MarkDirty();
  }

  /// <summary>
  /// Because this is async void, exceptions from StartAsync or StopAsync are not observed by the
  /// click subscription. The button is updated through StateChanged, not here.
  /// </summary>
  private async void ToggleVoiceCapture()
  {
    if (_voiceController.IsRunningOrStarting)
      await _voiceController.StopAsync();
    else
      await _voiceController.StartAsync();
  }

  /// <summary>
  /// Runs from the toolbar build and from every voice state change. The icon markup swaps before
  /// re-tinting so the new paths get the right color.
  /// </summary>
  private void UpdateVoiceButtonState()
  {
    var isListening = _voiceController.IsRunningOrStarting;
    if (_voiceButton != null)
      _voiceButton.IsOn = isListening;
    if (_voiceButton?.Content is Icon voiceIcon)
      voiceIcon.SvgContent = isListening ? SpeakerSvg : MicSvg;
    UpdateToolbarButtonIcons();
  }

  /// <summary>
  /// Echoes the user's prompt into the window before sending it, so it appears ahead of any
  /// streamed reply.
  /// </summary>
  private void SubmitPromptFromComposer(TraceConversationWindow window, string prompt)
  {
    ActivateConversationWindow(window);
    window.AddMessage(prompt, TraceParticipant.User);
    SubmitPrompt(window, prompt);
  }
  
  private void SubmitPrompt(TraceConversationWindow window, string prompt)
  {
    // Clearing the streaming block makes the first chunk of the new reply start a fresh agent
    // message instead of appending to the previous one.
    window.StreamingAgentTextBlock = null;
    // The reply arrives through the session events wired in CreateConversationWindow, not through
    // this call's result.
    AsyncTaskHelper.FireAndForget(() => window.ChatSession.ChatAsync(prompt), "TraceOverlay.ChatAsync");
  }

  private void StopVoiceConversation()
    => _ = _voiceController.StopAsync();

  /// <summary>
  /// The first chunk creates an empty agent message and each later chunk appends to it. Example:
  /// chunks "Hel" and "lo " produce "Hello ".
  /// </summary>
  private void HandleAiResponseChunk(TraceConversationWindow window, string chunk)
  {
    InvokeOnUiThread(() =>
    {
      if (!_conversationWindows.Contains(window))
        return;

      ActivateConversationWindow(window);
      window.StreamingAgentTextBlock ??= window.AddMessage(string.Empty, TraceParticipant.Agent);
      window.StreamingAgentTextBlock.Text += chunk;
      window.StreamingAgentTextBlock.MarkDirty();
      window.RequestConversationLayout();
    });
  }

  /// <summary>
  /// Handles the full reply, trimmed. A blank or null reply, or one for a window no longer owned,
  /// is dropped. If chunks were streamed, their block is overwritten only when its text differs
  /// ordinally: streamed "Hello " differs from "Hello", so it is replaced. Without streaming, the
  /// reply is added as a new agent message.
  /// </summary>
  private void HandleAiResponse(TraceConversationWindow window, string message)
  {
    InvokeOnUiThread(() =>
    {
      var normalizedMessage = message?.Trim();
      if (string.IsNullOrWhiteSpace(normalizedMessage) || !_conversationWindows.Contains(window))
        return;

      ActivateConversationWindow(window);
      if (window.StreamingAgentTextBlock != null)
      {
        if (!string.Equals(window.StreamingAgentTextBlock.Text, normalizedMessage, StringComparison.Ordinal))
          window.StreamingAgentTextBlock.Text = normalizedMessage;
        window.StreamingAgentTextBlock.MarkDirty();
        window.RequestConversationLayout();
        return;
      }

      window.AddMessage(normalizedMessage, TraceParticipant.Agent);
    });
  }

  /// <summary>
  /// Ends the streaming block so the next reply starts a new message. There is no membership check;
  /// it only resets the window's field.
  /// </summary>
  private void HandleResponseComplete(TraceConversationWindow window)
  {
    InvokeOnUiThread(() =>
    {
      window.StreamingAgentTextBlock = null;
      window.RequestConversationLayout();
    });
  }

  /// <summary>
  /// Voice state may change off the UI thread, so the button update is posted.
  /// </summary>
  private void HandleVoiceStateChanged(LiveVoiceState _state)
  {
    InvokeOnUiThread(UpdateVoiceButtonState);
  }
  
  /// <summary>
  /// Each window gets its own chat session. Every handler captures this window, so replies are
  /// routed back to the window that asked.
  /// </summary>
  private TraceConversationWindow CreateConversationWindow(PointF position, bool focusComposer)
  {
    var window = new TraceConversationWindow(_aiService.CreateChatSession())
    {
      Position = position,
      WindowSize = TraceConversationWindow.DefaultWindowSize,
      UserAccent = UserAccent,
      AgentAccent = AgentAccent
    };

    window.MessageSubmitted += prompt => SubmitPromptFromComposer(window, prompt);
    window.ComposerCanceled += () => SelectTool(TraceCanvasTool.Draw);
    window.WindowActivated += () => ActivateConversationWindow(window);
    window.ChatSession.OnAiResponse += message => HandleAiResponse(window, message);
    window.ChatSession.OnAiResponseChunk += chunk => HandleAiResponseChunk(window, chunk);
    window.ChatSession.OnResponseComplete += () => HandleResponseComplete(window);

    _conversationWindows.Add(window);
    _conversationLayer.AddWindow(window);
    ActivateConversationWindow(window);
    if (focusComposer)
      window.FocusComposer();
    return window;
  }

  private void ActivateConversationWindow(TraceConversationWindow window)
  {
    _activeConversationWindow = window;
    _conversationLayer.BringToFront(window);
    MarkDirty();
  }

  /// <summary>
  /// Prefers a spot 18 pixels right of and below the last pointer position; a pointer at (0,0)
  /// counts as unset. Otherwise windows start near the right edge at y = 72 and are staggered.
  /// Example: step 4 gives 4 % 3 = 1, so x shifts left 22, and 4 % 5 = 4, so y is 72 + 104 = 176.
  /// </summary>
  private PointF GetNextConversationOrigin()
  {
    var size = TraceConversationWindow.DefaultWindowSize;
    if (_lastCanvasPointer is { } pointer && (pointer.X > 0f || pointer.Y > 0f))
      return new PointF(pointer.X + 18f, pointer.Y + 18f);

    var step = _threadSpawnIndex++;
    var x = Math.Max(16f, Bounds.Width - size.Width - 36f);
    var y = 72f;
    return new PointF(x - ((step % 3) * 22f), y + ((step % 5) * 26f));
  }

  private void UpdateCanvasCursor()
  {
    _canvas.RefreshCursor();
  }

  /// <summary>
  /// Post queues the action, so it runs later even when called on the UI thread. Callers must not
  /// expect its effects on return.
  /// </summary>
  private void InvokeOnUiThread(Action action)
  {
    if (_uiContext != null)
      _uiContext.Post(_ => action(), null);
    else
      action();
  }

  private void HandleThemeChanged(ColorKey _key) => RefreshThemeColors();

  /// <summary>
  /// Re-tints the icons after theming the buttons because the contrasting tint of an active icon is
  /// derived from the button's OnColor.
  /// </summary>
  private void RefreshThemeColors()
  {
    _toolbar.BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundMedium);
    _toolbar.ShadowColor = StyleManager.GetColor(ColorKey.ShadowColor);
    _toolbarTooltip.BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundDark);
    _toolbarTooltip.ShadowColor = StyleManager.GetColor(ColorKey.ShadowColor);
    ApplyToolbarButtonTheme(_penButton);
    ApplyToolbarButtonTheme(_eraserButton);
    ApplyToolbarButtonTheme(_typeButton);
    ApplyToolbarButtonTheme(_voiceButton);
    ApplyToolbarButtonTheme(_clearButton);
    ApplyToolbarButtonTheme(_exitButton);
    UpdateToolbarButtonIcons();
    _conversationLayer.RefreshTheme();
    MarkDirty();
  }

  /// <summary>
  /// NeedsLayout is raised because the tooltip's position is computed only in Arrange, through
  /// ArrangeToolbarTooltip.
  /// </summary>
  private void ShowToolbarTooltip(Button button, string text)
  {
    _hoveredToolbarButton = button;
    _toolbarTooltipLabel.Text = text;
    _toolbarTooltip.Visible = true;
    NeedsLayout?.Invoke();
    MarkDirty();
  }

  /// <summary>
  /// Ignores a leave from a button that is no longer the hovered one, so a late leave from the
  /// previous button cannot hide the tooltip for the new one.
  /// </summary>
  private void HideToolbarTooltip(Button button)
  {
    if (!ReferenceEquals(_hoveredToolbarButton, button))
      return;

    _hoveredToolbarButton = null;
    _toolbarTooltip.Visible = false;
    MarkDirty();
  }

  /// <summary>
  /// Button bounds are offset by the toolbar's shadow padding. The tooltip's content, excluding its
  /// own shadow, is centered over the button 5 pixels above it. Example: toolbar X 280, shadow left
  /// 4, button X 30 and width 24, content width 40 and tooltip shadow left 4 gives x = 314 + 12 -
  /// 20 - 4 = 302. It is then clamped 4 pixels inside the left, right and top edges.
  /// </summary>
  private void ArrangeToolbarTooltip(RectangleF finalRect)
  {
    if (!_toolbarTooltip.Visible || _hoveredToolbarButton == null)
      return;

    _toolbarTooltip.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
    const float gap = 5f;
    var toolbarShadow = _toolbar.GetShadowPadding();
    var tooltipShadow = _toolbarTooltip.GetShadowPadding();
    var tooltipWidth = _toolbarTooltip.DesiredSize.Width;
    var tooltipHeight = _toolbarTooltip.DesiredSize.Height;
    var tooltipContentWidth = Math.Max(0f, tooltipWidth - tooltipShadow.Left - tooltipShadow.Right);
    var tooltipContentHeight = Math.Max(0f, tooltipHeight - tooltipShadow.Top - tooltipShadow.Bottom);
    var localX = _toolbar.Bounds.X + toolbarShadow.Left + _hoveredToolbarButton.Bounds.X;
    var localY = _toolbar.Bounds.Y + toolbarShadow.Top + _hoveredToolbarButton.Bounds.Y;
    var x = localX + (_hoveredToolbarButton.Bounds.Width * 0.5f) - (tooltipContentWidth * 0.5f) - tooltipShadow.Left;
    var y = localY - gap - tooltipContentHeight - tooltipShadow.Top;

    x = Math.Max(4f, Math.Min(finalRect.Width - tooltipWidth - 4f, x));
    y = Math.Max(4f, y);

    _toolbarTooltip.Arrange(new RectangleF(x, y, tooltipWidth, tooltipHeight));
  }

  private void ApplyToolbarButtonTheme(Button? button)
  {
    if (button == null)
      return;

    // A transparent off color lets idle buttons blend into the toolbar background.
    button.OffColor = SKColors.Transparent;
    button.OffHoverColor = StyleManager.GetColor(ColorKey.BackgroundAccent);
    button.OnColor = StyleManager.GetColor(ColorKey.ControlColor);
    button.OnHoverColor = StyleManager.GetColor(ColorKey.ControlHover);
  }

  private void UpdateToolbarButtonIcons()
  {
    UpdateToolbarButtonIcon(_penButton);
    UpdateToolbarButtonIcon(_eraserButton);
    UpdateToolbarButtonIcon(_typeButton);
    UpdateToolbarButtonIcon(_voiceButton, forceOn: _voiceController.IsRunningOrStarting);
    UpdateToolbarButtonIcon(_clearButton);
    UpdateToolbarButtonIcon(_exitButton);
  }

  /// <summary>
  /// The voice button passes forceOn from the controller, so its tint follows the real voice state
  /// rather than IsOn alone. Active icons use a text color that contrasts with OnColor; all others
  /// use the light background color.
  /// </summary>
  private static void UpdateToolbarButtonIcon(Button? button, bool forceOn = false)
  {
    if (button?.Content is not Icon icon)
      return;

    var isActive = forceOn || (button.IsToggle && button.IsOn);
    icon.TintColor = isActive
      ? StyleManager.GetContrastingTextColor(button.OnColor)
      : StyleManager.GetColor(ColorKey.BackgroundLight);
  }

  /// <summary>
  /// Each factory returns a new Icon, so every button owns the instance that CreateToolbarButton
  /// and UpdateToolbarButtonIcon tint.
  /// </summary>
  private static Icon CreatePenIcon()
    => new("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 20h9\"/><path d=\"M16.5 3.5a2.1 2.1 0 1 1 3 3L7 19l-4 1 1-4 12.5-12.5Z\"/></svg>");

  private static Icon CreateEraserIcon()
    => new("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"m7 21 10.5-10.5a2.12 2.12 0 0 0 0-3L13.5 3.5a2.12 2.12 0 0 0-3 0L3 11a2.12 2.12 0 0 0 0 3L7 18\"/><path d=\"M22 21H7\"/><path d=\"m5 13 6 6\"/></svg>");

  private static Icon CreateTypeIcon()
    => new("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4 7V4h16v3\"/><path d=\"M9 20h6\"/><path d=\"M12 4v16\"/></svg>");

  private static Icon CreateMicIcon()
    => new(MicSvg);

  private static Icon CreateClearIcon()
    => new("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3 6h18\"/><path d=\"M8 6V4h8v2\"/><path d=\"m19 6-1 14H6L5 6\"/><path d=\"M10 11v6\"/><path d=\"M14 11v6\"/></svg>");

  private static Icon CreateExitIcon()
    => new("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M18 6 6 18\"/><path d=\"m6 6 12 12\"/></svg>");
}

/// <summary>
/// Exposes the protected HitTest so the overlay's HitTest can ask the toolbar which of its controls
/// lies under a point.
/// </summary>
internal sealed class TraceToolbarPanel : StackPanel
{
  public Control? HitInteractive(PointF localPoint)
    => HitTest(localPoint);
}
