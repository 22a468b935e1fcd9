/*
 * Gives the plug-in one shared assistant by wrapping a core AssistantService and wiring it to
 * Rhino. The private constructor builds a state provider and a function executor that calls back
 * into that provider. It also builds options that draw access tokens from the auth service, log
 * usage and token counts, and run dispatched work on Rhino's UI thread. Calls and events pass
 * straight through to the inner service. The exception is site insights, which are marshalled to
 * the UI thread and copied into global settings before being raised.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using syrarix.Core.AI;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Telemetry;

namespace syrarix.AI
{
    public sealed class SyrarixAIService : IAIService, IDisposable
    {
        static SyrarixAIService _instance;
        /// <summary>
        /// Created lazily on first read; later reads return the same instance.
        /// </summary>
        public static SyrarixAIService Instance => _instance ?? (_instance = new SyrarixAIService());

        readonly AssistantService _inner;
        readonly RhinoAssistantStateProvider _stateProvider;

        private SyrarixAIService()
        {
            _stateProvider = new RhinoAssistantStateProvider(SyrarixVersion.Current);
            // The executor calls back into the state provider's NotifyExternalStateChanged, which
            // ties the two together.
            var executor = new RhinoAssistantFunctionExecutor(_stateProvider.NotifyExternalStateChanged);
            var docsProvider = new DocumentationQueryService();
            var options = new AssistantServiceOptions
            {
                TextAccessTokenProvider = Data.SyrarixData.AuthService.GetAiTextAccessTokenAsync,
                LiveAccessTokenProvider = Data.SyrarixData.AuthService.GetAiLiveAccessTokenAsync,
                UserTextPromptReceived = () => UsageLogger.Instance.Log("AI_TextPrompt"),
                TokenUsageReceived = AiTokenUsageLogger.Instance.Log,
                InteractionLogger = CreateInteractionLogger(),
                Dispatcher = action => RhinoApp.InvokeOnUiThread((Action)action),
                ServiceAddress = new Uri(Constants.AssistantServiceAddress),
            };
            _inner = new AssistantService(docsProvider, _stateProvider, executor, options);
            _inner.SiteInsightsChanged += HandleSiteInsightsChanged;
            // Live session, audio level and transcription events are re-raised as they arrive,
            // with no change of thread.
            _inner.LiveSessionStateChanged += (bool isActive) =>
                LiveSessionStateChanged?.Invoke(isActive);
            _inner.OnAudioOutputLevel += (float level) =>
                OnAudioOutputLevel?.Invoke(level);
            _inner.OnTranscription += (string text, bool isUser) =>
                OnTranscription?.Invoke(text, isUser);
        }

        public SiteInsightsSnapshot SiteInsights => _inner.SiteInsights;
        public event Action<SiteInsightsSnapshot> SiteInsightsChanged;
        public event Action<bool> LiveSessionStateChanged;
        public event Action<float> OnAudioOutputLevel;
        public event Action<string, bool> OnTranscription;
        public bool IsLiveSessionActive => _inner.IsLiveSessionActive;

        public IAIChatSession CreateChatSession() => _inner.CreateChatSession();
        public Task<string> GetCompletionAsync(string prompt, CancellationToken cancellationToken = default) =>
            _inner.GetCompletionAsync(prompt, cancellationToken);
        public Task StartLiveSessionAsync(bool enableTranscription = true) =>
            _inner.StartLiveSessionAsync(enableTranscription);
        public Task StopLiveSessionAsync() => _inner.StopLiveSessionAsync();
        public Task SendAudioInputAsync(byte[] pcmData) => _inner.SendAudioInputAsync(pcmData);
        /// <summary>
        /// Each end-of-input signal is logged as one voice prompt before it is passed on.
        /// </summary>
        public Task SignalAudioInputEndAsync()
        {
            UsageLogger.Instance.Log("AI_VoicePrompt");
            return _inner.SignalAudioInputEndAsync();
        }
        public void StopSpeaking() => _inner.StopSpeaking();

        public void Dispose()
        {
            _inner.SiteInsightsChanged -= HandleSiteInsightsChanged;
            _inner.Dispose();
        }

        private static AssistantJsonlInteractionLogger CreateInteractionLogger()
        {
            // The new logger's file path is registered with AssistantTraceUploader.
            var logger = AssistantJsonlInteractionLogger.CreateLocal(SyrarixVersion.Current);
            Telemetry.AssistantTraceUploader.RegisterTraceFile(logger.FilePath);
            return logger;
        }

        void HandleSiteInsightsChanged(SiteInsightsSnapshot snapshot)
        {
            // The settings writes and the forwarded event both run inside this UI-thread callback.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                // A null or incomplete snapshot leaves the climate analog settings unchanged but
                // is still forwarded to subscribers. Settings are written first, so handlers
                // already see the new values.
                if (snapshot?.IsComplete == true)
                {
                    SyrarixData.GlobalSettings.ClimateAnalog2050 = snapshot.ClimateAnalog2050;
                    SyrarixData.GlobalSettings.ClimateAnalog2075 = snapshot.ClimateAnalog2075;
                }
                SiteInsightsChanged?.Invoke(snapshot);
            }));
        }
    }
}
