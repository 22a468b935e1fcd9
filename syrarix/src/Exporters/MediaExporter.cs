/*
 * Exports the active Rhino viewport as a PNG image, or a simulation recording as an MP4 animation,
 * with optional legend and stats overlays. Image exports come from either a save dialog or a
 * command-line prompt. Both capture the viewport through ReportHelpers at a size resolved by
 * ImageExportResolution, then pass through ComposeExportImage and ProcessAndSaveImage to be
 * encoded and written. Animation export takes the Wind or Stormwater manager from the active tab
 * and steps the chosen recording's timeline once per video frame. Each frame is grabbed by a
 * framebuffer capture conduit, laid out with the legend by AnimationFrameComposer and streamed to
 * Mp4VideoWriter. The animation path changes shared playback and recording state on that manager,
 * restores it in a finally block and writes a diagnostics log beside the video.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using SkiaSharp;
using syrarix.Commands;
using syrarix.Data;
using syrarix.Exporters.Report;

namespace syrarix.Exporters;

/// <summary>
/// Export orchestration for images and animations. Captures the viewport and
/// composites the legend and stats overlays via <see cref="ImageOverlayRenderer"/>.
/// </summary>
internal static class MediaExporter
{
    /// <summary>
    /// Upper bound on the long edge of the dialog preview capture. Small viewports are instead
    /// capped at twice their own long edge (see CaptureImagePreview).
    /// </summary>
    private const int ImagePreviewLongEdge = 900;
    private const int AnimationExportFramesPerSecond = 24;
    /// <summary>
    /// Bitrate handed unchanged to Mp4VideoWriter for every animation export.
    /// </summary>
    private const int AnimationExportBitrate = 64_000_000;
    /// <summary>
    /// Long edge requested from the framebuffer capture for each animation frame. It equals the
    /// maximum video width, so a landscape capture needs no downscale unless a legend makes it too
    /// tall.
    /// </summary>
    private const int AnimationExportTargetLongEdge = 3840;
    private const int AnimationExportMaxVideoWidth = 3840;
    private const int AnimationExportMaxVideoHeight = 2160;
    /// <summary>
    /// Per-frame wait passed to the framebuffer conduit. A frame that does not arrive in time
    /// aborts the whole export.
    /// </summary>
    private const int AnimationFramebufferCaptureTimeoutMs = 5000;
    /// <summary>
    /// Extra factor on top of the capture-to-viewport scale, applied only to the legend panel in
    /// animations.
    /// </summary>
    private const float AnimationLegendScaleMultiplier = 2f;
    /// <summary>
    /// Supersample factor passed to ImageOverlayRenderer.RenderLegendPanel. It is also logged when
    /// an export starts.
    /// </summary>
    private const float AnimationOverlaySupersample = 8f;

    #region Capture

    /// <summary>
    /// Captures the active viewport into a standalone bitmap for the image dialog
    /// preview. Also reports the capture-space overlay scale used by the dialog's
    /// legend/stats preview.
    /// </summary>
    public static SKBitmap CaptureImagePreview(RhinoView view, out float overlayScale)
    {
        // Assigned before the null check so the out parameter is defined even when no bitmap is
        // returned.
        overlayScale = 1.0f;
        if (view is null) return null;

        // The preview is at most 900 px on its long edge and at most twice the viewport's long
        // edge. For example, 1200x800 gives min(900, 2400) = 900 and an overlay scale of 0.75,
        // while 300x200 gives min(900, 600) = 600 and a scale of 2. Math.Max(1, ...) keeps a
        // zero-sized viewport from dividing by zero.
        var viewportSize = view.ActiveViewport.Size;
        var longEdge = Math.Max(1, Math.Max(viewportSize.Width, viewportSize.Height));
        var previewLongEdge = Math.Min(ImagePreviewLongEdge, longEdge * 2);
        overlayScale = previewLongEdge / (float)longEdge;

        // Re-use Report's clone-based capture.
        return ReportHelpers.ReportCloneViewportToBitmap(
            view, previewLongEdge, false);
    }

    /// <summary>
    /// Captures the viewport at the resolved export pixel size.
    /// </summary>
    internal static SKBitmap CaptureImageExport(
        ImageCaptureSelection selection,
        int horizontalResolution = 0)
    {
        // The viewport size stored in the selection is used here, not the view's current size. The
        // export resolution therefore follows the viewport as it was when the selection was made.
        var exportSize = ImageExportResolution.ResolvePixelSize(
            selection.ViewportSize,
            horizontalResolution);
        return ReportHelpers.ReportCloneViewportToBitmap(
            selection.View,
            exportSize,
            false);
    }

    #endregion

    #region Rhino commands (interactive)

    public static Result ExportImage(
        RhinoDoc doc,
        ExportAnalysisOptions opts,
        ImageCaptureSelection selection)
    {
        // A null selection means the caller had no view to capture. The command fails before any
        // dialog opens.
        if (selection is null)
        {
            RhinoApp.WriteLine("No viewport capture available.");
            return Result.Failure;
        }

        // The default file name is a timestamp to the second, so repeated exports land on
        // different names unless two happen within the same second.
        var dlg = new SaveFileDialog
        {
            Title = "Save image",
            Filter = "PNG image|*.png",
            FileName = $"syrarix_{DateTime.Now:yyMMdd_HHmmss}.png"
        };
        // A closed or dismissed dialog returns Cancel without writing anything or printing a
        // message.
        if (!dlg.ShowDialog().GetValueOrDefault())
            return Result.Cancel;

        // Disposed when the method returns. ComposeExportImage always produces a separate bitmap,
        // so disposing the capture does not affect what was saved.
        using var capture = CaptureImageExport(selection, opts.ImageWidth);
        if (capture is null)
        {
            RhinoApp.WriteLine("Capture produced no image.");
            return Result.Failure;
        }

        // The overlay scale is the capture size relative to the recorded viewport size, multiplied
        // by the user's normalized text size. Legend and stats text therefore grow with the export
        // resolution and with the text-size setting.
        float renderScale = ImageExportResolution.OverlayScale(
            selection.ViewportSize,
            new Size(capture.Width, capture.Height))
            * ImageExportTextSize.Normalize(opts.TextScale);

        // openAfterSave is set only here, so the dialog path opens the PNG in the default viewer
        // and the scripted path does not.
        return ProcessAndSaveImage(
            capture,
            opts.AddLegend,
            opts.AddStats,
            opts.AddTransparent,
            dlg.FileName,
            renderScale,
            openAfterSave: true);
    }

    public static Result ExportAnimation(
        RhinoDoc doc,
        ExportAnalysisOptions opts,
        ImageCaptureSelection selection)
    {
        if (selection is null)
        {
            RhinoApp.WriteLine("No viewport capture available.");
            return Result.Failure;
        }

        // Only the Wind and Stormwater tabs can supply a recording library, playback and
        // simulation control. Any other tab stops the export here.
        if (!TryGetAnimationExportContext(out var context))
        {
            RhinoApp.WriteLine("Switch to Wind or Stormwater before exporting an animation.");
            return Result.Failure;
        }

        // The requested recording is mapped to the library's own entry instance. Timeline changes
        // below are then made on the object the library activates.
        var recording = ResolveAnimationRecording(context, opts.AnimationRecording);
        if (recording is null)
        {
            RhinoApp.WriteLine($"No {context.AnalysisName.ToLowerInvariant()} recording selected.");
            return Result.Failure;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Save animation",
            Filter = "MP4 video|*.mp4",
            FileName = $"syrarix_{DateTime.Now:yyMMdd_HHmmss}.mp4"
        };
        if (!dlg.ShowDialog().GetValueOrDefault())
            return Result.Cancel;

        // An .mp4 suffix is added when missing, so the video, the diagnostics path and the
        // deletion in the finally block all use the same name.
        var destinationPath = dlg.FileName.EndsWith(
            ".mp4",
            StringComparison.OrdinalIgnoreCase)
            ? dlg.FileName
            : dlg.FileName + ".mp4";
        var diagnosticPath = GetAnimationDiagnosticPath(destinationPath);
        // The log may be null if it could not be created. The using is still valid, and
        // WriteAnimationDiagnostic tolerates a null writer.
        using var diagnosticLog = CreateAnimationDiagnosticLog(diagnosticPath);
        // Local helper so every message goes both to the diagnostics file and, by default, to the
        // command line.
        void Log(string message, bool echoToCommandLine = true)
        {
            WriteAnimationDiagnostic(diagnosticLog, message, echoToCommandLine);
        }

        Log($"Diagnostics log: {diagnosticPath}");
        Log($"Destination: {destinationPath}");

        // Timeline position, live playback and recording mode are recorded before anything
        // changes. The outer finally puts all four back, whether the export succeeds, fails or is
        // cancelled.
        var originalTimelinePosition = recording.TimelinePosition.CurrentValue;
        var originalPlaybackTimelinePosition = context.Playback.TimelinePosition.CurrentValue;
        var originalPlaybackIsLive = context.Playback.IsLive.Active;
        var originalRecordingMode = context.Simulation.IsRecordingMode.Active;
        var cancelled = false;
        var progress = new ReportProgressPopup("Exporting animation", "Preparing recording");
        progress.Show();

        try
        {
            // Recording mode is turned on before the recording is activated, and both remain
            // changed until the outer finally restores them.
            context.Simulation.IsRecordingMode.Active = true;
            context.RecordingLibrary.ActivateRecording(recording);

            // A negative total duration is floored at 0, so every frame would then sample position
            // 0.
            var timelineDuration = Math.Max(
                0,
                recording.TotalDuration.CurrentValue);
            // Playback duration is floored at one frame period (1/24 s), so the frame count is at
            // least 1. For example, 10 s of playback gives ceil(10 * 24) = 240 frames, and 10.01 s
            // gives 241.
            var playbackDuration = Math.Max(
                1d / AnimationExportFramesPerSecond,
                recording.PlaybackDurationSeconds);
            var frameCount = Math.Max(
                1,
                (int)Math.Ceiling(playbackDuration * AnimationExportFramesPerSecond));
            // The capture scale is the capture long edge divided by the viewport long edge. A
            // 1920x1080 viewport gives 3840 / 1920 = 2, so the legend is drawn at 2 * 2 = 4.
            var captureLongEdge = GetAnimationCaptureLongEdge();
            var captureScale = GetCaptureOverlayScale(selection, captureLongEdge);
            // The legend panel is supersampled and drawn at a bumped scale so it
            // stays legible on the 4K capture.
            var overlaySupersample = AnimationOverlaySupersample;
            var legendScale = captureScale * AnimationLegendScaleMultiplier;

            // Step 1: sample the exact recording timeline to the video clock,
            // at the original capture fidelity, one frame at a time.
            Log(
                $"Recording: analysis={context.AnalysisName}, recordingId={recording.Id}, " +
                $"timelineDuration={timelineDuration:G17}, playbackDuration={playbackDuration:G17}, " +
                $"frameCount={frameCount}, viewport={selection.ViewportSize.Width}x{selection.ViewportSize.Height}, " +
                $"captureLongEdge={captureLongEdge}, overlayScale={captureScale:G9}, " +
                $"legendScale={legendScale:G9}, overlaySupersample={overlaySupersample:G9}, " +
                $"videoBounds={AnimationExportMaxVideoWidth}x{AnimationExportMaxVideoHeight}, " +
                $"legend={opts.AddLegend}, transparent={opts.AddTransparent}");
            // The writer is created lazily from the first composed frame, because the output size
            // is known only after the composer has laid out a real capture.
            Mp4VideoWriter writer = null;
            try
            {
                // Both the conduit and the composer are scoped to this try block. They are
                // disposed on any exit, including the early returns inside the loop, before the
                // inner finally disposes the writer.
                using var framebufferCapture = new ViewportFramebufferCaptureConduit(
                    message => Log(message));
                using var composer = new AnimationFrameComposer(
                    opts.AddLegend,
                    opts.AddTransparent,
                    legendScale);
                // The conduit is enabled once for the whole loop rather than per frame.
                framebufferCapture.Enabled = true;
                Log(
                    $"Framebuffer capture: viewportId={selection.View.ActiveViewport.Id}, " +
                    $"timeoutMs={AnimationFramebufferCaptureTimeoutMs}");
                for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
                {
                    // Cancellation is checked before each frame. Setting cancelled makes the outer
                    // finally delete the partial MP4 after the writer has been disposed.
                    if (progress.Cancelled)
                    {
                        cancelled = true;
                        progress.Close();
                        return Result.Cancel;
                    }

                    // Frames are spread evenly from the start to the end of the timeline, with the
                    // last frame landing exactly on the end. With 240 frames and a 60 s timeline,
                    // frame 120 samples 60 * 120 / 239, about 30.13 s. A single frame samples the
                    // end.
                    var playbackFraction = frameCount <= 1
                        ? 1d
                        : frameIndex / (double)(frameCount - 1);
                    var timelinePosition = timelineDuration * playbackFraction;

                    // The recording timeline is moved before the capture, so the conduit grabs the
                    // viewport showing this frame's state.
                    SetAnimationTimelinePosition(
                        context,
                        recording,
                        timelinePosition);

                    using var captureClone = CaptureAnimationViewportFrame(
                        framebufferCapture,
                        selection,
                        captureLongEdge,
                        out var frameError);
                    // A failed frame aborts the whole export as a failure. It is marked cancelled
                    // so the incomplete video file is removed in the outer finally.
                    if (captureClone is null)
                    {
                        RhinoApp.WriteLine(frameError ?? "Framebuffer capture produced no image.");
                        cancelled = true;
                        progress.Close();
                        return Result.Failure;
                    }
                    // Only the first frame's capture format is logged, to keep the diagnostics
                    // file small.
                    if (frameIndex == 0)
                    {
                        Log(
                            $"Framebuffer first frame: {captureClone.Width}x{captureClone.Height}, " +
                            $"colorType={captureClone.ColorType}, alphaType={captureClone.AlphaType}");
                    }

                    // Step 2: compose the capture and legend onto the video canvas.
                    using var composed = composer.Compose(captureClone);
                    // Later frames are assumed to compose to the same size as the first, since the
                    // writer is fixed to those dimensions.
                    if (writer is null)
                    {
                        Log(
                            $"First frame: {composed.Width}x{composed.Height}, " +
                            $"colorType={composed.ColorType}, alphaType={composed.AlphaType}");
                        Log($"Frame layout: {composer.LastLayoutSummary}");
                        writer = new Mp4VideoWriter(
                            destinationPath,
                            composed.Width,
                            composed.Height,
                            AnimationExportFramesPerSecond,
                            AnimationExportBitrate,
                            message => Log(message));
                    }
                    writer.WriteFrame(composed);
                    // Progress is rounded to whole percent after each frame. Frame 1 of 240
                    // reports round(0.417) = 0, and the last frame reports 100.
                    var frameProgress = (int)Math.Round((frameIndex + 1) * 100d / frameCount);
                    progress.UpdateProgress(
                        frameProgress,
                        $"Rendering frame {frameIndex + 1}/{frameCount}");
                }
                // Complete runs only after the loop finishes normally. On an early return or an
                // exception the writer is just disposed.
                writer?.Complete();
            }
            finally
            {
                writer?.Dispose();
            }

            // Success path: the popup is closed, and the file is opened in the default viewer
            // before the finally restores playback state.
            progress.Close();

            RhinoApp.WriteLine($"Animation exported: {destinationPath}");
            SyrarixExportAnalysis.OpenFileInDefaultViewer(
                destinationPath,
                "exported animation");

            return Result.Success;
        }
        catch (Exception ex)
        {
            progress.Close();
            // Marks the export as failed, so the finally deletes the partial MP4. The diagnostics
            // log is a separate file and is kept.
            cancelled = true;
            Log($"Failure detail: {ex}", echoToCommandLine: false);
            RhinoApp.WriteLine($"Animation export failed: {ex.Message}");
            RhinoApp.WriteLine($"Animation export diagnostics: {diagnosticPath}");
            return Result.Failure;
        }
        finally
        {
            try
            {
                // Restored values are clamped to each slider's current range, so a saved position
                // outside that range is never written back.
                recording.TimelinePosition.CurrentValue =
                    Math.Clamp(
                        originalTimelinePosition,
                        recording.TimelinePosition.MinValue,
                        recording.TimelinePosition.MaxValue);
                context.Playback.TimelinePosition.CurrentValue =
                    Math.Clamp(
                        originalPlaybackTimelinePosition,
                        context.Playback.TimelinePosition.MinValue,
                        context.Playback.TimelinePosition.MaxValue);
                context.Playback.IsLive.Active = originalPlaybackIsLive;
                context.Simulation.IsRecordingMode.Active = originalRecordingMode;
                // Redraws the views so they show the restored timeline state instead of the last
                // exported frame.
                doc.Views.Redraw();
            }
            catch
            {
                // Playback cleanup should not mask the original export result.
            }

            // Runs after state restoration, and only for cancellation, frame failure or an
            // exception.
            if (cancelled)
                TryDeleteFile(destinationPath);
        }
    }

    private static string GetAnimationDiagnosticPath(string destinationPath)
    {
        // The log sits beside the video, for example out.mp4 gives out.mp4.log.txt.
        return destinationPath + ".log.txt";
    }

    private static StreamWriter CreateAnimationDiagnosticLog(string diagnosticPath)
    {
        try
        {
            // Creates the parent directory if it is missing, although the save dialog path
            // normally already exists.
            var directory = Path.GetDirectoryName(diagnosticPath);
            if (!string.IsNullOrWhiteSpace(directory)
                && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create truncates a log left by an earlier export to the same path.
            // FileShare.ReadWrite lets the log be opened while the export is still writing it.
            var stream = new FileStream(
                diagnosticPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.ReadWrite);
            // AutoFlush writes each line straight through, so the log holds everything up to a
            // crash or failure.
            return new StreamWriter(stream, Encoding.UTF8)
            {
                AutoFlush = true
            };
        }
        catch (Exception ex)
        {
            // A log that cannot be created is reported but does not stop the export. Null is
            // returned and logging falls back to the command line.
            RhinoApp.WriteLine($"Animation export diagnostics could not be created: {ex.Message}");
            return null;
        }
    }

    private static void WriteAnimationDiagnostic(
        StreamWriter diagnosticLog,
        string message,
        bool echoToCommandLine)
    {
        // The same prefixed line is used for the command line and the file. The file copy also
        // gets an ISO 8601 round-trip timestamp.
        var line = $"[syrarix animation export] {message}";
        if (echoToCommandLine)
        {
            RhinoApp.WriteLine(line);
        }

        // Write errors are swallowed, so a full disk or a closed log never interrupts frame
        // capture.
        try
        {
            diagnosticLog?.WriteLine($"{DateTime.Now:O} {line}");
        }
        catch
        {
            // Diagnostics must not affect export execution.
        }
    }

    private static int GetAnimationCaptureLongEdge()
    {
        // 4K capture, matching the MP4 width bound.
        return AnimationExportTargetLongEdge;
    }

    /// <summary>
    /// A viewport long edge of 0 is treated as 1. The result never drops below 0.25, which only
    /// matters for viewports whose long edge exceeds 15360 px.
    /// </summary>
    private static float GetCaptureOverlayScale(
        ImageCaptureSelection selection,
        int captureLongEdge)
    {
        var viewportLongEdge = Math.Max(
            1,
            Math.Max(selection.ViewportSize.Width, selection.ViewportSize.Height));
        return Math.Max(0.25f, captureLongEdge / (float)viewportLongEdge);
    }

    private static bool TryGetAnimationExportContext(out AnimationExportContext context)
    {
        context = null;
        // The active tab label decides the analysis. It is compared ordinally against the
        // localized Wind and Stormwater labels, so it must match exactly.
        var managers = SyrarixData.AnalysisManagerCollection;
        var tabName = SyrarixData.GlobalSettings.ActiveTabName?.Text;
        if (managers is null || string.IsNullOrWhiteSpace(tabName))
            return false;

        if (string.Equals(tabName, Strings.Wind_Label, StringComparison.Ordinal))
        {
            var manager = managers.WindManager;
            // The same manager instance fills all three roles: recording library, playback and
            // simulation control.
            context = new AnimationExportContext(
                Strings.Wind_Label,
                manager,
                manager,
                manager);
            return true;
        }

        if (string.Equals(tabName, Strings.Stormwater_Label, StringComparison.Ordinal))
        {
            var manager = managers.StormwaterManager;
            context = new AnimationExportContext(
                Strings.Stormwater_Label,
                manager,
                manager,
                manager);
            return true;
        }

        return false;
    }

    private static SimulationRecordingEntry ResolveAnimationRecording(
        AnimationExportContext context,
        SimulationRecordingEntry requested)
    {
        // A null request yields null, which ExportAnimation reports as no recording selected.
        if (requested is null)
            return null;

        // A match is a recording with the same Id, or with the same file path compared
        // case-insensitively. The first match in library order wins.
        foreach (var recording in context.RecordingLibrary.Recordings)
        {
            if (recording.Id == requested.Id ||
                string.Equals(
                    recording.FilePath,
                    requested.FilePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return recording;
            }
        }

        // On a miss, recordings for the active document are reloaded once and searched again with
        // the same rule, before giving up.
        context.RecordingLibrary.LoadRecordingsForActiveDocument();
        foreach (var recording in context.RecordingLibrary.Recordings)
        {
            if (recording.Id == requested.Id ||
                string.Equals(
                    recording.FilePath,
                    requested.FilePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return recording;
            }
        }

        return null;
    }

    private static void SetAnimationTimelinePosition(
        AnimationExportContext context,
        SimulationRecordingEntry recording,
        double timelinePosition)
    {
        // The position is clamped to the recording timeline's range. A floating-point overshoot on
        // the last frame therefore stays inside the range.
        var clamped = Math.Clamp(
            timelinePosition,
            recording.TimelinePosition.MinValue,
            recording.TimelinePosition.MaxValue);
        recording.TimelinePosition.CurrentValue = clamped;
        // Live playback is switched off on every frame while the timeline is set directly.
        context.Playback.IsLive.Active = false;
    }

    private static SKBitmap CaptureAnimationViewportFrame(
        ViewportFramebufferCaptureConduit frameCapture,
        ImageCaptureSelection selection,
        int maxLongEdge,
        out string error)
    {
        // The conduit returns a bitmap capped at maxLongEdge or null, and fills error on failure.
        var capture = frameCapture.Capture(
            selection.View,
            maxLongEdge,
            AnimationFramebufferCaptureTimeoutMs,
            out error);
        if (capture is not null)
            return capture;

        // A blank error is replaced with a generic message, so the caller always has text to
        // print.
        if (string.IsNullOrWhiteSpace(error))
            error = "Framebuffer capture produced no image.";
        return null;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Existing files only. Exceptions such as a locked file are ignored, and the partial
            // file is then left behind.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Cleanup of a partial export is best effort.
        }
    }

    /// <summary>
    /// Holds the analysis label and the manager's three interfaces that the animation path drives,
    /// so the export code is the same for Wind and Stormwater.
    /// </summary>
    private sealed class AnimationExportContext
    {
        internal AnimationExportContext(
            string analysisName,
            Data.Interfaces.IRecordingLibraryCapable recordingLibrary,
            Data.Interfaces.IPlaybackCapable playback,
            Data.Interfaces.ISimulationControllable simulation)
        {
            AnalysisName = analysisName;
            RecordingLibrary = recordingLibrary;
            Playback = playback;
            Simulation = simulation;
        }

        internal string AnalysisName { get; }
        internal Data.Interfaces.IRecordingLibraryCapable RecordingLibrary { get; }
        internal Data.Interfaces.IPlaybackCapable Playback { get; }
        internal Data.Interfaces.ISimulationControllable Simulation { get; }
    }

    /// <summary>
    /// Places animation frames on a video canvas, with the legend panel below
    /// the captured viewport. When the composite exceeds the 3840x2160 MP4
    /// bounds it is scaled down uniformly and centred (letterboxed or
    /// pillarboxed).
    /// </summary>
    private sealed class AnimationFrameComposer : IDisposable
    {
        private readonly bool _transparentBackground;
        private readonly float _overlayScale;
        private readonly AnalysisDescriptor _descriptor;
        /// <summary>
        /// Cached legend bitmap owned by the composer and disposed in Dispose. It is rebuilt only
        /// when the capture width changes.
        /// </summary>
        private SKBitmap _legendPanel;
        /// <summary>
        /// Capture width the cached panel was rendered for. A different width forces a rebuild.
        /// </summary>
        private int _legendCaptureWidth;
        /// <summary>
        /// Padding reported by RenderLegendPanel. It is used above and below the panel and for the
        /// right inset.
        /// </summary>
        private int _legendPad;
        private bool _disposed;

        internal string LastLayoutSummary { get; private set; } = string.Empty;

        internal AnimationFrameComposer(
            bool addLegend,
            bool transparentBackground,
            float overlayScale)
        {
            _transparentBackground = transparentBackground;
            _overlayScale = overlayScale;
            // The descriptor is set only when a legend was requested and an analysis is available.
            // Otherwise it stays null, and Compose never draws a legend.
            if (addLegend
                && AnalysisDescriptorFactory.TryForCurrent(out var descriptor))
            {
                _descriptor = descriptor;
            }
        }

        internal SKBitmap Compose(SKBitmap capture)
        {
            // Must run before the layout below, because the panel's height and padding decide the
            // content height.
            EnsureLegendPanel(capture.Width);

            var hasLegend = _legendPanel is not null;
            var contentWidth = capture.Width;
            // The legend adds its height plus padding above and below. With a 3840x2160 capture, a
            // 300 px panel and 20 px pad, the content height is 2160 + 300 + 40 = 2500.
            var contentHeight = capture.Height +
                (hasLegend ? _legendPanel.Height + _legendPad * 2 : 0);
            var fitScale = 1f;
            int outputWidth;
            int outputHeight;
            var offsetX = 0f;
            var offsetY = 0f;
            // Content wider or taller than 3840x2160 is shrunk to fit and placed on a full
            // 3840x2160 canvas.
            if (contentWidth > AnimationExportMaxVideoWidth
                || contentHeight > AnimationExportMaxVideoHeight)
            {
                // Uniformly downscale the whole composite so it never
                // exceeds the MP4 bounds, centred on the canvas.
                fitScale = Math.Min(
                    AnimationExportMaxVideoWidth / (float)contentWidth,
                    AnimationExportMaxVideoHeight / (float)contentHeight);
                outputWidth = AnimationExportMaxVideoWidth;
                outputHeight = AnimationExportMaxVideoHeight;
                var scaledContentWidth = contentWidth * fitScale;
                var scaledContentHeight = contentHeight * fitScale;
                offsetX = (outputWidth - scaledContentWidth) * 0.5f;
                offsetY = (outputHeight - scaledContentHeight) * 0.5f;
                LastLayoutSummary =
                    $"content={contentWidth}x{contentHeight}, output={outputWidth}x{outputHeight}, " +
                    $"fitScale={fitScale:G9}, offset={offsetX:G9},{offsetY:G9}";
            }
            else
            {
                // Round up to even dimensions for the video encoder.
                outputWidth = contentWidth + (contentWidth & 1);
                outputHeight = contentHeight + (contentHeight & 1);
                LastLayoutSummary =
                    $"content={contentWidth}x{contentHeight}, output={outputWidth}x{outputHeight}, fitScale=1";
            }

            // Transparent exports use premultiplied alpha on a transparent fill, while solid
            // exports are opaque on white.
            var alphaType =
                _transparentBackground
                    ? SKAlphaType.Premul
                    : SKAlphaType.Opaque;
            // A new bitmap is returned for each frame, and the caller disposes it after writing.
            var composite = new SKBitmap(new SKImageInfo(
                outputWidth,
                outputHeight,
                SKColorType.Bgra8888,
                alphaType));
            using var canvas = new SKCanvas(composite);
            canvas.Clear(_transparentBackground
                ? SKColors.Transparent
                : SKColors.White);

            // The same Mitchell cubic sampling is used for the capture and the legend, whether or
            // not fitScale is 1.
            var sampling = new SKSamplingOptions(
                SKCubicResampler.Mitchell);
            var captureRect = new SKRect(
                offsetX,
                offsetY,
                offsetX + (capture.Width * fitScale),
                offsetY + (capture.Height * fitScale));
            using var captureImage = SKImage.FromBitmap(capture);
            canvas.DrawImage(
                captureImage,
                captureRect,
                sampling,
                null);

            if (hasLegend)
            {
                // Align the legend's right edge with the capture, inset by the pad.
                var panelX = offsetX + (capture.Width - _legendPad - _legendPanel.Width) * fitScale;
                var panelY = offsetY + (capture.Height + _legendPad) * fitScale;
                var panelRect = new SKRect(
                    panelX,
                    panelY,
                    panelX + _legendPanel.Width * fitScale,
                    panelY + _legendPanel.Height * fitScale);
                using var panelImage = SKImage.FromBitmap(_legendPanel);
                canvas.DrawImage(
                    panelImage,
                    panelRect,
                    sampling,
                    null);
            }

            return composite;
        }

        private void EnsureLegendPanel(int captureWidth)
        {
            if (_descriptor is null)
                return;
            if (_legendPanel is not null
                && _legendCaptureWidth == captureWidth)
            {
                return;
            }

            // The previous panel is disposed before being replaced, so only one legend bitmap is
            // held at a time.
            _legendPanel?.Dispose();
            _legendPanel = ImageOverlayRenderer.RenderLegendPanel(
                _descriptor,
                captureWidth,
                out _legendPad,
                _overlayScale,
                AnimationOverlaySupersample);
            _legendCaptureWidth = captureWidth;
        }

        public void Dispose()
        {
            // A guard flag makes repeated Dispose calls harmless.
            if (_disposed)
                return;
            _disposed = true;
            _legendPanel?.Dispose();
            _legendPanel = null;
        }
    }

    #endregion

    #region Scripted image export

    /// <summary>
    /// Command-line image export: prompts for legend, stats, transparency,
    /// resolution and output path, captures the active viewport and composites
    /// the legend/stats overlay on top via the shared ImageOverlayRenderer.
    /// </summary>
    public static Result RunScriptedImageExport(RhinoDoc doc)
    {
        var view = doc.Views.ActiveView;
        // Layout (page) views and a missing view are rejected, so the capture always comes from a
        // model viewport.
        if (view is null || view is RhinoPageView)
        {
            RhinoApp.WriteLine("Activate a model viewport before exporting an image.");
            return Result.Failure;
        }

        // All overlay toggles start Off, so pressing Enter straight away exports the bare capture.
        var legendToggle = new OptionToggle(false, "Off", "On");
        var statsToggle = new OptionToggle(false, "Off", "On");
        var transparentToggle = new OptionToggle(false, "Off", "On");
        // The resolution option defaults to a width derived from the viewport width and is bounded
        // to 640 through 7680.
        var resolution = new OptionInteger(
            ImageExportResolution.DefaultWidth(view.ActiveViewport.Size.Width),
            640,
            7680);
        string outputPath = null;

        var getter = new GetOption();
        getter.SetCommandPrompt("Export image");
        getter.AcceptNothing(true);
        getter.AddOptionToggle("Legend", ref legendToggle);
        getter.AddOptionToggle("Stats", ref statsToggle);
        getter.AddOptionToggle("Transparent", ref transparentToggle);
        getter.AddOptionInteger("Resolution", ref resolution);
        // Output is a plain option. Choosing it asks for a path, while the toggles and the integer
        // option update their values in place through the refs above.
        int operationIndex = getter.AddOption("Output");

        // Loop until the user commits with Enter/Space; option clicks keep
        // the prompt open.
        while (true)
        {
            // Each option click returns Option and loops back to the prompt. Enter returns Nothing
            // and breaks out, as does any other non-Option result. Cancel aborts with no file
            // written.
            var result = getter.Get();
            if (result == GetResult.Cancel)
                return Result.Cancel;
            if (result == GetResult.Nothing ||
                result != GetResult.Option)
            {
                // Enter/Space → commit. Any other result → stop prompting.
                break;
            }

            // Only the Output option needs more handling here. Other options have already updated
            // their bound values.
            if (getter.OptionIndex() != operationIndex)
                continue;

            var pathGetter = new GetString();
            pathGetter.SetCommandPrompt("Output path (file or directory)");
            pathGetter.AcceptNothing(false);
            var pathResult = pathGetter.Get();
            if (pathResult == GetResult.Cancel)
                return Result.Cancel;
            // A later Output choice overwrites an earlier path, so the last entered path wins.
            if (pathResult == GetResult.String)
                outputPath = pathGetter.StringResult()?.Trim();
        }

        // No path, or a blank one, falls back to the save dialog. A dialog cancel ends the command
        // as Cancel.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            // Blank path: interactive save dialog (default name + ext.)
            outputPath = AskImagePath();
            if (outputPath is null)
                return Result.Cancel;
        }
        else
        {
            // Quotes are removed, so a quoted path pasted from Explorer works.
            outputPath = outputPath.Trim('"');
            // An existing directory gets a timestamped PNG name inside it.
            if (Directory.Exists(outputPath))
            {
                outputPath = Path.Combine(
                    outputPath,
                    $"syrarix_{DateTime.Now:yyMMdd_HHmmss}.png");
            }
            else
            {
                // Otherwise the parent directory must exist. A bare file name has no directory
                // part, passes this check and is written relative to the current directory. A .png
                // extension is added when missing.
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    RhinoApp.WriteLine($"Directory does not exist: {directory}");
                    return Result.Failure;
                }
                if (!outputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    outputPath += ".png";
            }
        }

        var viewportSize = view.ActiveViewport.Size;
        var exportSize = ImageExportResolution.ResolvePixelSize(
            viewportSize,
            resolution.CurrentValue);
        using var capture = ReportHelpers.ReportCloneViewportToBitmap(
            view,
            exportSize,
            false);
        if (capture is null)
        {
            RhinoApp.WriteLine("Capture produced no image.");
            return Result.Failure;
        }

        // Unlike the dialog path, no text-size factor is applied here. The overlay scale follows
        // only the ratio of the capture size to the viewport size.
        float renderScale = ImageExportResolution.OverlayScale(
            viewportSize,
            new Size(capture.Width, capture.Height));

        return ProcessAndSaveImage(
            capture,
            legendToggle.CurrentValue,
            statsToggle.CurrentValue,
            transparentToggle.CurrentValue,
            outputPath,
            renderScale);

        // The dialog stays in its own method, so a scripted run that names its file never loads
        // the desktop UI.
        static string AskImagePath()
        {
            // Kept in its own local function, so a scripted run that names its file never
            // constructs the dialog.
            var resolvedDialog = new SaveFileDialog
            {
                Title = "Save image",
                Filter = "PNG image|*.png",
                FileName = $"syrarix_{DateTime.Now:yyMMdd_HHmmss}.png"
            };
            return resolvedDialog.ShowDialog().GetValueOrDefault() ? resolvedDialog.FileName : null;
        }
    }

    #endregion

    #region Composition (shared)

    /// <summary>
    /// Composites the captured viewport with the legend and stats overlay.
    /// Falls back to the plain capture (on white when transparency is off)
    /// when no overlay was requested or no analysis is available.
    /// </summary>
    internal static SKBitmap ComposeExportImage(
        SKBitmap capture,
        bool addLegend,
        bool addStats,
        bool transparentBackground,
        float overlayScale)
    {
        // The overlay is dropped when no analysis descriptor is available. The method then falls
        // through to the plain capture output.
        var wantsOverlay = addLegend || addStats;
        AnalysisDescriptor descriptor = null;
        if (wantsOverlay && !AnalysisDescriptorFactory.TryForCurrent(out descriptor))
            wantsOverlay = false;

        if (wantsOverlay && descriptor is not null)
        {
            // Stats are passed before legend in this call, the reverse of this method's own
            // parameter order.
            return ImageOverlayRenderer.Render(
                capture,
                addStats,
                addLegend,
                transparentBackground,
                descriptor,
                overlayScale,
                2f);
        }

        // Without an overlay, a solid export is flattened onto an opaque white bitmap of the same
        // size and color type.
        if (!transparentBackground)
        {
            // No overlay, but the export is solid → flatten the capture
            // onto white.
            var result = new SKBitmap(
                capture.Width,
                capture.Height,
                capture.ColorType,
                SKAlphaType.Opaque);
            using var canvas = new SKCanvas(result);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(capture, 0, 0);
            return result;
        }

        // Transparent exports with no overlay get a copy. Every path therefore returns a bitmap
        // separate from the capture, which the caller disposes.
        return capture.Copy();
    }

    private static Result ProcessAndSaveImage(
        SKBitmap capture,
        bool addLegend,
        bool addStats,
        bool transparentBackground,
        string destinationPath,
        float overlayScale,
        bool openAfterSave = false)
    {
        try
        {
            // The nested usings release the composite, the image, the encoded data and the file in
            // reverse order before the success message. File.Create overwrites an existing file at
            // the path.
            using (var composed = ComposeExportImage(
                capture,
                addLegend,
                addStats,
                transparentBackground,
                overlayScale))
            using (var image = SKImage.FromBitmap(composed))
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var fs = File.Create(destinationPath))
            {
                data.SaveTo(fs);
            }

            RhinoApp.WriteLine($"Image exported: {destinationPath}");
            if (openAfterSave)
            {
                SyrarixExportAnalysis.OpenFileInDefaultViewer(
                    destinationPath,
                    "exported image");
            }
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Save failed: {ex.Message}");
            return Result.Failure;
        }
    }

    #endregion
}
