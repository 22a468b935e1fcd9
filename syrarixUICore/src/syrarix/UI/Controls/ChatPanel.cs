using SkiaSharp;
using syrarix.UI.Core;
using syrarix.UI.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Reactive;
using System.Reactive.Linq;
using syrarix.Data.Interfaces;

namespace syrarix.UI.Controls
{
    /// <summary>
    /// A chat panel with a message list and a floating input field.
    /// </summary>
    public class ChatPanel : Panel
    {
        private readonly IAIService _aiService;
        private readonly IAIChatSession _chatSession;
        
        // Custom scroll container
        private readonly Panel _scrollContainer;
        private readonly StackPanel _messageStack;
        
        // Floating input container
        private readonly Panel _inputContainer;
        private readonly TextBox _inputBox;
        private readonly Button _sendButton;
        private readonly Button _micButton;
        private readonly Icon _micIcon;
        private readonly LiveVoiceController _voiceController;
        private readonly SynchronizationContext? _uiContext;

        private bool _scrollToBottom = false;
        private ChatBubble? _activeSystemBubble;
        private ChatBubble? _streamingBubble;
        private StringBuilder? _streamingText;
        private ChatBubble? _liveBubble;
        private StringBuilder? _liveText;
        private bool _liveIsUser;
        
        private bool IsLiveVoiceMode => _voiceController.IsRunningOrStarting;
        public MicrophoneService? MicrophoneService => _voiceController.MicrophoneService;

        public float MinHeight { get; set; } = 300f;

        public ChatPanel(IAIService aiService)
        {
            _aiService = aiService;
            _chatSession = aiService.CreateChatSession();
            
            // Capture the UI SynchronizationContext so callbacks arriving
            // on a background thread can be marshaled back to the UI thread
            _uiContext = SynchronizationContext.Current;
            
            // Base ChatPanel styling
            BackgroundColor = SKColors.White.WithAlpha(75); // Semi-transparent background
            CornerRadius = 6f;

            // 1. Setup Message List
            _messageStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                Padding = new Padding(5),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            _scrollContainer = new Panel
            {
                IsScrollable = true,
                BackgroundColor = SKColors.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            _scrollContainer.AddChild(_messageStack);
            
            AddChild(_scrollContainer);

            // 2. Setup Floating Input Field
            // Match styling with text message bubbles
            _inputContainer = new Panel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOn),
                Padding = new Padding(10, 3, 10, 3),
                CornerRadius = 6f,
                // Lightweight shadow (same as message bubbles)
                EnableDropShadow = true,
                ShadowDy = 1
            };

            _inputBox = new TextBox
            {
                Placeholder = "Type a message...",
                Color = ColorKey.Text,
                Padding = new Padding(2, 4, 5, 4),
                VerticalAlignment = VerticalAlignment.Top,
                MaxVisibleLines = 5
            };

            // Hook Enter key
            _inputBox.KeyDown += (s, e) => {
                // Shift+Enter is passed on to the text box, so it can insert a newline.
                if (e.Key == ControlKey.Enter && !e.Shift) {
                    OnSendTriggered();
                    e.Handled = true;
                }
            };

            var sendSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 19V5M5 12l7-7 7 7\"/></svg>";
            var sendIcon = new Icon(sendSvg) 
            { 
                TintColor = SKColors.White 
            };
            
            _sendButton = new Button(sendIcon)
            {
                OffColor = new SKColor(255, 120, 215),
                OnColor = new SKColor(0, 100, 190),
                FixedWidth = 24,
                FixedHeight = 24,
                CornerRadius = 6,
                Padding = new Padding(4)
            };
            _sendButton.Clicked.Subscribe(_ => OnSendTriggered());

            _micIcon = new Icon(MicSvg)
            {
                TintColor = SKColors.White
            };

            _micButton = new Button(_micIcon)
            {
                OffColor = new SKColor(160, 160, 160),
                OnColor = new SKColor(220, 50, 50),
                FixedWidth = 24,
                FixedHeight = 24,
                CornerRadius = 6,
                Padding = new Padding(4)
            };
            _micButton.Clicked.Subscribe(_ => ToggleRecording());

