/*
 * Helpers and nested types behind the analysis-export command. The static helpers copy a month's
 * typical weather onto the UTCI and wind bindings, choose a wind for an extreme hour, and format
 * temperatures, rainfall and progress text for the report. ViewportPickConduit draws a pulsing
 * magenta frame on one viewport, with an optional square-crop shade. A timer thread drives that
 * frame by queueing redraws on the UI thread, and ViewportPickState feeds it the view under the
 * mouse. ReportCaptureScope sets and clears two global capture values around a capture.
 * ExportSessionState carries one export's views, preview bitmaps, payment objects and many fields
 * named with an init prefix.
 */
using syrarix.Exporters;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Timers;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Svg.Skia;
using syrarix.Data;
using syrarix.License;
using static syrarix.Data.SyrarixData;

namespace syrarix.Commands;

public partial class SyrarixExportAnalysis : Command
{
    /// <summary>
    /// Writes the date's month, day and hour into the UTCI bindings. It sets air temperature,
    /// humidity, DNI and DHI to medians over the month's noon hours, then picks a representative
    /// wind from the month's daytime hours. It returns that wind, or null when none can be chosen;
    /// ApplyReportWind is called in both cases.
    /// </summary>
    private static MicroclimateTypicalMonth.Wind? StageMicroclimateTypicalMonth(
        WindManager wind,
        HourlyWeatherData[] hourly,
        DateTime analysisDate)
    {
        wind.UtciMonth.CurrentValue = analysisDate.Month;
        wind.UtciDay.CurrentValue = analysisDate.Day;
        // The hour is taken straight from analysisDate, so a date with no time part sets the UTCI
        // hour to 0.
        wind.UtciHour.CurrentValue = analysisDate.Hour;

        // Materialised once because it is enumerated four times by the SetMedian calls below.
        HourlyWeatherData[] monthDaytime = MicroclimateTypicalMonth.NoonHours(hourly, analysisDate.Month).ToArray();
        // A binding keeps its previous value whenever TryMedian fails, because SetMedian writes
        // only on success.
        SetMedian(wind.UtciAirTemp, monthDaytime.Select(h => h.DryBulbTemperature));
        SetMedian(wind.UtciRelativeHumidity, monthDaytime.Select(h => h.RelativeHumidity));
        SetMedian(wind.UtciDNI, monthDaytime.Select(h => h.DirectNormalRadiation));
        SetMedian(wind.UtciDHI, monthDaytime.Select(h => h.DiffuseHorizontalRadiation));

        // Wind uses DaytimeHours, a different hour set from the NoonHours used for the thermal
        // inputs above.
        MicroclimateTypicalMonth.Wind? cfdWind = MicroclimateTypicalMonth.TryRepresentativeWind(
            MicroclimateTypicalMonth.DaytimeHours(hourly, analysisDate.Month),
            out MicroclimateTypicalMonth.Wind candidate)
            ? candidate
            : null;
        ApplyReportWind(wind, cfdWind);
        return cfdWind;

        static void SetMedian(NumericalBinding binding, IEnumerable<double> values)
        {
            // The median is clamped into the binding's own range; with a maximum of 40, a median
            // of 45 is stored as 40. Math.Clamp throws if MinValue exceeds MaxValue.
            if (MicroclimateTypicalMonth.TryMedian(values, out double median))
                binding.CurrentValue = Math.Clamp(median, binding.MinValue, binding.MaxValue);
        }
    }

