using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using syrarix.Data;
using syrarix.Exporters;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;
using syrarix.Exporters.Report.ResultFetching;
using syrarix.License;

namespace syrarix.Commands
{
    /// <summary>
    /// The state one export run shares between its dialog stage, its capture passes and its page
    /// emission, and the steps RunInteractiveExport calls on it (the same state the session class
    /// of SyrarixExportAnalysis.NestedTypes.cs lists).
    /// </summary>
    public partial class SyrarixExportAnalysis
    {
        private ReportPerspectiveSnapshot? perspectiveSnapshot;
        private RhinoView? perspectiveCaptureView;
        private SKBitmap? perspectiveSnapshotBitmap;
        private SKBitmap? topSnapshotBitmap;
        private BoundingBox? topPickedFraming;
        private List<SKBitmap> ownedNamedViewPreviews = new();
        private List<NamedViewPicker.Entry> namedViews = new();
        private int selectedNamedView = -1;
        private ReportPerspectiveSnapshot? imageNamedViewSnapshot;
        private int selectedImageNamedView = -1;

        private ReportPaymentClient? paymentClient;
        private ReportProject? project;
        private ReportAccess? reportAccess;
        private IReadOnlyDictionary<InterventionSelector.Section, int[]>? chosenInterventions;

        private AnalysisManagerCollection? analysisCollection;
        private SunlightManager? sunManager;
        private double initMonth, initDay, initStartHour, initEndHour, initShadowHour;
        private bool initShadowMode, initMultiColorMode, initEnergyMode, initActive;
        private bool initWindActive, initEarthworksActive, initStormVelocityMode, initStormFlowlinesMode, initStormwaterActive, initViewsActive;
        private double initComfortStandard;
        private bool initNenSafetyMode, initWindComfortSeasonMode;
        private double initWindComfortStartMonth, initWindComfortStartDay, initWindComfortEndMonth, initWindComfortEndDay;
        private bool initWindComfortMode;
        private double initUtciMonth, initUtciDay, initUtciHour, initUtciSky, initUtciAirTemp, initUtciHumidity, initUtciDni, initUtciDhi;
        private double initInletVelocity, initInletVelocityMin, initWindRotation;
        private bool initMicroclimateActive, initSpeedupMode, initAverageResults, initStreamlinesMode;
        private bool initWindWasRunning, initWindWasPaused, initWindAnalysisMeshVisible, initLabelState;
        private UnitSystem existingPageUnitSystem;
        private DateTime initLocTimeDate;

        private ReportProgressPopup? popup;
        private bool scratchViewsClosed;
        private RhinoView? tempView;
        private RhinoView? topView;
        private ReportCoverCapture? coverCapture;
        private Dictionary<ReportCoverChapter, List<string>> coverCaptures = new();
        private RhinoView? selectedView;
        private List<DateTime> allDates = new();
        private (int rows, int cols) gridStructure;
        private System.Drawing.Size orientedPageSize;
        private System.Drawing.Size layoutSize;
        private ReportPageLayout? pageLayout;
        private ObjectAttributes? lineAttributes;
        private ObjectAttributes? blackAttributes;
        private int totalPageCount;

        private bool watermark;
        private bool drAvailable;
        private Point3d drPoi;
        private Transform drRotZ = Transform.Identity;
        private IAnalysisResultFetcher? sunHourRangeFetcher;
        private int totalCaptures;
        private int capturesDone;
        private List<Point3d> pageOrigins = new();
        private int renderedPages;
        private ReportContext? reportContext;
        private List<(string Title, string Page)>? contentsSections;
        private Dictionary<string, int>? chapterStartPages;
        private Action<int>? firstPageOfSection;

        // ── Dialog stage ─────────────────────────────────────────────────────

