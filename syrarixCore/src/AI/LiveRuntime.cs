/*
 * Runs one real-time voice session over a WebSocket: microphone PCM goes up as base64 JSON
 * messages, and model audio comes back and is queued into a local NAudio player.
 * StartLiveSessionAsync opens the socket, sends a setup message with the system text, the voice,
 * the tools and the transcription options, then waits for the server's setupComplete, which a
 * background receive loop delivers. The receive loop hands each message to one handler, which
 * plays audio, raises transcription events, runs tool calls and reports token usage. Stopping, a
 * server close or a failed setup all reset the same per-session fields and raise the inactive
 * state once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.AI;
using NAudio.Wave;

namespace syrarix.Core.AI
{
    /// <summary>
    /// Not built for parallel session control: StartLiveSessionAsync and StopLiveSessionAsync
    /// replace shared fields without a lock, while the receive loop reads them from a pool thread.
    /// </summary>
    public sealed class LiveRuntime : IDisposable
    {
        /// <summary>
        /// How long after the last received model audio chunk StopSpeaking still treats output as
        /// in flight, even if the playback buffer is already empty.
        /// </summary>
        private static readonly TimeSpan RecentLiveOutputWindow = TimeSpan.FromMilliseconds(1500);
        private const bool VerboseLoggingEnabled = false;
        /// <summary>
        /// Peak level, as a fraction of full scale, at which a microphone chunk counts as speech
        /// for local tracking; the server does its own voice activity detection.
        /// </summary>
        private const float InputSpeechThreshold = 0.02f;
        /// <summary>
        /// Playback level at or above which HandlePlaybackIntensity treats the assistant as
        /// audible.
        /// </summary>
        private const float PlaybackAudibleThreshold = 0.015f;
        /// <summary>
        /// Sent to the server as silenceDurationMs, the silence that ends a user turn under
        /// automatic activity detection.
        /// </summary>
        private const int AutomaticSilenceDurationMs = 600;
        private const int AutomaticPrefixPaddingMs = 20;

        private readonly AssistantKnowledgeBroker _knowledgeBroker;
        private readonly AssistantServiceOptions _options;
        private readonly AssistantConversationContext _conversationContext;

        private BufferedWaveProvider? _audioProvider;
        private WaveOutEvent? _audioPlayer;
        private ClientWebSocket? _liveSocket;
        private CancellationTokenSource? _liveCts;
        private TaskCompletionSource<bool>? _liveSetupTcs;
        /// <summary>
        /// Serializes sends, since a ClientWebSocket allows only one outstanding SendAsync; audio
        /// chunks, audioStreamEnd and tool responses can otherwise overlap.
        /// </summary>
        private readonly SemaphoreSlim _liveSendLock = new(1, 1);
        /// <summary>
        /// Guards both transcript buffers, which the receive loop fills while StartLiveSessionAsync
        /// and StopLiveSessionAsync can clear them from other threads.
        /// </summary>
        private readonly object _liveTranscriptLock = new();
        private readonly StringBuilder _liveUserTranscriptBuffer = new();
        private readonly StringBuilder _liveAssistantTranscriptBuffer = new();
        /// <summary>
        /// While true, incoming model audio is dropped instead of queued; set by StopSpeaking or a
        /// server interruption, and cleared by a tool call, turnComplete or a session reset.
        /// </summary>
        private volatile bool _liveTurnInterrupted;
        private volatile bool _liveTranscriptionEnabled;
        /// <summary>
        /// Time of the last received model audio chunk; MinValue means none in the current turn, so
        /// HasLiveOutputInFlight falls back to the buffer alone.
        /// </summary>
        private DateTime _lastLiveAudioChunkUtc = DateTime.MinValue;
        private DateTime _lastLiveOutputChunkLogUtc = DateTime.MinValue;
        private bool _isConnecting;
        /// <summary>
        /// Last state raised through LiveSessionStateChanged, so repeated stop or cleanup paths
        /// raise the inactive state only once; it starts false, so no inactive event is raised
        /// before the first session.
        /// </summary>
        private bool _liveSessionStateNotified;
        private bool _inputSpeechDetected;
        /// <summary>
        /// Counts quiet microphone chunks after speech, in steps of 0.02 per chunk whatever the
        /// chunk's length.
        /// </summary>
        private float _inputSilenceTimer;
        private DateTime _lastVoiceLog = DateTime.MinValue;
        private bool _playbackAudible;
        private int _playbackSilentReads;
        private DateTime _lastPlaybackLogUtc = DateTime.MinValue;
        private string? _liveUsageModelId;
        private string? _liveUsageLeaseId;
        /// <summary>
        /// Previous usage snapshot from the server; each new snapshot is reported as its difference
        /// from this one.
        /// </summary>
        private AiTokenUsageSnapshot? _lastLiveUsage;
        private bool _disposed;

        internal LiveRuntime(AssistantKnowledgeBroker knowledgeBroker, AssistantServiceOptions options, AssistantConversationContext conversationContext)
        {
            _knowledgeBroker = knowledgeBroker;
            _options = options;
            _conversationContext = conversationContext;
        }

        public event Action<float>? AudioOutputLevel;
        public event Action<bool>? LiveSessionStateChanged;
        public event Action<string, bool>? Transcription;

        /// <summary>
        /// True only while the socket is open, so it is false while StartLiveSessionAsync is still
        /// connecting or waiting for setup.
        /// </summary>
        public bool IsLiveSessionActive => _liveSocket?.State == WebSocketState.Open;

        /// <summary>
        /// If audio is still buffered or arrived within the last 1.5 seconds, the rest of the
        /// current turn's audio is dropped until the turn ends; either way, what is already
        /// buffered is cleared at once.
        /// </summary>
        public void StopSpeaking()
        {
            Log("StopSpeaking requested.");
            if (HasLiveOutputInFlight())
            {
                _liveTurnInterrupted = true;
            }

            FlushAudioPlayback();
        }

        public async Task StartLiveSessionAsync(bool enableTranscription = true)
        {
            // A second call while connecting or connected returns at once instead of opening a
            // second socket.
            if (IsLiveSessionActive || _isConnecting)
            {
                Log($"StartLiveSessionAsync ignored. active={IsLiveSessionActive}; connecting={_isConnecting}");
                return;
            }
            try
            {
                _isConnecting = true;
                Log($"Starting live session. transcription={enableTranscription}");
                // A leftover socket, for example one whose server closed it, is torn down before
                // the fields are replaced.
                if (_liveSocket != null)
                {
                    await StopLiveSessionAsync().ConfigureAwait(false);
                    await Task.Delay(100).ConfigureAwait(false);
                }

                var liveSocket = new ClientWebSocket();
                var liveCts = new CancellationTokenSource();
                var setupTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The new objects are stored in fields before the receive loop starts, because
                // that loop captures _liveSocket and _liveCts when it begins and later checks them
                // to see whether it still owns the session.
                _liveSocket = liveSocket;
                _liveCts = liveCts;
                _liveSetupTcs = setupTcs;
                _liveTurnInterrupted = false;
                _liveTranscriptionEnabled = enableTranscription;
                ResetLiveTranscriptTracking();

                // Model audio is played as 24000 Hz mono; an existing player at that rate is
                // reused.
                EnsureAudioPlayerReady(24000);

                if (_options.LiveAccessTokenProvider is null)
                {
                    throw new InvalidOperationException("AI Live access token provider is not configured.");
                }

                var tokenResult = await _options.LiveAccessTokenProvider(false, liveCts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(tokenResult.ModelId))
                {
                    throw new InvalidOperationException("AI Live token response did not include a model.");
                }
                // The model id is kept in two forms: without a "models/" prefix for usage events,
                // and with it for the setup message, so "x" and "models/x" both become "models/x"
                // there and "x" here.
                _liveUsageModelId = NormalizeModelId(tokenResult.ModelId);
                _liveUsageLeaseId = tokenResult.LeaseId;
                _lastLiveUsage = null;

                var liveModelId = ToLiveModelResourceName(tokenResult.ModelId);
                // The token is escaped because it travels as a query string value in the socket
                // address.
                var escapedToken = Uri.EscapeDataString(tokenResult.Token);
                // The socket goes to the configured service host: ws for an http address, wss for https.
                var serviceAddress = _options.ServiceAddress;
                var socketScheme = serviceAddress.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
                // The path names the constrained bidirectional generate-content service, and the
                // access token goes in the query string.
                var uri = socketScheme + "://" + serviceAddress.Authority + "/ws/google.ai.generativelanguage.v1alpha.GenerativeService.BidiGenerateContentConstrained?access_token=" + escapedToken;
                await liveSocket.ConnectAsync(new Uri(uri), liveCts.Token).ConfigureAwait(false);

                var sysText = AssistantProfile.BuildSystemInstruction(AssistantChannel.Voice);
                var contextBlock = _conversationContext.BuildContextBlock(AssistantChannel.Voice);
                if (!string.IsNullOrWhiteSpace(contextBlock))
                {
                    sysText += "\n\n" + contextBlock;
                }

                // Only name, description and parameters of each broker tool are sent, in the
                // functionDeclarations shape the setup message expects.
                var funcDeclarations = _knowledgeBroker.LiveToolDefinitions.Select(t => new
                {
                    name = t.function.name,
                    description = t.function.description,
                    parameters = (object)t.function.parameters
                }).ToArray();

                // JsonSerializer keeps the property names as written here, so the camelCase names
                // and dictionary keys go to the server exactly as spelled.
                var setupMessage = new Dictionary<string, object?>
                {
                    ["model"] = liveModelId,
                    ["generationConfig"] = new Dictionary<string, object?>
                    {
                        ["responseModalities"] = new[] { "AUDIO" },
                        ["speechConfig"] = new
                        {
                            voiceConfig = new
                            {
                                prebuiltVoiceConfig = new
                                {
                                    voiceName = _options.VoiceName
                                }
                            }
                        }
                    },
                    ["realtimeInputConfig"] = new
                    {
                        automaticActivityDetection = new
                        {
                            disabled = false,
                            prefixPaddingMs = AutomaticPrefixPaddingMs,
                            silenceDurationMs = AutomaticSilenceDurationMs,
                            startOfSpeechSensitivity = "START_SENSITIVITY_LOW",
                            endOfSpeechSensitivity = "END_SENSITIVITY_LOW"
                        },
                        activityHandling = "START_OF_ACTIVITY_INTERRUPTS"
                    },
                    ["tools"] = new object[]
                    {
                        new { functionDeclarations = funcDeclarations }
                    },
                    ["systemInstruction"] = new
                    {
                        parts = new[]
                        {
                            new { text = sysText }
                        }
                    }
                };

                // The empty objects serialize as {}; their presence alone asks the server for
                // transcripts of both the model's speech and the user's.
                if (enableTranscription)
                {
                    setupMessage["outputAudioTranscription"] = new
                    {
                    };
                    setupMessage["inputAudioTranscription"] = new
                    {
                    };
                }

                // The setup must be the first message on the socket; SendLiveJsonAsync sends it
                // only because the socket is already open after ConnectAsync.
                await SendLiveMessageAsync(new Dictionary<string, object?>
                {
                    ["setup"] = setupMessage
                }, liveCts.Token).ConfigureAwait(false);

                // The receive loop runs on the thread pool and is not awaited; it completes
                // setupTcs when setupComplete arrives or fails it if the server closes first.
                _ = Task.Run(ReceiveLiveLoop);

                // The delay shares the session token, so if the session is cancelled meanwhile it
                // finishes early as cancelled, WhenAny returns it and the call still ends with the
                // timeout exception.
                var timeoutTask = Task.Delay(5000, liveCts.Token);
                if (await Task.WhenAny(setupTcs.Task, timeoutTask).ConfigureAwait(false) != setupTcs.Task)
                {
                    throw new TimeoutException("Live session setup timed out.");
                }
                // Awaiting the completed task again rethrows the failure set by TryFailLiveSetup,
                // such as a server close before setup.
                await setupTcs.Task.ConfigureAwait(false);
                Log("Live session setup completed.");
                NotifyLiveSessionStateChanged(true);
            }
            catch
            {
                // Any failure, including the missing-provider and timeout exceptions, tears down
                // what was built before the exception is rethrown to the caller.
                await StopLiveSessionAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // Runs after the catch block, so _isConnecting stays true while a failed start is
                // still stopping the session.
                _isConnecting = false;
            }
        }

        public async Task StopLiveSessionAsync()
        {
            try
            {
                Log("Stopping live session. socketState=" + (_liveSocket?.State.ToString() ?? "null"));
                // Cancelling first ends the receive loop's pending ReceiveAsync and any send
                // waiting on the lock.
                _liveCts?.Cancel();

                if (_liveSocket != null)
                {
                    if (_liveSocket.State == WebSocketState.Open)
                    {
                        // The close handshake gets at most one second; errors from it are ignored,
                        // since the socket is disposed next either way.
                        using var cts = new CancellationTokenSource(1000);
                        try
                        {
                            await _liveSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", cts.Token).ConfigureAwait(false);
                        }
                        catch { }
                    }

                    _liveSocket.Dispose();
                    // Clearing the field makes the receive loop's ownership check fail, so its
                    // finally block does not run the cleanup a second time.
                    _liveSocket = null;
                }

                _liveSetupTcs = null;
                _liveTurnInterrupted = false;
                _liveTranscriptionEnabled = false;
                ResetLiveTranscriptTracking();
                _lastLiveAudioChunkUtc = DateTime.MinValue;
                _lastLiveOutputChunkLogUtc = DateTime.MinValue;
                _liveUsageModelId = null;
                _liveUsageLeaseId = null;
                _lastLiveUsage = null;
                _liveSocket = null;
                _liveCts?.Dispose();
                _liveCts = null;
                ResetInputSpeechState();
                ResetPlaybackState();
                // Unlike a server-side close, an explicit stop also discards any model audio still
                // queued for playback.
                FlushAudioPlayback();
                NotifyLiveSessionStateChanged(false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Expects 16-bit little-endian PCM at 16 kHz, as the declared mime type states; calls with
        /// no open socket or with empty data are ignored.
        /// </summary>
        public async Task SendAudioInputAsync(byte[] pcmData)
        {
            if (_liveSocket == null || _liveSocket.State != WebSocketState.Open || pcmData == null || pcmData.Length == 0)
            {
                return;
            }

            try
            {
                var peak = MeasurePcmPeak(pcmData);
                // Local speech tracking only feeds the log; the audio is sent whether or not it
                // counts as speech.
                TrackInputSpeech(peak, pcmData.Length);

                var realtimePayload = new
                {
                    realtimeInput = new
                    {
                        audio = new
                        {
                            mimeType = "audio/pcm;rate=16000",
                            data = Convert.ToBase64String(pcmData)
                        }
                    }
                };
                // Send failures, including cancellation during a stop, are swallowed, so callers
                // can keep pushing chunks while the session ends.
                await SendLiveMessageAsync(realtimePayload, _liveCts!.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tells the server the microphone stream has ended, so it can close the user's turn
        /// without waiting for silence.
        /// </summary>
        public async Task SignalAudioInputEndAsync()
        {
            if (_liveSocket == null || _liveSocket.State != WebSocketState.Open)
            {
                return;
            }

            try
            {
                Log("Sending audioStreamEnd to live session.");
                var payload = new
                {
                    realtimeInput = new
                    {
                        audioStreamEnd = true
                    }
                };
                await SendLiveMessageAsync(payload, _liveCts!.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Safe to call twice; the session stop is started but not awaited, and the player is
        /// disposed right after.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Log("Disposing live runtime.");
            try
            {
                StopSpeaking();
                _ = StopLiveSessionAsync();
            }
            catch { }
            _audioPlayer?.Stop();
            _audioPlayer?.Dispose();
            _liveCts?.Dispose();
            _liveSendLock.Dispose();
        }

        /// <summary>
        /// Rebuilds the player only when none exists or the sample rate differs; the provider is
        /// 16-bit mono because WaveFormat(rate, 1) defaults to 16 bits.
        /// </summary>
        private void EnsureAudioPlayerReady(int sampleRate)
        {
            if (_audioPlayer != null && _audioProvider != null && _audioProvider.WaveFormat.SampleRate == sampleRate)
            {
                return;
            }
            _audioPlayer?.Stop();
            _audioPlayer?.Dispose();
            _audioPlayer = null;
            _audioProvider = null;
            // The buffer holds up to 60 seconds of audio, and bytes that would overflow it are
            // discarded instead of raising an error.
            _audioProvider = new BufferedWaveProvider(new WaveFormat(sampleRate, 1))
            {
                BufferDuration = TimeSpan.FromSeconds(60),
                DiscardOnBufferOverflow = true
            };
            var intensityProvider = new IntensityMonitoringWaveProvider(_audioProvider);
            // The level is reported after a wait of AudioLatencyMs, the same latency given to the
            // output device, so level events follow what is heard rather than what is read from
            // the buffer.
            intensityProvider.OnIntensityCalculated += async (float level) =>
            {
                await Task.Delay(_options.AudioLatencyMs).ConfigureAwait(false);
                HandlePlaybackIntensity(level);
            };
            _audioPlayer = new WaveOutEvent { DesiredLatency = _options.AudioLatencyMs };
            _audioPlayer.Init(intensityProvider);
            _audioPlayer.Play();
        }

        private async Task SendLiveMessageAsync(object payload, CancellationToken cancellationToken)
        {
            string json = JsonSerializer.Serialize(payload);
            await SendLiveJsonAsync(json, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns silently when there is no open socket, so messages sent after a close are
        /// dropped rather than failing.
        /// </summary>
        private async Task SendLiveJsonAsync(string json, CancellationToken cancellationToken)
        {
            if (_liveSocket == null || _liveSocket.State != WebSocketState.Open)
            {
                return;
            }

            bool lockTaken = false;
            try
            {
                // lockTaken stays false if WaitAsync is cancelled, so the finally block never
                // releases a semaphore it did not acquire.
                await _liveSendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                lockTaken = true;

                // Checked again after the wait, because the socket can close or be replaced while
                // this call waits for the lock.
                if (_liveSocket == null || _liveSocket.State != WebSocketState.Open)
                {
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(json);
                await _liveSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (lockTaken)
                {
                    _liveSendLock.Release();
                }
            }
        }

        private async Task ReceiveLiveLoop()
        {
            // Messages larger than the 64 KiB buffer arrive in several frames; each frame is
            // appended to the memory stream until EndOfMessage.
            var buffer = new byte[65536];
            var liveSocket = _liveSocket;
            var liveCts = _liveCts;
            try
            {
                // The socket and token are this loop's own snapshots, so a newer session started
                // later is never read by this loop.
                while (liveSocket != null && liveSocket.State == WebSocketState.Open && !liveCts!.Token.IsCancellationRequested)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await liveSocket.ReceiveAsync(new ArraySegment<byte>(buffer), liveCts.Token).ConfigureAwait(false);
                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Which wording is logged depends on whether setup was still pending; in
                        // both cases a pending setup is failed, so StartLiveSessionAsync stops
                        // waiting.
                        var closeReason = IsLiveSetupPending()
                            ? $"Live websocket closed by server before setup completed. status={result.CloseStatus}; description={result.CloseStatusDescription}"
                            : $"Live websocket closed by server. status={result.CloseStatus}; description={result.CloseStatusDescription}";
                        Log(closeReason);
                        TryFailLiveSetup(closeReason);
                        break;
                    }

                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    // Messages are handled one at a time in arrival order, and a tool call is
                    // awaited here, so no further messages are read until its response has been
                    // sent.
                    await HandleLiveMessageAsync(json).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Whatever ends the loop, the session state is reset here, so a server close also
                // raises the inactive state change, unless a newer session already owns the fields.
                if (ReferenceEquals(_liveSocket, liveSocket) && ReferenceEquals(_liveCts, liveCts))
                {
                    CleanupAbandonedLiveSession();
                }
            }
        }

        /// <summary>
        /// Unparseable or unexpected messages are ignored, since every exception is swallowed and
        /// the loop reads the next message.
        /// </summary>
        private async Task HandleLiveMessageAsync(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Usage metadata is read from every message before its type is checked, so it is
                // counted even on setupComplete or toolCall messages.
                TrackLiveUsage(doc.RootElement);

                if (doc.RootElement.TryGetProperty("setupComplete", out _))
                {
                    Log("Live setupComplete received.");
                    _liveSetupTcs?.TrySetResult(true);
                    return;
                }

                if (doc.RootElement.TryGetProperty("toolCall", out var toolCall))
                {
                    Log("Live toolCall received.");
                    MarkLiveToolCallSeen();
                    await HandleLiveToolCallAsync(toolCall).ConfigureAwait(false);
                    return;
                }

                if (doc.RootElement.TryGetProperty("serverContent", out var serverContent))
                {
                    // The interruption is handled before the parts, so any audio in the same
                    // message is dropped by the _liveTurnInterrupted check below.
                    if (serverContent.TryGetProperty("interrupted", out var interrupted) && interrupted.ValueKind == JsonValueKind.True)
                    {
                        Log("Live serverContent.interrupted received.");
                        InterruptLiveTurnPlayback();
                    }

                    if (serverContent.TryGetProperty("modelTurn", out var modelTurn) &&
                        modelTurn.TryGetProperty("parts", out var parts))
                    {
                        foreach (var part in parts.EnumerateArray())
                        {
                            if (part.TryGetProperty("inlineData", out var inlineData))
                            {
                                var base64 = inlineData.GetProperty("data").GetString();
                                if (!string.IsNullOrWhiteSpace(base64))
                                {
                                    var bytes = Convert.FromBase64String(base64);
                                    _lastLiveAudioChunkUtc = DateTime.UtcNow;
                                    if ((DateTime.UtcNow - _lastLiveOutputChunkLogUtc).TotalSeconds >= 2.0)
                                    {
                                        _lastLiveOutputChunkLogUtc = DateTime.UtcNow;
                                        Log($"Received model audio chunk. bytes={bytes.Length}; interrupted={_liveTurnInterrupted}");
                                    }
                                    if (!_liveTurnInterrupted)
                                    {
                                        // Audio goes straight into the playback buffer as raw
                                        // bytes, which must already match the player's 24000 Hz
                                        // 16-bit mono format.
                                        _audioProvider?.AddSamples(bytes, 0, bytes.Length);
                                    }
                                }
                            }
                        }
                    }

                        // Transcript text arrives in fragments; each is both added to the turn
                        // buffer and raised on its own, with false meaning the assistant spoke.
                        if (_liveTranscriptionEnabled &&
                            serverContent.TryGetProperty("outputTranscription", out var outputTranscription) &&
                            outputTranscription.TryGetProperty("text", out var outText))
                        {
                            var txt = outText.GetString();
                            if (!string.IsNullOrWhiteSpace(txt))
                            {
                                AppendLiveAssistantTranscript(txt);
                                Log("Assistant transcription: " + TruncateForLog(txt));
                                NotifyTranscription(txt, false);
                            }
                        }

                        if (_liveTranscriptionEnabled &&
                            serverContent.TryGetProperty("inputTranscription", out var inputTranscription) &&
                            inputTranscription.TryGetProperty("text", out var inText))
                        {
                            var txt = inText.GetString();
                            if (!string.IsNullOrWhiteSpace(txt))
                            {
                                AppendLiveUserTranscript(txt);
                                Log("User transcription: " + TruncateForLog(txt));
                                NotifyTranscription(txt, true);
                            }
                        }

                        // The end of a turn clears the interruption, so the next turn's audio
                        // plays, and moves the buffered transcripts into the conversation context.
                        if (serverContent.TryGetProperty("turnComplete", out _))
                        {
                            Log("Live turnComplete received.");
                            _liveTurnInterrupted = false;
                            _lastLiveAudioChunkUtc = DateTime.MinValue;
                            _lastLiveOutputChunkLogUtc = DateTime.MinValue;
                            MarkLiveTurnComplete();
                        }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Usage can appear at the message root and inside serverContent; each snapshot found is
        /// compared with the one before.
        /// </summary>
        private void TrackLiveUsage(JsonElement message)
        {
            if (TryReadUsageMetadata(message, out var rootUsage))
            {
                TrackLiveUsageSnapshot(rootUsage);
            }

            if (message.TryGetProperty("serverContent", out var serverContent) &&
                TryReadUsageMetadata(serverContent, out var contentUsage))
            {
                TrackLiveUsageSnapshot(contentUsage);
            }
        }

        private static bool TryReadUsageMetadata(JsonElement element, out AiTokenUsageSnapshot usage)
        {
            // usage is set to Empty first, so it has a value even when the metadata is missing or
            // cannot be parsed.
            usage = AiTokenUsageSnapshot.Empty;
            return element.ValueKind == JsonValueKind.Object &&
                   element.TryGetProperty("usageMetadata", out var metadata) &&
                   AiTokenUsageSnapshot.TryParse(metadata, out usage);
        }

        private void TrackLiveUsageSnapshot(AiTokenUsageSnapshot usage)
        {
            // The stored snapshot is replaced even when the difference has no tokens, so the next
            // message is compared with the latest figures.
            var delta = usage.DeltaFrom(_lastLiveUsage);
            _lastLiveUsage = usage;
            if (!delta.HasAnyTokens)
            {
                return;
            }

            // Only differences with tokens raise an event, tagged with the voice-live source
            // labels, the bare model id and the lease id from the token call.
            _options.TokenUsageReceived?.Invoke(new AiTokenUsageEvent(
                "voice_live",
                "live",
                NormalizeModelId(_liveUsageModelId),
                _liveUsageLeaseId,
                delta));
        }

        /// <summary>
        /// All calls in one toolCall message are run in order and answered together in a single
        /// toolResponse message.
        /// </summary>
        private async Task HandleLiveToolCallAsync(JsonElement toolCall)
        {
            if (!toolCall.TryGetProperty("functionCalls", out var calls))
            {
                return;
            }

            var responses = new List<object>();
            foreach (var call in calls.EnumerateArray())
            {
                var name = call.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
                var id = call.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? string.Empty : string.Empty;
                var args = call.TryGetProperty("args", out var argsProp) ? argsProp.GetRawText() : "{}";
                // The real tool name is resolved only to choose the interactive viewport policy;
                // execution still uses the name the model sent.
                var requestedToolName = ResolveRequestedToolName(name, args);
                var isInteractiveViewportTool = AssistantInteractiveToolPolicy.IsInteractiveViewportTool(requestedToolName);
                Log("Handling live tool call: " + name + "; id=" + id);

                try
                {
                    // Read-only tools the broker can answer at once skip the viewport prompt and
                    // the async path; their payload is sent as returned.
                    if (_knowledgeBroker.TryExecuteReadOnlyTool(name, args, out var hotPathPayload))
                    {
                        responses.Add(CreateLiveFunctionResponse(name, id, hotPathPayload));
                        continue;
                    }

                    if (isInteractiveViewportTool)
                    {
                        // For interactive viewport tools, a prompt is raised as assistant
                        // transcription before the tool runs; it is not added to the turn
                        // transcript.
                        NotifyTranscription(AssistantInteractiveToolPolicy.BuildUserPrompt(requestedToolName), false);
                    }

                    // The tool runs with CancellationToken.None, so stopping the session does not
                    // cancel a running tool, though the response is not sent once the socket is
                    // closed.
                    var result = await _knowledgeBroker.ExecuteAsync(name, args, CancellationToken.None).ConfigureAwait(false);
                    var payload = new Dictionary<string, object?>
                    {
                        ["result"] = result.Result,
                        ["success"] = result.Success
                    };
                    if (isInteractiveViewportTool)
                    {
                        payload["host_instruction"] = AssistantInteractiveToolPolicy.BuildCompletionInstruction(requestedToolName);
                    }

                    responses.Add(CreateLiveFunctionResponse(name, id, payload));
                }
                catch (Exception exc)
                {
                    // A failing tool becomes a success=false response with the exception message,
                    // so one failure does not drop the answers for the other calls.
                    responses.Add(CreateLiveFunctionResponse(name, id, new
                    {
                        success = false,
                        error = exc.Message
                    }));
                }
            }

            var payloadMessage = new
            {
                toolResponse = new
                {
                    functionResponses = responses
                }
            };

            // The response is sent only if the socket is still open, since the session can end
            // while tools run.
            if (_liveSocket != null && _liveSocket.State == WebSocketState.Open)
            {
                await SendLiveJsonAsync(JsonSerializer.Serialize(payloadMessage), _liveCts!.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The generic run_syrarix_tool wrapper names the real tool in its args under tool_name,
        /// or name as a fallback; that name decides whether the interactive viewport policy
        /// applies.
        /// </summary>
        private static string ResolveRequestedToolName(string modelToolName, string jsonArgs)
        {
            var normalizedModelTool = AssistantKnowledgeBroker.NormalizeToolName(modelToolName);
            if (!string.Equals(normalizedModelTool, "run_syrarix_tool", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedModelTool;
            }

            try
            {
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
                var root = document.RootElement;
                // Example: model name run_syrarix_tool with args {"tool_name":"x"} yields the
                // normalized "x"; with neither key present, the normalized wrapper name is
                // returned.
                if (root.TryGetProperty("tool_name", out var toolNameProperty) ||
                    root.TryGetProperty("name", out toolNameProperty))
                {
                    return AssistantKnowledgeBroker.NormalizeToolName(toolNameProperty.GetString());
                }
            }
            catch (JsonException)
            {
                // Invalid tool arguments are handled by the normal execution path below.
            }

            return normalizedModelTool;
        }

        /// <summary>
        /// A space is inserted only when both the buffer's end and the fragment's start are
        /// non-whitespace, so "turn on" then "the light" becomes "turn on the light".
        /// </summary>
        private string AppendLiveUserTranscript(string text)
        {
            lock (_liveTranscriptLock)
            {
                if (_liveUserTranscriptBuffer.Length > 0 &&
                    !char.IsWhiteSpace(_liveUserTranscriptBuffer[^1]) &&
                    !string.IsNullOrWhiteSpace(text) &&
                    !char.IsWhiteSpace(text[0]))
                {
                    _liveUserTranscriptBuffer.Append(' ');
                }

                _liveUserTranscriptBuffer.Append(text);
                return NormalizeWhitespace(_liveUserTranscriptBuffer.ToString());
            }
        }

        private void AppendLiveAssistantTranscript(string text)
        {
            lock (_liveTranscriptLock)
            {
                if (_liveAssistantTranscriptBuffer.Length > 0 &&
                    !char.IsWhiteSpace(_liveAssistantTranscriptBuffer[^1]) &&
                    !string.IsNullOrWhiteSpace(text) &&
                    !char.IsWhiteSpace(text[0]))
                {
                    _liveAssistantTranscriptBuffer.Append(' ');
                }

                _liveAssistantTranscriptBuffer.Append(text);
            }
        }

        /// <summary>
        /// A tool call clears the interruption flag, so audio the model sends after the tool result
        /// is played.
        /// </summary>
        private void MarkLiveToolCallSeen()
        {
            lock (_liveTranscriptLock)
            {
                _liveTurnInterrupted = false;
            }
        }

        /// <summary>
        /// Buffers are read and cleared under the lock, but the context is updated outside it; a
        /// turn with no transcripts passes empty strings.
        /// </summary>
        private void MarkLiveTurnComplete()
        {
            string userText;
            string assistantText;

            lock (_liveTranscriptLock)
            {
                userText = NormalizeWhitespace(_liveUserTranscriptBuffer.ToString());
                assistantText = NormalizeWhitespace(_liveAssistantTranscriptBuffer.ToString());
                _liveUserTranscriptBuffer.Clear();
                _liveAssistantTranscriptBuffer.Clear();
            }

            _conversationContext.AddUserMessage(AssistantChannel.Voice, userText);
            _conversationContext.AddAssistantMessage(AssistantChannel.Voice, assistantText);
        }

        private void ResetLiveTranscriptTracking()
        {
            lock (_liveTranscriptLock)
            {
                _liveUserTranscriptBuffer.Clear();
                _liveAssistantTranscriptBuffer.Clear();
            }
        }

        /// <summary>
        /// The id key is left out when the server sent none, as the name key alone is then used to
        /// match the response.
        /// </summary>
        private static Dictionary<string, object?> CreateLiveFunctionResponse(string name, string id, object response)
        {
            var payload = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["response"] = response
            };

            if (!string.IsNullOrWhiteSpace(id))
            {
                payload["id"] = id;
            }

            return payload;
        }

        /// <summary>
        /// Events are raised through the options' Dispatch delegate rather than on the receive
        /// thread.
        /// </summary>
        private void NotifyTranscription(string text, bool isUser)
        {
            _options.Dispatch(() => Transcription?.Invoke(text, isUser));
        }

        private bool HasLiveOutputInFlight()
        {
            return (_audioProvider?.BufferedBytes ?? 0) > 0
                || (DateTime.UtcNow - _lastLiveAudioChunkUtc) <= RecentLiveOutputWindow;
        }

        /// <summary>
        /// Called when the server reports that the user's speech interrupted the model; queued
        /// audio is cleared and later chunks of that turn are dropped.
        /// </summary>
        private void InterruptLiveTurnPlayback()
        {
            Log("Interrupting live turn playback.");
            _liveTurnInterrupted = true;
            FlushAudioPlayback();
        }

        /// <summary>
        /// The player is stopped, its buffer cleared and then restarted, so later AddSamples calls
        /// play at once; listeners also get a zero level.
        /// </summary>
        private void FlushAudioPlayback()
        {
            Log($"Flushing audio playback. bufferedBytes={_audioProvider?.BufferedBytes ?? 0}");
            try
            {
                _audioPlayer?.Stop();
            }
            catch { }

            _audioProvider?.ClearBuffer();

            try
            {
                if (_audioPlayer != null && _audioPlayer.PlaybackState != PlaybackState.Playing)
                {
                    _audioPlayer.Play();
                }
            }
            catch { }

            _options.Dispatch(() => AudioOutputLevel?.Invoke(0.0f));
        }

        /// <summary>
        /// Runs only from the receive loop when it still owns the session, that is, when the server
        /// closed or a receive failed without StopLiveSessionAsync; queued audio is left to finish
        /// playing.
        /// </summary>
        private void CleanupAbandonedLiveSession()
        {
            Log("Cleaning up abandoned live session. socketState=" + (_liveSocket?.State.ToString() ?? "null"));
            // Fails a pending setup first, so a StartLiveSessionAsync still waiting gets an error
            // instead of the timeout.
            TryFailLiveSetup("Live session closed before setup completed.");
            if (_liveSocket != null)
            {
                try
                {
                    _liveSocket.Dispose();
                }
                catch { }
                _liveSocket = null;
            }
            _liveCts?.Dispose();
            _liveCts = null;
            _liveSetupTcs = null;
            _liveTurnInterrupted = false;
            _liveTranscriptionEnabled = false;
            ResetLiveTranscriptTracking();
            _lastLiveAudioChunkUtc = DateTime.MinValue;
            _lastLiveOutputChunkLogUtc = DateTime.MinValue;
            _liveUsageModelId = null;
            _liveUsageLeaseId = null;
            _lastLiveUsage = null;
            ResetInputSpeechState();
            ResetPlaybackState();
            NotifyLiveSessionStateChanged(false);
        }

        private bool IsLiveSetupPending()
        {
            var setupTcs = _liveSetupTcs;
            return setupTcs is not null && !setupTcs.Task.IsCompleted;
        }

        private void TryFailLiveSetup(string message)
        {
            var setupTcs = _liveSetupTcs;
            if (setupTcs is not null && !setupTcs.Task.IsCompleted)
            {
                setupTcs.TrySetException(new InvalidOperationException(message));
            }
        }

        /// <summary>
        /// Only real changes are raised; for example, cleanup after a failed start raises nothing
        /// if true was never raised.
        /// </summary>
        private void NotifyLiveSessionStateChanged(bool isActive)
        {
            if (_liveSessionStateNotified == isActive)
            {
                return;
            }

            _liveSessionStateNotified = isActive;
            Log($"Live session state changed: isActive={isActive}");
            _options.Dispatch(() => LiveSessionStateChanged?.Invoke(isActive));
        }

        private static string ToLiveModelResourceName(string modelId)
        {
            var normalized = modelId.Trim();
            return normalized.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
                ? normalized
                : "models/" + normalized;
        }

        /// <summary>
        /// Example: "  models/x " gives "x"; null or blank gives an empty string.
        /// </summary>
        private static string NormalizeModelId(string? modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId))
            {
                return string.Empty;
            }

            var normalized = modelId.Trim();
            return normalized.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
                ? normalized["models/".Length..]
                : normalized;
        }

        /// <summary>
        /// Playback counts as drained after three consecutive reads below the threshold once audio
        /// was audible; every level, loud or quiet, is still forwarded to listeners.
        /// </summary>
        private void HandlePlaybackIntensity(float level)
        {
            if (level >= PlaybackAudibleThreshold)
            {
                _playbackSilentReads = 0;
                if (!_playbackAudible)
                {
                    _playbackAudible = true;
                    _lastPlaybackLogUtc = DateTime.UtcNow;
                    Log($"Agent playback started. level={level:0.000}; bufferedBytes={_audioProvider?.BufferedBytes ?? 0}");
                }
                else if ((DateTime.UtcNow - _lastPlaybackLogUtc).TotalSeconds >= 2.0)
                {
                    _lastPlaybackLogUtc = DateTime.UtcNow;
                    Log($"Agent playback ongoing. level={level:0.000}; bufferedBytes={_audioProvider?.BufferedBytes ?? 0}");
                }
            }
            else if (_playbackAudible)
            {
                _playbackSilentReads++;
                if (_playbackSilentReads >= 3)
                {
                    Log($"Agent playback drained. bufferedBytes={_audioProvider?.BufferedBytes ?? 0}");
                    ResetPlaybackState();
                }
            }

            _options.Dispatch(() => AudioOutputLevel?.Invoke(level));
        }

        /// <summary>
        /// A quiet chunk after speech adds 0.02, so about fifteen consecutive quiet chunks bring
        /// the timer to 0.30 and end the speech state; quiet chunks before any speech are ignored.
        /// </summary>
        private void TrackInputSpeech(float peak, int bytesLength)
        {
            if (peak >= InputSpeechThreshold)
            {
                _inputSilenceTimer = 0.0f;
                if (!_inputSpeechDetected)
                {
                    _inputSpeechDetected = true;
                    _lastVoiceLog = DateTime.UtcNow;
                    Log($"Live runtime received user audio. peak={peak:0.000}; bytes={bytesLength}");
                }
                else if ((DateTime.UtcNow - _lastVoiceLog).TotalSeconds >= 2.0)
                {
                    _lastVoiceLog = DateTime.UtcNow;
                    Log($"Live runtime still receiving user audio. peak={peak:0.000}; bytes={bytesLength}");
                }
                return;
            }

            if (!_inputSpeechDetected)
            {
                return;
            }

            _inputSilenceTimer += 0.02f;
            if (_inputSilenceTimer >= 0.30f)
            {
                Log("Live runtime input returned to silence.");
                ResetInputSpeechState();
            }
        }

        private void ResetInputSpeechState()
        {
            _inputSpeechDetected = false;
            _inputSilenceTimer = 0.0f;
            _lastVoiceLog = DateTime.MinValue;
        }

        private void ResetPlaybackState()
        {
            _playbackAudible = false;
            _playbackSilentReads = 0;
            _lastPlaybackLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Reads 16-bit little-endian samples and returns the largest magnitude as a fraction of
        /// 32768; a trailing odd byte is skipped.
        /// </summary>
        private static float MeasurePcmPeak(byte[] pcmData)
        {
            float peak = 0;
            for (int index = 0; index < pcmData.Length; index += 2)
            {
                if (index + 1 >= pcmData.Length)
                {
                    break;
                }

                // Example: bytes 0x00 then 0x40 form 16384, giving 0.5; the int cast before Abs
                // lets -32768 map to 1.0 without overflow.
                short sample = (short)(pcmData[index + 1] << 8 | pcmData[index]);
                var normalized = Math.Abs((int)sample) / 32768.0f;
                if (normalized > peak)
                {
                    peak = normalized;
                }
            }

            return peak;
        }

        /// <summary>
        /// Example: a 200-character text becomes its first 120 characters followed by "...".
        /// </summary>
        private static string TruncateForLog(string text, int maxLength = 120)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length <= maxLength)
            {
                return text ?? string.Empty;
            }

            return text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Collapses each run of whitespace to one space and trims the ends, so "  hi \n there "
        /// becomes "hi there".
        /// </summary>
        private static string NormalizeWhitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(text.Length);
            var previousWasWhitespace = false;
            foreach (var ch in text.Trim())
            {
                if (char.IsWhiteSpace(ch))
                {
                    previousWasWhitespace = builder.Length > 0;
                    continue;
                }

                if (previousWasWhitespace)
                {
                    builder.Append(' ');
                    previousWasWhitespace = false;
                }

                builder.Append(ch);
            }

            return builder.ToString().Trim();
        }

        private static void Log(string message)
        {
        }
    }
}