            _voiceController = new LiveVoiceController(aiService, true);
            
            _inputContainer.AddChild(_inputBox);
            _inputContainer.AddChild(_micButton);
            _inputContainer.AddChild(_sendButton);
            AddChild(_inputContainer);

            // Hook AI events
            _chatSession.OnAiResponse += HandleAiResponse;
            _chatSession.OnSystemStatus += HandleSystemStatus;
            _chatSession.OnAiResponseChunk += HandleAiResponseChunk;
            _chatSession.OnResponseComplete += HandleResponseComplete;

            // Hook audio visualisation event
            _aiService.OnAudioOutputLevel += HandleAudioOutputLevel;

            // Hook live voice transcription events
            _aiService.OnTranscription += HandleTranscription;
            _voiceController.StateChanged += HandleLiveVoiceStateChanged;
        }

        private async void ToggleRecording()
        {
            // Clearing the references keeps text from before the toggle from being appended to by
            // the new session.
            ResetBubbleState();

            if (IsLiveVoiceMode)
            {
                await _voiceController.StopAsync();
            }
            else
            {
                await _voiceController.StartAsync();
            }
        }

        private void ResetBubbleState()
        {
            _liveBubble = null;
            _liveText = null;
            _streamingBubble = null;
            _streamingText = null;
            _activeSystemBubble = null;
        }

        // --- Live Voice Transcription Handler (Thread-Safe) ---

        private void HandleTranscription(string text, bool isUser)
        {
            // Transcriptions that arrive outside live voice mode are dropped and never reach the
            // chat.
            if (!IsLiveVoiceMode) return;

            // Marshal to UI thread — this event fires from the receive thread
            InvokeOnUiThread(() =>
            {
                // The mode is checked again on the UI thread because live voice may have stopped
                // between posting and running this.
                if (!IsLiveVoiceMode) return;

                // If sender changed (User→AI or AI→User), start a new bubble
                if (_liveBubble == null || _liveIsUser != isUser) 
                {
                    // _liveBubble is cleared before AddMessage so it never points at the old
                    // bubble while the new one is being added.
                    _liveBubble = null; // Clear so AddMessage doesn't update lastBubble
                    _liveText = new StringBuilder();
                    _liveIsUser = isUser;
                    _liveBubble = AddMessage("", isUser);
                }

                _liveText!.Append(text);
                _liveBubble.UpdateText(_liveText.ToString());

                _scrollToBottom = true;
                MarkDirty();
            });
        }

        // --- Streaming Chunk Handler ---

        private void HandleAiResponseChunk(string chunk)
        {
            // If there's no streaming bubble yet, create one
            if (_streamingBubble == null) 
            {
                // A status bubble that is showing becomes the reply bubble, so the first chunk
                // replaces the status text instead of adding a second bubble.
                if (_activeSystemBubble != null) 
                {
                    _streamingBubble = _activeSystemBubble;
                    _activeSystemBubble = null;
                    _streamingText = new StringBuilder();
                }
                else 
                {
                    _streamingText = new StringBuilder();
                    _streamingBubble = AddMessage("", false);
                }
            }

            // The accumulated text is re-rendered in full on every chunk, so the cost grows with
            // reply length.
            _streamingText!.Append(chunk);
            _streamingBubble.UpdateText(_streamingText.ToString());

            _scrollToBottom = true;
            MarkDirty();
        }

        private void HandleAiResponse(string message)
        {
            if (_streamingBubble != null) 
            {
                // The stream already updated the text live. 
                // Just finalize it by leaving it as is, or fall back to full text if stream was empty.
                if (_streamingText == null || string.IsNullOrWhiteSpace(_streamingText.ToString())) 
                {
                    _streamingBubble.UpdateText(message);
                }
                _streamingBubble = null;
                _streamingText = null;
                
                _scrollToBottom = true;
                MarkDirty();
            }
            else if (_activeSystemBubble != null) 
            {
                // With no stream, the final reply overwrites the pending status bubble rather than
                // adding a new bubble below it.
                _activeSystemBubble.UpdateText(message);
                _activeSystemBubble = null;
                _scrollToBottom = true;
                MarkDirty();
            }
            else 
            {
                // Add a standalone AI bubble
                AddMessage(message, false);
            }
        }

