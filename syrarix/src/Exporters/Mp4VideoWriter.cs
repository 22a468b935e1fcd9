/*
 * Encodes a series of same-sized BGRA Skia bitmaps into an H.264 MP4 file through a Media
 * Foundation sink writer. The constructor starts Media Foundation, builds an H.264 output type,
 * adds it as a stream, sets an RGB32 input type on that stream and begins writing. Each WriteFrame
 * call then copies one bitmap into a new memory buffer and submits it as a timed sample. Complete
 * finalizes the file; Dispose finalizes if that has not happened, releases the COM objects and
 * shuts Media Foundation down. Failing calls are rethrown as COMException carrying the HRESULT and
 * are traced through the optional log callback.
 */
using System;
using System.Runtime.InteropServices;
using SkiaSharp;
using Vortice.MediaFoundation;

namespace syrarix.Exporters
{
    internal sealed class Mp4VideoWriter : IDisposable
    {
        private const int MfVideoInterlaceProgressive = 2;
        private const int H264ProfileMain = 77;
        private static readonly Guid MfVideoFormatH264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        private static readonly Guid MfVideoFormatRgb32 = VideoFormatGuids.Rgb32;
        /// <summary>
        /// Media Foundation timestamps count 100-nanosecond units, so one second is ten million of
        /// them.
        /// </summary>
        private const long HnsPerSecond = 10000000;

        private readonly IMFSinkWriter _writer;
        private readonly IMFMediaType _outputType;
        private readonly IMFMediaType _inputType;
        private readonly Action<string> _log;
        private readonly int _streamIndex;
        private readonly int _width;
        private readonly int _height;
        private readonly int _frameBytes;
        private readonly long _frameDurationHns;
        /// <summary>
        /// Count of frames accepted so far; it sets the next sample's timestamp and is reported by
        /// Complete.
        /// </summary>
        private long _frameIndex;
        private bool _completed;
        private bool _disposed;
        /// <summary>
        /// Set only after MFStartup succeeds, so Dispose calls MFShutdown only when a startup is
        /// outstanding.
        /// </summary>
        private bool _mediaFoundationStarted;

