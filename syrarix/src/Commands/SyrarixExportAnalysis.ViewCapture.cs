using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using syrarix.Data;
using syrarix.Exporters;
using syrarix.Exporters.Report;
using static syrarix.Exporters.Report.Chapters.MicroclimateTypicalMonth;
using syrarix.License;
using syrarix.UI;
using syrarix.UI.Core;
using syrarix.Utils;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using SkiaSharp;

namespace syrarix.Commands
{
    public partial class SyrarixExportAnalysis : Command
    {
        /// <summary>Write a bitmap as a high-quality JPEG via the GDI+ encoder.</summary>
        private static void SaveJpeg(Bitmap bmp, string path, long quality)
        {
            var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var encParams = new EncoderParameters(1);
            encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bmp.Save(path, encoder, encParams);
        }

        private static bool TryChooseExportTier(ExportAnalysisState state, out bool freeTier, ReportAccess reportAccess = null)
        {
            bool confirmed = false;
            // The dialog starts from the current tier; chosen changes only through the confirm
            // callback.
            bool chosen = state.IsFreeTier;
            SyrarixSkiaModalDialog? dialog = null;
            var built = ExportTierDialog.Build(state.IsFreeTier, free =>
            {
                chosen = free;
                confirmed = true;
                // Close is posted through the dispatcher instead of called inside the callback.
                // dialog is assigned after Build, so it is null-checked.
                dialog?.Dispatcher.BeginInvoke(new Action(() => { dialog?.Close(); }));
            }, () => dialog?.Dispatcher.BeginInvoke(new Action(() => { dialog?.Close(); })), height =>
            {
                var d = dialog;
                // The view is captured in a local so the posted action uses the same dialog that
                // was current when the height changed.
                d?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (d.IsVisible)
                        d.AnimateContentHeight(height);
                }));
            }, reportAccess);
            const double maxH = 0.9;
            // The dialog's height is capped at 90% of the work area.
            int exportMaxH = (int)(SystemParameters.WorkArea.Height * maxH);
            dialog = new SyrarixSkiaModalDialog(built.Panel, "Export format", 420, built.Height, exportMaxH, exportMaxH);
            dialog.ShowDialog();
            freeTier = chosen;
            // Returns false when the dialog is closed without confirming; freeTier then still
            // reflects the initial state.
            return confirmed;
        }

        /// <summary>World bbox of all analysis meshes - used to frame the top-down preview camera.</summary>
        private static BoundingBox SunAnalysisBoundingBox()
        {
            var bbox = BoundingBox.Empty;
            var meshes = SyrarixData.AnalysisManagerCollection?.SunlightManager?.AnalysisMeshes;
            if (meshes == null) return bbox;
            foreach (var am in meshes)
            {
                if (am?.RhinoMesh != null) bbox.Union(am.RhinoMesh.GetBoundingBox(true));
            }
            return bbox;
        }

        /// <summary>
        /// True when the viewport is already a bird's-eye-view Rhino orthographic top view.
        ///
        /// Rhino's <see cref="RhinoViewport.CameraDirection"/> points from the eye toward the target.
        /// A top view looks down -Z at the XY plane, so camera direction must align with -ZAxis.
        /// We intentionally do not require CameraUp to match a specific orientation or use
        /// <see cref="RhinoViewport.InBirdsEyeView"/>: those miss valid top viewports and cause Syrarix
        /// to reframe or create <c>_Top</c> instead of rendering exactly the saved view.
        /// <see cref="RhinoViewport.IsParallelProjection"/> covers Rhino's orthographic modes
        /// (two-point perspective is excluded).
        /// </summary>
        private static bool IsTopOrthoView(RhinoDoc doc, RhinoView view)
        {
            if (!IsPickableModelView(doc, view)) return false;
            var vp  = view.ActiveViewport;
            if (!vp.IsParallelProjection) return false;

            // RhinoViewport.CameraDirection is the direction from eye to target.
            // A top orthographic view therefore points down the world Z axis.
            double tol = RhinoMath.ToRadians(0.5);
            // Only parallel alignment (result 1) counts. Anti-parallel, pointing up, returns -1
            // and is rejected.
            if (vp.CameraDirection.IsParallelTo(-Vector3d.ZAxis, tol) != 1)
                return false;

            return true;
        }

        /// <summary>First model perspective view in the document (any Rhino perspective camera mode).</summary>
        private static RhinoView FindPerspectiveView(RhinoDoc doc)
        {
            foreach (var v in doc.Views)
            {
                if (IsPickableModelView(doc, v) && v.ActiveViewport.IsPerspectiveProjection) return v;
            }
            return null;
        }

        /// <summary>First existing model viewport already showing a top orthographic view.</summary>
        private static RhinoView FindTopOrthoView(RhinoDoc doc)
        {
            foreach (var v in doc.Views)
            {
                if (IsTopOrthoView(doc, v)) return v;
            }
            return null;
        }

        /// <summary>
        /// Display mode used for any top-down preview: the persp view's mode if it has one,
        /// otherwise Shaded. This means a Render-Mode perspective view yields a Render-Mode
        /// top view too, while a frame saved in Wireframe by accident doesn't propagate.
        /// </summary>
        private static DisplayModeDescription ReportCaptureDisplayMode(RhinoView perspectiveView)
        {
            var mode = perspectiveView?.ActiveViewport.DisplayMode;
            // A null perspective view or null mode falls back to Shaded.
            return mode ?? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
        }

        /// <summary>
        /// Drive the viewport camera into a top-down orthographic projection. For typical
        /// analysis scenarios we mimic the framing the Wind solver uses
        /// (<see cref="WindManager.TryGetSimulationCylinder"/>), so what the user sees
        /// in the preview is the full area that's actually simulated — including the
        /// domain extension upstream and downstream of the building. Falls back to the
        /// analysis-mesh bbox with a small margin if the cylinder can't be resolved.
        ///
        /// Two priorities, in order:
        ///   1. <paramref name="pickedFraming"/> — the user picked an existing viewport,
        ///      so cover the whole scene from that view's ground-projected footprint.
        ///   2. Simulation cylinder — default when the user chose "create a new viewport"
        ///      (or the preflight already auto-picked the scene bbox instead).
        /// </summary>
        private static void FrameTopView(
            RhinoViewport viewport,
            BoundingBox   analysisBbox,
            BoundingBox? pickedFraming)
        {
            var docBbox = RhinoDoc.ActiveDoc?.Objects.BoundingBox ?? BoundingBox.Unset;
            var viewSize = viewport.Size;

            // Priority 1: user picked an existing viewport -> frame its scene footprint.
            // Priority 2: wind simulation cylinder, or analysis bbox fallback.
            var target = pickedFraming
                ?? (analysisBbox.IsValid
                    ? analysisBbox
                    : new BoundingBox(-100, -100, 0, 100, 100, 0));

            // With no document geometry or a zero-sized viewport, the aspect and clipping maths
            // below would divide by zero or be invalid, so a plain zoom is used instead.
            if (!docBbox.IsValid || viewSize.Width <= 0 || viewSize.Height <= 0)
            {
                viewport.ZoomBoundingBox(target);
                return;
            }

            // Use the live viewport aspect ratio for the actual export crop.
            double vpAspect = (double)viewSize.Width / viewSize.Height;

            var wind = SyrarixData.AnalysisManagerCollection?.WindManager;

            Point3d focusCenter;
            double halfWidth, halfHeight;

            // TryGetSimulationCylinder is called only when no viewport was picked; it assigns
            // focusCenter and circleRadius used in the else branch.
            if (pickedFraming.HasValue || wind == null
                || !wind.TryGetSimulationCylinder(out focusCenter, out double circleRadius, out _, out _))
            {
                // Fall back to a bbox-fit when the user explicitly chose a viewport
                // (we want the whole scene regardless of the cylinder framing) or
                // when the wind cylinder can't be resolved.
                double framingMargin = pickedFraming.HasValue ? 1.0 : 1.05;
                focusCenter = target.Center;
                double halfDiagonalX = target.Diagonal.X * 0.5 * framingMargin;
                double halfDiagonalY = target.Diagonal.Y * 0.5 * framingMargin;
                // Taking the larger of the two half-extents keeps the whole target inside the
                // frame on both axes. Example: diagonal 200x100 with aspect 1.5 gives halfWidth
                // max(100, 75) = 100 and halfHeight 66.7.
                halfWidth  = Math.Max(halfDiagonalX, halfDiagonalY * vpAspect);
                halfHeight = halfWidth / vpAspect;
            }
            else
            {
                // Wind-simulation cylinder framing: the shorter half-extent is radius / sqrt(2);
                // the other is fitted to the live viewport aspect so the export crop matches the preview.
                double halfAcrossFrustum = circleRadius / Math.Sqrt(2.0);
                // The shorter screen axis always gets the inscribed-square half-extent, so the
                // simulated circle fills at least the smaller dimension of the frame.
                halfHeight = vpAspect >= 1.0 ? halfAcrossFrustum : halfAcrossFrustum / vpAspect;
                halfWidth = vpAspect * halfHeight;
            }
            // The eye sits at least 1 unit above the tallest object. Taller scenes lift it by
            // their full height, so the near plane at half that clearance still lies above the
            // geometry.
            double eyeClearance = Math.Max(1.0, docBbox.Diagonal.Z);
            var cameraPosition = new Point3d(
                focusCenter.X,
                focusCenter.Y,
                docBbox.Max.Z + eyeClearance);
            var cameraDirection = -Vector3d.ZAxis; // camera looks down onto the scene

            var info = new ViewportInfo(viewport);
            try
            {
                info.ChangeToParallelProjection(true);
                info.SetCameraLocation(cameraPosition);
                info.SetCameraDirection(cameraDirection);
                // Frustum in camera space: X = right, Y = up. Negated half-width / half-height
                // centers the frame on the direction ray; far must cover downward eye travel.
                info.SetFrustum(
                    -halfWidth, halfWidth,
                    -halfHeight, halfHeight,
                    eyeClearance * 0.5,
                    cameraPosition.Z - docBbox.Min.Z + eyeClearance);
                viewport.SetViewProjection(info, true);
            }
            finally
            {
                info?.Dispose();
            }
        }

        /// <summary>
        /// Capture a framed preview in the requested display mode. We swap the display
        /// mode for the duration of the capture and always restore it so the user's
        /// permanent stored mode isn't touched. This decouples the persp view (kept
        /// Shaded for navigation) from the preview imagery (Rendered/Wireframe/etc).
        /// </summary>
        private static SKBitmap CaptureFramed(
            RhinoView               view,
            BoundingBox             analysisBbox,
            BoundingBox?            pickedFraming,
            DisplayModeDescription  mode)
        {
            var vp = view.ActiveViewport;
            var origMode = vp.DisplayMode;
            // The mode is swapped only when it actually differs, so the finally block does not
            // reassign an identical mode.
            bool swapMode = mode != null && (origMode == null || origMode.Id != mode.Id);

            ViewportInfo orig = null;
            try
            {
                // The projection is snapshotted before the mode swap and reframing so the camera
                // can be restored even if the capture throws.
                orig = new ViewportInfo(vp);
                if (swapMode) vp.DisplayMode = mode;
                FrameTopView(vp, analysisBbox, pickedFraming);
                view.Redraw();
                return MediaExporter.CaptureImagePreview(view, out _);
            }
            finally
            {
                // Restore steps are each wrapped separately so one failure still lets the camera
                // and redraw be restored.
                if (swapMode)
                {
                    try { vp.DisplayMode = origMode; } catch { }
                }
                if (orig != null)
                {
                    try { vp.SetViewProjection(orig, true); } catch { }
                }
                try { view.Redraw(); } catch { }
            }
        }

        /// <summary>
        /// Reuse the picked top view, or any existing top view; otherwise add a temporary
        /// top view, render once and close it. In all cases we:
        ///   - Drive the viewport camera to the framed top-down footprint.
        ///   - Render in the persp view's display mode (falls back to Shaded) so a rendered perspective
        ///     preview produces a rendered top preview, while a frame accidentally
        ///     saved in Wireframe doesn't propagate.
        ///   - Restore the prior display mode and camera so the model view stays untouched.
        /// </summary>
        private static SKBitmap CaptureTopPreview(
            RhinoDoc doc,
            RhinoView pickedTopView,
            RhinoView perspectiveView,
            BoundingBox analysisBbox,
            ref BoundingBox? pickedFraming)
        {
            if (doc == null) return null;

            // A picked view only counts if it is still a top orthographic view; otherwise it is
            // ignored and the search falls back to any top view.
            bool userPicked = pickedTopView != null && IsTopOrthoView(doc, pickedTopView);
            if (userPicked)
                pickedFraming = TopViewFraming(pickedTopView, analysisBbox);

            var mode = ReportCaptureDisplayMode(perspectiveView);
            RhinoView topView = userPicked ? pickedTopView : FindTopOrthoView(doc);

            if (topView != null)
                return CaptureFramed(topView, analysisBbox, pickedFraming, mode);

            // No matching top view found -> spin up a transient one off to the side, render
            // once, close it. Doesn't disturb any visible viewport.
            RhinoView tempView = null;
            // The active view is remembered because adding a view can change it; it is restored
            // after the temporary view closes.
            RhinoView prevActiveView = doc.Views.ActiveView;
            try
            {
                tempView = doc.Views.Add("SyrarixTopPreview",
                    DefinedViewportProjection.Top,
                    prevActiveView?.Bounds ?? new Rectangle(0, 0, 800, 600),
                    false);
                if (tempView == null) return null;
                return CaptureFramed(tempView, analysisBbox, pickedFraming, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Report] top preview capture failed: {ex.Message}");
                return null;
            }
            finally
            {
                // The temporary view is always closed, including on early return or failure, so no
                // stray viewport is left behind.
                if (tempView != null)
                {
                    try { tempView.Close(); } catch { }
                }
                if (prevActiveView != null)
                {
                    try { doc.Views.ActiveView = prevActiveView; } catch { }
                }
            }
        }

        /// <summary>
        /// Ground-plane footprint (world X/Y) of the chosen top viewport, matching
        /// <see cref="FrameTopView"/>. Used to stretch the analysis framing over roads and
        /// other context in that view, not just the analysis bbox.
        /// </summary>
        private static BoundingBox? TopViewFraming(RhinoView view, BoundingBox analysisBbox)
        {
            var vp = view?.ActiveViewport;
            if (vp == null) return null;

            // The ground plane is the camera target height clamped into the analysis bbox's Z
            // range, so projection happens at the analysis level, not at an arbitrary target
            // height.
            double groundZ = analysisBbox.IsValid
                ? Math.Clamp(vp.CameraTarget.Z, analysisBbox.Min.Z, analysisBbox.Max.Z)
                : 0.0;
            if (!ViewportCoverage.GetGroundProjectedFraming(vp, groundZ,
                out var center, out double halfWidth, out double halfHeight))
                return null;
            // A degenerate footprint returns null so FrameTopView falls back to the cylinder or
            // bbox framing.
            if (halfWidth <= 0 || halfHeight <= 0)
                return null;

            // Report snapshots are 2D guides; keep Z on the analysis plane so overlay
            // sampling and terrain clipping stay unchanged.
            double zMin = analysisBbox.IsValid ? analysisBbox.Min.Z : groundZ;
            double zMax = analysisBbox.IsValid ? analysisBbox.Max.Z : groundZ;
            return new BoundingBox(
                center.X - halfWidth,
                center.Y - halfHeight,
                zMin,
                center.X + halfWidth,
                center.Y + halfHeight,
                zMax);
        }

        /// <summary>
        /// Click a model viewport (not a layout). <paramref name="squareCropGuide"/> enables the
        /// square crop guide on the highlighted view while hovering.
        /// </summary>
        private static ViewPickOutcome PickViewport(
            RhinoDoc doc,
            string prompt,
            Func<RhinoView, bool> accepts,
            string? rejectMessage,
            bool offerRestoreDefault,
            out RhinoView picked,
            bool squareCropGuide = false)
        {
            picked = null;
            if (doc == null) return ViewPickOutcome.Cancelled;

            var conduit = new ViewportPickConduit { Enabled = true, SquareCropGuide = squareCropGuide };
            RhinoView hoveredView = null;
            // Crosshairs and grip mouse handling are turned off while picking and restored in
            // finally, and only if they were on before.
            var suppressedCrosshairs =
                AppearanceSettings.ShowCrosshairs;
            var gripsCallback =
                SyrarixData.ObjectGripsMouseCallback;
            var gripsCallbackWasEnabled = gripsCallback?.Enabled ?? false;

            try
            {
                if (suppressedCrosshairs)
                    AppearanceSettings.ShowCrosshairs = false;
                if (gripsCallbackWasEnabled)
                    gripsCallback.Enabled = false;

                while (true)
                {
                    // A fresh GetPoint is made on each retry; the loop repeats until a view is
                    // accepted or the user cancels.
                    using var gp = new GetPoint();
                    gp.SetCommandPrompt(prompt);
                    gp.ClearDefault();
                    gp.AcceptNothing(true);
                    gp.PermitConstraintOptions(false);
                    gp.PermitElevatorMode(0);
                    gp.PermitFromOption(false);
                    gp.PermitObjectSnap(false);
                    gp.PermitOrthoSnap(false);
                    gp.PermitTabMode(false);
                    gp.EnableObjectSnapCursors(false);
                    gp.EnableSnapToCurves(false);
                    gp.EnableCurveSnapArrow(false, false);
                    gp.EnableDrawLineFromPoint(false);
                    gp.SetCursor(CursorStyle.Default);
                    int restoreOption = offerRestoreDefault ? gp.AddOption("RestoreDefault") : -1;

                    void MouseHandler(object sender, GetPointMouseEventArgs e)
                    {
                        var view = e.Viewport?.ParentView;
                        if (view != null && !IsPickableModelView(doc, view))
                            view = null;
                        conduit.SetHighlightedView(view);

                        var curView = conduit.HighlightedView;
                        // All views are redrawn only when the hover target changes, to clear the
                        // old highlight and draw the new one.
                        if (!ReferenceEquals(hoveredView, curView))
                        {
                            if (hoveredView != null)
                                doc.Views.Redraw();
                            if (curView != null)
                                doc.Views.Redraw();
                        }
                        else if (curView != null)
                        {
                            // Footprint may update without a view change; cheap single-view redraw.
                            curView.Redraw();
                        }
                        hoveredView = curView;
                    }

                    gp.MouseMove += MouseHandler;
                    var result = gp.Get();

                    RhinoView? clicked = null;
                    // Pressing Enter with nothing picked takes the hovered view, or the active
                    // view when nothing is hovered.
                    if (result == Rhino.Input.GetResult.Nothing)
                        clicked = hoveredView ?? doc.Views.ActiveView;
                    else if (result == Rhino.Input.GetResult.Option && restoreOption >= 0 &&
                             gp.OptionIndex() == restoreOption)
                        return ViewPickOutcome.RestoreDefault;
                    else if (result == Rhino.Input.GetResult.Point)
                        clicked = gp.View();
                    else
                        return ViewPickOutcome.Cancelled;

                    // Layouts and other unpickable views re-prompt instead of cancelling.
                    if (clicked == null || !IsPickableModelView(doc, clicked))
                    {
                        RhinoApp.WriteLine("Pick a model viewport, not a layout.");
                        continue;
                    }

                    if (!accepts(clicked))
                    {
                        if (!string.IsNullOrEmpty(rejectMessage))
                            RhinoApp.WriteLine(rejectMessage);
                        continue;
                    }

                    picked = clicked;
                    return ViewPickOutcome.Picked;
                }
            }
            finally
            {
                if (suppressedCrosshairs)
                {
                    try
                    {
                        AppearanceSettings.ShowCrosshairs = true;
                    }
                    catch
                    {
                    }
                }

                if (gripsCallbackWasEnabled)
                {
                    try
                    {
                        gripsCallback.Enabled = true;
                    }
                    catch
                    {
                    }
                }

                // The conduit is disabled and disposed on every exit path, followed by a redraw to
                // clear the highlight.
                conduit.SetHighlightedView(null);
                conduit.Enabled = false;
                conduit.Dispose();
                doc.Views.Redraw();
            }
        }

        /// <summary>Modal preflight for report snapshots: explain gaps and offer fix actions.</summary>
        private static string? ShowReportPreflightDialog(
            IReadOnlyList<string> problems,
            bool offerSunlight,
            bool offerWind,
            bool offerStormwater)
        {
            string? selected = null;
            SyrarixSkiaModalDialog? dialog = null;
            var built = ReportPreflightDialog.Build(problems, offerSunlight, offerWind, offerStormwater,
                action =>
                {
                    selected = action;
                    dialog?.Dispatcher.BeginInvoke(new Action(() => { dialog?.Close(); }));
                });
            const double maxH = 0.9;
            int maxModalH = (int)(SystemParameters.WorkArea.Height * maxH);
            dialog = new SyrarixSkiaModalDialog(built.Panel, "Cannot generate report", 480, built.Height,
                maxModalH, maxModalH);
            dialog.ShowDialog();
            return selected;
        }

        private static MicroclimateDesignRelevanceDay[] ResolveMicroclimateDesignRelevanceExtremeDays()
        {
            // Only hourly rows with a real calendar date and finite dry-bulb temperature are kept.
            // Year 2000 is a leap year, so 29 February is accepted.
            var hourly = SyrarixData.GlobalSettings.HourlyWeatherData?
                .Where(IsUsableHourlyWeather)
                .ToArray() ?? Array.Empty<HourlyWeatherData>();
            var daily = SyrarixData.GlobalSettings.WeatherData?
                .Where(d => d.Date.Month is >= 1 and <= 12 &&
                            d.Date.Day >= 1 && d.Date.Day <= DateTime.DaysInMonth(2000, d.Date.Month))
                .ToArray() ?? Array.Empty<DailyWeather>();

            // Daily data takes precedence; hourly extremes are used only when no daily rows
            // survive the filter.
            if (daily.Length > 0)
            {
                var hottestDay = daily
                    .Where(d => ReportWeatherFormat.IsFinite(d.MaxTemp))
                    .OrderByDescending(d => d.MaxTemp)
                    .ThenByDescending(d => ReportWeatherFormat.IsFinite(d.AvgTemp) ? d.AvgTemp : d.MaxTemp)
                    .FirstOrDefault();
                var coldestDay = daily
                    .Where(d => ReportWeatherFormat.IsFinite(d.MinTemp))
                    .OrderBy(d => d.MinTemp)
                    .ThenBy(d => ReportWeatherFormat.IsFinite(d.AvgTemp) ? d.AvgTemp : d.MinTemp)
                    .FirstOrDefault();
                var days = new List<MicroclimateDesignRelevanceDay>(2);
                // FirstOrDefault on an empty filtered set yields a default struct, so a default
                // Date means no day qualified and the day is skipped.
                if (hottestDay.Date != default)
                    days.Add(BuildExtremeDay("Hottest Day", hottestDay.Date, 12, hottestDay.MaxTemp, hourly));
                if (coldestDay.Date != default)
                    days.Add(BuildExtremeDay("Coldest Day", coldestDay.Date, 12, coldestDay.MinTemp, hourly));
                return days.ToArray();
            }

            if (hourly.Length == 0)
                return Array.Empty<MicroclimateDesignRelevanceDay>();

            // The hourly list is non-empty here, so First cannot throw; ties keep the earliest
            // record.
            var hottest = hourly.OrderByDescending(h => h.DryBulbTemperature).First();
            var coldest = hourly.OrderBy(h => h.DryBulbTemperature).First();
            return new[]
            {
                BuildExtremeDay(
                    "Hottest Day",
                    DateFromWeather(hottest),
                    ReportWeatherFormat.NormalizeEpwHour(hottest.Hour),
                    hottest.DryBulbTemperature,
                    hottest,
                    hasWeather: true),
                BuildExtremeDay(
                    "Coldest Day",
                    DateFromWeather(coldest),
                    ReportWeatherFormat.NormalizeEpwHour(coldest.Hour),
                    coldest.DryBulbTemperature,
                    coldest,
                    hasWeather: true),
            };
        }

        private static MicroclimateDesignRelevanceDay BuildExtremeDay(
            string label,
            DateTime sourceDate,
            int targetHour,
            double airTemperature,
            HourlyWeatherData[] hourly)
        {
            // The date is rebased onto year 2000 so every day-of-year, including 29 February, maps
            // to a valid date regardless of source year.
            var date = new DateTime(2000, sourceDate.Month, sourceDate.Day);
            var weather = hourly
                .Where(h => h.Month == date.Month && h.Day == date.Day)
                .OrderBy(h => Math.Abs(ReportWeatherFormat.NormalizeEpwHour(h.Hour) - targetHour))
                .FirstOrDefault();
            // If the day has no hourly rows, weather is default and is flagged unusable, so only
            // air temperature is staged.
            bool hasWeather = IsUsableHourlyWeather(weather);
            return BuildExtremeDay(label, date, targetHour, airTemperature, weather, hasWeather);
        }

        private static MicroclimateDesignRelevanceDay BuildExtremeDay(
            string label,
            DateTime date,
            int hour,
            double airTemperature,
            HourlyWeatherData weather,
            bool hasWeather)
        {
            return new MicroclimateDesignRelevanceDay(
                date,
                Math.Clamp(hour, 0, 23),
                label,
                airTemperature,
                weather,
                hasWeather);
        }

        private static void StageMicroclimateDesignRelevanceDay(
            WindManager wind,
            MicroclimateDesignRelevanceDay day)
        {
            wind.UtciMonth.CurrentValue = day.Date.Month;
            wind.UtciDay.CurrentValue = day.Date.Day;
            // The hour is clamped again into the UTCI slider's own range, which may be narrower
            // than 0–23.
            wind.UtciHour.CurrentValue = Math.Clamp(
                day.Hour,
                (int)Math.Round(wind.UtciHour.MinValue),
                (int)Math.Round(wind.UtciHour.MaxValue));
            // Wind is staged before the temperature and radiation values; when no matching hourly
            // wind is found, null is passed and only the inlet direction is reapplied.
            ApplyReportWind(
                wind,
                TryExtremeHourWind(SyrarixData.GlobalSettings.HourlyWeatherData ?? Array.Empty<HourlyWeatherData>(), day, out var w)
                    ? w
                    : null);

            if (ReportWeatherFormat.IsFinite(day.AirTemperature))
                wind.UtciAirTemp.CurrentValue = Math.Clamp(day.AirTemperature, wind.UtciAirTemp.MinValue, wind.UtciAirTemp.MaxValue);

            // Without usable hourly weather, humidity and radiation keep their current slider
            // values.
            if (!day.HasWeather)
                return;

            var weather = day.Weather;
            // Each value is applied only if finite and is clamped into its slider range, so
            // out-of-range EPW values do not fail the staging.
            if (ReportWeatherFormat.IsFinite(weather.RelativeHumidity))
                wind.UtciRelativeHumidity.CurrentValue = Math.Clamp(weather.RelativeHumidity, wind.UtciRelativeHumidity.MinValue, wind.UtciRelativeHumidity.MaxValue);
            if (ReportWeatherFormat.IsFinite(weather.DirectNormalRadiation))
                wind.UtciDNI.CurrentValue = Math.Clamp(weather.DirectNormalRadiation, wind.UtciDNI.MinValue, wind.UtciDNI.MaxValue);
            if (ReportWeatherFormat.IsFinite(weather.DiffuseHorizontalRadiation))
                wind.UtciDHI.CurrentValue = Math.Clamp(weather.DiffuseHorizontalRadiation, wind.UtciDHI.MinValue, wind.UtciDHI.MaxValue);
        }

        private static bool IsUsableHourlyWeather(HourlyWeatherData weather)
        {
            return weather.Month is >= 1 and <= 12 &&
                   weather.Day >= 1 &&
                   weather.Day <= DateTime.DaysInMonth(2000, weather.Month) &&
                   ReportWeatherFormat.IsFinite(weather.DryBulbTemperature);
        }

        private static DateTime DateFromWeather(HourlyWeatherData weather)
        {
            return new DateTime(2000, weather.Month, weather.Day);
        }

        private static string FormatPercent(double value)
        {
            // Values are clamped to 0–100 before rounding. Example: 104.6 becomes "100%".
            return Math.Round(Math.Clamp(value, 0.0, 100.0)).ToString("F0", CultureInfo.CurrentCulture) + "%";
        }

        /// <summary>EPW-matched speed and direction for the UTCI scenario.</summary>
        private static void ApplyReportWind(
            WindManager wind,
            Exporters.Report.Chapters.MicroclimateTypicalMonth.Wind? reportWind)
        {
            if (reportWind is { } w)
            {
                // Calm hours snap to near-zero wind.
                wind.InletVelocity.MinValue = Math.Min(wind.InletVelocity.MinValue, ReportMinInletSpeed);
                wind.InletVelocity.CurrentValue = Math.Max(ReportMinInletSpeed, w.SpeedMps);
                wind.AnalysisMeshRotation.CurrentValue = w.DirectionDegrees;
            }

            // Inlet direction is applied even when no report wind was found, so the capture uses
            // the current rotation.
            wind.ApplyInletDirectionForReportCapture();
        }
    }

}