        /// <summary>
        /// Called when a full response (including follow-up function call rounds) is complete.
        /// Resets all streaming bubble state so the next response starts a fresh bubble.
        /// </summary>
        private void HandleResponseComplete()
        {
            // Flushes the last text into the bubble, then drops the references. A later chunk then
            // opens a new bubble even if more rounds follow.
            if (_streamingBubble != null && _streamingText != null)
            {
                _streamingBubble.UpdateText(_streamingText.ToString());
            }
            _streamingBubble = null;
            _streamingText = null;

            // Reset live voice bubble so the next AI response starts a fresh one
            if (IsLiveVoiceMode)
            {
                // Ending the live reference here makes the next AI transcription open a fresh
                // bubble even when the speaker did not change.
                _liveBubble = null;
                _liveText = null;
            }
        }

        // --- Audio Visualisation Handler ---

        private void HandleAudioOutputLevel(float level)
        {
            if (!IsLiveVoiceMode) return;

            // Scale level 0..1 -> visible lightness range for the mic button
            float normalised = Math.Clamp(level * 3f, 0f, 1f);
            // Each channel stays in byte range because normalised is at most 1: 30+120=150,
            // 180+75=255, 120+100=220. At level 0 these match the idle live colour set in
            // UpdateMicButtonState.
            byte r = (byte)(30 + (int)(normalised * 120));
            byte g = (byte)(180 + (int)(normalised * 75));
            byte b = (byte)(120 + (int)(normalised * 100));
            _micButton.OffColor = new SKColor(r, g, b);
            MarkDirty();
        }

        private void HandleSystemStatus(string message)
        {
            // We only want one status bubble, unless real messages intervene.
            // If we have an active system bubble, update it.
            
            if (_streamingBubble != null) 
            {
                // If we are in the middle of streaming a reply, a system status shouldn't hijack it.
                // Just let it finish.
                _streamingBubble = null;
                _streamingText = null;
            }

            // Null status messages are shown as an empty bubble rather than passed on as null.
            string displayMessage = message ?? "";
            
            if (_activeSystemBubble != null)
            {
                _activeSystemBubble.UpdateText(displayMessage);
                _scrollToBottom = true;
                MarkDirty();
            }
            else
            {
                _activeSystemBubble = AddMessage(displayMessage, false);
            }
        }

        public ChatBubble AddMessage(string text, bool isUser)
        {
            var bubble = new ChatBubble(text, isUser);
            _messageStack.AddChild(bubble);
            RequestChatRefresh(needsLayout: true);
            return bubble;
        }

        private void RequestChatRefresh(bool needsLayout)
        {
            _scrollToBottom = true;

            if (needsLayout) {
                NeedsLayout?.Invoke();
            }

            MarkDirty();
            NeedsRedraw?.Invoke();
        }

        private void OnSendTriggered()
        {
            string userText = _inputBox.Text;
            // Keep periods and simple punctuation. Only ignore empty or placeholder-equivalent
            if (string.IsNullOrWhiteSpace(userText) || userText == "Type a message...") return;

            // The user's message must come after any open reply or status, so every open bubble
            // reference is dropped before it is added.
            ResetBubbleState();

            AddMessage(userText, true);
            
            // The call runs without being awaited so the UI thread stays responsive. Replies
            // arrive later through the session events, not through this call.
            AsyncTaskHelper.FireAndForget(() => _chatSession.ChatAsync(userText),
                nameof(ChatPanel) + "." + nameof(IAIChatSession.ChatAsync));
            
            // The box is cleared after the send is started. userText already holds the captured
            // copy.
            _inputBox.Text = "";
            _inputBox.StartEditing(selectAll: true); // Keep editing
        }

        // --- Live Voice Mode ---

