// Compile-only stand-in for Vortice.MediaFoundation, the Media Foundation wrapper the plug-in's MP4
// writer (Exporters/Mp4VideoWriter.cs) calls; the package is not served. Media Foundation is a
// Windows system service: here MFStartup answers E_NOTIMPL, so the writer stops at its startup
// check, and the other members are never reached.
using System;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation
{
    public static class MediaFactory
    {
        private static readonly Result NotImplemented = new Result(unchecked((int)0x80004001));

        public static Result MFStartup() => NotImplemented;
        /// <summary>
        /// MFShutdown gives the same failure code here, while a real shutdown after a successful
        /// startup succeeds.
        /// </summary>
        public static Result MFShutdown() => NotImplemented;
        public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, IMFByteStream byteStream, IMFAttributes attributes) => throw Unavailable();
        public static IMFMediaType MFCreateMediaType() => throw Unavailable();
        public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();
        public static IMFSample MFCreateSample() => throw Unavailable();

        internal static Exception Unavailable() => new PlatformNotSupportedException("Media Foundation runs on Windows only.");
    }

    public static class MediaTypeAttributeKeys
    {
        public static readonly Guid MajorType, Subtype, AvgBitrate, InterlaceMode, Mpeg2Profile,
            FrameSize, FrameRate, PixelAspectRatio, DefaultStride;
    }

    public static class MediaTypeGuids
    {
        public static readonly Guid Video;
    }

    public static class VideoFormatGuids
    {
        public static readonly Guid Rgb32;
    }

    public class IMFByteStream : IDisposable
    {
        /// <summary>
        /// Every Dispose in this file does nothing, where the real wrappers release their COM
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class IMFAttributes : IDisposable
    {
        public Result Set(Guid key, Guid value) => throw MediaFactory.Unavailable();
        public Result Set(Guid key, uint value) => throw MediaFactory.Unavailable();
        public Result Set(Guid key, ulong value) => throw MediaFactory.Unavailable();
        public Result GetGUID(Guid key, ref Guid value) => throw MediaFactory.Unavailable();
        public Result GetUInt32(Guid key, out uint value) => throw MediaFactory.Unavailable();
        public Result GetUInt64(Guid key, out ulong value) => throw MediaFactory.Unavailable();
        public int Count => throw MediaFactory.Unavailable();
        public void Dispose() { }
    }

    public class IMFMediaType : IMFAttributes
    {
    }

    public class IMFSinkWriter : IDisposable
    {
        public int AddStream(IMFMediaType targetMediaType) => throw MediaFactory.Unavailable();
        public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes encodingParameters) => throw MediaFactory.Unavailable();
        public void BeginWriting() => throw MediaFactory.Unavailable();
        public void WriteSample(int streamIndex, IMFSample sample) => throw MediaFactory.Unavailable();
        public void Finalize() => throw MediaFactory.Unavailable();
        public void Dispose() { }
    }

    public class IMFMediaBuffer : IDisposable
    {
        public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unavailable();
        public void Unlock() => throw MediaFactory.Unavailable();
        public int CurrentLength { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }
        public void Dispose() { }
    }

    public class IMFSample : IDisposable
    {
        /// <summary>
        /// These are plain stored values here; the real sample passes them to the native IMFSample.
        /// </summary>
        public long SampleTime { get; set; }
        public long SampleDuration { get; set; }
        public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable();
        public void Dispose() { }
    }
}