    /// <summary>
    /// Prefers the reading on the design day's own date whose hour is nearest day.Hour. If no
    /// usable reading exists that day, it falls back to the month's representative daytime wind.
    /// </summary>
    private static bool TryExtremeHourWind(
        HourlyWeatherData[] hourly,
        MicroclimateDesignRelevanceDay day,
        out MicroclimateTypicalMonth.Wind wind)
    {
        // Non-finite values and values of 999 or more are filtered out for both direction and
        // speed. The rest are ordered by distance from day.Hour after NormalizeEpwHour. With
        // day.Hour 14 and readings at 13 and 16, the 13 o'clock reading wins. OrderBy is stable,
        // so ties keep input order, and Take(1) leaves zero or one entry.
        HourlyWeatherData[] exactDay = [.. hourly
            .Where(h => h.Month == day.Date.Month
                && h.Day == day.Date.Day
                && ReportWeatherFormat.IsFinite(h.WindDirection)
                && h.WindDirection < 999d
                && ReportWeatherFormat.IsFinite(h.WindSpeed)
                && h.WindSpeed < 999d)
            .OrderBy(h => Math.Abs(ReportWeatherFormat.NormalizeEpwHour(h.Hour) - day.Hour))
            .Take(1)];
        if (exactDay.Length == 1)
        {
            // The double modulo folds any direction into 0 to under 360: -30 becomes 330, and 370
            // becomes 10. Speed passes through unchanged.
            wind = new MicroclimateTypicalMonth.Wind(
                ((exactDay[0].WindDirection % 360d) + 360d) % 360d,
                exactDay[0].WindSpeed);
            return true;
        }

        // The out value and the result both come from TryRepresentativeWind for the day's month.
        return MicroclimateTypicalMonth.TryRepresentativeWind(
            MicroclimateTypicalMonth.DaytimeHours(hourly, day.Date.Month),
            out wind);
    }

    /// <summary>
    /// Gives "n/a" when ValueRange is null. Otherwise each bound is formatted separately, so (18.2,
    /// 31) becomes "18.2°C to 31.0°C".
    /// </summary>
    private static string FormatCapturePerceivedTemperature(AnalysisPageResult captured)
    {
        var valueRange = captured.ValueRange;
        return valueRange is { } range
            ? $"{FormatTemperature(range.Item1)} to {FormatTemperature(range.Item2)}"
            : "n/a";
    }

    private static string FormatEventPrecipitation(DateTime date)
    {
        // Matching is by month alone, so every record in that month from any year in the data is
        // included in the sum.
        var monthRange = GetEventMonthDailyWeather(date)
            .Where(d => ReportWeatherFormat.IsFinite(d.Precipitation))
            .ToArray();
        // A month with no finite precipitation gives "n/a" rather than "0.0 mm".
        return monthRange.Length == 0
            ? "n/a"
            : $"{monthRange.Sum(d => d.Precipitation).ToString("F1", CultureInfo.CurrentCulture)} mm";
    }

    /// <summary>
    /// Missing daily weather data yields an empty array instead of null, so callers can filter
    /// without a null check.
    /// </summary>
    private static DailyWeather[] GetEventMonthDailyWeather(DateTime date) =>
        SyrarixData.GlobalSettings.WeatherData?
            .Where(d => d.Date.Month == date.Month)
            .ToArray()
        ?? [];

    /// <summary>
    /// The hourly counterpart of the method above; missing hourly data also gives an empty array.
    /// </summary>
    private static HourlyWeatherData[] GetEventMonthHourlyWeather(DateTime date) =>
        SyrarixData.GlobalSettings.HourlyWeatherData?
            .Where(h => h.Month == date.Month)
            .ToArray()
        ?? [];

    /// <summary>
    /// Uses the current culture, so 21.46 reads "21.5°C" in an English culture and "21,5°C" in one
    /// that uses a decimal comma.
    /// </summary>
    private static string FormatTemperature(double value) => $"{value.ToString("F1", CultureInfo.CurrentCulture)}°C";