        private void UpdateMicButtonState()
        {
            if (IsLiveVoiceMode)
            {
                _micIcon.SvgContent = SpeakerSvg;
                _micButton.OffColor = new SKColor(30, 180, 120);
            }
            else
            {
                _micIcon.SvgContent = MicSvg;
                _micButton.OffColor = new SKColor(160, 160, 160);
            }
            MarkDirty();
        }

        private void HandleLiveVoiceStateChanged(LiveVoiceState state)
        {
            InvokeOnUiThread(() =>
            {
                if (state == LiveVoiceState.Idle)
                {
                    _liveBubble = null;
                    _liveText = null;
                }

                UpdateMicButtonState();
            });
        }

        /// <summary>
        /// Marshal an action to the UI thread. Used by callbacks that
        /// fire on background threads.
        /// If no SynchronizationContext was captured (constructed off-UI), runs inline.
        /// </summary>
        private void InvokeOnUiThread(Action action)
        {
            if (_uiContext != null) 
            {
                // Post queues the action asynchronously, so state may change before it runs.
                // Handlers re-check any mode they depend on.
                _uiContext.Post(_ => action(), null);
            }
            else 
            {
                action();
            }
        }

        // --- Ambient Typing Handler ---
        
        public override bool TryHandleAmbientTextInput(string text)
        {
            if (!Visible || string.IsNullOrEmpty(text)) {
                return false;
            }

            // Do not swallow navigation or control keys through the ambient text path.
            foreach (char c in text) {
                if (char.IsControl(c)) {
                    return false;
                }
            }

            FocusInputForAmbientTyping();
            _inputBox.TextInput.OnNext(text);
            return true;
        }

        public override bool TryHandleAmbientKeyDown(KeyEvent e)
        {
            if (!Visible || !ShouldFocusInputForAmbientKey(e)) {
                return false;
            }

            FocusInputForAmbientTyping();
            ((Control)_inputBox).KeyDown.OnNext(e);
            return true;
        }

        private void FocusInputForAmbientTyping()
        {
            // replaceText is false so ambient typing adds to any draft already in the box.
            _inputBox.StartEditing(selectAll: false);
            RequestChatRefresh(needsLayout: false);
        }

