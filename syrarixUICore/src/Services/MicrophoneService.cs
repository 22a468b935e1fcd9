/*
 * Captures 16 kHz mono 16-bit audio from one NAudio WaveInEvent device and serves two uses at
 * once. The first is a one-shot recording that collects buffers until it is stopped, or until
 * voice activity detection sees about a second of silence after speech. The second is a streaming
 * mode that forwards every buffer as it arrives. Both share the device and the single
 * OnDataAvailable handler, which copies each buffer, raises OnAudioData and a 0..1 intensity, then
 * updates streaming speech tracking and the recording state. While streaming is active,
 * StartRecording and StopRecording leave the device running, whereas StopStreaming stops it
 * unconditionally.
 */
using NAudio.Wave;

namespace syrarix.UI.Core.Services;

public class MicrophoneService : IDisposable
{
    private const bool VerboseLoggingEnabled = false;
    /// <summary>
    /// Guards the recording state (_isRecording, _speechDetected, _silenceTimer,
    /// _recordingBuffers), which both the capture callback and the public methods read and change.
    /// </summary>
    private readonly object _lock = new();
    private WaveInEvent? _waveIn;
    private List<byte[]>? _recordingBuffers;
    private bool _isRecording;
    /// <summary>
    /// Set once a buffer's peak reaches SPEECH_THRESHOLD; silence is only counted after this, so
    /// quiet before anyone speaks never ends a recording.
    /// </summary>
    private bool _speechDetected;
    /// <summary>
    /// Seconds of consecutive quiet since the last loud buffer, advanced by a fixed BUFFER_MS per
    /// callback.
    /// </summary>
    private float _silenceTimer;
    /// <summary>
    /// While true, streaming owns the device's run state, and StartRecording and StopRecording skip
    /// starting or stopping it.
    /// </summary>
    private bool _isStreamingMode;
    private bool _streamingSpeechDetected;
    private float _streamingSilenceTimer;
    /// <summary>
    /// Time of the last speech log line, used to repeat the ongoing-speech message at most every 2
    /// seconds.
    /// </summary>
    private DateTime _lastStreamingSpeechLogUtc = DateTime.MinValue;


    // Audio format (optimized for STT)
    private const int SAMPLE_RATE = 16000;
    private const int CHANNELS = 1;
    /// <summary>
    /// At 16000 Hz mono 16-bit, 20 ms is 320 samples or 640 bytes per buffer; both silence timers
    /// assume each callback covers exactly this span.
    /// </summary>
    private const int BUFFER_MS = 20; // Small buffer for low latency

    // VAD parameters
    private const float SPEECH_THRESHOLD = 0.01f;
    /// <summary>
    /// 1.0 s of quiet after speech, about 50 consecutive 20 ms buffers below SPEECH_THRESHOLD, ends
    /// a recording.
    /// </summary>
    private const float SILENCE_TIMEOUT = 1.0f;

    /// <summary>
    /// Read only when the WaveInEvent is created, so changing it on a live device has no effect
    /// until SetDevice recreates the device.
    /// </summary>
    public int DeviceNumber { get; set; } = 0;

    /// <summary>
    /// Lists WaveIn devices by index, naming each with the matching active capture endpoint name
    /// when ResolveDisplayName finds one, otherwise with its trimmed product name.
    /// </summary>
    public static List<(int DeviceNumber, string Name)> GetAvailableDevices()
    {
        var devices = new List<(int, string)>();
        var endpointNames = GetCaptureEndpointNames();

        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var caps = WaveInEvent.GetCapabilities(i);
            devices.Add((i, ResolveDisplayName(caps.ProductName, endpointNames)));
        }