        /// <summary>Preview of a named view seen through the host view; kept for disposal with the session.</summary>
        private SKBitmap? NamedViewPreview(RhinoView host, NamedViewPicker.Entry entry, bool perspectiveOnly)
        {
            if (host == null) return null;
            var camera = NamedViewPicker.TryGetCamera(host.Document, entry.Id, perspectiveOnly);
            var snapshot = ReportPerspectiveSnapshot.FromCamera(camera, host.ActiveViewport.DisplayMode?.Id ?? Guid.Empty);
            if (snapshot == null) return null;
            SKBitmap? bitmap;
            using (snapshot.ApplyTo(host))
                bitmap = ReportHelpers.ReportCloneViewportToBitmap(host, NamedViewPreviewLongEdge, false);
            if (bitmap != null) ownedNamedViewPreviews.Add(bitmap);
            return bitmap;
        }

        /// <summary>
        /// Recaptures the perspective and Top previews the next dialog shows; a picked Top view
        /// replaces the saved framing.
        /// </summary>
        private void ApplyTopCameraPreview(RhinoView? newTopPick)
        {
            var doc = (perspectiveCaptureView ?? newTopPick)?.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            using (perspectiveSnapshot?.ApplyTo(perspectiveCaptureView))
            {
                perspectiveSnapshotBitmap?.Dispose();
                perspectiveSnapshotBitmap = MediaExporter.CaptureImagePreview(perspectiveCaptureView, out _);
                topSnapshotBitmap?.Dispose();
                var framing = topPickedFraming;
                topSnapshotBitmap = CaptureTopPreview(doc, newTopPick, perspectiveCaptureView, SunAnalysisBoundingBox(), ref framing);
                topPickedFraming = framing;
            }
        }

        private static bool IsTopViewport(RhinoView view) => IsTopOrthoView(view?.Document, view);

        private IReadOnlyList<int>? InterventionIdsFor(InterventionSelector.Section section) =>
            chosenInterventions != null && chosenInterventions.TryGetValue(section, out var selected) ? selected : null;

        // ── Capture passes ───────────────────────────────────────────────────

        private static string ProgressLabel(string stage, string? detail, int index, int total) =>
            FormatProgressStatus(stage, detail, index, total);

        private bool IsReportCancelled() => popup?.Cancelled == true;

        /// <summary>Lets the popup take its clicks and stops the run once it was cancelled.</summary>
        private void HeartbeatCancellation()
        {
            RhinoApp.Wait();
            if (IsReportCancelled()) throw new OperationCanceledException();
        }

        /// <summary>Captures fill the first three quarters of the progress bar.</summary>
        private int NextCaptureProgress() =>
            (int)Math.Min(75, 75.0 * ++capturesDone / Math.Max(1, totalCaptures));

        /// <summary>One capture through the fetcher; false once the run was cancelled.</summary>
        private bool CaptureResult(IAnalysisResultFetcher fetcher, RhinoView view, DateTime date, int hours,
            string label, List<AnalysisPageResult> results)
        {
            if (IsReportCancelled()) return false;
            popup?.UpdateProgress(NextCaptureProgress(), label);
            results.Add(fetcher.Capture(new CaptureRequest(view, date, hours, GetSolarEventLabel(date), watermark)));
            return !IsReportCancelled();
        }

        /// <summary>A design-relevance view of the sunlight result from the staging perspective.</summary>
        private AnalysisPageResult SnapStatsOnly(DateTime date, int hours, bool rotated, string label)
        {
            popup?.UpdateProgress(NextCaptureProgress(), ProgressLabel("Design Relevance", label, 0, 0));
            PreparePerspectiveStagingCamera(rotated);
            try
            {
                return sunHourRangeFetcher!.Capture(new CaptureRequest(tempView!, date, hours, label, watermark));
            }
            finally
            {
                PreparePerspectiveStagingCamera(false);
            }
        }

        /// <summary>
        /// Puts the picked perspective camera on the staging view, turned a quarter round the
        /// design-relevance pivot when <paramref name="rotated"/>.
        /// </summary>
        private void PreparePerspectiveStagingCamera(bool rotated)
        {
            if (tempView == null || selectedView == null) return;
            var staging = tempView.ActiveViewport;
            staging.SetViewProjection(new ViewportInfo(selectedView.ActiveViewport), true);
            if (rotated && drAvailable)
            {
                var location = staging.CameraLocation;
                var target = staging.CameraTarget;
                location.Transform(drRotZ);
                target.Transform(drRotZ);
                staging.SetCameraLocations(target, location);
            }
            tempView.Redraw();
        }

