/*
 * Connects microphone capture to the AI service's live session. Chunks arrive through
 * HandleAudioInput and are either sent straight to the session or queued while a session is
 * starting or being restored. StartAsync, StopAsync and RecoverLiveSessionAsync all take
 * _transitionLock, so these transitions never overlap. _audioInputLock guards the recovery queue
 * that the audio callback and the flush share. If the session ends while the controller is Active,
 * reported by the service's state event or by audio arriving with no active session, a recovery
 * restarts it and replays the queued audio. If that fails, it stops capture and falls back to
 * Inactive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Data.Interfaces;

namespace syrarix.UI.Core.Services;

public sealed class LiveVoiceController : IDisposable
{
    private const bool VerboseLoggingEnabled = false;
    /// <summary>
    /// Caps the number of chunks queued during start or recovery. At 250, each new chunk evicts the
    /// oldest, so the replay keeps the most recent audio.
    /// </summary>
    private const int RecoveryAudioBufferCount = 250;

    private readonly IAIService _aiService;
    private readonly bool _enableTranscription;
    private readonly Action _startCapture;
    private readonly Action _stopCapture;
    private readonly SemaphoreSlim _transitionLock = new(1, 1);
    private readonly object _audioInputLock = new();
    private readonly Queue<byte[]> _recoveryAudioBuffers = new();

    private bool _disposed;
    /// <summary>
    /// True while a start or recovery is in progress. It makes HandleAudioInput queue audio instead
    /// of sending it, and it stops HandleAudioInput from launching a recovery.
    /// </summary>
    private volatile bool _recoveringSession;
    private volatile LiveVoiceState _state = LiveVoiceState.Inactive;

    public LiveVoiceController(IAIService aiService, bool enableTranscription)
        : this(aiService, enableTranscription, null, null)
    {
    }

    /// <summary>
    /// The capture start and stop delegates default to the MicrophoneService created here. That
    /// service exists and is disposed with the controller even when replacement delegates are
    /// passed.
    /// </summary>
    internal LiveVoiceController(
        IAIService aiService,
        bool enableTranscription,
        Action startCapture,
        Action stopCapture)
    {
        _aiService = aiService ?? throw new ArgumentNullException(nameof(aiService));
        _enableTranscription = enableTranscription;
        MicrophoneService = new MicrophoneService();
        _startCapture = startCapture ?? MicrophoneService.StartStreaming;
        _stopCapture = stopCapture ?? MicrophoneService.StopStreaming;
        _aiService.LiveSessionStateChanged += HandleLiveSessionStateChanged;
    }

    public event Action<LiveVoiceState> StateChanged;

    public MicrophoneService MicrophoneService { get; }

    public LiveVoiceState State => _state;

    public bool IsRunningOrStarting =>
        _state == LiveVoiceState.Starting || _state == LiveVoiceState.Active;

    public async Task<bool> StartAsync()
    {
        await _transitionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return false;
            }

            if (_state == LiveVoiceState.Starting || _state == LiveVoiceState.Active)
            {
                return _state == LiveVoiceState.Active;
            }

            SetState(LiveVoiceState.Starting);
            Log("Start requested.");
            _aiService.StopSpeaking();
            MicrophoneService.OnAudioData -= HandleAudioInput;
            MicrophoneService.OnAudioData += HandleAudioInput;
            // Set before capture begins so chunks arriving while the session is still connecting
            // are queued. ClearRecoveryAudio discards anything left over from an earlier run.
            _recoveringSession = true;
            ClearRecoveryAudio();

            try
            {
                _startCapture();
                await _aiService.StartLiveSessionAsync(_enableTranscription).ConfigureAwait(false);
            }
            catch (Exception)
            {
                await StopInternalAsync().ConfigureAwait(false);
                return false;
            }

            // Dispose does not take _transitionLock, so it can run during the awaited start. A
            // session that came up in that window is stopped and the start reports failure.
            if (_disposed)
            {
                try
                {
                    if (_aiService.IsLiveSessionActive)
                    {
                        await _aiService.StopLiveSessionAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }

            if (!_aiService.IsLiveSessionActive)
            {
                Log("Live session failed to start.");
                await StopInternalAsync().ConfigureAwait(false);
                return false;
            }

            // Replaying the queue also clears _recoveringSession, so later chunks go straight to
            // the session before the state turns Active.
            FlushRecoveryAudio();
            Log("Live session active; buffered microphone audio forwarded.");
            SetState(LiveVoiceState.Active);
            return true;
        }
        finally
        {
            _transitionLock.Release();
        }
    }

    public async Task StopAsync()
    {
        await _transitionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            _transitionLock.Release();
        }
    }

    /// <summary>
    /// Callers hold _transitionLock. The order is: detach the audio handler, stop capture, signal
    /// the end of input, stop speech, drop queued audio, then stop the session. Each service call
    /// is guarded so one failure does not skip the rest, and the finally block sets Inactive even
    /// if stopping the session throws.
    /// </summary>
    private async Task StopInternalAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (_state != LiveVoiceState.Inactive)
        {
            SetState(LiveVoiceState.Stopping);
        }

        Log("Stop requested.");
        MicrophoneService.OnAudioData -= HandleAudioInput;

        try
        {
            _stopCapture();
        }
        catch (Exception)
        {
        }

        if (_aiService.IsLiveSessionActive)
        {
            try
            {
                await _aiService.SignalAudioInputEndAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        _aiService.StopSpeaking();
        _recoveringSession = false;
        ClearRecoveryAudio();

        try
        {
            if (_aiService.IsLiveSessionActive)
            {
                await _aiService.StopLiveSessionAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            SetState(LiveVoiceState.Inactive);
        }
    }

    /// <summary>
    /// Subscribed to MicrophoneService.OnAudioData and holds _audioInputLock, so queueing and
    /// flushing never interleave. Chunks are dropped unless the controller is Starting or Active.
    /// Sends are not awaited, so send failures are not observed here.
    /// </summary>
    internal void HandleAudioInput(byte[] pcmData)
    {
        lock (_audioInputLock)
        {
            if (_disposed ||
                (_state != LiveVoiceState.Active && _state != LiveVoiceState.Starting) ||
                pcmData == null ||
                pcmData.Length == 0)
            {
                return;
            }

            // Audio arriving while Active with no live session is queued. Unless a recovery has
            // already marked itself in progress, a recovery is also launched without awaiting it.
            if (_recoveringSession || !_aiService.IsLiveSessionActive)
            {
                EnqueueRecoveryAudio(pcmData);
                if (!_recoveringSession)
                {
                    _ = RecoverLiveSessionAsync();
                }

                return;
            }

            _ = _aiService.SendAudioInputAsync(pcmData);
        }
    }

    /// <summary>
    /// Skips same-state transitions, so StateChanged fires only on real changes. The event is
    /// raised on the calling thread, which after ConfigureAwait(false) awaits may be a thread-pool
    /// thread.
    /// </summary>
    private void SetState(LiveVoiceState state)
    {
        if (_state == state)
        {
            return;
        }

        Log($"State changed: {_state} -> {state}");
        _state = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Waits neither for _transitionLock nor for the session to stop; the stop call is started
    /// without awaiting. The _disposed flag lets an in-flight start or recovery notice the disposal
    /// and end its own session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        MicrophoneService.OnAudioData -= HandleAudioInput;
        _aiService.LiveSessionStateChanged -= HandleLiveSessionStateChanged;

        try
        {
            _stopCapture();
        }
        catch (Exception)
        {
        }

        _aiService.StopSpeaking();

        if (_aiService.IsLiveSessionActive)
        {
            _ = _aiService.StopLiveSessionAsync();
        }

        _recoveringSession = false;
        ClearRecoveryAudio();
        SetState(LiveVoiceState.Inactive);
        MicrophoneService.Dispose();
    }

    /// <summary>
    /// Waits behind any start or stop, then proceeds only if the controller is still Active and not
    /// already recovering. During recovery the state is Starting, so HandleAudioInput keeps
    /// queueing audio.
    /// </summary>
    private async Task RecoverLiveSessionAsync()
    {
        await _transitionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || _state != LiveVoiceState.Active || _recoveringSession)
            {
                return;
            }

            _recoveringSession = true;
            Log($"Attempting live session recovery. bufferedChunks={_recoveryAudioBuffers.Count}");
            SetState(LiveVoiceState.Starting);

            try
            {
                await _aiService.StartLiveSessionAsync(_enableTranscription).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            if (_disposed)
            {
                try
                {
                    if (_aiService.IsLiveSessionActive)
                    {
                        await _aiService.StopLiveSessionAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }

                return;
            }

            if (_aiService.IsLiveSessionActive)
            {
                FlushRecoveryAudio();
                Log("Live session recovery succeeded.");
                SetState(LiveVoiceState.Active);
                return;
            }

            // On failure, queued audio is discarded and capture stops. The session itself is not
            // stopped because it is already inactive.
            _recoveringSession = false;
            ClearRecoveryAudio();
            Log("Live session recovery failed; stopping microphone streaming.");
            MicrophoneService.OnAudioData -= HandleAudioInput;

            try
            {
                _stopCapture();
            }
            catch (Exception)
            {
            }

            SetState(LiveVoiceState.Inactive);
        }
        finally
        {
            _transitionLock.Release();
        }
    }

    /// <summary>
    /// Only a session ending while the controller is Active triggers recovery. Session starts, and
    /// endings during Starting, Stopping or Inactive, are ignored.
    /// </summary>
    private void HandleLiveSessionStateChanged(bool isActive)
    {
        Log($"Live session state event received. isActive={isActive}; controllerState={_state}");
        if (_disposed || isActive || _state != LiveVoiceState.Active)
        {
            return;
        }

        _ = RecoverLiveSessionAsync();
    }

    private void EnqueueRecoveryAudio(byte[] pcmData)
    {
        if (_recoveryAudioBuffers.Count >= RecoveryAudioBufferCount)
        {
            _recoveryAudioBuffers.Dequeue();
        }

        _recoveryAudioBuffers.Enqueue(pcmData);
    }

    /// <summary>
    /// Called only after IsLiveSessionActive has been confirmed. Sends every queued chunk in
    /// arrival order without awaiting, then clears _recoveringSession under the same lock so no new
    /// chunk can be sent ahead of the replay.
    /// </summary>
    private void FlushRecoveryAudio()
    {
        lock (_audioInputLock)
        {
            while (_recoveryAudioBuffers.Count > 0)
            {
                _ = _aiService.SendAudioInputAsync(_recoveryAudioBuffers.Dequeue());
            }

            _recoveringSession = false;
        }
    }

    private void ClearRecoveryAudio()
    {
        lock (_audioInputLock)
        {
            _recoveryAudioBuffers.Clear();
        }
    }

    private static void Log(string message)
    {
    }
}