        public Mp4VideoWriter(string outputPath, int width, int height, int framesPerSecond, int bitrate, Action<string> log = null)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("Output path is required.", nameof(outputPath));
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), "Video dimensions must be positive.");
            if ((width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("H.264 video dimensions must be even.");
            if (framesPerSecond <= 0)
                throw new ArgumentOutOfRangeException(nameof(framesPerSecond));

            _width = width;
            _height = height;
            // Tightly packed BGRA uses four bytes per pixel and no row padding, so 1920x1080 needs
            // 8,294,400 bytes; checked makes an oversized frame throw OverflowException instead of
            // wrapping.
            _frameBytes = checked(width * height * 4);
            // Integer division truncates: 30 fps gives 333,333 units per frame, so frame index 30
            // starts at 9,999,990 rather than exactly one second.
            _frameDurationHns = HnsPerSecond / framesPerSecond;
            _log = log;
            Trace("Starting Media Foundation MP4 writer. Output=\"" + outputPath + "\"");
            Trace($"Requested video: {width}x{height}, {framesPerSecond} fps, bitrate={bitrate}, stride={width * 4}, frameBytes={_frameBytes}");
            Trace($"Process: 64-bit={Environment.Is64BitProcess}, OS=\"{Environment.OSVersion}\", CLR=\"{Environment.Version}\"");

            // Startup runs before the try block, so its failure throws without calling Dispose;
            // once it succeeds, any later failure goes through the catch below.
            Check(MediaFactory.MFStartup(), "Media Foundation startup failed.");
            _mediaFoundationStarted = true;
            Trace("MFStartup succeeded.");
            try
            {
                _writer = MediaFactory.MFCreateSinkWriterFromURL(outputPath, null, null);
                Trace("MFCreateSinkWriterFromURL succeeded.");

                _outputType = MediaFactory.MFCreateMediaType();
                SetGuid(_outputType, MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                SetGuid(_outputType, MediaTypeAttributeKeys.Subtype, MfVideoFormatH264);
                // Bitrate values below 1 are raised to 1.
                SetUInt32(_outputType, MediaTypeAttributeKeys.AvgBitrate, Math.Max(1, bitrate));
                SetUInt32(_outputType, MediaTypeAttributeKeys.InterlaceMode, MfVideoInterlaceProgressive);
                SetUInt32(_outputType, MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileMain);
                SetRatio(_outputType, MediaTypeAttributeKeys.FrameSize, width, height);
                SetRatio(_outputType, MediaTypeAttributeKeys.FrameRate, framesPerSecond, 1);
                SetRatio(_outputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
                LogVideoMediaType("Output media type before AddStream", _outputType);
                // The returned index identifies the stream in SetInputMediaType and every
                // WriteSample call, so AddStream has to run before them.
                _streamIndex = AddStream(width, framesPerSecond);
                Trace($"AddStream succeeded. Stream index={_streamIndex}");

                // The input type describes what WriteFrame supplies: uncompressed RGB32 frames
                // whose stride is width * 4, matching the packed rows written by
                // CopyBitmapToBuffer.
                _inputType = MediaFactory.MFCreateMediaType();
                SetGuid(_inputType, MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                SetGuid(_inputType, MediaTypeAttributeKeys.Subtype, MfVideoFormatRgb32);
                SetUInt32(_inputType, MediaTypeAttributeKeys.InterlaceMode, MfVideoInterlaceProgressive);
                SetUInt32(_inputType, MediaTypeAttributeKeys.DefaultStride, width * 4);
                SetRatio(_inputType, MediaTypeAttributeKeys.FrameSize, width, height);
                SetRatio(_inputType, MediaTypeAttributeKeys.FrameRate, framesPerSecond, 1);
                SetRatio(_inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
                LogVideoMediaType("Input media type before SetInputMediaType", _inputType);
                RunMediaFoundationCall("Could not set MP4 input media type.", "SetInputMediaType",
                    () => _writer.SetInputMediaType(_streamIndex, _inputType, null));
                Trace("SetInputMediaType succeeded.");

                // BeginWriting comes last, after both types are attached to the stream; WriteFrame
                // relies on it having succeeded.
                RunMediaFoundationCall("Could not begin MP4 writing.", "BeginWriting", () => _writer.BeginWriting());
                Trace("BeginWriting succeeded.");
            }
            catch
            {
                // Dispose releases whichever COM objects were created, skipping null fields, and
                // shuts Media Foundation down; the original exception is then rethrown.
                Dispose();
                throw;
            }
        }

        public void WriteFrame(SKBitmap bitmap)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Mp4VideoWriter));
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
            // Only Bgra8888 bitmaps of exactly the configured size are accepted, because the copy
            // assumes four bytes per pixel and the buffer length is fixed at _frameBytes.
            if (bitmap.Width != _width || bitmap.Height != _height || bitmap.ColorType != SKColorType.Bgra8888)
                throw new ArgumentException("Frame bitmap does not match the video writer format.", nameof(bitmap));
            if (_frameIndex == 0)
                Trace("Writing first MP4 frame.");

            IMFMediaBuffer buffer = null;
            IMFSample sample = null;
            try
            {
                // A fresh buffer is allocated for every frame and released in the finally block
                // below.
                buffer = MediaFactory.MFCreateMemoryBuffer(_frameBytes);
                buffer.Lock(out IntPtr destination, out int maximumLength, out _);
                try
                {
                    if (maximumLength < _frameBytes) throw new InvalidOperationException("MP4 frame buffer is too small.");
                    CopyBitmapToBuffer(bitmap, destination);
                }
                finally
                {
                    // Unlock runs in finally, so the buffer is unlocked even when the size check
                    // or the copy throws.
                    buffer.Unlock();
                }
                // Marks the whole frame as valid data, so all copied bytes become part of the
                // sample.
                buffer.CurrentLength = _frameBytes;

                sample = MediaFactory.MFCreateSample();
                sample.AddBuffer(buffer);
                // Timestamps come from the frame count, not a clock: at 333,333 units per frame,
                // frame 3 is stamped 999,999.
                sample.SampleTime = _frameIndex * _frameDurationHns;
                sample.SampleDuration = _frameDurationHns;
                RunMediaFoundationCall("Could not write MP4 frame.", "WriteSample", () => _writer.WriteSample(_streamIndex, sample));
                // Incremented only after WriteSample succeeds, so a failed write does not advance
                // the timeline.
                _frameIndex++;
            }
            finally
            {
                // Releases this method's references to the sample and buffer whether or not the
                // write succeeded.
                DisposeCom(sample);
                DisposeCom(buffer);
            }
        }

        public void Complete()
        {
            // Repeat calls and calls after Dispose do nothing; a failing Finalize leaves
            // _completed false.
            if (_completed || _disposed) return;
            RunMediaFoundationCall("Could not finalize MP4 file.", "Finalize", () => _writer.Finalize());
            _completed = true;
            Trace($"Finalized MP4 file. Frames written={_frameIndex}");
        }

        public void Dispose()
        {
            if (_disposed) return;
            try
            {
                // Finalize is attempted when Complete did not succeed; any error is swallowed so
                // the releases and shutdown below still run.
                if (!_completed && _writer != null) _writer.Finalize();
            }
            catch { }
            DisposeCom(_inputType);
            DisposeCom(_outputType);
            DisposeCom(_writer);
            try
            {
                // Pairs with the successful MFStartup in the constructor.
                if (_mediaFoundationStarted) MediaFactory.MFShutdown();
            }
            catch { }
            _disposed = true;
        }

        /// <summary>
        /// Wraps AddStream so a failure is traced and rethrown with the requested size and frame
        /// rate in the message, keeping the HRESULT as the error code.
        /// </summary>
        private int AddStream(int width, int framesPerSecond)
        {
            try
            {
                return _writer.AddStream(_outputType);
            }
            catch (Exception ex) when (TryGetHResult(ex, out int code))
            {
                Trace("AddStream failed: " + FormatHResult(code));
                throw new COMException(
                    $"Could not add MP4 video stream ({width}x{_height} @ {framesPerSecond} fps). {FormatHResult(code)}.",
                    code);
            }
        }

        private static void SetGuid(IMFAttributes attributes, Guid key, Guid value)
        {
            Check(attributes.Set(key, value), "Could not set MP4 media type GUID.");
        }

        private static void SetUInt32(IMFAttributes attributes, Guid key, int value)
        {
            // Negative values are clamped to 0 before the cast to uint.
            Check(attributes.Set(key, (uint)Math.Max(0, value)), "Could not set MP4 media type value.");
        }

        private static void SetRatio(IMFAttributes attributes, Guid key, int numerator, int denominator)
        {
            Check(attributes.Set(key, PackRatio(numerator, denominator)), "Could not set MP4 media type ratio.");
        }

        /// <summary>
        /// Packs two 32-bit values into one 64-bit attribute with the numerator in the high half:
        /// 1920 and 1080 give 0x0000078000000438. LogRatioAttribute splits it back the same way.
        /// </summary>
        private static ulong PackRatio(int numerator, int denominator)
        {
            return ((ulong)(uint)numerator << 32) | (uint)denominator;
        }

        /// <summary>
        /// Copies row by row because Skia's RowBytes may include padding beyond Width * 4, while
        /// the target buffer is packed at exactly Width * 4 bytes per row.
        /// </summary>
        private static unsafe void CopyBitmapToBuffer(SKBitmap bitmap, IntPtr target)
        {
            byte* source = (byte*)bitmap.GetPixels().ToPointer();
            byte* destination = (byte*)target.ToPointer();
            int sourceStride = bitmap.RowBytes;
            int destinationStride = bitmap.Width * 4;
            for (int y = 0; y < bitmap.Height; y++)
            {
                Buffer.MemoryCopy(source + y * sourceStride, destination + y * destinationStride, destinationStride, destinationStride);
            }
        }

        private static void Check(SharpGen.Runtime.Result result, string message)
        {
            // Success codes pass through; a failure becomes a COMException whose HResult is the
            // failing code.
            if (result.Failure) throw new COMException(message + " " + FormatHResult(result.Code) + ".", result.Code);
        }

        /// <summary>
        /// Runs a Media Foundation call and turns any exception carrying a failing HRESULT into a
        /// traced COMException with the caller's message; other exceptions propagate untouched.
        /// </summary>
        private void RunMediaFoundationCall(string message, string operation, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (TryGetHResult(ex, out int code))
            {
                Trace(operation + " failed: " + FormatHResult(code));
                throw new COMException(message + " " + FormatHResult(code) + ".", code);
            }
        }

        /// <summary>
        /// SharpGen exceptions supply their result code directly; for any other exception the
        /// HResult counts only when negative, so exceptions with a non-negative HResult slip past
        /// the filters that call this.
        /// </summary>
        private static bool TryGetHResult(Exception exception, out int hr)
        {
            if (exception is SharpGen.Runtime.SharpGenException sdp)
            {
                hr = sdp.ResultCode.Code;
                return true;
            }
            hr = exception.HResult;
            return hr < 0;
        }

        private void Trace(string message)
        {
            // Does nothing when no log callback was given; every message is prefixed with "[MP4]".
            _log?.Invoke("[MP4] " + message);
        }

        /// <summary>
        /// Dumps a media type's attributes. Each read is guarded, so keys absent from this type,
        /// such as the stride on the output type or the bitrate and profile on the input type, are
        /// logged as not set instead of throwing.
        /// </summary>
        private void LogVideoMediaType(string label, IMFAttributes attributes)
        {
            Trace(label + ":");
            try
            {
                Trace($"  Attribute count: {attributes.Count}");
            }
            catch (Exception ex) when (TryGetHResult(ex, out int code))
            {
                Trace("  Attribute count: " + FormatHResult(code));
            }

            LogGuidAttribute(attributes, MediaTypeAttributeKeys.MajorType, "MF_MT_MAJOR_TYPE");
            LogGuidAttribute(attributes, MediaTypeAttributeKeys.Subtype, "MF_MT_SUBTYPE");
            LogUInt32Attribute(attributes, MediaTypeAttributeKeys.AvgBitrate, "MF_MT_AVG_BITRATE");
            LogUInt32Attribute(attributes, MediaTypeAttributeKeys.InterlaceMode, "MF_MT_INTERLACE_MODE");
            LogUInt32Attribute(attributes, MediaTypeAttributeKeys.Mpeg2Profile, "MF_MT_MPEG2_PROFILE");
            LogRatioAttribute(attributes, MediaTypeAttributeKeys.FrameSize, "MF_MT_FRAME_SIZE", "x");
            LogRatioAttribute(attributes, MediaTypeAttributeKeys.FrameRate, "MF_MT_FRAME_RATE", "/");
            LogRatioAttribute(attributes, MediaTypeAttributeKeys.PixelAspectRatio, "MF_MT_PIXEL_ASPECT_RATIO", ":");
            LogUInt32Attribute(attributes, MediaTypeAttributeKeys.DefaultStride, "MF_MT_DEFAULT_STRIDE");
        }

        private void LogGuidAttribute(IMFAttributes attributes, Guid key, string name)
        {
            Guid value = default;
            SharpGen.Runtime.Result result = attributes.GetGUID(key, ref value);
            if (result.Failure)
            {
                Trace($"  {name}: <not set> ({FormatHResult(result.Code)})");
                return;
            }
            Trace("  " + name + ": " + FormatGuidValue(value));
        }

        private void LogUInt32Attribute(IMFAttributes attributes, Guid key, string name)
        {
            SharpGen.Runtime.Result result = attributes.GetUInt32(key, out uint value);
            Trace(result.Failure ? $"  {name}: <not set> ({FormatHResult(result.Code)})" : $"  {name}: {value}");
        }

        private void LogRatioAttribute(IMFAttributes attributes, Guid key, string name, string separator)
        {
            SharpGen.Runtime.Result result = attributes.GetUInt64(key, out ulong packed);
            if (result.Failure)
            {
                Trace($"  {name}: <not set> ({FormatHResult(result.Code)})");
                return;
            }
            uint high = (uint)(packed >> 32);
            uint low = (uint)(packed & 0xFFFFFFFF);
            // A 1920x1080 frame size logs as "1920x1080 (0x0000078000000438)".
            Trace($"  {name}: {high}{separator}{low} (0x{packed:X16})");
        }

        private static string FormatGuidValue(Guid value)
        {
            string name = null;
            if (value == MediaTypeGuids.Video) name = "MFMediaType_Video";
            else if (value == MfVideoFormatH264) name = "MFVideoFormat_H264";
            else if (value == MfVideoFormatRgb32) name = "MFVideoFormat_RGB32";
            // Known GUIDs get a readable name before the braced form; any other GUID is printed
            // braced only.
            return name == null ? value.ToString("B") : $"{name} {value:B}";
        }

        /// <summary>
        /// Shows the code as unsigned hex and adds a name for the listed Media Foundation errors;
        /// 0xC00D36B4 yields "HRESULT 0xC00D36B4 (MF_E_INVALIDMEDIATYPE)".
        /// </summary>
        private static string FormatHResult(int hr)
        {
            uint code = unchecked((uint)hr);
            string name;
            switch (code)
            {
                case 0xC00D36B4: name = "MF_E_INVALIDMEDIATYPE"; break;
                case 0xC00D36BD: name = "MF_E_INVALIDTYPE"; break;
                case 0xC00D36C4: name = "MF_E_UNSUPPORTED_BYTESTREAM_TYPE"; break;
                case 0xC00D5212: name = "MF_E_TOPO_CODEC_NOT_FOUND"; break;
                case 0xC00D6D60: name = "MF_E_TRANSFORM_TYPE_NOT_SET"; break;
                default: name = null; break;
            }
            return name == null ? $"HRESULT 0x{code:X8}" : $"HRESULT 0x{code:X8} ({name})";
        }

        /// <summary>
        /// Tolerates null, so Dispose and the finally blocks can pass objects that were never
        /// created.
        /// </summary>
        private static void DisposeCom(IDisposable comObject)
        {
            if (comObject != null) comObject.Dispose();
        }
    }
}
