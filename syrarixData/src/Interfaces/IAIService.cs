using System;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Interface for AI communication services.
/// </summary>
public interface IAIService
{
    /// <summary>
    /// Creates a new stateful chat session that maintains conversation history.
    /// Dispose the session when done.
    /// </summary>
    IAIChatSession CreateChatSession();

    /// <summary>
    /// Gets a chat completion from the AI service.
    /// </summary>
    /// <param name="prompt">The prompt to send to the AI.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The AI's completion text.</returns>
    Task<string> GetCompletionAsync(string prompt, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts a live audio session with the AI service.
    /// </summary>
    Task StartLiveSessionAsync(bool enableTranscription = true);

    /// <summary>
    /// Stops the live audio session.
    /// </summary>
    Task StopLiveSessionAsync();

    /// <summary>
    /// Gets whether a live session is currently active.
    /// </summary>
    bool IsLiveSessionActive { get; }

    /// <summary>
    /// Event raised when the live session state changes.
    /// </summary>
    event Action<bool>? LiveSessionStateChanged;

    /// <summary>
    /// Sends PCM audio data to the AI service for the active live session.
    /// </summary>
    Task SendAudioInputAsync(byte[] pcmData);

    /// <summary>
    /// Signals the end of the user's audio input turn to the AI.
    /// </summary>
    Task SignalAudioInputEndAsync();

    /// <summary>
    /// The latest structured site insights snapshot.
    /// </summary>
    SiteInsightsSnapshot SiteInsights { get; }

    /// <summary>
    /// Event raised when the structured site insights snapshot changes.
    /// </summary>
    event Action<SiteInsightsSnapshot>? SiteInsightsChanged;

    /// <summary>
    /// Event raised with AI audio output levels.
    /// </summary>
    event Action<float>? OnAudioOutputLevel;

    /// <summary>
    /// Event raised with transcription of AI audio output (text, isFinal).
    /// </summary>
    event Action<string, bool>? OnTranscription;

    /// <summary>
    /// Stops any ongoing audio playback.
    /// </summary>
    void StopSpeaking();
}
