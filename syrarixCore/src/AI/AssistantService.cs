/*
 * Builds one assistant facade over a text chat runtime and a live voice runtime. Both runtimes
 * share a single knowledge broker and a single conversation context object. A site insight service
 * produces insights through the chat runtime's completion method. Its change events, and the live
 * runtime's session, audio-level and transcription events, are re-raised as this class's own
 * events. After Dispose, every public method except StopSpeaking throws ObjectDisposedException.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Core.AI
{
    public sealed class AssistantService : IAIService, IDisposable
    {
        private readonly ChatRuntime _chatRuntime;
        private readonly LiveRuntime _liveRuntime;
        private readonly SiteInsightService _siteInsightService;
        private bool _disposed;

        public AssistantService(
            IAssistantDocsProvider docsProvider,
            IAssistantStateProvider stateProvider,
            IAssistantFunctionExecutor functionExecutor,
            AssistantServiceOptions options)
        {
            // The insights callback is a lambda, so SiteInsights is read only when the broker asks
            // for it. The broker is built before _siteInsightService is assigned, so an eager read
            // here would dereference a null field.
            var knowledgeBroker = new AssistantKnowledgeBroker(
                docsProvider,
                stateProvider,
                functionExecutor,
                getSiteInsights: () => SiteInsights);
            // Passing this one instance to both runtimes is what ties chat and live sessions to
            // the same conversation state.
            var conversationContext = new AssistantConversationContext();
            _chatRuntime = new ChatRuntime(knowledgeBroker, options, conversationContext);
            _liveRuntime = new LiveRuntime(knowledgeBroker, options, conversationContext);
            // The insight service takes the chat runtime's completion method, so it has to be
            // created after _chatRuntime.
            _siteInsightService = new SiteInsightService(stateProvider, _chatRuntime.GetCompletionAsync);
            _siteInsightService.SiteInsightsChanged += HandleSiteInsightsChanged;

            // Each forwarder reads the public event when it is raised, not when it is subscribed.
            // Handlers added after construction still receive notifications, and with no
            // subscribers the null-conditional call does nothing.
            _liveRuntime.LiveSessionStateChanged += (isActive) => LiveSessionStateChanged?.Invoke(isActive);
            _liveRuntime.AudioOutputLevel += (level) => OnAudioOutputLevel?.Invoke(level);
            _liveRuntime.Transcription += (text, isUser) => OnTranscription?.Invoke(text, isUser);
        }

        public SiteInsightsSnapshot SiteInsights => _siteInsightService.CurrentInsights;

        public event Action<SiteInsightsSnapshot>? SiteInsightsChanged;

        public event Action<bool>? LiveSessionStateChanged;
        public event Action<float>? OnAudioOutputLevel;
        public event Action<string, bool>? OnTranscription; // text, isUser

        public bool IsLiveSessionActive => _liveRuntime.IsLiveSessionActive;

        public IAIChatSession CreateChatSession()
        {
            ThrowIfDisposed();
            return _chatRuntime.CreateSession();
        }

        public Task<string> GetCompletionAsync(string prompt, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            return _chatRuntime.GetCompletionAsync(prompt, cancellationToken);
        }

        public Task StartLiveSessionAsync(bool enableTranscription = true)
        {
            ThrowIfDisposed();
            return _liveRuntime.StartLiveSessionAsync(enableTranscription);
        }

        public Task StopLiveSessionAsync()
        {
            ThrowIfDisposed();
            return _liveRuntime.StopLiveSessionAsync();
        }

        public Task SendAudioInputAsync(byte[] pcmData)
        {
            ThrowIfDisposed();
            return _liveRuntime.SendAudioInputAsync(pcmData);
        }

        public Task SignalAudioInputEndAsync()
        {
            ThrowIfDisposed();
            return _liveRuntime.SignalAudioInputEndAsync();
        }

        /// <summary>
        /// Unlike the other members, this becomes a silent no-op after disposal instead of
        /// throwing.
        /// </summary>
        public void StopSpeaking()
        {
            if (_disposed)
                return;

            _liveRuntime.StopSpeaking();
        }

        /// <summary>
        /// The flag is set first, so a repeated call returns at once. The insights handler is
        /// detached before the insight service is disposed, so nothing more is forwarded from it.
        /// The live runtime is disposed last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _siteInsightService.SiteInsightsChanged -= HandleSiteInsightsChanged;
            _siteInsightService.Dispose();
            _liveRuntime.Dispose();
        }

        private void HandleSiteInsightsChanged(SiteInsightsSnapshot snapshot)
        {
            SiteInsightsChanged?.Invoke(snapshot);
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }
    }

    public sealed class AssistantServiceOptions
    {
        /// <summary>
        /// When set, Dispatch hands every action to this delegate; when null, actions run inline.
        /// </summary>
        public Action<Action>? Dispatcher { get; init; }

        public Action? UserTextPromptReceived { get; init; }

        public Action<AiTokenUsageEvent>? TokenUsageReceived { get; init; }

        public IAssistantInteractionLogger? InteractionLogger { get; init; }

        /// <summary>
        /// The model service that text (HTTP) and live voice (WebSocket on the same host) talk to.
        /// </summary>
        public Uri ServiceAddress { get; init; } = new("https://generativelanguage.googleapis.com");

        public string VoiceName { get; init; } = "Algenib";

        public string ChatThinkingLevel { get; init; } = "low";

        public int AudioLatencyMs { get; init; } = 150;

        public Func<AiTextPurpose, bool, CancellationToken, Task<GeminiTextAccessToken>>? TextAccessTokenProvider { get; init; }

        public Func<bool, CancellationToken, Task<GeminiLiveAccessToken>>? LiveAccessTokenProvider { get; init; }

        /// <summary>
        /// A null action throws before either path is taken. Otherwise the action goes through
        /// Dispatcher if one is configured, or is invoked synchronously on the caller's thread.
        /// </summary>
        public void Dispatch(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);

            if (Dispatcher != null)
            {
                Dispatcher(action);
                return;
            }

            action();
        }
    }
}
