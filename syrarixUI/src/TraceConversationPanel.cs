/*
 * Shows a conversation as a column of tinted message cards in a scrollable area, with a text
 * composer pinned beneath it. AddMessage builds a row, card and text block for each message, keeps
 * them in a list so theme changes can recolor them, and asks for a layout that scrolls to the
 * newest message. Measure sizes the composer first and gives the scroll area whatever height is
 * left; Arrange repeats the same split and uses up the pending scroll request. Enter without Shift
 * submits the trimmed text through MessageSubmitted and Escape clears the composer, while mouse
 * activity on most parts raises InteractionStarted.
 */
using syrarix.UI.Controls;
using syrarix.UI.Core;
using SkiaSharp;
using System.Drawing;

namespace syrarix.UI;

/// <summary>
/// A chat-style panel: a nested scroll panel holds the message cards, and a composer text box sits below it.
/// </summary>
internal sealed class TraceConversationPanel : Panel
{
    private readonly Panel _scrollContainer;
    private readonly StackPanel _messageStack;
    /// <summary>
    /// Keeps every added message so RefreshTheme can recompute colors that depend on the current
    /// theme.
    /// </summary>
    private readonly List<TraceConversationEntry> _entries = [];
    private readonly Panel _composerPanel;
    private readonly TextBox _composerTextBox;
    /// <summary>
    /// Set by RequestConversationLayout and cleared by the next Arrange, so each request scrolls to
    /// the bottom once.
    /// </summary>
    private bool _scrollToBottom;