        private void ApplyWindUserCamera(ViewportInfo camera)
        {
            if (tempView == null || camera == null) return;
            tempView.ActiveViewport.SetViewProjection(camera, true);
            tempView.Redraw();
        }

        /// <summary>
        /// A cover source for the chapter: the analysis as the fetcher shows it, from the Top view
        /// or from the staging perspective framed to the bounds.
        /// </summary>
        private void EmitCoverLayers(ReportCoverChapter chapter, IAnalysisResultFetcher fetcher, BoundingBox bounds,
            DateTime date, int hours, bool fromTop)
        {
            var view = fromTop ? topView : tempView;
            if (view == null || coverCapture == null) return;
            string path = coverCapture.Capture(view, bounds, () =>
                fetcher.Capture(new CaptureRequest(view, date, hours, null, watermark)).BitmapPath);
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!coverCaptures.TryGetValue(chapter, out var paths))
                coverCaptures[chapter] = paths = new List<string>();
            paths.Add(path);
        }

        /// <summary>Puts back every analysis setting saved before the captures; safe to call twice.</summary>
        private void FinalizeAnalysisManager()
        {
            if (analysisCollection == null || sunManager == null) return;
            SyrarixData.GlobalSettings.DisplayValueLabel.Active = initLabelState;
            SyrarixData.GlobalSettings.LocTime.Date = initLocTimeDate;

            sunManager.StartMonth.CurrentValue = initMonth;
            sunManager.StartDay.CurrentValue = initDay;
            sunManager.StartHour.CurrentValue = initStartHour;
            sunManager.EndHour.CurrentValue = initEndHour;
            sunManager.ShadowHour.CurrentValue = initShadowHour;
            sunManager.ShadowMode.Active = initShadowMode;
            sunManager.MultipleColorsMode.Active = initMultiColorMode;
            sunManager.EnergyMode.Active = initEnergyMode;
            sunManager.Toggle.Active = initActive;

            var wind = analysisCollection.WindManager;
            wind.AnalysisMeshRotation.CurrentValue = initWindRotation;
            wind.StreamlinesMode.Active = initStreamlinesMode;
            wind.SpeedupMode.Active = initSpeedupMode;
            wind.AverageResults.Active = initAverageResults;
            wind.WindComfortSeasonMode.Active = initWindComfortSeasonMode;
            wind.StartMonth.CurrentValue = initWindComfortStartMonth;
            wind.StartDay.CurrentValue = initWindComfortStartDay;
            wind.EndMonth.CurrentValue = initWindComfortEndMonth;
            wind.EndDay.CurrentValue = initWindComfortEndDay;
            wind.ComfortStandardToggle.CurrentValue = initComfortStandard;
            wind.NenSafetyMode.Active = initNenSafetyMode;
            wind.WindComfortMode.Active = initWindComfortMode;
            wind.UtciMonth.CurrentValue = initUtciMonth;
            wind.UtciDay.CurrentValue = initUtciDay;
            wind.UtciHour.CurrentValue = initUtciHour;
            wind.UtciAirTemp.CurrentValue = initUtciAirTemp;
            wind.UtciRelativeHumidity.CurrentValue = initUtciHumidity;
            wind.UtciDNI.CurrentValue = initUtciDni;
            wind.UtciDHI.CurrentValue = initUtciDhi;
            wind.SkyCondition.CurrentValue = initUtciSky;
            wind.InletVelocity.MinValue = initInletVelocityMin;
            wind.InletVelocity.CurrentValue = initInletVelocity;
            wind.MicroclimateToggle.Active = initMicroclimateActive;
            wind.SetDomainAnalysisMeshVisible(initWindAnalysisMeshVisible);
            wind.Toggle.Active = initWindActive;
            if (initWindWasRunning && !initWindWasPaused && wind.IsPaused.Active) wind.PauseSimulation();

            analysisCollection.EarthworksManager.Toggle.Active = initEarthworksActive;
            analysisCollection.StormwaterManager.VelocityMode.Active = initStormVelocityMode;
            analysisCollection.StormwaterManager.FlowlinesMode.Active = initStormFlowlinesMode;
            analysisCollection.StormwaterManager.Toggle.Active = initStormwaterActive;
            analysisCollection.ViewsManager.Toggle.Active = initViewsActive;
        }

