/*
 * Wraps a chat session in a movable, resizable floating panel. A conversation panel fills the
 * window, with a drag pill centred near the top and a resize grip in the bottom-right corner. Drag
 * and resize deltas update Position and WindowSize and request layout; the hosting layer's Arrange
 * clamps those values and writes them back. Pressing the pill or grip, focusing the composer, or
 * an interaction the panel reports raises WindowActivated. Disposing the window also disposes the
 * session.
 */
using SkiaSharp;

using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;

using Panel = syrarix.UI.Core.Panel;

namespace syrarix.UI;

internal sealed class TraceConversationWindow : Core.Panel
{
    public static readonly System.Drawing.SizeF DefaultWindowSize = new(320f, 300f);

    private readonly TraceConversationPanel _conversationPanel;
    private readonly TraceWindowDragHandle _dragHandle;
    private readonly TraceWindowResizeHandle _resizeHandle;

    public IAIChatSession ChatSession { get; }
    public System.Drawing.PointF Position { get; set; }
    public System.Drawing.SizeF WindowSize { get; set; } = DefaultWindowSize;
    /// <summary>
    /// These minimums are enforced by the resize handler and again by the layer's clamping.
    /// </summary>
    public float MinWindowWidth { get; set; } = 240f;
    public float MinWindowHeight { get; set; } = 190f;
    public TextBlock? StreamingAgentTextBlock { get; set; }

    public TraceConversationWindow(IAIChatSession chatSession)
    {
        ChatSession = chatSession;
        BackgroundColor = SKColors.Transparent;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // A TopInset of 24 keeps conversation content clear of the drag pill, which Arrange places
        // from y = 8 to y = 20.
        _conversationPanel = new TraceConversationPanel
        {
            TopInset = 24f
        };
        // Over the conversation area the cursor is set to IBeam on enter, move and leave alike.
        _conversationPanel.MouseEnter.Subscribe(_ => CursorChanged?.Invoke(Core.CursorType.IBeam));
        _conversationPanel.MouseMove.Subscribe(_ => CursorChanged?.Invoke(Core.CursorType.IBeam));
        _conversationPanel.MouseLeave.Subscribe(_ => CursorChanged?.Invoke(Core.CursorType.IBeam));
        _conversationPanel.InteractionStarted += () => WindowActivated?.Invoke();

        _dragHandle = new TraceWindowDragHandle();
        _dragHandle.Dragged += delta =>
        {
            Position = new System.Drawing.PointF(
                Position.X + delta.Width,
                Position.Y + delta.Height);
            NeedsLayout?.Invoke();
            MarkDirty();
        };
        _dragHandle.DragStarted += () => WindowActivated?.Invoke();

        _resizeHandle = new TraceWindowResizeHandle();
        _resizeHandle.Resized += delta =>
        {
            // Each axis is floored at its minimum here; the upper bound is applied later by the
            // layer's Arrange.
            WindowSize = new System.Drawing.SizeF(
                Math.Max(MinWindowWidth, WindowSize.Width + delta.Width),
                Math.Max(MinWindowHeight, WindowSize.Height + delta.Height));
            NeedsLayout?.Invoke();
            MarkDirty();
        };
        _resizeHandle.ResizeStarted += () => WindowActivated?.Invoke();

        AddChild(_conversationPanel);
        AddChild(_dragHandle);
        AddChild(_resizeHandle);
    }

    /// <summary>
    /// Handlers are attached directly to the conversation panel, so this window adds nothing to the
    /// call.
    /// </summary>
    public event Action<string>? MessageSubmitted
    {
        add => _conversationPanel.MessageSubmitted += value;
        remove => _conversationPanel.MessageSubmitted -= value;
    }

    public event Action? ComposerCanceled
    {
        add => _conversationPanel.ComposerCanceled += value;
        remove => _conversationPanel.ComposerCanceled -= value;
    }

    public event Action? WindowActivated;

    public SKColor UserAccent
    {
        get => _conversationPanel.UserAccent;
        set => _conversationPanel.UserAccent = value;
    }

    public SKColor AgentAccent
    {
        get => _conversationPanel.AgentAccent;
        set => _conversationPanel.AgentAccent = value;
    }

    public TextBlock AddMessage(string text, TraceParticipant participant)
    {
        return _conversationPanel.AddMessage(text, participant);
    }

    public void FocusComposer()
    {
        WindowActivated?.Invoke();
        _conversationPanel.FocusComposer();
    }

    public void RequestConversationLayout()
    {
        _conversationPanel.RequestConversationLayout();
    }

    public void RefreshTheme()
    {
        _conversationPanel.RefreshTheme();
        MarkDirty();
    }

    /// <summary>
    /// The point arrives already in window coordinates because the layer subtracts the window's
    /// top-left first.
    /// </summary>
    public Core.Control? HitInteractive(System.Drawing.PointF localPoint) => HitTest(localPoint);

    public override void Measure(System.Drawing.SizeF availableSize)
    {
        _conversationPanel.Measure(availableSize);
        _dragHandle.Measure(new System.Drawing.SizeF(60f, 12f));
        _resizeHandle.Measure(new System.Drawing.SizeF(18f, 18f));
        DesiredSize = availableSize;
    }

    public override void Arrange(System.Drawing.RectangleF finalRect)
    {
        Bounds = finalRect;
        // Storing the arranged size means the next resize delta starts from the clamped value, not
        // from the raw request.
        WindowSize = finalRect.Size;
        _conversationPanel.Arrange(new System.Drawing.RectangleF(0f, 0f, finalRect.Width, finalRect.Height));
        // The pill width is the window width minus 32, kept between 36 and 60. For example, width
        // 80 gives 48 and width 240 gives 60, and the pill is then centred horizontally.
        var dragWidth = Math.Min(60f, Math.Max(36f, finalRect.Width - 32f));
        _dragHandle.Arrange(new System.Drawing.RectangleF(
            (finalRect.Width - dragWidth) * 0.5f,
            8f,
            dragWidth,
            12f));
        _resizeHandle.Arrange(new System.Drawing.RectangleF(
            finalRect.Width - 18f,
            finalRect.Height - 18f,
            18f,
            18f));
    }

    public override void Dispose()
    {
        ChatSession.Dispose();
        base.Dispose();
    }
}