    /// <summary>
    /// Hand a saved file to the OS's default handler so the user can check each
    /// exported image/PDF.
    /// </summary>
    internal static void OpenFileInDefaultViewer(string path, string description)
    {
        try
        {
            // UseShellExecute lets the operating system choose the application from the file type
            // rather than running the path as a program.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Every exception from Process.Start is caught and written to the Rhino command line;
            // none reaches the caller.
            RhinoApp.WriteLine($"Could not open {description}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null both when no path is recorded for the kind and when the recorded file no longer
    /// exists, so callers handle the two cases alike.
    /// </summary>
    private static string GetExistingChartPath(SiteInfoChartKind kind, IReadOnlyDictionary<SiteInfoChartKind, string> chartPaths)
    {
        if (!chartPaths.TryGetValue(kind, out var path) || !File.Exists(path))
            return null;
        return path;
    }

    /// <summary>
    /// ("Capturing", "Sun", 2, 5) gives "Capturing · Sun (2/5)". The counter appears only when both
    /// index and total are positive, so the default zeros omit it.
    /// </summary>
    internal static string FormatProgressStatus(string stage, string detail = null, int index = 0, int total = 0)
    {
        string status = stage;
        if (!string.IsNullOrEmpty(detail))
            status = status + " · " + detail;
        if (index > 0 && total > 0)
            status += $" ({index}/{total})";
        return status;
    }

    internal static string GetSolarEventLabel(DateTime date)
    {
        // Compares DayOfYear only, so the year itself plays no part. Checks run in the order
        // equinox, summer, winter, and any other day gives null.
        if (date.DayOfYear == ReportHelpers.VernalEquinox.DayOfYear) return "Equinox";
        if (date.DayOfYear == ReportHelpers.SummerSolstice.DayOfYear) return "Summer Solstice";
        if (date.DayOfYear == ReportHelpers.WinterSolstice.DayOfYear) return "Winter Solstice";
        return null;
    }

    /// <summary>
    /// Immutable bundle describing one design day: date, hour, label and air temperature. Date and
    /// Hour are what TryExtremeHourWind matches against the hourly records. HasWeather travels with
    /// Weather so users can tell whether Weather was filled.
    /// </summary>
    private readonly struct MicroclimateDesignRelevanceDay(
        DateTime date,
        int hour,
        string label,
        double airTemperature,
        HourlyWeatherData weather,
        bool hasWeather)
    {
        internal DateTime Date { get; } = date;
        internal int Hour { get; } = hour;
        internal string Label { get; } = label;
        internal double AirTemperature { get; } = airTemperature;
        internal HourlyWeatherData Weather { get; } = weather;
        internal bool HasWeather { get; } = hasWeather;
    }

    /// <summary>
    /// Marks the start and end of report capturing through two shared static values. Nested scopes
    /// are not counted: disposing an inner scope clears both values while an outer scope is still
    /// alive.
    /// </summary>
    private sealed class ReportCaptureScope : IDisposable
    {
        public ReportCaptureScope(string outputDirectory)
        {
            // The flag is set before the output directory is published, and Dispose clears them in
            // reverse order.
            SyrarixData.GlobalSettings.IsReportCapturing = true;
            ReportCaptureContext.OutputDirectory = outputDirectory;
        }

        public void Dispose()
        {
            ReportCaptureContext.OutputDirectory = null;
            SyrarixData.GlobalSettings.IsReportCapturing = false;
        }
    }

    /// <summary>
    /// Outlines one chosen viewport with a pulsing glow and can shade everything outside a centred
    /// square. It is animated by a timer whose ticks ask the UI thread to redraw the highlighted
    /// view.
    /// </summary>
    private sealed class ViewportPickConduit : Rhino.Display.DisplayConduit, IDisposable
    {
        /// <summary>
        /// 33 ms is about 30 ticks per second.
        /// </summary>
        private const int HighlightAnimationIntervalMs = 33;
        private const int HighlightGlowLayers = 6;
        /// <summary>
        /// One pulse lasts about 1.22 seconds (1 / 0.82).
        /// </summary>
        private const float HighlightPulseCyclesPerSecond = 0.82f;
        /// <summary>
        /// The frame sits 6 pixels inside the viewport or crop edge.
        /// </summary>
        private const float HighlightInset = 6f;
        // Opaque magenta.
        private static readonly Color HighlightColor = Color.FromArgb(255, 255, 0, 255);
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
        /// hops to the UI thread before redrawing.
        /// </summary>
        private readonly System.Timers.Timer _animationTimer;
        /// <summary>
        /// Started once and never reset, so the pulse phase carries on across highlight changes.
        /// </summary>
        private readonly Stopwatch _animationClock = Stopwatch.StartNew();
        private Rhino.Display.RhinoView? _highlightedView;
        /// <summary>
        /// Set while a redraw is queued, so a slow UI thread is not flooded with duplicate redraw
        /// requests.
        /// </summary>
        private bool _animationRedrawQueued;
        private bool _disposed;

        internal ViewportPickConduit()
        {
            _animationTimer = new System.Timers.Timer(HighlightAnimationIntervalMs);
            _animationTimer.Elapsed += OnAnimationTimerElapsed;
        }

        internal Guid HighlightedViewportId { get; private set; }

        internal Rhino.Display.RhinoView? HighlightedView => _highlightedView;

        internal bool SquareCropGuide { get; init; }

        internal void SetHighlightedView(Rhino.Display.RhinoView? view)
        {
            _highlightedView = view;
            // A null view, or a view without an active viewport, gives Guid.Empty, which clears
            // the highlight and stops the timer.
            HighlightedViewportId = view?.ActiveViewport?.Id ?? Guid.Empty;
            UpdateAnimationTimer(HighlightedViewportId != Guid.Empty);
        }

        protected override void DrawOverlay(Rhino.Display.DrawEventArgs e)
        {
            // The conduit draws in every viewport, so each one except the highlighted viewport
            // returns here.
            if (HighlightedViewportId == Guid.Empty || e.Viewport.Id != HighlightedViewportId) return;

            var size = e.Viewport.Size;
            if (size.Width <= 0 || size.Height <= 0) return;

            float left = HighlightInset;
            float top = HighlightInset;
            // Math.Max stops the frame inverting when a viewport is narrower or shorter than twice
            // the inset; the frame collapses to a line instead.
            float right = Math.Max(left, size.Width - HighlightInset);
            float bottom = Math.Max(top, size.Height - HighlightInset);
            if (SquareCropGuide)
            {
                // Report-ready square: dim the crop the wide report frame would discard.
                int side = Math.Min(size.Width, size.Height);
                // For a 1200×800 viewport, side is 800, the horizontal margin is 200 and the
                // vertical margin is 0, so only the left and right strips are shaded. Integer
                // division drops a half pixel when the difference is odd.
                int horizontalMargin = (size.Width - side) / 2;
                int verticalMargin = (size.Height - side) / 2;
                // Alpha 77 of 255 gives roughly 30% dark grey.
                var shade = Color.FromArgb(77, 0x28, 0x28, 0x28);
                if (horizontalMargin > 0)
                {
                    e.Display.Draw2dRectangle(new Rectangle(0, 0, horizontalMargin, size.Height), Color.Transparent, 0, shade);
                    e.Display.Draw2dRectangle(new Rectangle(size.Width - horizontalMargin, 0, horizontalMargin, size.Height), Color.Transparent, 0, shade);
                }
                if (verticalMargin > 0)
                {
                    e.Display.Draw2dRectangle(new Rectangle(0, 0, size.Width, verticalMargin), Color.Transparent, 0, shade);
                    e.Display.Draw2dRectangle(new Rectangle(0, size.Height - verticalMargin, size.Width, verticalMargin), Color.Transparent, 0, shade);
                }
                // Inset the magenta frame to hug the crop's content edges exactly.
                left = horizontalMargin + HighlightInset;
                // The inset is measured from the crop edges, so the frame lines up with the kept
                // square rather than the full viewport.
                top = verticalMargin + HighlightInset;
                right = Math.Max(left, size.Width - horizontalMargin - HighlightInset);
                bottom = Math.Max(top, size.Height - verticalMargin - HighlightInset);
            }
            var frame = RectangleF.FromLTRB(left, top, right, bottom);

            // The sine is mapped from -1..1 to 0..1 and then eased. At zero seconds, sin is 0,
            // which maps to 0.5 and eases to 0.5, giving a core thickness of 8.5 and an outer
            // thickness of 25.
            float seconds = (float)_animationClock.Elapsed.TotalSeconds;
            float pulseAmount = SmoothStep(0.5f + (0.5f * MathF.Sin(seconds * HighlightPulseCyclesPerSecond * MathF.PI * 2f)));
            float coreThickness = Lerp(7f, 10f, pulseAmount);
            float outerThickness = Lerp(18f, 32f, pulseAmount);

            // Drawn from outermost to innermost: layer 5 has the outer thickness and alpha 22, and
            // layer 0 has the core thickness and alpha 128. Thinner, denser lines therefore land
            // on top, and a fully opaque core line is drawn last.
            for (int layer = HighlightGlowLayers - 1; layer >= 0; layer--)
            {
                float amount = layer / (float)(HighlightGlowLayers - 1);
                float thickness = Lerp(coreThickness, outerThickness, amount);
                int alpha = (int)Lerp(128f, 22f, amount);
                DrawViewportRectangle(e.Display, frame, Color.FromArgb(alpha, HighlightColor), thickness);
            }
            DrawViewportRectangle(e.Display, frame, HighlightColor, coreThickness);
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Enabled is not touched here, so disabling the conduit is
            // left to its owner.
            if (_disposed) return;
            _disposed = true;

            if (_animationTimer.Enabled) _animationTimer.Stop();
            // The handler is detached before Dispose so a tick already in flight cannot re-enter
            // through a live subscription.
            _animationTimer.Elapsed -= OnAnimationTimerElapsed;
            _animationTimer.Dispose();
        }

        private void UpdateAnimationTimer(bool shouldAnimate)
        {
            // After disposal this is a no-op, so a late UI-thread callback cannot restart a
            // disposed timer.
            if (_disposed) return;

            if (shouldAnimate)
            {
                if (!_animationTimer.Enabled) _animationTimer.Start();
                return;
            }

            if (_animationTimer.Enabled) _animationTimer.Stop();
        }

        private void OnAnimationTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // This runs on a timer thread. The queued flag is set before marshalling and cleared
            // in the finally block on the UI thread, so at most one redraw request is pending at a
            // time.
            if (_disposed || _animationRedrawQueued) return;

            _animationRedrawQueued = true;
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // When the conduit is disabled or the highlight has gone, the timer stops
                    // itself; a later SetHighlightedView with a view restarts it.
                    if (_disposed || !Enabled || HighlightedViewportId == Guid.Empty || _highlightedView is null)
                    {
                        UpdateAnimationTimer(false);
                        return;
                    }

                    _highlightedView.Redraw();
                }
                finally
                {
                    _animationRedrawQueued = false;
                }
            });
        }