        private void CloseScratchViews()
        {
            if (scratchViewsClosed) return;
            scratchViewsClosed = true;
            try { topView?.Close(); } catch { }
            try { tempView?.Close(); } catch { }
        }

        // ── Page emission ────────────────────────────────────────────────────

        /// <summary>
        /// Top-left corner of page <paramref name="index"/> on the layout: pages fill the grid
        /// row by row from the layout's top-left.
        /// </summary>
        private Point3d GetNextPageLocation(int index)
        {
            int cols = Math.Max(1, gridStructure.cols);
            return new Point3d(index % cols * orientedPageSize.Width,
                layoutSize.Height - index / cols * orientedPageSize.Height, 0);
        }

        /// <summary>Appends a page and draws its body on it; the first page of a listed section fills in its page number.</summary>
        private void EmitReportPage(Action<Point3d, int> body)
        {
            int index = AddReportPage(body);
            var first = firstPageOfSection;
            firstPageOfSection = null;
            first?.Invoke(index);
        }

        private int AddReportPage(Action<Point3d, int> body)
        {
            int index = pageOrigins.Count;
            var origin = GetNextPageLocation(index);
            pageOrigins.Add(origin);
            body(origin, index);
            renderedPages++;
            // Page emission fills the progress bar from 75 towards 100.
            popup?.UpdateProgress(75 + (int)Math.Min(24, 24.0 * pageOrigins.Count / Math.Max(1, totalPageCount)),
                ProgressLabel("Creating report", "Page", pageOrigins.Count, totalPageCount));
            return index;
        }

        /// <summary>Draws a body on one of the pages already laid out, such as the front matter.</summary>
        private void EmitReportFixedSlot(int slot, Action<Point3d, int> body)
        {
            while (pageOrigins.Count <= slot) pageOrigins.Add(GetNextPageLocation(pageOrigins.Count));
            body(pageOrigins[slot], slot);
        }

        /// <summary>
        /// The next page becomes a left-hand page: the cover is page 0 on the right, so left pages
        /// have odd indices, and an even count gets one blank page first.
        /// </summary>
        private void AlignVersoPage()
        {
            if (pageOrigins.Count % 2 != 0) return;
            AddReportPage((origin, slot) => ReportPageRenderer.DrawBlankPage(reportContext!.Doc, origin, pageLayout!, slot,
                lineAttributes!, blackAttributes!));
        }

        /// <summary>Lets the layout draw what was added so far before the next pages go on.</summary>
        private void FinalizeRenderingQueue()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
            RhinoApp.Wait();
        }

        /// <summary>Emits an included chapter and lists it in the contents with the number of its first page.</summary>
        private void AddContentsSection(IReportChapter chapter, string title) => AddContentsSection(chapter, title, null);

        private void AddContentsSection(IReportChapter chapter, string title, Action<int>? onFirstPage)
        {
            if (!chapter.Included) return;
            int entry = contentsSections!.Count;
            contentsSections.Add((title, ""));
            firstPageOfSection = index =>
            {
                contentsSections[entry] = (title, ReportPageRenderer.PageNumberOfSlot(index).ToString(CultureInfo.InvariantCulture));
                onFirstPage?.Invoke(index);
            };
            chapter.Emit(reportContext!);
            firstPageOfSection = null;
        }

        /// <summary>An analysis chapter: listed in the contents, and its first page kept for the summary tiles.</summary>
        private void EmitChapter(IReportChapter chapter, string title, string key) =>
            AddContentsSection(chapter, title, index => chapterStartPages![key] = ReportPageRenderer.PageNumberOfSlot(index));
    }
}