        private static bool ShouldFocusInputForAmbientKey(KeyEvent e)
        {
            if (e.Alt) {
                return false;
            }

            // Ctrl+V is the only Control chord claimed, so pasting goes straight into the box.
            // Other shortcuts are left to the rest of the UI.
            if (e.Control) {
                return e.Key == ControlKey.V;
            }

            return e.Key switch
            {
                ControlKey.Enter => true,
                ControlKey.Backspace => true,
                ControlKey.Delete => true,
                ControlKey.ArrowLeft => true,
                ControlKey.ArrowRight => true,
                ControlKey.Home => true,
                ControlKey.End => true,
                _ => false
            };
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // Child positions are reset to the origin while their size is kept, ahead of
            // measuring. Arrange sets the real positions later.
            _inputBox.Bounds = new RectangleF(0, 0, _inputBox.Bounds.Width, _inputBox.Bounds.Height);
            _micButton.Bounds = new RectangleF(0, 0, _micButton.Bounds.Width, _micButton.Bounds.Height);
            _sendButton.Bounds = new RectangleF(0, 0, _sendButton.Bounds.Width, _sendButton.Bounds.Height);

            // Measure input container to get height for padding
            _inputContainer.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));
            float inputH = _inputContainer.DesiredSize.Height;
            // An unbounded or non-positive height falls back to MinHeight so the scroll area never
            // gets an infinite measure.
            float totalH = float.IsInfinity(availableSize.Height) || availableSize.Height <= 0 ? MinHeight : availableSize.Height;

            // The message stack should take the full available width its parent allows. 
            // We set the padding to push the messages up so the bottom one is always above the input box.
            _messageStack.FixedWidth = availableSize.Width;
            // The bottom padding equals the input height plus 10. The last bubble can then scroll
            // clear of the floating input, which overlaps the list.
            _messageStack.Padding = new Padding(5, 5, 5, inputH + 10);
            
            _scrollContainer.Measure(new SizeF(availableSize.Width, totalH));
            
            // The ChatPanel itself should honestly just take the size it's given all the way down
            // but to support the MinHeight requirement in a design flexibility scenario:
            DesiredSize = new SizeF(availableSize.Width, MinHeight);
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;

            // Arrange the input container at the bottom
            Padding shadowPadding = _inputContainer.GetShadowPadding();
            float inputH = _inputContainer.DesiredSize.Height;
            float inputY = finalRect.Height - inputH;
            var inputRect = new RectangleF(0, inputY, finalRect.Width, inputH);
            _inputContainer.Arrange(inputRect);

            // Shadow padding is removed from the usable width so the buttons stay inside the
            // visible container rather than the shadow margin.
            float inputW = inputRect.Width - shadowPadding.Left - shadowPadding.Right;

            // Layout input elements
            float rightPadding = _inputContainer.Padding.Left; // apply symmetrical horizontal padding
            float micW = _micButton.DesiredSize.Width;
            float micH = _micButton.DesiredSize.Height;
            float sendW = _sendButton.DesiredSize.Width;
            float sendH = _sendButton.DesiredSize.Height;
            float inputBoxH = _inputBox.DesiredSize.Height;
            float spacing = 6f; // Gap between the mic and send buttons
            
            float rightAnchoredWidth = micW + spacing + sendW + rightPadding;
            // The input box takes whatever is left after both buttons and padding on each side.
            // Math.Max below keeps a narrow panel from giving it a negative width.
            float maxAllowedWidth = inputW - rightAnchoredWidth - rightPadding;

            // Allocate the input box first
            _inputBox.Arrange(new RectangleF(rightPadding, _inputContainer.Padding.Top, Math.Max(0, maxAllowedWidth), inputBoxH));

            // buttonY is the bottom edge of the input box. Subtracting each button's height aligns
            // them with its bottom, so they move down as the box grows to more lines.
            float buttonY = _inputContainer.Padding.Top + inputBoxH;
            
            // Allocate MIC (mic symbol)
            float micX = inputW - micW - spacing - sendW - rightPadding;
            float micYCentered = buttonY - micH; // Bottom aligned relative to the box
            _micButton.Arrange(new RectangleF(micX, micYCentered, micW, micH));

            // Allocate SEND (arrow symbol)
            float sendX = inputW - sendW - rightPadding;
            float sendYCentered = buttonY - sendH; // Bottom aligned relative to the box
            _sendButton.Arrange(new RectangleF(sendX, sendYCentered, sendW, sendH));
            
            // Arrange scroll container (takes full area behind)
            _scrollContainer.Arrange(new RectangleF(0, 0, finalRect.Width, finalRect.Height));

            if (_scrollToBottom)
            {
               float contentHeight = _messageStack.DesiredSize.Height;
               float viewportHeight = finalRect.Height;
               // The offset is clamped at 0 so content shorter than the viewport is not scrolled.
               // The flag is cleared so the user can scroll freely until new content arrives.
               float scrollTarget = Math.Max(0, contentHeight - viewportHeight);
               _scrollContainer.VerticalScrollOffset = scrollTarget;
               _scrollToBottom = false;
            }
        }

        public override void Dispose()
        {
            if (_aiService != null)
            {
                _aiService.OnAudioOutputLevel -= HandleAudioOutputLevel;
                _aiService.OnTranscription -= HandleTranscription;
            }
            _voiceController.StateChanged -= HandleLiveVoiceStateChanged;
            // The service handlers are removed first, so no transcription or level callback
            // reaches a panel that has been disposed.
            _chatSession?.Dispose();
            _voiceController?.Dispose();
            base.Dispose();
        }

        private static readonly string MicSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"9\" y=\"1\" width=\"6\" height=\"11\" rx=\"3\"/><path d=\"M5 10a7 7 0 0 0 14 0\"/><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"/><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"/></svg>";
        private static readonly string SpeakerSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polygon points=\"11 5 6 9 2 9 2 15 6 15 11 19 11 5\"/><path d=\"M15.54 8.46a5 5 0 0 1 0 7.07\"/><path d=\"M19.07 4.93a10 10 0 0 1 0 14.14\"/></svg>";
    }
}