        /// <summary>
        /// Draws the frame as four 2D lines of the same colour and thickness, clockwise from the
        /// top-left corner.
        /// </summary>
        private static void DrawViewportRectangle(Rhino.Display.DisplayPipeline display, RectangleF frame, Color color, float thickness)
        {
            var topLeft = new PointF(frame.Left, frame.Top);
            var topRight = new PointF(frame.Right, frame.Top);
            var bottomRight = new PointF(frame.Right, frame.Bottom);
            var bottomLeft = new PointF(frame.Left, frame.Bottom);
            display.Draw2dLine(topLeft, topRight, color, thickness);
            display.Draw2dLine(topRight, bottomRight, color, thickness);
            display.Draw2dLine(bottomRight, bottomLeft, color, thickness);
            display.Draw2dLine(bottomLeft, topLeft, color, thickness);
        }

        /// <summary>
        /// Smoothstep 3x² − 2x³ maps 0, 0.5 and 1 to themselves with zero slope at both ends. It
        /// expects input in 0..1, which the sine mapping guarantees.
        /// </summary>
        private static float SmoothStep(float value) => value * value * (3f - (2f * value));

        /// <summary>
        /// Unclamped: an amount outside 0..1 extrapolates past the endpoints. Every caller in this
        /// file passes 0..1.
        /// </summary>
        private static float Lerp(float from, float to, float amount) => from + ((to - from) * amount);
    }

    [Serializable]
    private sealed class CachedLambdas
    {
        /// <summary>
        /// A single shared instance whose methods serve as reusable delegates for view filters,
        /// tuple selectors and copies.
        /// </summary>
        public static readonly CachedLambdas Instance = new CachedLambdas();

        public CachedLambdas()
        {
        }

        internal bool IsPerspectiveView(RhinoView view) => view.ActiveViewport.IsPerspectiveProjection;

        internal bool AcceptAnyView(RhinoView view) => true;

        internal bool IsPerspectiveImageView(RhinoView view) => view.ActiveViewport.IsPerspectiveProjection;

        internal int DayOfYear((DateTime Date, int Hour) e) => e.Date.DayOfYear;

        internal DateTime DateOf((DateTime Date, int Hour) e) => e.Date;

        internal int HourOf((DateTime Date, int Hour) e) => e.Hour;

        internal (string Label, int StartMonth, int StartDay, int EndMonth, int EndDay) ShiftSixMonths((string Label, int StartMonth, int StartDay, int EndMonth, int EndDay) s) =>
            (s.Label, (s.StartMonth + 5) % 12 + 1, s.StartDay, (s.EndMonth + 5) % 12 + 1, s.EndDay);

        /// <summary>
        /// Builds a new GradientStop from the source's position, colour and label.
        /// </summary>
        internal syrarix.Data.GradientStop CopyGradientStop(syrarix.Data.GradientStop st) => new syrarix.Data.GradientStop(st.Position, st.Color, st.Label);

        /// <summary>
        /// Rejects null, empty and whitespace-only strings.
        /// </summary>
        internal bool IsNonBlankPath(string p) => !string.IsNullOrWhiteSpace(p);

        public static Func<RhinoView, bool> perspectiveViewFilter;
        public static Func<RhinoView, bool> anyViewFilter;
        public static Action<Uri> openUrl;
        public static Func<RhinoView, bool> perspectiveImageViewFilter;
        public static Func<(DateTime Date, int Hour), int> dayOfYearSelector;
        public static Func<(DateTime Date, int Hour), DateTime> dateSelector;
        public static Func<(DateTime Date, int Hour), int> hourSelector;
        public static Func<(string Label, int StartMonth, int StartDay, int EndMonth, int EndDay), (string Label, int StartMonth, int StartDay, int EndMonth, int EndDay)> seasonShift;
        public static Func<syrarix.Data.GradientStop, syrarix.Data.GradientStop> gradientStopCopy;
        public static Func<string, bool> nonBlankPathFilter;
        public static Func<ImageCodecInfo, bool> codecFilter;
        public static Func<DailyWeather, bool> dailyWeatherFilter1;
        public static Func<DailyWeather, bool> dailyWeatherFilter2;
        public static Func<DailyWeather, double> dailyWeatherValue1;
        public static Func<DailyWeather, double> dailyWeatherValue2;
        public static Func<DailyWeather, bool> dailyWeatherFilter3;
        public static Func<DailyWeather, double> dailyWeatherValue3;
        public static Func<DailyWeather, double> dailyWeatherValue4;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue1;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue2;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue3;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue4;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue5;
        public static Func<HourlyWeatherData, double> hourlyWeatherValue6;
        public static Func<DailyWeather, bool> dailyWeatherFilter4;
        public static Func<DailyWeather, double> dailyWeatherValue5;
    }

    /// <summary>
    /// Follows the model view under the mouse during a point pick and mirrors it into the conduit.
    /// It keeps the last highlighted view so the old frame can be erased.
    /// </summary>
    private sealed class ViewportPickState
    {
        public ViewportPickConduit conduit;
        public RhinoView highlighted;
        public RhinoDoc doc;
        public EventHandler<GetPointMouseEventArgs> mouseMoveHandler;

        internal void HighlightView(RhinoView view)
        {
            var id = view?.ActiveViewport?.Id ?? Guid.Empty;
            // The early return skips redraws when the mouse moves within the same viewport.
            // Otherwise the previous view is redrawn to erase its frame and the new one is redrawn
            // to draw it.
            if (conduit.HighlightedViewportId == id) return;
            var previous = highlighted;
            highlighted = view;
            conduit.SetHighlightedView(view);
            previous?.Redraw();
            view?.Redraw();
        }

        internal void OnMouseMove(object sender, GetPointMouseEventArgs e)
        {
            var view = e.Viewport?.ParentView;
            // A missing viewport, or a view that fails IsPickableModelView, clears the highlight.
            HighlightView(view != null && IsPickableModelView(doc, view) ? view : null);
        }
    }

    private sealed partial class ExportSessionState
    {
        /// <summary>
        /// State shared across one export session's steps. Fields are set by the command as it
        /// proceeds, and the methods below read them, so each method needs its fields set first.
        /// </summary>
        public ReportPerspectiveSnapshot perspectiveSnapshot;
        public RhinoView perspectiveCaptureView;
        public SkiaSharp.SKBitmap perspectiveSnapshotBitmap;
        public SkiaSharp.SKBitmap topSnapshotBitmap;
        public RhinoDoc doc;
        public BoundingBox? topPickedFraming;
        public List<SkiaSharp.SKBitmap> ownedNamedViewPreviews;
        public List<NamedViewPicker.Entry> namedViews;
        public int selectedNamedView;
        public List<NamedViewPicker.Entry> imageNamedViews;
        public RhinoView imageCaptureView;
        public ReportPerspectiveSnapshot imageNamedViewSnapshot;
        public int selectedImageNamedView;
        public SkiaSharp.SKBitmap imageSnapshotBitmap;
        public float imagePreviewOverlayScale;
        public ExportAnalysisOptions exportOptions;
        public syrarix.License.ReportPaymentClient paymentClient;
        public syrarix.License.ReportProject project;
        public syrarix.License.ReportAccess reportAccess;
        public IReadOnlyDictionary<InterventionSelector.Section, int[]> chosenInterventions;
        public SunlightManager sunManager;
        public double initMonth;
        public double initDay;
        public double initStartHour;
        public double initEndHour;
        public double initShadowHour;
        public bool initShadowMode;
        public bool initMultiColorMode;
        public bool initEnergyMode;
        public bool initActive;
        public AnalysisManagerCollection analysisCollection;
        public bool initWindActive;
        public bool initEarthworksActive;
        public bool initStormVelocityMode;
        public bool initStormFlowlinesMode;
        public bool initStormwaterActive;
        public bool initViewsActive;
        public double initComfortStandard;
        public bool initNenSafetyMode;
        public bool initWindComfortSeasonMode;
        public double initWindComfortStartMonth;
        public double initWindComfortStartDay;
        public double initWindComfortEndMonth;
        public double initWindComfortEndDay;
        public bool initWindComfortMode;
        public double initUtciMonth;
        public double initUtciDay;
        public double initUtciHour;
        public double initUtciSky;
        public double initUtciAirTemp;
        public double initUtciHumidity;
        public double initUtciDni;
        public double initUtciDhi;
        public double initInletVelocity;
        public double initInletVelocityMin;
        public double initWindRotation;
        public bool initMicroclimateActive;
        public bool initSpeedupMode;
        public bool initAverageResults;
        public bool initStreamlinesMode;
        public bool initWindWasRunning;
        public bool initWindWasPaused;
        public bool initWindAnalysisMeshVisible;
        public bool initLabelState;
        public UnitSystem existingPageUnitSystem;
        public DateTime initLocTimeDate;
        public ReportProgressPopup popup;
        public bool scratchViewsClosed;
        public RhinoView tempView;
        public RhinoView topView;
        public ReportCoverCapture coverCapture;
        public RhinoView selectedView;
        public List<DateTime> allDates;
        public (int rows, int cols) gridStructure;
        public System.Drawing.Size orientedPageSize;
        public System.Drawing.Size layoutSize;
        public ReportPageLayout pageLayout;
        public ObjectAttributes lineAttributes;
        public ObjectAttributes blackAttributes;
        public int totalPageCount;
        public Func<RhinoView, bool> topViewFilter;

        internal void RefreshPreviewSnapshots(RhinoView newTopPick = null)
        {
            // A null snapshot makes this using block a no-op wrapper. Otherwise the snapshot
            // applies to the capture view for the duration of the block, and both previews are
            // taken under it.
            using (perspectiveSnapshot?.ApplyTo(perspectiveCaptureView))
            {
                // Old bitmaps are disposed before being replaced, so only the latest pair is held.
                perspectiveSnapshotBitmap?.Dispose();
                perspectiveSnapshotBitmap = MediaExporter.CaptureImagePreview(
                    perspectiveCaptureView, out _);
                topSnapshotBitmap?.Dispose();
                // topPickedFraming is passed by ref, so the top capture can update the stored
                // framing for later refreshes.
                topSnapshotBitmap = SyrarixExportAnalysis.CaptureTopPreview(
                    doc,
                    newTopPick,
                    perspectiveCaptureView,
                    SyrarixExportAnalysis.SunAnalysisBoundingBox(),
                    ref topPickedFraming);
            }
        }

        /// <summary>
        /// Returns null when there is no host or no snapshot can be built from the named view's
        /// camera. Otherwise it renders through the host using the host's current display mode.
        /// Each bitmap it returns is also added to ownedNamedViewPreviews, which must be non-null
        /// beforehand.
        /// </summary>
        internal SkiaSharp.SKBitmap CaptureNamedViewPreview(
            RhinoView host,
            NamedViewPicker.Entry entry,
            bool perspectiveOnly)
        {
            if (host == null)
                return null;

            var camera = NamedViewPicker.TryGetCamera(doc, entry.Id, perspectiveOnly);
            var snapshot = ReportPerspectiveSnapshot.FromCamera(
                camera,
                host.ActiveViewport.DisplayMode?.Id ?? Guid.Empty);
            if (snapshot == null)
                return null;

            SkiaSharp.SKBitmap bitmap;
            using (snapshot.ApplyTo(host))
            {
                bitmap = ReportHelpers.ReportCloneViewportToBitmap(
                    host,
                    NamedViewPreviewLongEdge,
                    false);
            }
            if (bitmap != null)
                ownedNamedViewPreviews.Add(bitmap);
            return bitmap;
        }

        internal bool IsTopView(RhinoView view)
        {
            return SyrarixExportAnalysis.IsTopOrthoView(doc, view);
        }

        internal System.Threading.Tasks.Task<syrarix.License.ReportAccess> CheckReportAccess(
            Action<string> status,
            System.Threading.CancellationToken ct)
        {
            // The status callback is not passed on; only the project and the token reach
            // CheckAccessAsync.
            return paymentClient.CheckAccessAsync(project, ct);
        }

        /// <summary>
        /// Redeems a credit when the current access reports credits. Otherwise, including when
        /// reportAccess is null, it starts a purchase that opens the payment URI through the shell.
        /// It returns true whenever neither call throws; exceptions and cancellation propagate to
        /// the caller.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> UnlockReportAsync(
            Action<string> status,
            System.Threading.CancellationToken ct)
        {
            if (reportAccess?.HasCredits == true)
            {
                await paymentClient.RedeemAsync(project, reportAccess, ct);
            }
            else
            {
                await paymentClient.PurchaseAsync(
                    project,
                    uri => System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                        {
                            UseShellExecute = true
                        }),
                    status,
                    ct);
            }
            return true;
        }

        internal IReadOnlyList<int> GetChosenInterventions(
            InterventionSelector.Section section)
        {
            // Gives the chosen index array for the section, or null when that section has no
            // entry; chosenInterventions itself must be set.
            return chosenInterventions.TryGetValue(section, out var selected)
                ? selected
                : null;
        }
    }
}