    public TraceConversationPanel()
    {
        CornerRadius = 12;
        Padding = new Padding(10);
        EnableDropShadow = true;
        ShadowSigmaX = 4;
        ShadowSigmaY = 4;
        ShadowDy = 1;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        _messageStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            Padding = new Padding(0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _scrollContainer = new Panel
        {
            IsScrollable = true,
            BackgroundColor = SKColors.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            AutoHideScrollbar = false
        };
        _scrollContainer.AddChild(_messageStack);
        AddChild(_scrollContainer);
        _composerTextBox = new TextBox
        {
            Placeholder = "Type a question, Enter to send",
            Font = LabelFont.RegularPopup,
            MaxVisibleLines = 5,
            FixedHeight = null,
            Padding = new Padding(10, 10, 5, 4),
            LineHeightMultiplier = 1.2f,
            ShowPlaceholderWhileEditing = true,
            CenterContentVertically = false,
            VerticalAlignment = VerticalAlignment.Top
        };
        _composerTextBox.KeyDown += HandleComposerKeyDown;
        // Mouse events on the text box, the composer panel, the scroll area, each card and each
        // text block all raise InteractionStarted.
        _composerTextBox.MouseDown.Subscribe(_ => InteractionStarted?.Invoke());

        _composerPanel = new Panel
        {
            CornerRadius = 10,
            Padding = new Padding(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A click on the composer panel's padding, outside the text box, still starts editing.
        _composerPanel.MouseDown.Subscribe(_ =>
        {
            InteractionStarted?.Invoke();
            _composerTextBox.StartEditing();
        });
        _composerPanel.AddChild(_composerTextBox);
        AddChild(_composerPanel);
        _scrollContainer.MouseDown.Subscribe(_ => InteractionStarted?.Invoke());
        _scrollContainer.MouseWheel.Subscribe(_ => InteractionStarted?.Invoke());

        // Subscribed for the panel's lifetime and removed again in Dispose.
        StyleManager.ColorChanged += HandleThemeChanged;
        RefreshTheme();
    }

    public event Action<string>? MessageSubmitted;
    public event Action? ComposerCanceled;
    public event Action? InteractionStarted;

    public SKColor UserAccent { get; set; } = new(0xF5, 0x78, 0x2C);
    public SKColor AgentAccent { get; set; } = new(0x28, 0x96, 0xDC);
    public float TopInset { get; set; }
    public float MinConversationHeight { get; set; } = 180f;

    public void RefreshTheme()
    {
        BackgroundColor = StyleManager.GetColor(ColorKey.Panel).WithAlpha(238);
        ShadowColor = StyleManager.GetColor(ColorKey.PopupShadow);
        _composerPanel.BackgroundColor = StyleManager.GetColor(ColorKey.InputFill).WithAlpha(245);
        _composerTextBox.OverrideTextColor = StyleManager.GetColor(ColorKey.InputText);
		// Card colors are blended from the theme's dark-mode flag and panel color, so they are
		// rebuilt here rather than kept from AddMessage; this also applies any new UserAccent or
		// AgentAccent.
		foreach (TraceConversationEntry entry in _entries)
		{
			SKColor accent = entry.Participant == TraceParticipant.User ? UserAccent : AgentAccent;
			entry.Card.BackgroundColor = CreatePostItColor(accent);
			entry.Card.ShadowColor = accent.WithAlpha(80);
			entry.Text.OverrideTextColor = entry.Participant == TraceParticipant.User ? UserAccent : AgentAccent;
			entry.Text.MarkDirty();
		}
        MarkDirty();
    }

    public TextBlock AddMessage(string text, TraceParticipant participant)
    {
        SKColor accent = participant == TraceParticipant.User ? UserAccent : AgentAccent;
		TextBlock textBlock = new(text)
		{
			Font = LabelFont.RegularPopup,
			OverrideTextColor = accent,
			LineHeightMultiplier = 1.25f
		};
        textBlock.MouseDown.Subscribe(_ => InteractionStarted?.Invoke());

		StackPanel card = new()
		{
			Padding = new Padding(12, 10),
			CornerRadius = 12,
			BackgroundColor = CreatePostItColor(accent),
			EnableDropShadow = true,
			ShadowColor = accent.WithAlpha(80),
			ShadowSigmaX = 4,
			ShadowSigmaY = 4,
			ShadowDy = 1,
			HorizontalAlignment = participant == TraceParticipant.User
				? HorizontalAlignment.Right
				: HorizontalAlignment.Left
		};
        card.MouseDown.Subscribe(_ => InteractionStarted?.Invoke());
		card.AddChild(textBlock);

        // User rows get a 40-unit gap on the left and agent rows on the right, so the two sides
        // stay visually apart even when the cards are wide.
        StackPanel row = new()
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = participant == TraceParticipant.User ? new Padding(40, 0, 8, 0) : new Padding(8, 0, 40, 0),
            BackgroundColor = SKColors.Transparent
        };
		row.AddChild(card);

		_entries.Add(new TraceConversationEntry
		{
			Participant = participant,
			Row = row,
			Card = card,
			Text = textBlock
		});
        _messageStack.AddChild(row);
        // Marks the view to scroll to the bottom on the next Arrange, so the new message is shown.
        RequestConversationLayout();
        // Returns the text block so the caller can update the message text after it is added.
        return textBlock;
    }

    public void FocusComposer()
    {
        // Also scrolls the conversation to its newest message when the composer takes focus.
        RequestConversationLayout();
        _composerTextBox.StartEditing();
    }

    public void RequestConversationLayout()
    {
        _scrollToBottom = true;
        NeedsLayout?.Invoke();
		MarkDirty();
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        float availableWidth = Math.Max(0f, availableSize.Width);
        // An unbounded or non-positive height falls back to MinConversationHeight, for example 180
        // when the panel sits in an infinitely tall parent.
        float availableHeight = float.IsInfinity(availableSize.Height) || availableSize.Height <= 0f
            ? MinConversationHeight
            : availableSize.Height;
        Padding shadow = this.GetShadowPadding();
        float innerWidth = Math.Max(0f, availableWidth - shadow.Left - shadow.Right - Padding.Left - Padding.Right);
        float innerHeight = Math.Max(0f, availableHeight - shadow.Top - shadow.Bottom - Padding.Top - Padding.Bottom);

        // Keeps the text box's current size but moves it to the origin before measuring.
        _composerTextBox.Bounds = new RectangleF(0, 0, _composerTextBox.Bounds.Width, _composerTextBox.Bounds.Height);
        // The text box is given the composer's inner width so its text wraps inside the rounded
        // panel. It is then measured with unbounded height, so its own content sets the composer
        // height.
        _composerTextBox.FixedWidth = Math.Max(0f, innerWidth - _composerPanel.Padding.Left - _composerPanel.Padding.Right);
        _composerTextBox.Measure(new SizeF(_composerTextBox.FixedWidth.Value, float.PositiveInfinity));
        float composerHeight = _composerTextBox.DesiredSize.Height +
                               _composerPanel.Padding.Top +
                               _composerPanel.Padding.Bottom;
        _composerPanel.FixedHeight = composerHeight;
        _composerPanel.Measure(new SizeF(innerWidth, composerHeight));

        _messageStack.FixedWidth = innerWidth;
        _messageStack.Padding = new Padding(0, 0, 0, 4);
        // Whatever height the composer and an 8-unit gap leave goes to the messages, after
        // TopInset; for example 400 inner height, no inset and a 40-unit composer leave 352 for
        // scrolling.
        float scrollHeight = Math.Max(0f, innerHeight - TopInset - composerHeight - 8f);
        _scrollContainer.Measure(new SizeF(innerWidth, scrollHeight));
        // Never reports less than MinConversationHeight, even when the given height is smaller.
        DesiredSize = new SizeF(availableWidth, Math.Max(MinConversationHeight, availableHeight));
    }

    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;
        Padding shadow = this.GetShadowPadding();
        float innerX = Padding.Left;
        float innerY = Padding.Top;
        float innerWidth = Math.Max(0f, finalRect.Width - shadow.Left - shadow.Right - Padding.Left - Padding.Right);
        float innerHeight = Math.Max(0f, finalRect.Height - shadow.Top - shadow.Bottom - Padding.Top - Padding.Bottom);

        // Reads the height that Measure fixed, so Measure must run before Arrange for the two
        // splits to agree.
        float composerHeight = _composerPanel.FixedHeight ?? _composerPanel.DesiredSize.Height;
        float scrollHeight = Math.Max(0f, innerHeight - TopInset - composerHeight - 8f);
        float scrollY = innerY + TopInset;
        // The composer starts just below the scroll area plus the same 8-unit gap that Measure
        // reserved.
        float composerY = scrollY + scrollHeight + 8f;
        _scrollContainer.Arrange(new RectangleF(innerX, scrollY, innerWidth, scrollHeight));
        _composerPanel.Arrange(new RectangleF(innerX, composerY, innerWidth, composerHeight));
        _composerTextBox.Arrange(new RectangleF(
            _composerPanel.Padding.Left,
            _composerPanel.Padding.Top,
            Math.Max(0f, _composerPanel.Bounds.Width - _composerPanel.Padding.Left - _composerPanel.Padding.Right),
            Math.Max(
                _composerTextBox.DesiredSize.Height,
                _composerPanel.Bounds.Height - _composerPanel.Padding.Top - _composerPanel.Padding.Bottom)));

        if (_scrollToBottom)
        {
            // When the messages are shorter than the visible area, this is negative and the offset
            // is clamped to 0.
            float maxOffset = _messageStack.DesiredSize.Height - _scrollContainer.Bounds.Height;
            _scrollContainer.VerticalScrollOffset = Math.Max(0, maxOffset);
            _scrollToBottom = false;
        }
    }

    public override void Dispose()
    {
        StyleManager.ColorChanged -= HandleThemeChanged;
        base.Dispose();
    }

    private void HandleThemeChanged(ColorKey _) => RefreshTheme();

    private void HandleComposerKeyDown(object? sender, KeyEvent e)
    {
        // Shift+Enter is left unhandled and stays with the text box.
        if (e.Key == ControlKey.Enter && !e.Shift)
        {
            e.Handled = true;
            SubmitComposer();
            return;
        }

        if (e.Key == ControlKey.Escape)
        {
            e.Handled = true;
            // Escape discards the draft, leaves edit mode if active, and then tells listeners the
            // composer was canceled.
            _composerTextBox.Text = string.Empty;
            if (_composerTextBox.IsEditing)
            {
                _composerTextBox.EndEditing();
            }

            ComposerCanceled?.Invoke();
        }
    }

    private void SubmitComposer()
    {
        string text = _composerTextBox.Text.Trim();
        // Empty or whitespace-only drafts are ignored and the box keeps its content.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The box is cleared before the event is raised, so handlers see an empty composer.
        // Editing then restarts so the next message can be typed right away.
        _composerTextBox.Text = string.Empty;
        MessageSubmitted?.Invoke(text);
        _composerTextBox.StartEditing();
    }

    private static SKColor CreatePostItColor(SKColor accent)
    {
		bool isDarkMode = StyleManager.CurrentTheme.IsDarkMode;
		SKColor paper = isDarkMode ? StyleManager.GetColor(ColorKey.Panel) : new SKColor(255, 250, 240);
		// The paper dominates the blend. In light mode the default user accent (245,120,44) over
		// (255,250,240) at 0.82 gives (253,226,204), because the byte casts truncate, and then
		// alpha 236.
		float accentWeight = isDarkMode ? 0.78f : 0.82f;
        SKColor tinted = Blend(accent, paper, accentWeight);
        return tinted.WithAlpha(236);
    }

    /// <summary>
    /// Linear blend per channel in which toWeight is the share of the second color; the result is
    /// always opaque.
    /// </summary>
    private static SKColor Blend(SKColor from, SKColor to, float toWeight)
    {
        float fromWeight = 1f - toWeight;
        return new SKColor(
            (byte)(from.Red * fromWeight + to.Red * toWeight),
            (byte)(from.Green * fromWeight + to.Green * toWeight),
            (byte)(from.Blue * fromWeight + to.Blue * toWeight),
            255);
    }

}

/// <summary>
/// Groups a message's participant with its row, card and text block, so re-theming can reach each
/// control directly.
/// </summary>
internal sealed class TraceConversationEntry
{
	public required TraceParticipant Participant { get; init; }
	public required StackPanel Row { get; init; }
	public required StackPanel Card { get; init; }
	public required TextBlock Text { get; init; }
}