        return devices;
    }

    // event reporting mic intensity
    public event Action<float>? OnIntensityChanged;
    /// <summary>
    /// Raised with a separate copy of every captured buffer while the device runs, in both
    /// recording and streaming mode.
    /// </summary>
    public event Action<byte[]>? OnAudioData; // Raw audio for streaming
    /// <summary>
    /// Raised from the capture callback with the whole recording once silence ends it; the buffers
    /// are consumed by then, so a later StopRecording returns an empty array.
    /// </summary>
    public event Action<byte[]>? OnAutoStopped; // Triggered when VAD detects silence
    public event Action<string>? OnDeviceInfo;

    public bool IsRecording
    {
        get { lock (_lock) return _isRecording; }
    }

    /// <summary>
    /// Resets VAD state and starts a fresh buffer list; a second call while already recording does
    /// nothing. If streaming already runs the device, buffers start collecting from the next
    /// callback without a restart. On failure the recording flag is cleared again.
    /// </summary>
    public void StartRecording()
    {
        lock (_lock)
        {
            if (_isRecording) return;

            _isRecording = true;
            _speechDetected = false;
            _silenceTimer = 0;
            _recordingBuffers = new List<byte[]>();
        }

        try
        {
            // Recording and streaming share one device and one handler; the streaming flag decides
            // whether streaming speech tracking runs, and an active stream keeps the device running.

            if (_waveIn == null)
            {
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = DeviceNumber,
                    WaveFormat = new WaveFormat(SAMPLE_RATE, CHANNELS),
                    BufferMilliseconds = BUFFER_MS
                };
                _waveIn.DataAvailable += OnDataAvailable;
            }

            if (!_isStreamingMode)
                _waveIn.StartRecording();
        }
        catch (Exception ex)
        {
            Log($"Failed to start recording: {ex.Message}");
            lock (_lock) _isRecording = false;
        }
    }

    /// <summary>
    /// Clears the flag first so the callback stops adding buffers, then joins all collected buffers
    /// into one PCM array and drops the list. Returns an empty array when nothing was captured or
    /// an auto-stop already took the buffers.
    /// </summary>
    public byte[] StopRecording()
    {
        lock (_lock) _isRecording = false;

        try
        {
            if (!_isStreamingMode)
                _waveIn?.StopRecording();
        }
        catch (Exception ex)
        {
            Log($"Failed to stop recording: {ex.Message}");
        }

        lock (_lock)
        {
            if (_recordingBuffers == null || _recordingBuffers.Count == 0)
                return Array.Empty<byte>();

            // Concatenate all recorded buffers
            int totalLength = 0;
            foreach (var buffer in _recordingBuffers)
                totalLength += buffer.Length;

            byte[] fullAudio = new byte[totalLength];
            int offset = 0;
            foreach (var buffer in _recordingBuffers)
            {
                Array.Copy(buffer, 0, fullAudio, offset, buffer.Length);
                offset += buffer.Length;
            }

            _recordingBuffers = null;
            return fullAudio;
        }
    }

    /// <summary>
    /// Resets streaming speech tracking, creates the device if needed and starts it, then reports
    /// the device index, product name and channel count through OnDeviceInfo. Failures are caught
    /// and logged.
    /// </summary>
    public void StartStreaming()
    {
        try
        {
            _isStreamingMode = true;
            _streamingSpeechDetected = false;
            _streamingSilenceTimer = 0;
            _lastStreamingSpeechLogUtc = DateTime.MinValue;

            if (_waveIn == null)
            {
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = DeviceNumber,
                    WaveFormat = new WaveFormat(SAMPLE_RATE, CHANNELS),
                    BufferMilliseconds = BUFFER_MS
                };
                _waveIn.DataAvailable += OnDataAvailable;
            }

            _waveIn.StartRecording();

            var caps = WaveInEvent.GetCapabilities(_waveIn.DeviceNumber);
            var info = $"Using device {_waveIn.DeviceNumber}: {caps.ProductName} ({caps.Channels}ch)";
            Log($"Streaming started. {info}; buffer={BUFFER_MS}ms; threshold={SPEECH_THRESHOLD:0.000}");
            OnDeviceInfo?.Invoke(info);
        }
        catch (Exception ex)
        {
            Log($"Failed to start streaming: {ex.Message}");
        }
    }

    public void SetDevice(int deviceNumber)
    {
        // A non-null device means capture was set up; it is restarted in streaming mode afterwards
        // only if streaming was active.
        bool wasRunning = _waveIn != null;
        bool wasStreaming = _isStreamingMode;

        if (wasRunning)
        {
            try { _waveIn!.StopRecording(); } catch { }
            // Detaching the handler before disposal means the old device raises no further
            // callbacks into this service.
            _waveIn!.DataAvailable -= OnDataAvailable;
            _waveIn.Dispose();
            _waveIn = null;
        }

        // When streaming was not active, the device stays null until the next StartRecording or
        // StartStreaming creates it with this number.
        DeviceNumber = deviceNumber;

        if (wasStreaming)
            StartStreaming();
    }

    /// <summary>
    /// Clears streaming state and stops the device even if a recording is in progress.
    /// </summary>
    public void StopStreaming()
    {
        try
        {
            Log("Streaming stop requested.");
            _isStreamingMode = false;
            _streamingSpeechDetected = false;
            _streamingSilenceTimer = 0;
            _waveIn?.StopRecording();
        }
        catch (Exception ex)
        {
            Log($"Failed to stop streaming: {ex.Message}");
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Zero-byte callbacks carry nothing to measure or store.
        if (e.BytesRecorded == 0) return;

        // Copy audio data
        byte[] audioData = new byte[e.BytesRecorded];
        // Only the first BytesRecorded bytes are valid; this copy is what subscribers and the
        // recording list keep, separate from the device's buffer.
        Array.Copy(e.Buffer, audioData, e.BytesRecorded);

        // Send to streaming callback
        OnAudioData?.Invoke(audioData);

        // Calculate intensity using peak amplitude (not average, which underrepresents speech)
        float intensity = 0;
        float max = 0;

        // Reads little-endian signed 16-bit samples; a trailing odd byte is skipped.
        for (int i = 0; i < e.BytesRecorded; i += 2)
        {
            if (i + 1 >= e.BytesRecorded) break;

            short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i]);
            // Widening to int before Math.Abs keeps -32768 from overflowing; that sample maps to
            // amplitude 1.0.
            float amplitude = Math.Abs((int)sample) / 32768f;

            if (amplitude > max) max = amplitude;
        }

        // Each 20ms buffer contains ~320 samples
        // Floor at threshold, then scale what is above it
        if (max < SPEECH_THRESHOLD)
        {
            intensity = 0f;
        }
        else
        {
            // Use a curved mapping for better visual response
            intensity = (max - SPEECH_THRESHOLD) / (0.99f);
            // Apply sqrt-like amplification so moderate speech shows good level
            intensity = (float)Math.Pow(intensity, 0.65f) * 1.7f;
            // Example: a peak of 0.2 gives (0.2 - 0.01) / 0.99 ≈ 0.192, raised to 0.65 ≈ 0.342,
            // times 1.7 ≈ 0.58; peaks above about 0.45 reach the clamp at 1.0.
            intensity = Math.Clamp(intensity, 0f, 1f);
        }

        OnIntensityChanged?.Invoke(intensity);

        // Streaming tracking only logs speech transitions and never stops capture.
        if (_isStreamingMode)
            TrackStreamingSpeech(max, intensity);

        // VAD and recording logic
        bool shouldStop = false;

        // Recording VAD: every buffer is kept, a loud one resets the silence timer, and once
        // speech has been heard, enough quiet buffers end the recording.
        lock (_lock)
        {
            if (_isRecording && _recordingBuffers != null)
            {
                _recordingBuffers.Add(audioData);

                if (max >= SPEECH_THRESHOLD)
                {
                    _speechDetected = true;
                    _silenceTimer = 0;
                }
                else if (_speechDetected)
                {
                    // Adds a fixed 0.02 s per callback rather than measuring the buffer's actual
                    // length.
                    _silenceTimer += BUFFER_MS / 1000f;

                    if (_silenceTimer >= SILENCE_TIMEOUT)
                    {
                        shouldStop = true;
                        _isRecording = false;
                    }
                }
            }
        }

        // Stopping the device and raising OnAutoStopped happen outside the lock; the device keeps
        // running while streaming.
        if (shouldStop)
        {
            try { if (!_isStreamingMode) _waveIn?.StopRecording(); } catch { }

            byte[] fullAudio = GetRecordedData();
            OnAutoStopped?.Invoke(fullAudio);
        }
    }

    /// <summary>
    /// Same join as StopRecording: concatenates and then clears the buffer list, so the audio can
    /// be taken only once.
    /// </summary>
    private byte[] GetRecordedData()
    {
        lock (_lock)
        {
            if (_recordingBuffers == null || _recordingBuffers.Count == 0)
                return Array.Empty<byte>();

            int totalLength = 0;
            foreach (var buffer in _recordingBuffers)
                totalLength += buffer.Length;

            byte[] fullAudio = new byte[totalLength];
            int offset = 0;
            foreach (var buffer in _recordingBuffers)
            {
                Array.Copy(buffer, 0, fullAudio, offset, buffer.Length);
                offset += buffer.Length;
            }

            _recordingBuffers = null;
            return fullAudio;
        }
    }

    /// <summary>
    /// Tracks speech on and off for logging only. The first loud buffer logs a start, continued
    /// speech logs at most every 2 s, and 0.3 s of quiet after speech (about 15 buffers) logs a
    /// return to silence.
    /// </summary>
    private void TrackStreamingSpeech(float max, float intensity)
    {
        if (max >= SPEECH_THRESHOLD)
        {
            _streamingSilenceTimer = 0;
            if (!_streamingSpeechDetected)
            {
                _streamingSpeechDetected = true;
                _lastStreamingSpeechLogUtc = DateTime.UtcNow;
                Log($"Mic speech start. peak={max:0.000}; intensity={intensity:0.000}");
            }
            else if ((DateTime.UtcNow - _lastStreamingSpeechLogUtc).TotalSeconds >= 2)
            {
                _lastStreamingSpeechLogUtc = DateTime.UtcNow;
                Log($"Mic speech ongoing. peak={max:0.000}; intensity={intensity:0.000}");
            }

            return;
        }

        if (!_streamingSpeechDetected)
            return;

        _streamingSilenceTimer += BUFFER_MS / 1000f;
        if (_streamingSilenceTimer >= 0.3f)
        {
            _streamingSpeechDetected = false;
            _streamingSilenceTimer = 0;
            Log("Mic returned to silence.");
        }
    }

    private static void Log(string message)
    {
    }

    /// <summary>
    /// Stops capture, detaches the handler and releases the device, catching and logging any error.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_waveIn != null)
            {
                _waveIn.StopRecording();
                _waveIn.DataAvailable -= OnDataAvailable;
                _waveIn.Dispose();
                _waveIn = null;
            }
        }
        catch (Exception ex)
        {
            Log($"Dispose error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns friendly names of active Core Audio capture endpoints, with blank names removed and
    /// duplicates dropped ignoring case. Any failure yields an empty list, which makes
    /// ResolveDisplayName fall back to product names.
    /// </summary>
    private static List<string> GetCaptureEndpointNames()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            return enumerator
                .EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active)
                .Select(endpoint => endpoint.FriendlyName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Picks the first endpoint name that starts with the product name, then the first where either
    /// name contains the other, ignoring case; otherwise returns the trimmed product name. A blank
    /// product name gives an empty string.
    /// </summary>
    private static string ResolveDisplayName(string productName, List<string> endpointNames)
    {
        if (string.IsNullOrWhiteSpace(productName))
            return string.Empty;

        var trimmedProductName = productName.Trim();
        if (endpointNames.Count == 0)
            return trimmedProductName;

        var prefixMatch = endpointNames.FirstOrDefault(name =>
            name.StartsWith(trimmedProductName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(prefixMatch))
            return prefixMatch;

        var containsMatch = endpointNames.FirstOrDefault(name =>
            name.Contains(trimmedProductName, StringComparison.OrdinalIgnoreCase) ||
            trimmedProductName.Contains(name, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(containsMatch) ? containsMatch : trimmedProductName;
    }
}
