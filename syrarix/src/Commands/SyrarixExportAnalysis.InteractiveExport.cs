/*
 * Runs the interactive side of the Export Analysis command. A modal dialog loop collects the
 * export choice and any viewport picks. The result is either handed to an image, animation, Miro,
 * bake or site-info exporter, or falls through to build a multi-chapter PDF report. The report
 * path checks analysis setup, resolves report access and payment, and stages chart and capture
 * files in a folder. It then snapshots and toggles the analysis managers to render each enabled
 * section into hidden top and perspective views, draws the pages on a Rhino page view and prints
 * the PDF: rasterized and watermarked for the free tier, with an IDML layout as well otherwise.
 * State is shared with the rest of the partial class through fields such as perspectiveSnapshot,
 * topPickedFraming, popup and the init* snapshot, so the order of the steps matters. Finally
 * blocks dispose preview bitmaps and, for the report, restore settings, close scratch views and
 * remove the layout and files of a cancelled, failed or free run.
 */
using System;
using System.IO;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Microsoft.Win32;
using System.Collections.Generic;
using SkiaSharp;
using syrarix.AI;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.Exporters;
using syrarix.License;
using syrarix.Telemetry;
using syrarix.UI;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Idml;
using syrarix.Exporters.Report.ResultFetching;
using syrarix.Exporters.Report.Chapters;
using System.Linq;

namespace syrarix.Commands
{
    public partial class SyrarixExportAnalysis : Command
    {
        // Opens the interactive export dialog and runs the chosen export.
        private Result RunInteractiveExport(RhinoDoc doc)
        {
            // Stays null unless the dialog's Run callback sets it. A null value after the dialog
            // loop means the user closed or cancelled, and the command returns Cancel.
            ExportAnalysisOptions? exportOptions = null;
            var activeView = doc.Views.ActiveView;
            // A layout page view cannot serve as an image capture source, so imageCaptureView is
            // null there. The image selection, the image named-view list and the named-view
            // snapshots below then all end up empty or null.
            RhinoView? imageCaptureView = activeView is RhinoPageView ? null : activeView;
            ImageCaptureSelection? imageCaptureSelection = imageCaptureView == null
                ? null : new ImageCaptureSelection(imageCaptureView);
            float imagePreviewOverlayScale = 1f;
            // The overlay scale comes back through the out parameter and goes to the dialog
            // together with the bitmap. Both are replaced when the user later picks a different
            // image view inside the loop.
            SKBitmap? imageSnapshotBitmap = MediaExporter.CaptureImagePreview(imageCaptureView,
                                                                        out imagePreviewOverlayScale);
            // Prefers the active view when it already uses a perspective projection, and otherwise
            // asks FindPerspectiveView to search the document. The value is also kept in
            // defaultPerspectiveView, so "restore default" in the perspective picker can return to
            // it.
            perspectiveCaptureView = imageCaptureView != null
                && imageCaptureView.ActiveViewport.IsPerspectiveProjection
                ? imageCaptureView : FindPerspectiveView(doc);
            RhinoView? defaultPerspectiveView = perspectiveCaptureView;

            // Report tab shots the user chose last time.
            var ReportTabSettings = SyrarixData.ReportTabSettings;
            // Seeds the perspective camera and the Top framing from the saved Report tab settings.
            // Both bitmaps are cleared first, and ApplyTopCameraPreview(null) then rebuilds the
            // Top preview from these fields before the dialog is built.
            perspectiveSnapshot = ReportTabSettings.Perspective;
            topPickedFraming    = ReportTabSettings.TopFraming;
            perspectiveSnapshotBitmap = null;
            topSnapshotBitmap         = null;
            ApplyTopCameraPreview(null);
            // Holds preview bitmaps owned by this session. The outer finally disposes every entry
            // and clears the list, whatever path the dialog stage takes.
            ownedNamedViewPreviews = new List<SKBitmap>();
            // Named views for the image tab are listed only when an image view exists to apply
            // them to. Without one, the list and its snapshots stay empty, so no image named view
            // can be chosen.
            var imageNamedViews = imageCaptureView == null
                ? new List<NamedViewPicker.Entry>()
                : new List<NamedViewPicker.Entry>(NamedViewPicker.ListAll(doc));
            // Built in the same order as imageNamedViews, so an index the dialog reports back
            // addresses both the name list and the bitmap list.
            var imageNamedViewSnapshots = new List<(string Name, SKBitmap Bitmap)>(imageNamedViews.Count);
            foreach (var entry in imageNamedViews)
                imageNamedViewSnapshots.Add((entry.Name, NamedViewPreview(imageCaptureView!, entry, false)));

            // The perspective tab lists only perspective named views, separately from the full
            // list used by the image tab. Its previews are rendered against perspectiveCaptureView
            // rather than the image view.
            namedViews = new List<NamedViewPicker.Entry>(NamedViewPicker.ListPerspective(doc));
            var namedViewPreviews = new List<(string Name, SKBitmap Bitmap)>(namedViews.Count);
            foreach (var entry in namedViews)
            {
                // Reuse the image-capture snapshot when the named view resolves to the same viewport.
                int sameIndex = perspectiveCaptureView == imageCaptureView
                    ? imageNamedViews.FindIndex(e => e.Id == entry.Id) : -1;
                var previewBitmap = sameIndex >= 0 ? imageNamedViewSnapshots[sameIndex].Bitmap
                    : NamedViewPreview(perspectiveCaptureView!, entry, true);
                namedViewPreviews.Add((entry.Name, previewBitmap));
            }
            // -1 means no named view is chosen. The two selection callbacks below set these to the
            // dialog's index, or back to -1 when a choice is cleared.
            selectedNamedView = -1;
            imageNamedViewSnapshot = null;
            selectedImageNamedView = -1;
            var state = new ExportAnalysisState
            {
                // Every session opens on the Export tab.
                SelectedTab = 0,
            };
            // Saved Report tab and Miro settings are copied into the new state, so the dialog
            // opens with the values used last time.
            ReportTabSettings.ApplyTo(state);
            MiroExportSettings.ApplyTo(state);

            try
            {
                // Each pass builds and shows a fresh dialog. A pick button sets its flag and
                // closes the dialog, the viewport pick then runs in Rhino while no modal dialog is
                // open, and the loop reopens with the same state object. Only Run, Cancel or
                // closing the window with no pick flag set leaves the loop.
                while (true)
                {
                    // Declared before Build so the callbacks can close the dialog. They only run
                    // once ShowDialog is showing it, by which time the constructor below has
                    // assigned it.
                    SyrarixSkiaModalDialog? dialog = null;
                    bool pickViewRequested = false;
                    bool pickTopViewRequested = false;
                    bool pickPerspectiveRequested = false;
                    // The resize callback reads these, but they only come from Build's return
                    // value. They are therefore assigned right after Build, and the lambda uses
                    // the null-forgiving operator.
                    Func<int, double>? heightForMode = null;
                    Func<int, double>? widthForMode = null;
                    Action<SKBitmap, int, int>? setPerspectivePreview = null;
                    Action<SKBitmap, int, int>? setTopPreview = null;
                    Action<SKBitmap, float>? setImagePreview = null;
                    // Incremented on every resize request, so an animation's completion calls
                    // onResized only if no newer request started meanwhile. For example, requests
                    // 1 and 2 arrive back to back: the first animation ends, sees 1 != 2 and skips
                    // its callback.
                    int resizeRequestSerial = 0;
                    // Width of the image capture area, or 1920 when there is no image view to take
                    // it from.
                    state.ViewportWidth = imageCaptureSelection == null ? 1920 : imageCaptureSelection.ViewportSize.Width;

                    // Build's positional callbacks are, in order: run, cancel, pick image view,
                    // resize, pick Top view, pick perspective view, perspective named-view
                    // selection and image named-view selection. The tuple it returns carries the
                    // content in Item1 and the size and preview delegates in Item2 to Item6.
                    var dialogParts = ExportAnalysisDialog.Build(
                        options =>
                        {
                            // Run stores the chosen options and closes the dialog. No pick flag is
                            // set, so the loop breaks with exportOptions non-null.
                            exportOptions = options;
                            dialog?.Close();
                        },
                        () =>
                        {
                            // Cancel clears the options, so after the loop the method returns
                            // Cancel.
                            exportOptions = null;
                            dialog?.Close();
                        },
                        state,
                        imageSnapshotBitmap,
                        imagePreviewOverlayScale,
                        () =>
                        {
                            pickViewRequested = true;
                            dialog?.Close();
                        },
                        (tab, onResized) =>
                        {
                            int serial = ++resizeRequestSerial;
                            // Height and width are computed for the tab being switched to at the
                            // moment of the request, and the width is rounded to whole pixels.
                            double height = heightForMode!(tab);
                            int width = (int)Math.Round(widthForMode!(tab));
                            dialog?.AnimateContentSize(width, height, () =>
                            {
                                if (serial == resizeRequestSerial) onResized();
                            });
                        },
                        480f,
                        topSnapshotBitmap,
                        () =>
                        {
                            pickTopViewRequested = true;
                            dialog?.Close();
                        },
                        () =>
                        {
                            pickPerspectiveRequested = true;
                            dialog?.Close();
                        },
                        perspectiveSnapshotBitmap,
                        namedViewPreviews,
                        i =>
                        {
                            // Choosing a perspective named view captures its camera against
                            // perspectiveCaptureView and stores it as the report's perspective
                            // snapshot. -1 clears the snapshot so the default camera applies.
                            perspectiveSnapshot = i >= 0
                                ? NamedViewPicker.Capture(perspectiveCaptureView, namedViews[i])
                                : null;
                            selectedNamedView = i;
                        },
                        selectedNamedView,
                        imageNamedViewSnapshots,
                        i =>
                        {
                            // An image named view is only captured here. It is applied to the
                            // image view just before export through imageNamedViewRestore, and
                            // undone right after.
                            if (i >= 0)
                                imageNamedViewSnapshot = NamedViewPicker.Capture(imageCaptureView, imageNamedViews[i]);
                            else
                                imageNamedViewSnapshot = null;
                            selectedImageNamedView = i;
                        },
                        selectedImageNamedView);
                    // Item2 and Item3 give the height and width for a tab index. Item4 to Item6
                    // set the perspective, Top and image previews. Of these, only height and width
                    // are read by this method.
                    heightForMode = dialogParts.Item2;
                    widthForMode = dialogParts.Item3;
                    setPerspectivePreview = dialogParts.Item4;
                    setTopPreview = dialogParts.Item5;
                    setImagePreview = dialogParts.Item6;

                    var geometry = System.Windows.SystemParameters.WorkArea;
                    // Ninety percent of the Windows work area height. For example, a 1040-pixel
                    // work area gives 936.
                    int workAreaHeight = (int)(geometry.Height * 0.9);
                    // The current tab's content height and the work-area figure are passed as the
                    // dialog's two size bounds, and the work-area height is passed again on its
                    // own.
                    double maxHeight = heightForMode(state.SelectedTab);
                    double minHeight = workAreaHeight;
                    int startWidth = (int)Math.Round(widthForMode(state.SelectedTab));
                    dialog = new SyrarixSkiaModalDialog(dialogParts.Item1, "Export Analysis",
                        startWidth, maxHeight, minHeight, workAreaHeight);
                    // Blocks until a callback closes the dialog or the user closes the window. In
                    // the second case no flag is set and exportOptions keeps its value, which is
                    // null unless Run set it.
                    dialog.ShowDialog();

                    // A perspective pick takes precedence when both flags are set. Either pick
                    // ends by clearing exportOptions so the loop shows the dialog again.
                    if (pickViewRequested | pickPerspectiveRequested)
                    {
                        if (pickPerspectiveRequested)
                        {
                            // Only perspective projections are accepted. An outcome other than
                            // Picked or RestoreDefault leaves the camera, snapshot and selection
                            // unchanged.
                            var outcome = PickViewport(doc, "Pick a perspective viewport",
                                view => view.ActiveViewport.IsPerspectiveProjection,
                                "That viewport is not a perspective view.", true, out var pickedPerspective, false);
                            if (outcome == ViewPickOutcome.Picked)
                            {
                                perspectiveCaptureView = pickedPerspective;
                                // Picking a viewport replaces any named-view choice with a
                                // snapshot of the picked view's own camera.
                                // ApplyTopCameraPreview(null) then refreshes the previews from the
                                // new fields.
                                perspectiveSnapshot = ReportPerspectiveSnapshot.FromView(pickedPerspective);
                                selectedNamedView = -1;
                                ApplyTopCameraPreview(null);
                            }
                            else if (outcome == ViewPickOutcome.RestoreDefault)
                            {
                                // Restore default returns to the perspective view found at startup
                                // and drops the snapshot, so the report uses that view's live
                                // camera.
                                perspectiveCaptureView = defaultPerspectiveView;
                                perspectiveSnapshot = null;
                                selectedNamedView = -1;
                                ApplyTopCameraPreview(null);
                            }
                        }
                        else if (PickViewport(doc, "Pick the viewport to use", _ => true,
                            null, false, out var pickedImageView, false) == ViewPickOutcome.Picked)
                        {
                            // A new image view invalidates the old preview and the named-view
                            // choice. The old bitmap is disposed before a replacement is captured,
                            // and the overlay scale is refreshed through the out parameter.
                            imageCaptureView = pickedImageView;
                            imageCaptureSelection = new ImageCaptureSelection(pickedImageView);
                            imageNamedViewSnapshot = null;
                            selectedImageNamedView = -1;
                            imageSnapshotBitmap?.Dispose();
                            imageSnapshotBitmap = MediaExporter.CaptureImagePreview(pickedImageView, out imagePreviewOverlayScale);
                        }
                        // Clearing the options means a viewport pick never counts as Run, even if
                        // Run set them earlier in the same pass.
                        exportOptions = null;
                    }
                    else
                    {
                        // No pick flag at all means Run, Cancel or a closed window, so the loop
                        // ends here.
                        if (!pickTopViewRequested)
                            break;
                        // IsTopViewport limits the pick to straight-down parallel views. On
                        // RestoreDefault the stored framing is cleared before the preview is
                        // rebuilt, so the Top preview goes back to having no picked framing.
                        var outcome = PickViewport(doc, "Pick a Top viewport", IsTopViewport,
                            "That viewport is not a Top (straight-down parallel) view.", true, out var pickedTop, true);
                        if (outcome == ViewPickOutcome.Picked)
                        {
                            ApplyTopCameraPreview(pickedTop);
                        }
                        else if (outcome == ViewPickOutcome.RestoreDefault)
                        {
                            topPickedFraming = null;
                            ApplyTopCameraPreview(null);
                        }
                        exportOptions = null;
                    }
                }

                // Run declined (close/cancel).
                if (exportOptions is null)
                    return Result.Cancel;

                // Run: persist the Report tab's settings, only when they changed so the
                // document is not flagged modified on every run.
                if (string.Equals(exportOptions.Type, "Report", StringComparison.Ordinal))
                {
                    // Builds a settings object from the dialog state plus this session's Top
                    // framing and perspective snapshot. SameAs compares it with the stored
                    // settings, so an unchanged run leaves the document unmodified.
                    var updatedSettings = ReportTabSettings.Capture(state, topPickedFraming, perspectiveSnapshot);
                    if (!updatedSettings.SameAs(SyrarixData.ReportTabSettings))
                    {
                        SyrarixData.ReportTabSettings = updatedSettings;
                        doc.Modified = true;
                    }
                }

                // A picked named image view is temporary; restore the old camera after export.
                var imageNamedViewRestore = imageNamedViewSnapshot is not null && imageCaptureView is not null
                    && exportOptions.Type is "Image" or "Animation" or "Miro"
                    ? imageNamedViewSnapshot.ApplyTo(imageCaptureView) : null;
                // The named-view camera applied above is undone in this finally, whether the
                // exporter returns normally or throws.
                try
                {
                    // Only these five types return from here. Any other type, the report included,
                    // leaves the switch, runs both finally blocks and carries on into the report
                    // code below.
                    switch (exportOptions.Type)
                    {
                        case "Site info":
                            return SiteInfoExporter.ExportSiteInfoCharts(exportOptions);
                        case "Image":
                            return MediaExporter.ExportImage(doc, exportOptions, imageCaptureSelection);
                        case "Bake":
                            // Bake uses only the chosen targets and the legend and stats flags,
                            // not the capture selection or any named view.
                            return BakeExporter.BakeSelectedAnalyses(doc, exportOptions.BakeTargets,
                                exportOptions.AddLegend, exportOptions.AddStats);
                        case "Animation":
                            return MediaExporter.ExportAnimation(doc, exportOptions, imageCaptureSelection);
                        case "Miro":
                            return MiroExporter.PublishImage(doc, exportOptions, imageCaptureSelection);
                    }
                }
                finally
                {
                    imageNamedViewRestore?.Dispose();
                }
            }
            finally
            {
                // Runs on every exit from the dialog and export stage, including the fall-through
                // into the report. Preview bitmaps therefore never outlive the dialog, and the
                // fields are nulled so later code cannot reach disposed bitmaps.
                imageSnapshotBitmap?.Dispose();
                imageSnapshotBitmap = null;
                topSnapshotBitmap?.Dispose();
                topSnapshotBitmap = null;
                perspectiveSnapshotBitmap?.Dispose();
                perspectiveSnapshotBitmap = null;
                foreach (var bitmap in ownedNamedViewPreviews) bitmap.Dispose();
                ownedNamedViewPreviews.Clear();
            }

            // 1) Which analyses can produce a report in the scenario now.
            var sunlightEnabled = exportOptions.IncludeSunlight;
            // Wind and Microclimate both depend on the wind manager's domain and surface, so
            // either flag turns that check on.
            var airFlowEnabled  = exportOptions.IncludeWind || exportOptions.IncludeMicroclimate;
            var stormwaterEnabled = exportOptions.IncludeStormwater;
            var runState = SyrarixData.AnalysisManagerCollection;
            var sunlightRun = runState.SunlightManager;
            var airFlowRun = runState.WindManager;
            var stormwaterRun = runState.StormwaterManager;
            var runSunlightMeshCount = sunlightRun.AnalysisMeshes.Count();
            var runSunlightContextCount = sunlightRun.BaseMeshes.Count();
            var runAirFlowGeometryCount = airFlowRun.AnalysisMeshes.Count();
            var runStormwaterSurfaceCount = stormwaterRun.AnalysisMeshes.Count();
            // Needs at least two analysis meshes, or one analysis mesh plus one context mesh. For
            // example, 1 analysis mesh and 0 context meshes fails, while 2 and 0, or 1 and 1,
            // pass.
            var runSunlightReady = runSunlightMeshCount >= 2
                || (runSunlightMeshCount >= 1 && runSunlightContextCount >= 1);
            // RhinoCommon's BoundingBox.IsDegenerate returns 0 only when the box has extent in all
            // three directions beyond the tolerance. A flat, line-like or point-like domain
            // therefore counts as missing.
            var runAirFlowDomainReady = airFlowRun.SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) == 0;
            var runAirFlowSurfaceReady = runAirFlowGeometryCount >= 1;
            // Both halves are already-computed bools. The combined flag goes to the dialog, while
            // the messages below tell the two causes apart.
            var runAirFlowReady = runAirFlowDomainReady & runAirFlowSurfaceReady;
            var runStormwaterReady = runStormwaterSurfaceCount >= 1;

            // 2) Preflight the chosen categories. A category that cannot produce a report
            //    blocks the run with a dialog offering to switch it on.
            var missingSetup = new List<string>();
            if (sunlightEnabled && !runSunlightReady)
                missingSetup.Add("Sunlight analysis needs at least 2 analysis meshes, " +
                    "or 1 analysis mesh and 1 context mesh.");
            // The else-if adds the surface message only once a domain exists, because re-picking
            // the domain is the suggested way to create that surface.
            if (airFlowEnabled && !runAirFlowDomainReady)
                missingSetup.Add("Wind & Microclimate analyses need a simulation domain – set one in the Wind tab.");
            else if (airFlowEnabled && !runAirFlowSurfaceReady)
                missingSetup.Add("Wind & Microclimate analysis surface is missing. Re-pick the simulation domain to auto-create one, or add a surface in the Wind tab.");
            if (stormwaterEnabled && !runStormwaterReady)
                missingSetup.Add("Stormwater analysis needs at least 1 analysis surface – add terrain or surfaces in the Stormwater tab.");

            if (missingSetup.Count > 0)
            {
                // Prints the same text as the dialog, with line breaks turned into spaces so it
                // appears on one command-line line.
                RhinoApp.WriteLine(("Report cannot be generated:\n\n• " +
                    string.Join("\n• ", missingSetup)).Replace("\n", " "));
                // The three flags tell the dialog which categories it may offer to switch on. The
                // return value names the chosen category as "Sunlight", "Wind" or "Stormwater";
                // any other value switches nothing on.
                var fix = ShowReportPreflightDialog(missingSetup,
                    sunlightEnabled && !runSunlightReady,
                    airFlowEnabled && !runAirFlowReady,
                    stormwaterEnabled && !runStormwaterReady);
                // Switching an analysis on is the only action taken here. The command still
                // returns Cancel, so the user runs the export again once that analysis has
                // results.
                if (fix == "Sunlight") SyrarixData.AnalysisManagerCollection.SunlightManager.Toggle.Active = true;
                else if (fix == "Wind") SyrarixData.AnalysisManagerCollection.WindManager.Toggle.Active = true;
                else if (fix == "Stormwater") SyrarixData.AnalysisManagerCollection.StormwaterManager.Toggle.Active = true;
                return Result.Cancel;
            }

            paymentClient = SyrarixPlugin.CreateReportPaymentClient();
            project = null;
            Exception? projectProblem = null;
            // A failure to read the project location is stored rather than thrown. It only blocks
            // the paid tier, and that is checked after the tier has been chosen.
            try { project = ReportProjectLocation.Read(doc, exportOptions.ProjectName); }
            catch (Exception ex) { projectProblem = ex; }
            bool projectEntitled = false;
            reportAccess = null;
            if (project is not null)
            {
                // Run returning false with no problem means the user cancelled the access check,
                // which cancels the command. A check that failed with an exception continues as
                // not entitled, and reportAccess may stay null.
                if (!ReportPaymentDialog.Run("Checking report access",
                    (status, token) => paymentClient.CheckAccessAsync(project, token),
                    out reportAccess, out var accessProblem) && accessProblem is null)
                    return Result.Cancel;
                projectEntitled = reportAccess?.Entitled ?? false;
            }
            bool isFreeTier = false;
            // An entitled project skips the tier choice and stays on the paid tier, since
            // isFreeTier keeps false. Otherwise the user chooses a tier, and backing out of that
            // choice cancels the command.
            if (!projectEntitled && !TryChooseExportTier(state, out isFreeTier, reportAccess)) return Result.Cancel;
            // For example, if the project read threw and the user chose the free tier, the run
            // continues without a project. If the user chose paid, the read error is shown and the
            // command cancels.
            if (!isFreeTier && projectProblem is not null)
            {
                ShowReportPreflightDialog(new List<string> { projectProblem.Message }, false, false, false);
                return Result.Cancel;
            }
            if (projectEntitled) UsageLogger.Instance.Log("Report_Purchase_Reused");
            state.IsFreeTier = isFreeTier;
            // The with-expression copies the record with the chosen tier, and every later step
            // reads freeTier from it.
            exportOptions = exportOptions with { IsFreeTier = isFreeTier };
            bool freeTier = exportOptions.IsFreeTier;
            if (!freeTier)
            {
                try
                {
                    // Paid reports produce an editable layout, so its fonts are made available
                    // first. A failure shows its message and cancels before any file is written.
                    FontResources.EnsureEditableFonts();
                }
                catch (Exception ex)
                {
                    ShowReportPreflightDialog(new List<string> { ex.Message }, false, false, false);
                    return Result.Cancel;
                }
            }

            // 3) Where the report goes — a .pdf picked by the user. A charged report also
            //    gets a folder named after it holding the editable layout and its links.
            string? idmlPath = null;
            string? linksDirectory = null;
            // The default file name carries the current time as two-digit year, month and day,
            // then hours, minutes and seconds.
            SaveFileDialog saveReportDialog = new SaveFileDialog()
            {
                Title = "Save report",
                Filter = "PDF report|*.pdf",
                FileName = $"syrarixReport_{DateTime.Now:yyMMdd_HHmmss}.pdf"
            };
            // The WPF-style dialog returns a nullable bool. Anything but true, meaning cancel or a
            // closed window, cancels the command.
            if (saveReportDialog.ShowDialog() != true) return Result.Cancel;
            // The extension check ignores case, so "Site.PDF" is kept as it is while "Site"
            // becomes "Site.pdf".
            var savedReportPath = saveReportDialog.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? saveReportDialog.FileName : saveReportDialog.FileName + ".pdf";
            string pdfPath = savedReportPath;

            if (!freeTier)
            {
                // For example, saving to C:\out\Site.pdf gives the folder C:\out\Site, the layout
                // C:\out\Site\Site.idml and, later, the chart folder C:\out\Site\Links. A null
                // directory, as for a root path, falls back to the current directory.
                var outputDirectory = Path.GetDirectoryName(savedReportPath)
                    ?? Directory.GetCurrentDirectory();
                string reportFolderName = Path.GetFileNameWithoutExtension(savedReportPath);
                linksDirectory = Path.Combine(outputDirectory, reportFolderName);
                idmlPath = Path.Combine(linksDirectory, reportFolderName + ".idml");
            }

            // Only paid reports for projects that are not yet entitled are charged. The popup
            // title says whether an existing credit is used instead of a new payment.
            if (!freeTier && !projectEntitled)
            {
                UsageLogger.Instance.Log("Report_Payment_Started");
                if (!ReportPaymentDialog.Run(reportAccess?.HasCredits ?? false
                        ? "Using a report credit" : "Waiting for report payment",
                    async (status, token) =>
                    {
                        // The callback reports true only after ChargeAsync completes. An exception
                        // from it surfaces as paymentProblem.
                        await paymentClient.ChargeAsync(project!, status, token);
                        return true;
                    }, out var paymentConfirmed, out var paymentProblem) || !paymentConfirmed)
                {
                    // The outcome is classified for the log: a TimeoutException is a timeout, no
                    // exception is a user cancel, and any other exception is a failure. Only the
                    // last two kinds with an exception are shown to the user.
                    UsageLogger.Instance.Log(
                        paymentProblem is TimeoutException ? "Report_Payment_Timeout" :
                        paymentProblem is null ? "Report_Payment_Canceled" : "Report_Payment_Failed");
                    if (paymentProblem is not null)
                        ShowReportPreflightDialog(new List<string> { paymentProblem.Message }, false, false, false);
                    return Result.Cancel;
                }
                UsageLogger.Instance.Log("Report_Payment_Confirmed");
            }
            // Logged once the tier and payment are settled, before any file is staged.
            ReportExportTelemetry.Log(exportOptions, "Started");

            // Chart PNG staging directory. A free-tier report stages under the temp export
            // folder, always removed in cleanup; otherwise the "Links" subfolder.
            string folderPath = freeTier
                ? Path.Combine(Constants.TempDirectoryPath, "Export",
                    $"report_{DateTime.Now:yyMMdd_HHmmss}")
                : Path.Combine(linksDirectory!, "Links");
            // For the paid tier this also creates the links folder, because CreateDirectory
            // creates every missing parent and does nothing for a folder that already exists.
            Directory.CreateDirectory(folderPath);

            // Contents: the user's explicit section choice.
            var report_sections = new List<InterventionSelector.Section>();
            // Sections are added in a fixed order, Sunlight, Wind, Microclimate, Stormwater,
            // whatever order they were chosen in.
            if (exportOptions.IncludeSunlight) report_sections.Add(InterventionSelector.Section.Sunlight);
            if (exportOptions.IncludeWind) report_sections.Add(InterventionSelector.Section.Wind);
            if (exportOptions.IncludeMicroclimate) report_sections.Add(InterventionSelector.Section.Microclimate);
            if (exportOptions.IncludeStormwater) report_sections.Add(InterventionSelector.Section.Stormwater);
            chosenInterventions = InterventionSelector.Select(report_sections);

            // Ties capture output to the staging folder for the rest of the method. The using
            // declaration disposes it on every exit.
            using var captureSession = new ReportCaptureScope(folderPath);

            const PaperSize paperSize = PaperSize.A4;
            const Orientation orientation = Orientation.Landscape;
            // Asks for a perspective view only when none was found or chosen earlier. The pick can
            // still leave selectedView null, which disables the design-relevance pivot and the
            // camera copy into the staging view.
            selectedView = perspectiveCaptureView ??
                (PickViewport(doc, "Pick a perspective viewport",
                    view => view.ActiveViewport.IsPerspectiveProjection,
                    "That viewport is not a perspective view.", false,
                    out var chosen, false)
                    == ViewPickOutcome.Picked ? chosen : null);

            // Collect exposure moments for the report: key events plus custom dates,
            // the latter spanning the sunlight analysis hours.
            var keyEvents = new List<(DateTime DateTime, int Interval)>();
            keyEvents.AddRange(exportOptions.KeyEvents);
            var sunlightManager = SyrarixData.AnalysisManagerCollection.SunlightManager;
            int intervalStartHour = (int)sunlightManager.StartHour.CurrentValue;
            int intervalHours = (int)sunlightManager.EndHour.CurrentValue - intervalStartHour;
            foreach (var (Month, Day) in exportOptions.CustomDates)
                keyEvents.Add((new DateTime(2000, Month, Day, intervalStartHour, 0, 0), intervalHours));
            // Sorting by day of year ignores the year, so key events and the year-2000 custom
            // dates interleave by calendar position. allDates and hrs both come from this sorted
            // list, so index j matches in each.
            keyEvents = keyEvents.OrderBy(e => e.DateTime.DayOfYear).ToList();
            allDates = keyEvents.Select(e => e.DateTime).ToList();

            // Derives from the dates the months that get typical-month microclimate pages. Their
            // count drives both the page count and the capture count below.
            var microclimateMonths = MicroclimateTypicalMonth.PageMonths(allDates);
            var hrs = keyEvents
                .Select(e => e.Interval)
                .ToArray();

            var hemisphere = SyrarixData.GlobalSettings.IsSouthernHemisphere;
            var microclimateSeasons = new List<(string Season, int StartMonth, int StartDay, int EndMonth, int EndDay)>
            {
                ("Spring", 3, 20, 6, 20),
                ("Summer", 6, 21, 9, 22),
                ("Autumn", 9, 23, 12, 20),
                ("Winter", 12, 21, 3, 19)
            }; // Northern hemisphere defaults.
            // The southern hemisphere shifts each month by six through (m + 5) % 12 + 1, mapping 3
            // to 9, 6 to 12, 9 to 3 and 12 to 6. Spring thus becomes 20 September to 20 December,
            // with the days unchanged.
            if (hemisphere)
            {
                microclimateSeasons = microclimateSeasons
                    .Select(s => (s.Season, (s.StartMonth + 5) % 12 + 1, s.StartDay,
                        (s.EndMonth + 5) % 12 + 1, s.EndDay))
                    .ToList();
            }
            // Annual goes first, so the list has five entries and index 0 is always the whole-year
            // comfort pass.
            microclimateSeasons.Insert(0, ("Annual", 1, 1, 12, 31));

            var exposureDayGroups = new List<List<DateTime>>();
            // Dates are grouped in threes for the day pages, with a shorter last group. For
            // example, 7 dates give groups of 3, 3 and 1.
            for (int g = 0; g < allDates.Count; g += 3)
                exposureDayGroups.Add(
                    allDates.GetRange(g, Math.Min(3, allDates.Count - g)));

            // An empty date list gives no groups, and the command fails before any popup, layout
            // or analysis setting is touched.
            if (exposureDayGroups.Count == 0)
            {
                RhinoApp.WriteLine("No dates selected. Add key events or custom dates in the export dialog.");
                return Result.Failure;
            }

            popup = new ReportProgressPopup(
                "Generating report", "Initializing",
                "Take a break, this will take ~5 minutes");
            popup.Show();

            int totalDayGroups = exposureDayGroups.Count;
            var renderResults = new List<AnalysisPageResult>();

            // Layout work uses millimetres. The previous unit system is kept in a field and put
            // back directly when layout creation fails below.
            existingPageUnitSystem = doc.PageUnitSystem;
            doc.PageUnitSystem = UnitSystem.Millimeters;

            RhinoPageView[]? existingPageViews = doc.Views.GetPageViews();
            if (existingPageViews is not null) _ = existingPageViews.Length;

            var datestr = DateTime.Now.ToString("yyMMdd_HHmmss");

            // Both the millimetre page size and the page layout come from the same fixed A4
            // landscape choice.
            orientedPageSize = PaperSizeHelper.GetSizeMM(paperSize, orientation);
            pageLayout = ReportPageLayout.Create(paperSize, orientation);

            // Chart file paths, null when a chart is skipped or fails.
            string? monthlyTemperaturePath = null;
            string? solarRadiationPath = null;
            string? temperatureRangePath = null;
            string? temperatureDistributionPath = null;
            string? futureProjectionsPath = null;
            string? rainfallPath = null;
            string? windRosePath = null;
            string? airTempPath = null;
            string? humidityComfortPath = null;
            string? utciTypicalPath = null;
            string? evapCoolingPath = null;
            string? ventThermalPath = null;
            // Charts are generated only when daily or hourly weather data is present. Any failure
            // is logged and leaves the paths null, so chapters get missing charts instead of the
            // command failing.
            bool climateProjectionsAvailable = SyrarixData.GlobalSettings.WeatherData is { Length: > 0 }
                || SyrarixData.GlobalSettings.HourlyWeatherData is { Length: > 0 };
            if (climateProjectionsAvailable)
            {
                try
                {
                    var sparkTypeface = FontResources.Typeface("Lato Light");
                    var chartPaths = InsightsUI.ExportSiteInfoChartsForReport(
                        SyrarixData.GlobalSettings, SyrarixAIService.Instance.SiteInsights, folderPath,
                        new[] {
                            SiteInfoChartKind.MonthlyAverageTemperature,
                            SiteInfoChartKind.SolarRadiation,
                            SiteInfoChartKind.MinimumMaximumTemperatureRange,
                            SiteInfoChartKind.TemperatureDistribution,
                            SiteInfoChartKind.FutureClimateProjections,
                            SiteInfoChartKind.Rainfall,
                            SiteInfoChartKind.WindTemperatureRoses,
                            SiteInfoChartKind.TemperatureProfile,
                            SiteInfoChartKind.DiurnalCycles,
                            SiteInfoChartKind.TmyTemperaturePercentiles,
                            SiteInfoChartKind.WindSpeedDistribution,
                            SiteInfoChartKind.WindDirectionDistribution
                        },
                        false, sparkTypeface);
                    // Kinds missing from the result map to null through TryGetValue instead of
                    // throwing.
                    string? ChartPath(SiteInfoChartKind kind) => chartPaths.TryGetValue(kind, out var path) ? path : null;
                    monthlyTemperaturePath = ChartPath(SiteInfoChartKind.MonthlyAverageTemperature);
                    solarRadiationPath = ChartPath(SiteInfoChartKind.SolarRadiation);
                    temperatureRangePath = ChartPath(SiteInfoChartKind.MinimumMaximumTemperatureRange);
                    temperatureDistributionPath = ChartPath(SiteInfoChartKind.TemperatureDistribution);
                    futureProjectionsPath = ChartPath(SiteInfoChartKind.FutureClimateProjections);
                    rainfallPath = ChartPath(SiteInfoChartKind.Rainfall);
                    windRosePath = ChartPath(SiteInfoChartKind.WindTemperatureRoses);
                    airTempPath = ChartPath(SiteInfoChartKind.TemperatureProfile);
                    humidityComfortPath = ChartPath(SiteInfoChartKind.DiurnalCycles);
                    utciTypicalPath = ChartPath(SiteInfoChartKind.TmyTemperaturePercentiles);
                    evapCoolingPath = ChartPath(SiteInfoChartKind.WindSpeedDistribution);
                    ventThermalPath = ChartPath(SiteInfoChartKind.WindDirectionDistribution);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Report chart generation failed: {ex.Message}");
                }
            }

            // Only the monthly temperature chart decides whether climate charts count as
            // available, and that adds a second future-climate page.
            bool climateChartsAvailable = monthlyTemperaturePath != null;
            var designRelevance = ResolveMicroclimateDesignRelevanceExtremeDays();

            bool sunShadeRenderActive = exportOptions.IncludeSunlight;
            bool airFlowRenderActive = exportOptions.IncludeWind;
            bool microclimateRenderActive = exportOptions.IncludeMicroclimate;
            bool engineeringActive = exportOptions.IncludeIntegratedDesignApproach;
            bool executiveActive = exportOptions.IncludeExecutiveSummary;
            bool futureActive = exportOptions.IncludeFutureClimateProjections;
            bool methodologyActive = exportOptions.IncludeMethodology;
            bool glossaryActive = exportOptions.IncludeGlossary;
            bool stormwaterRenderActive = exportOptions.IncludeStormwater;

            // Page arithmetic
            int constantPages = 4;
            int sunlightHeroPages = 2;
            int seasonCount = microclimateSeasons.Count;
            int comfortPages = 1 + seasonCount;
            int typicalMonthPages = microclimateMonths.Count * 2;
            int designRelevancePages = 2;
            int microclimatePages = 6 + typicalMonthPages + designRelevancePages;
            bool earthworksActive = SyrarixData.AnalysisManagerCollection.EarthworksManager.Toggle.Active;
            int methodologySections = (sunShadeRenderActive ? 1 : 0) + (airFlowRenderActive ? 1 : 0)
                + (microclimateRenderActive ? 1 : 0) + (earthworksActive ? 1 : 0) + (stormwaterRenderActive ? 1 : 0);
            // Rounds 3 plus the method sections up to an even page count. For example, 2 sections
            // give 3 + 2 + 1 = 6 and 3 sections give 3 + 3 + 0 = 6.
            int methodologyPages = 3 + methodologySections + (3 + methodologySections) % 2;
            // Four pages per group of up to three dates. For example, 7 dates make 3 groups and 12
            // pages, so sunlightPages is 4 + 12 + 2 = 18.
            int sunlightDayPages = totalDayGroups * 4;
            int engineeringApproachPages = 2;
            int executiveSummaryPages = 2;
            int futurePages = 1 + (climateChartsAvailable ? 1 : 0);
            int sunlightPages = 4 + sunlightDayPages + sunlightHeroPages;
            // With five seasons, comfortPages is 1 + 5 = 6, so the wind chapter takes 8 + 6 + 2 =
            // 16 pages.
            int windPages = 8 + comfortPages + 2;
            int contentsPages = 1;
            const int stormwaterPages = 10;
            const int glossaryPages = 4;

            // One page for the cover, then the fixed pages, contents and each enabled chapter. For
            // example, a sunlight-only report with 7 dates needs 1 + 4 + 1 + 18 = 24 pages.
            totalPageCount = 1 + constantPages + contentsPages
                             + (engineeringActive ? engineeringApproachPages : 0)
                             + (executiveActive ? executiveSummaryPages : 0)
                             + (futureActive ? futurePages : 0)
                             + (sunShadeRenderActive ? sunlightPages : 0)
                             + (airFlowRenderActive ? windPages : 0)
                             + (microclimateRenderActive ? microclimatePages : 0)
                             + (stormwaterRenderActive ? stormwaterPages : 0)
                             + (methodologyActive ? methodologyPages : 0)
                             + (glossaryActive ? glossaryPages : 0);

            // Arranges totalPageCount pages into a grid and returns its overall size. The grid
            // comes back through the out parameter, and its Item2 is passed to whichever emitter
            // is built.
            layoutSize = PaperSizeHelper.GetLayoutSize(totalPageCount, orientedPageSize, out gridStructure);

            // The layout is named with the run time stamp. On failure the page unit system is put
            // back and the command exits before any analysis setting changes.
            var reportPageView = doc.Views.AddPageView("Report_" + datestr, layoutSize.Width, layoutSize.Height);
            if (reportPageView is null)
            {
                popup.Close();
                doc.PageUnitSystem = existingPageUnitSystem;
                RhinoApp.WriteLine("Layout creation failed.");
                return Result.Failure;
            }

            // The editable layout is built only for charged reports; free reports are rasterized.
            var idmlEmitter = freeTier ? null : new IdmlEmitter(orientedPageSize, layoutSize, gridStructure.Item2);
            using var idmlScope = new IdmlScope(idmlEmitter);

            var rasterEmitter = freeTier
                ? new ReportRasterEmitter(orientedPageSize, layoutSize, gridStructure.Item2, 150)
                : null;
            using var rasterScope = new ReportRasterScope(rasterEmitter);

            // Accent, outline, black and line attributes.
            var mainAttributes = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.FromArgb(255, 191, 0));
            var borderAttributes = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.FromArgb(85, 85, 85));
            blackAttributes = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.FromArgb(0, 0, 0));
            lineAttributes = ReportHelpers.ReportCreateAttributes(doc, System.Drawing.Color.FromArgb(145, 145, 145));

            popup.UpdateProgress(0, "Creating report");

            analysisCollection = SyrarixData.AnalysisManagerCollection;
            sunManager = analysisCollection.SunlightManager;

            // Initialize original values
            initLabelState = SyrarixData.GlobalSettings.DisplayValueLabel.Active;
            // Value labels are hidden during captures, and the previous state is kept in
            // initLabelState.
            SyrarixData.GlobalSettings.DisplayValueLabel.Active = false;
            initLocTimeDate = SyrarixData.GlobalSettings.LocTime.Date;

            // Everything the captures change is recorded before the block below switches it off.
            // If this order were reversed, the snapshot would hold the disabled values.
            initActive = sunManager.Toggle.Active;
            initMonth = sunManager.StartMonth.CurrentValue;
            initDay = sunManager.StartDay.CurrentValue;
            initStartHour = sunManager.StartHour.CurrentValue;
            initEndHour = sunManager.EndHour.CurrentValue;
            initShadowHour = sunManager.ShadowHour.CurrentValue;
            initShadowMode = sunManager.ShadowMode.Active;
            initMultiColorMode = sunManager.MultipleColorsMode.Active;
            initEnergyMode = sunManager.EnergyMode.Active;

            initWindActive = analysisCollection.WindManager.Toggle.Active;
            initEarthworksActive = analysisCollection.EarthworksManager.Toggle.Active;
            initStormwaterActive = analysisCollection.StormwaterManager.Toggle.Active;
            initStormVelocityMode = analysisCollection.StormwaterManager.VelocityMode.Active;
            initStormFlowlinesMode = analysisCollection.StormwaterManager.FlowlinesMode.Active;
            initViewsActive = analysisCollection.ViewsManager.Toggle.Active;

            initWindRotation = analysisCollection.WindManager.AnalysisMeshRotation.CurrentValue;
            initWindWasRunning = analysisCollection.WindManager.IsSimulationRunning.Active;
            initWindWasPaused = analysisCollection.WindManager.IsPaused.Active;
            initStreamlinesMode = analysisCollection.WindManager.StreamlinesMode.Active;
            initSpeedupMode = analysisCollection.WindManager.SpeedupMode.Active;
            initAverageResults = analysisCollection.WindManager.AverageResults.Active;
            initWindComfortMode = analysisCollection.WindManager.WindComfortMode.Active;
            initWindComfortSeasonMode = analysisCollection.WindManager.WindComfortSeasonMode.Active;
            initWindComfortStartMonth = analysisCollection.WindManager.StartMonth.CurrentValue;
            initWindComfortStartDay = analysisCollection.WindManager.StartDay.CurrentValue;
            initWindComfortEndMonth = analysisCollection.WindManager.EndMonth.CurrentValue;
            initWindComfortEndDay = analysisCollection.WindManager.EndDay.CurrentValue;
            initComfortStandard = analysisCollection.WindManager.ComfortStandardToggle.CurrentValue;
            initNenSafetyMode = analysisCollection.WindManager.NenSafetyMode.Active;
            initMicroclimateActive = analysisCollection.WindManager.MicroclimateToggle.Active;
            initUtciMonth = analysisCollection.WindManager.UtciMonth.CurrentValue;
            initUtciDay = analysisCollection.WindManager.UtciDay.CurrentValue;
            initUtciHour = analysisCollection.WindManager.UtciHour.CurrentValue;
            initUtciAirTemp = analysisCollection.WindManager.UtciAirTemp.CurrentValue;
            initUtciHumidity = analysisCollection.WindManager.UtciRelativeHumidity.CurrentValue;
            initUtciDni = analysisCollection.WindManager.UtciDNI.CurrentValue;
            initUtciDhi = analysisCollection.WindManager.UtciDHI.CurrentValue;
            initUtciSky = analysisCollection.WindManager.SkyCondition.CurrentValue;
            initInletVelocity = analysisCollection.WindManager.InletVelocity.CurrentValue;
            initInletVelocityMin = analysisCollection.WindManager.InletVelocity.MinValue;

            // Disable everything
            analysisCollection.WindManager.WindComfortMode.Active = false;
            analysisCollection.WindManager.MicroclimateToggle.Active = false;
            analysisCollection.WindManager.StreamlinesMode.Active = false;
            analysisCollection.WindManager.SpeedupMode.Active = false;
            analysisCollection.WindManager.AverageResults.Active = false;
            analysisCollection.WindManager.Toggle.Active = false;
            analysisCollection.EarthworksManager.Toggle.Active = false;
            analysisCollection.StormwaterManager.Toggle.Active = false;
            analysisCollection.ViewsManager.Toggle.Active = false;

            sunManager.ShadowMode.Active = false;
            sunManager.MultipleColorsMode.Active = false;
            sunManager.EnergyMode.Active = false;

            // Activating the page view makes its bounds the size used for both scratch views.
            doc.Views.ActiveView = reportPageView;

            var widthAndHeightPage = doc.Views.ActiveView.Bounds;

            // Apply the perspective camera chosen in the dialog before any captures depend on it.
            IDisposable? capturedPerspectiveView = perspectiveSnapshot?.ApplyTo(selectedView);
            var pickedDisplayMode = selectedView?.ActiveViewport.DisplayMode;
            // One display mode is applied to both scratch views so plan and 3D captures look
            // alike. It is logged next to the picked view's own mode.
            var captureDisplayMode = ReportCaptureDisplayMode(selectedView);
            RhinoApp.WriteLine($"[Report] capture display mode: {captureDisplayMode?.EnglishName ?? "<null>"} (picked: {pickedDisplayMode?.EnglishName ?? "<none>"})");

            coverCapture = new ReportCoverCapture(doc, widthAndHeightPage.Location);
            // Two hidden views sized like the page: a Top view for plan captures and a perspective
            // view for 3D captures. CloseScratchViews in the final cleanup closes them.
            topView = doc.Views.Add("RunAnalysisTopView", DefinedViewportProjection.Top, widthAndHeightPage, false);
            if (captureDisplayMode != null)
                topView.ActiveViewport.DisplayMode = captureDisplayMode;
            tempView = doc.Views.Add("RunAnalysisView", DefinedViewportProjection.Perspective, widthAndHeightPage, false);
            if (captureDisplayMode != null)
                tempView.ActiveViewport.DisplayMode = captureDisplayMode;
            if (selectedView != null)
            {
                var sourceViewport = selectedView.ActiveViewport;
                var stagingViewport = tempView.ActiveViewport;
                // The perspective scratch view copies the selected view's camera through a
                // ViewportInfo, so 3D captures use the chosen camera without moving the user's own
                // view.
                stagingViewport.SetViewProjection(new ViewportInfo(sourceViewport), true);
                if (captureDisplayMode != null)
                    stagingViewport.DisplayMode = captureDisplayMode;
                tempView.Redraw();
            }
            topView.Redraw();
            var analysisBounds = SunAnalysisBoundingBox();
            // Frames the Top view on the sunlight analysis bounds, or on the framing picked in the
            // dialog when topPickedFraming is set.
            FrameTopView(topView.ActiveViewport, analysisBounds, topPickedFraming);
            topView.Redraw();
            // Hides the wind domain mesh for the sunlight work and keeps its previous visibility
            // in a field.
            initWindAnalysisMeshVisible = analysisCollection.WindManager.SetDomainAnalysisMeshVisible(false);
            analysisCollection.SunlightManager.Toggle.Active = true;

            // Set only after the PDF has been written. The finally below uses it to decide whether
            // the layout and output files stay.
            bool committed = false;
            scratchViewsClosed = false;
            try
            {
            coverCapture.UseCamera(tempView);
            coverCaptures = new Dictionary<ReportCoverChapter, List<string>>();
            // The cover is framed on the wind simulation domain when that box is valid, and on the
            // sunlight bounds otherwise.
            var coverBounds = analysisCollection.WindManager.SimulationDomain.IsValid
                ? analysisCollection.WindManager.SimulationDomain : analysisBounds;
            watermark = ReportHelpers.ShouldWatermarkExport();
            // Sunlight is switched off only for the neutral cover shots and back on before the
            // sunlight passes.
            sunManager.Toggle.Active = false;
            tempView.Redraw();
            topView.Redraw();
            string neutralCoverPath = coverCapture.CaptureNeutral(coverBounds, watermark);
            string topCoverPath = ReportHelpers.ReportCaptureViewportToFile(topView, default(System.Drawing.Size), watermark);
            sunManager.Toggle.Active = true;

            // Design-relevance pivot: where the perspective camera's view line meets a
            // plane a quarter up the analysis bounds, and a quarter turn around it.
            drPoi = default(Point3d);
            drRotZ = Transform.Identity;
            drAvailable = selectedView != null && analysisBounds.IsValid;
            if (drAvailable)
            {
                var viewport = selectedView!.ActiveViewport;
                // Worked example: bounds from Z 0 to 20 give pivotZ 5. A camera at Z 50 aimed at a
                // target at Z 0 has direction Z −50, so t = (5 − 50) / −50 = 0.9 and the pivot
                // lies 90% of the way from camera to target. A near-level view, with |dirZ| at
                // most 1e-6, uses the centre of the bounds in XY instead.
                double pivotZ = analysisBounds.Min.Z + (analysisBounds.Max.Z - analysisBounds.Min.Z) / 4d;
                var cameraLocation = viewport.CameraLocation;
                var cameraDirection = viewport.CameraTarget - cameraLocation;
                if (Math.Abs(cameraDirection.Z) > 1e-06)
                {
                    double t = (pivotZ - cameraLocation.Z) / cameraDirection.Z;
                    drPoi = new Point3d(cameraLocation.X + t * cameraDirection.X,
                        cameraLocation.Y + t * cameraDirection.Y, pivotZ);
                }
                else
                {
                    drPoi = new Point3d((analysisBounds.Min.X + analysisBounds.Max.X) / 2d,
                        (analysisBounds.Min.Y + analysisBounds.Max.Y) / 2d, pivotZ);
                }
                // A quarter turn about the vertical axis through the pivot, stored in a field
                // alongside drPoi and drAvailable.
                drRotZ = Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, drPoi);
            }

            int sunlightDayCount = allDates.Count;
            int comfortCaptures = microclimateSeasons.Count * 3;
            int typicalMonthCaptures = microclimateMonths.Count * 2;
            int[] shadowSampleHours = { 9, 12, 15, 18 };
            int stormwaterCaptures = 6;
            int designRelevanceCaptures = 3 + designRelevance.Length;
            // A fixed capture total set just after the capture counter is reset. It counts
            // sunlight, shadow-hour, comfort, typical-month, stormwater and design-relevance
            // captures whether or not those sections are on. For example, 4 dates, 2 typical
            // months and 2 design days give 12 + 16 + 11 + 15 + 4 + 6 + 5 + 6 = 75.
            totalCaptures = sunlightDayCount * 3 + allDates.Count * shadowSampleHours.Length + 11
                + comfortCaptures + typicalMonthCaptures + stormwaterCaptures + designRelevanceCaptures + 6;
            capturesDone = 0;

            // Every fetcher gets IsReportCancelled, so waiting for a result can stop when the
            // report is cancelled.
            sunHourRangeFetcher = AnalysisResultFetchers.Sunlight(sunManager, IsReportCancelled);
            var sunHourSingleShadowFetcher = AnalysisResultFetchers.SunlightSingleShadow(sunManager, IsReportCancelled);

            var sunRenderEnergyResults = new List<AnalysisPageResult>();
            var sunRenderShadeResults = new List<AnalysisPageResult>();
            var sunRenderPerHourResults = new List<List<AnalysisPageResult>>();

            _ = sunManager.MorningColor.Color;
            _ = sunManager.AfternoonColor.Color;
            AnalysisPageResult? sunRenderEnergySummer = null, sunRenderEnergyEquinox = null;
            AnalysisPageResult? sunRenderShadeEquinox = null, sunRenderShadeSummerHero = null;
            AnalysisPageResult? sunRenderWinter = null, sunRenderSummer = null;
            var airWindMagCards = new List<AnalysisDirCard>();
            var airWindSpeeduCards = new List<AnalysisDirCard>();
            AnalysisPageResult? airWindRedNorth = null, airWindSpeeduNorth = null, airWindSpeeduSouth = null;
            AnalysisPageResult? airWindDominant = null, airWindSpeeduDominant = null, airWindVerticalSection = null;
            string airWindComfortHeroLabel = "Dominant Direction – North";
            var airComfortByMonth = new List<(string Season, List<ComfortCard> Cards)>();
            var microclimateThermalCards = new List<ThermalComfortCard>();
            AnalysisPageResult? microclimateTimelineColdest = null;
            AnalysisPageResult? microclimateTimelineWinter = null;
            AnalysisPageResult? microclimateTimelineHottest = null;
            AnalysisPageResult? microclimateReferenceSummer = null;
            AnalysisPageResult? microclimateReferenceWinter = null;
            AnalysisPageResult? depthCaptured = null;
            AnalysisPageResult? depthPerspectiveCaptured = null;
            AnalysisPageResult? velocityCaptured = null;
            AnalysisPageResult? velocityPerspectiveCaptured = null;
            AnalysisPageResult? flowlinesCaptured = null;
            AnalysisPageResult? flowlinesPerspectiveCaptured = null;

            // Sunlight is rendered three times over the same dates on the Top view: plain sun
            // hours, then energy mode, then shadow mode with multiple colours. A false from
            // CaptureResult cancels the command, and the finally handles cleanup.
            if (sunShadeRenderActive)
            {
                for (int j = 0; j < sunlightDayCount; j++)
                {
                    if (!CaptureResult(sunHourRangeFetcher, topView, allDates[j], hrs[j],
                            ProgressLabel("Sunlight", null, j + 1, sunlightDayCount), renderResults))
                        return Result.Cancel;
                    // Only the first date of each pass feeds the cover layers. The boolean differs
                    // between passes.
                    if (j == 0)
                        EmitCoverLayers(ReportCoverChapter.Sunlight, sunHourRangeFetcher, coverBounds, allDates[j], hrs[j], false);
                    if (sunlightHeroPages > 0 && drAvailable)
                    {
                        // Chosen dates that fall on the winter or summer solstice double as hero
                        // shots. Days are compared by day of year, so the year plays no part, and
                        // heroes still missing are captured later on fixed dates.
                        if (allDates[j].DayOfYear == ReportHelpers.WinterSolstice.DayOfYear) sunRenderWinter = SnapStatsOnly(allDates[j], hrs[j], false, "Sunlight · Winter");
                        else if (allDates[j].DayOfYear == ReportHelpers.SummerSolstice.DayOfYear) sunRenderSummer = SnapStatsOnly(allDates[j], hrs[j], true, "Sunlight · Summer");
                    }
                }

                sunRenderEnergyResults = new List<AnalysisPageResult>();
                sunManager.EnergyMode.Active = true;
                for (int j = 0; j < sunlightDayCount; j++)
                {
                    if (!CaptureResult(sunHourRangeFetcher, topView, allDates[j], hrs[j],
                            ProgressLabel("Energy", null, j + 1, sunlightDayCount), sunRenderEnergyResults))
                        return Result.Cancel;
                    if (j == 0)
                        EmitCoverLayers(ReportCoverChapter.Sunlight, sunHourRangeFetcher, coverBounds, allDates[j], hrs[j], true);
                    if (sunlightHeroPages > 0 && drAvailable)
                    {
                        if (allDates[j].DayOfYear == ReportHelpers.SummerSolstice.DayOfYear) sunRenderEnergySummer = SnapStatsOnly(allDates[j], hrs[j], false, "Energy · Summer");
                        else if (allDates[j].DayOfYear == ReportHelpers.VernalEquinox.DayOfYear) sunRenderEnergyEquinox = SnapStatsOnly(allDates[j], hrs[j], true, "Energy · Equinox");
                    }
                }
                sunManager.EnergyMode.Active = false;

                sunRenderShadeResults = new List<AnalysisPageResult>();
                sunManager.ShadowMode.Active = true;
                sunManager.MultipleColorsMode.Active = true;
                for (int j = 0; j < sunlightDayCount; j++)
                {
                    if (!CaptureResult(sunHourRangeFetcher, topView, allDates[j], hrs[j],
                            ProgressLabel("Shadows", null, j + 1, sunlightDayCount), sunRenderShadeResults))
                        return Result.Cancel;

                    // A day is marked NoSun when the sun is down at every whole hour from 0 to 23,
                    // as in polar night.
                    sunRenderShadeResults[^1].NoSun = !Enumerable.Range(0, 24)
                        .Any(h => sunManager.IsSunUp(allDates[j].Month, allDates[j].Day, h));

                    if (j == 0)
                        EmitCoverLayers(ReportCoverChapter.Sunlight, sunHourRangeFetcher, coverBounds, allDates[j], hrs[j], false);
                    if (sunlightHeroPages > 0 && drAvailable)
                    {
                        if (allDates[j].DayOfYear == ReportHelpers.VernalEquinox.DayOfYear) sunRenderShadeEquinox = SnapStatsOnly(allDates[j], hrs[j], false, "Shadows · Equinox");
                        else if (allDates[j].DayOfYear == ReportHelpers.SummerSolstice.DayOfYear) sunRenderShadeSummerHero = SnapStatsOnly(allDates[j], hrs[j], true, "Shadows · Summer");
                    }
                }

                _ = sunManager.MorningColor.Color;
                _ = sunManager.AfternoonColor.Color;
                sunManager.MultipleColorsMode.Active = false;

                // Per-date shadow samples at fixed hours of each analyzed day.
                sunRenderPerHourResults = new List<List<AnalysisPageResult>>();
                // The unclamped shadow-hour flag is on only for the per-hour loop and is switched
                // off right after it.
                sunManager.ReportShadowHourUnclamped = true;
                for (int j = 0; j < allDates.Count; j++)
                {
                    var date = allDates[j];
                    var dailyResults = new List<AnalysisPageResult>(shadowSampleHours.Length);
                    for (int sample = 0; sample < shadowSampleHours.Length; sample++)
                    {
                        int hour = shadowSampleHours[sample];
                        var target = new DateTime(date.Year, date.Month, date.Day, hour, 0, 0);
                        // Each sample is a one-hour single-shadow capture at 9, 12, 15 or 18 h on
                        // that date. NoSun is set for each hour on its own.
                        if (!CaptureResult(sunHourSingleShadowFetcher, topView, target, 1,
                                ProgressLabel("Shadows", $"{hour}h", j + 1, allDates.Count),
                                dailyResults))
                            return Result.Cancel;
                        dailyResults[^1].NoSun = !sunManager.IsSunUp(date.Month, date.Day, hour);
                    }
                    sunRenderPerHourResults.Add(dailyResults);
                }
                sunManager.ReportShadowHourUnclamped = false;

                // Hero snapshots for solstice/equinox days that were not among the analyzed dates.
                if (sunlightHeroPages > 0 && drAvailable)
                {
                    // Fallback heroes are captured only for those of the six that are still null.
                    // Each uses a ReportHelpers solstice or equinox date shifted by its hour
                    // offset (Item1), with its interval (Item2).
                    if (sunRenderEnergySummer == null || sunRenderEnergyEquinox == null
                        || sunRenderShadeEquinox == null || sunRenderShadeSummerHero == null
                        || sunRenderWinter == null || sunRenderSummer == null)
                    {
                        var sumDate = ReportHelpers.SummerSolstice.AddHours(ReportHelpers.SummerSolsticeHours.Item1);
                        int sumHour = ReportHelpers.SummerSolsticeHours.Item2;
                        var winDate = ReportHelpers.WinterSolstice.AddHours(ReportHelpers.WinterSolsticeHours.Item1);
                        int winHour = ReportHelpers.WinterSolsticeHours.Item2;
                        var equDate = ReportHelpers.VernalEquinox.AddHours(ReportHelpers.VernalEquinoxHours.Item1);
                        int equHour = ReportHelpers.VernalEquinoxHours.Item2;

                        // All three modes are reset so each fallback group switches on exactly its
                        // own modes and switches them off again afterwards.
                        sunManager.ShadowMode.Active = false;
                        sunManager.MultipleColorsMode.Active = false;
                        sunManager.EnergyMode.Active = false;

                        if (sunRenderEnergySummer == null || sunRenderEnergyEquinox == null)
                        {
                            sunManager.EnergyMode.Active = true;
                            if (sunRenderEnergySummer == null) sunRenderEnergySummer = SnapStatsOnly(sumDate, sumHour, false, "Energy · Summer");
                            if (sunRenderEnergyEquinox == null) sunRenderEnergyEquinox = SnapStatsOnly(equDate, equHour, true, "Energy · Equinox");
                            sunManager.EnergyMode.Active = false;
                        }

                        if (sunRenderShadeEquinox == null || sunRenderShadeSummerHero == null)
                        {
                            sunManager.ShadowMode.Active = true;
                            sunManager.MultipleColorsMode.Active = true;
                            if (sunRenderShadeEquinox == null) sunRenderShadeEquinox = SnapStatsOnly(equDate, equHour, false, "Shadows · Equinox");
                            if (sunRenderShadeSummerHero == null) sunRenderShadeSummerHero = SnapStatsOnly(sumDate, sumHour, true, "Shadows · Summer");
                            sunManager.ShadowMode.Active = false;
                            sunManager.MultipleColorsMode.Active = false;
                        }

                        if (sunRenderWinter == null || sunRenderSummer == null)
                        {
                            if (sunRenderWinter == null) sunRenderWinter = SnapStatsOnly(winDate, winHour, false, "Sunlight · Winter");
                            if (sunRenderSummer == null) sunRenderSummer = SnapStatsOnly(sumDate, sumHour, true, "Sunlight · Summer");
                        }
                    }
                }
            }

            if (airFlowRenderActive)
            {
                // Wind starts from average results with every other wind mode off, the sunlight
                // overlay off and the domain mesh shown.
                sunManager.Toggle.Active = false;
                analysisCollection.WindManager.WindComfortMode.Active = false;
                analysisCollection.WindManager.MicroclimateToggle.Active = false;
                analysisCollection.WindManager.StreamlinesMode.Active = false;
                analysisCollection.WindManager.SpeedupMode.Active = false;
                analysisCollection.WindManager.AverageResults.Active = true;
                analysisCollection.WindManager.Toggle.Active = true;
                analysisCollection.WindManager.SetDomainAnalysisMeshVisible(true);

                var windFetcher = AnalysisResultFetchers.Wind(analysisCollection.WindManager, null, IsReportCancelled);
                // The speedup fetcher waits for 250 ms of settling, while the average-wind fetcher
                // gets no stability criteria.
                var windSpeeduFetcher = AnalysisResultFetchers.Wind(analysisCollection.WindManager,
                    StabilityCriteria.SettleFor(TimeSpan.FromMilliseconds(250)), IsReportCancelled);

                airWindMagCards = new List<AnalysisDirCard>();
                airWindSpeeduCards = new List<AnalysisDirCard>();

                // Each direction rotates the analysis mesh and re-applies the inlet rule,
                // producing one average-wind and one speedup tile per direction.
                var windDirections = new[] { ("North", 0.0), ("East", 90.0), ("South", 180.0), ("West", 270.0) };
                // Uses hourly weather, or an empty array when there is none. A null result keeps
                // the hero label on North and skips the dominant-direction captures.
                var dominantWindDirection =
                    WeatherStatsCalculator.DominantWindDegrees(SyrarixData.GlobalSettings.HourlyWeatherData ?? Array.Empty<HourlyWeatherData>());
                airWindComfortHeroLabel = "Dominant Direction – " + (dominantWindDirection.HasValue
                    ? ReportWeatherFormat.DirectionLabel(dominantWindDirection.Value) : "North");
                for (int d = 0; d < windDirections.Length; d++)
                {
                    HeartbeatCancellation();
                    var (directionName, degrees) = windDirections[d];
                    // Rotation in degrees: North 0, East 90, South 180, West 270. The inlet is
                    // re-applied after every rotation so the flow matches the new direction.
                    analysisCollection.WindManager.AnalysisMeshRotation.CurrentValue = degrees;
                    analysisCollection.WindManager.ApplyInletDirectionForReportCapture();
                    popup.UpdateProgress(NextCaptureProgress(),
                        ProgressLabel("Wind Velocity", directionName, d + 1, windDirections.Length));
                    var avgResult = windFetcher.Capture(new CaptureRequest(topView, DateTime.MinValue, 0, null, watermark));
                    airWindMagCards.Add(new AnalysisDirCard(directionName, avgResult.BitmapPath, avgResult.Statistics!));
                    // d < 3 means North, East and South feed the wind cover layers, while West
                    // does not.
                    if (d < 3)
                    {
                        EmitCoverLayers(ReportCoverChapter.Wind, windFetcher, analysisCollection.WindManager.SimulationDomain, DateTime.MinValue, 0, false);
                    }
                    if (directionName == "North")
                        airWindRedNorth = windFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                    else if (directionName == "South")
                        windFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));

                    popup.UpdateProgress(NextCaptureProgress(),
                        ProgressLabel("Wind Speedup", directionName, d + 1, windDirections.Length));
                    // Speedup is on only for this direction's speedup captures and off again at
                    // the end, so the next direction's average capture starts without it.
                    analysisCollection.WindManager.SpeedupMode.Active = true;
                    var speedupResult = windSpeeduFetcher.Capture(new CaptureRequest(topView, DateTime.MinValue, 0, null, watermark));
                    airWindSpeeduCards.Add(new AnalysisDirCard(directionName, speedupResult.BitmapPath, speedupResult.Statistics!));
                    if (directionName == "North")
                        airWindSpeeduNorth = windSpeeduFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                    else if (directionName == "South")
                        airWindSpeeduSouth = windSpeeduFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                    analysisCollection.WindManager.SpeedupMode.Active = false;
                }

                // The perspective camera before the dominant-direction and section captures;
                // restored once they are done.
                var airWindMagUserCamera = new ViewportInfo(tempView.ActiveViewport);
                // The perspective camera saved just above is put back after the dominant and
                // section captures. The ViewportInfo copy is disposed in the finally.
                try
                {
                    // Skipped when there is no dominant direction or the popup has been cancelled.
                    if (dominantWindDirection.HasValue && !popup.Cancelled)
                    {
                        analysisCollection.WindManager.AnalysisMeshRotation.CurrentValue = dominantWindDirection.Value;
                        analysisCollection.WindManager.ApplyInletDirectionForReportCapture();
                        ApplyWindUserCamera(airWindMagUserCamera);
                        popup.UpdateProgress(NextCaptureProgress(),
                            ProgressLabel("Wind", "Dominant Perspective", 0, 0));
                        analysisCollection.WindManager.SpeedupMode.Active = false;
                        airWindDominant = windFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                        EmitCoverLayers(ReportCoverChapter.Wind, windFetcher, analysisCollection.WindManager.SimulationDomain, DateTime.MinValue, 0, true);
                        analysisCollection.WindManager.SpeedupMode.Active = true;
                        airWindSpeeduDominant = windSpeeduFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                        analysisCollection.WindManager.SpeedupMode.Active = false;
                    }

                    if (!popup.Cancelled)
                    {
                        // Vertical section along the dominant direction; a temporary section
                        // object is added when none is visible.
                        var windManager = analysisCollection.WindManager;
                        windManager.SpeedupMode.Active = false;
                        // With no dominant direction, the section uses rotation 0, the North
                        // orientation.
                        double sectionRotation = dominantWindDirection.GetValueOrDefault();
                        bool rotationChanged = windManager.AnalysisMeshRotation.CurrentValue != sectionRotation;
                        windManager.AnalysisMeshRotation.CurrentValue = sectionRotation;
                        // Guid.Empty marks that no temporary section object was added.
                        // RemoveRuntimeAnalysisObjectDirect is called in the finally in both
                        // cases.
                        Guid sectionId = windManager.HasVisibleVerticalSection()
                            ? Guid.Empty
                            : windManager.AddRuntimeAnalysisObjectDirect(WindAnalysisObjectMode.Vertical);
                        try
                        {
                            // The inlet is re-applied only when a section object was added or the
                            // rotation actually changed.
                            if (sectionId != Guid.Empty | rotationChanged)
                                windManager.ApplyInletDirectionForReportCapture();
                            if (dominantWindDirection.HasValue)
                                ApplyWindUserCamera(airWindMagUserCamera);
                            popup.UpdateProgress(NextCaptureProgress(),
                                ProgressLabel("Wind", "Vertical Section", 0, 0));
                            airWindVerticalSection = windFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                        }
                        finally
                        {
                            windManager.RemoveRuntimeAnalysisObjectDirect(sectionId);
                        }
                    }

                    // Puts the staging camera back after the dominant and section shots, before
                    // the comfort captures that also use tempView.
                    tempView.ActiveViewport.SetViewProjection(airWindMagUserCamera, true);
                    tempView.Redraw();

                    analysisCollection.WindManager.SpeedupMode.Active = initSpeedupMode;
                    analysisCollection.WindManager.AverageResults.Active = false;
                    analysisCollection.WindManager.SetDomainAnalysisMeshVisible(true);

                    airComfortByMonth = new List<(string Season, List<ComfortCard> Cards)>();

                    // Wind Comfort on the analysis mesh only.
                    analysisCollection.WindManager.MicroclimateToggle.Active = false;
                    analysisCollection.WindManager.StreamlinesMode.Active = false;
                    analysisCollection.WindManager.SpeedupMode.Active = false;

                    // The first standard waits up to 120 s for solver convergence. The later
                    // standards reuse that flow and only wait 500 ms for the display to settle.
                    var windComfortConvergedFetcher = AnalysisResultFetchers.WindComfort(
                        analysisCollection.WindManager, StabilityCriteria.SolverConverged(TimeSpan.FromSeconds(120)),
                        IsReportCancelled);
                    var windComfortStaleFetcher = AnalysisResultFetchers.WindComfort(
                        analysisCollection.WindManager, StabilityCriteria.SettleFor(TimeSpan.FromMilliseconds(500)),
                        IsReportCancelled);

                    var airComfortStandardLabels = new[] { "Lawson", "LDDC", "NEN 8100" };
                    for (int s = 0; s < microclimateSeasons.Count; s++)
                    {
                        var (seasonName, startMonth, startDay, endMonth, endDay) = microclimateSeasons[s];
                        // Annual runs with season mode off and no date range set, while every
                        // other season sets its own start and end dates.
                        bool isAnnual = seasonName == "Annual";
                        var seasonStart = new DateTime(2000, startMonth, startDay);
                        analysisCollection.WindManager.WindComfortMode.Active = false;
                        analysisCollection.WindManager.WindComfortSeasonMode.Active = !isAnnual;
                        if (!isAnnual)
                            analysisCollection.WindManager.SetDateRange(startMonth, startDay, endMonth, endDay);
                        // Resets the standard to index 0 (Lawson) and turns NEN safety off. The
                        // solver is then brought to its target for up to 60 s before comfort mode
                        // goes on.
                        analysisCollection.WindManager.ComfortStandardToggle.CurrentValue = 0;
                        analysisCollection.WindManager.NenSafetyMode.Active = false;
                        analysisCollection.WindManager.EnsureSolverAtTargetForReportCapture(TimeSpan.FromSeconds(60));
                        analysisCollection.WindManager.WindComfortMode.Active = true;

                        var elementCards = new List<ComfortCard>();

                        for (int c = 0; c < airComfortStandardLabels.Length; c++)
                        {
                            HeartbeatCancellation();
                            var wm = analysisCollection.WindManager;
                            // Once the study is complete, the simulation is paused before the
                            // second and third standards, so all three cards show the same flow
                            // result.
                            if (c > 0 && wm.IsWindComfortStudyComplete && !wm.IsPaused.Active)
                                wm.PauseSimulation();
                            analysisCollection.WindManager.ComfortStandardToggle.CurrentValue = c;
                            popup.UpdateProgress(NextCaptureProgress(),
                                ProgressLabel("Comfort", $"{seasonName} · {airComfortStandardLabels[c]}", s + 1, microclimateSeasons.Count));
                            // Captures are tagged with the season start date; for example,
                            // southern-hemisphere Spring uses 20 September 2000.
                            var wcResult = (c == 0 ? windComfortConvergedFetcher : windComfortStaleFetcher).Capture(new CaptureRequest(topView, seasonStart, 0, null, watermark));

                            string? seasonCFDViewPath = null;
                            // Only Spring gets a perspective CFD view for each standard, and other
                            // seasons leave it null.
                            if (seasonName == "Spring")
                            {
                                seasonCFDViewPath = windComfortStaleFetcher.Capture(new CaptureRequest(tempView, seasonStart, 0, null, watermark)).BitmapPath;
                            }

                            var comfBind = analysisCollection.WindManager.ComfortGradient;
                            // Gradient stops are copied into card values at capture time, because
                            // the comfort gradient changes with the selected standard.
                            var cardStops = comfBind.Stops.Select(st => new GradientStop(st.Position, st.Color, st.Label)).ToList();
                            elementCards.Add(new ComfortCard(
                                airComfortStandardLabels[c],
                                wcResult.BitmapPath,
                                cardStops,
                                comfBind.Stepped,
                                comfBind.MinValue.CurrentValue,
                                comfBind.MaxValue.CurrentValue,
                                (int)comfBind.Decimal.CurrentValue,
                                wcResult.Statistics,
                                seasonCFDViewPath));
                        }

                        airComfortByMonth.Add((seasonName, elementCards));
                    }
                }
                finally
                {
                    if (airWindMagUserCamera is not null) airWindMagUserCamera.Dispose();
                }
            }

            if (microclimateRenderActive)
            {
                // Microclimate runs on the wind manager with its microclimate toggle on and
                // comfort, streamlines and speedup off.
                sunManager.Toggle.Active = false;

                analysisCollection.WindManager.Toggle.Active = true;
                analysisCollection.WindManager.SetDomainAnalysisMeshVisible(true);
                popup.UpdateProgress(NextCaptureProgress(),
                    ProgressLabel("Microclimate", "Preparing", 0, 0));
                analysisCollection.WindManager.WindComfortMode.Active = false;
                analysisCollection.WindManager.StreamlinesMode.Active = false;
                analysisCollection.WindManager.SpeedupMode.Active = false;
                analysisCollection.WindManager.MicroclimateToggle.Active = true;

                var microclimateSurfaceFetcher = AnalysisResultFetchers.Microclimate(analysisCollection.WindManager, null, IsReportCancelled);
                var microclimateTypicalMonthFetcher = AnalysisResultFetchers.Microclimate(analysisCollection.WindManager,
                    StabilityCriteria.SettleFor(TimeSpan.FromMilliseconds(250)), IsReportCancelled);

                microclimateThermalCards = new List<ThermalComfortCard>();
                // Missing hourly weather becomes an empty array, which is passed to the
                // typical-month staging.
                var hourlyWeather = SyrarixData.GlobalSettings.HourlyWeatherData ?? Array.Empty<HourlyWeatherData>();
                for (int j = 0; j < microclimateMonths.Count; j++)
                {
                    HeartbeatCancellation();
                    int month = microclimateMonths[j];
                    // Each typical month is captured at 12:00 on its typical day in the year 2000.
                    var typicalMonthStart = new DateTime(2000, month,
                        MicroclimateTypicalMonth.TypicalDay(month), 12, 0, 0);
                    string monthName = typicalMonthStart.ToString("MMMM", CultureInfo.InvariantCulture);
                    // Returns the typical wind used for the month, or null, in which case the card
                    // shows "n/a".
                    var typicalWind = StageMicroclimateTypicalMonth(
                        analysisCollection.WindManager, hourlyWeather, typicalMonthStart);
                    popup.UpdateProgress(NextCaptureProgress(),
                        ProgressLabel("Microclimate", $"{monthName} · Typical Conditions", j + 1, microclimateMonths.Count));

                    var typicalMonthResult = microclimateSurfaceFetcher.Capture(new CaptureRequest(topView, typicalMonthStart, 0, null, watermark));
                    var typicalMonthPerspectiveResult = microclimateTypicalMonthFetcher.Capture(
                        new CaptureRequest(tempView, typicalMonthStart, 0, null, watermark));
                    // Only the first three months feed the microclimate cover layers.
                    if (j < 3)
                        EmitCoverLayers(ReportCoverChapter.Microclimate, microclimateTypicalMonthFetcher, analysisCollection.WindManager.SimulationDomain, typicalMonthStart, 0, false);

                    popup.UpdateProgress(NextCaptureProgress(),
                        ProgressLabel("Microclimate", "Hero", j + 1, microclimateMonths.Count));
                    // The air temperature and humidity on the card are read from the wind
                    // manager's UTCI inputs as staged for this month, so the card must be built
                    // before the next month is staged.
                    microclimateThermalCards.Add(new ThermalComfortCard(
                        monthName, "Typical Conditions", "Midday", monthName,
                        typicalMonthResult.BitmapPath, typicalMonthPerspectiveResult.BitmapPath,
                        FormatTemperature(analysisCollection.WindManager.UtciAirTemp.CurrentValue),
                        FormatCapturePerceivedTemperature(typicalMonthResult),
                        FormatPercent(analysisCollection.WindManager.UtciRelativeHumidity.CurrentValue),
                        typicalWind is { } w
                            ? $"{ReportWeatherFormat.DirectionLabel(w.DirectionDegrees)} {w.SpeedMps.ToString("F1", CultureInfo.CurrentCulture)} m/s"
                            : "n/a",
                        typicalMonthResult.Statistics));
                    // Timeline shots are taken when the month matches the month of the vernal
                    // equinox, summer solstice or winter solstice. The winter shot uses the camera
                    // prepared with the true flag, and after any of them the camera is prepared
                    // again with false.
                    if (sunlightHeroPages > 0 && drAvailable)
                    {
                        bool isVernalEquinox = month == ReportHelpers.VernalEquinox.Month;
                        bool isSummerSolstice = month == ReportHelpers.SummerSolstice.Month;
                        bool isWinterSolstice = month == ReportHelpers.WinterSolstice.Month;
                        if (isVernalEquinox)
                        {
                            PreparePerspectiveStagingCamera(false);
                            popup.UpdateProgress(NextCaptureProgress(),
                                ProgressLabel("Design Relevance", monthName, 0, 0));
                            microclimateTimelineColdest = microclimateTypicalMonthFetcher.Capture(new CaptureRequest(tempView, typicalMonthStart, 0, null, watermark));
                        }
                        else if (isSummerSolstice)
                        {
                            PreparePerspectiveStagingCamera(false);
                            popup.UpdateProgress(NextCaptureProgress(),
                                ProgressLabel("Design Relevance", monthName, 0, 0));
                            microclimateTimelineHottest = microclimateTypicalMonthFetcher.Capture(new CaptureRequest(tempView, typicalMonthStart, 0, null, watermark));
                        }
                        else if (isWinterSolstice)
                        {
                            PreparePerspectiveStagingCamera(true);
                            popup.UpdateProgress(NextCaptureProgress(),
                                ProgressLabel("Design Relevance", $"{monthName} (90°)", 0, 0));
                            microclimateTimelineWinter = microclimateTypicalMonthFetcher.Capture(new CaptureRequest(tempView, typicalMonthStart, 0, null, watermark));
                        }
                        if (isVernalEquinox || isSummerSolstice || isWinterSolstice)
                        {
                            PreparePerspectiveStagingCamera(false);
                        }
                    }
                }

                // Each design-relevance day is staged and captured on the Top view at its hour.
                // The labels "Hottest Day" and "Coldest Day", matched by ordinal comparison, fill
                // the summer and winter references, and other days are captured only.
                if (designRelevancePages > 0 && designRelevance.Length != 0)
                {
                    foreach (var day in designRelevance)
                    {
                        StageMicroclimateDesignRelevanceDay(analysisCollection.WindManager, day);
                        popup.UpdateProgress(NextCaptureProgress(),
                            ProgressLabel("Design Relevance", day.Label, 0, 0));
                        var dayResult = microclimateSurfaceFetcher.Capture(new CaptureRequest(topView,
                            day.Date.AddHours(day.Hour), 0, day.Label, watermark));
                        if (string.Equals(day.Label, "Hottest Day", StringComparison.Ordinal))
                            microclimateReferenceSummer = dayResult;
                        else if (string.Equals(day.Label, "Coldest Day", StringComparison.Ordinal))
                            microclimateReferenceWinter = dayResult;
                    }
                }

                analysisCollection.WindManager.MicroclimateToggle.Active = false;
            }

            if (stormwaterRenderActive)
            {
                // Stormwater runs on its own, with sunlight and wind off and the velocity and
                // flowline modes off for the depth shot.
                sunManager.Toggle.Active = false;
                analysisCollection.WindManager.MicroclimateToggle.Active = false;
                analysisCollection.WindManager.Toggle.Active = false;
                analysisCollection.StormwaterManager.VelocityMode.Active = false;
                analysisCollection.StormwaterManager.FlowlinesMode.Active = false;
                analysisCollection.StormwaterManager.Toggle.Active = true;

                // The first depth capture waits for convergence and then 5 s of settling. Later
                // captures reuse that run with 250 ms of settling.
                var stormwaterFetcher = AnalysisResultFetchers.Stormwater(analysisCollection.StormwaterManager,
                    StabilityCriteria.ConvergedAndSettle(TimeSpan.FromSeconds(5)), IsReportCancelled);
                var velocityFetcher = AnalysisResultFetchers.Stormwater(analysisCollection.StormwaterManager,
                    StabilityCriteria.SettleFor(TimeSpan.FromMilliseconds(250)), IsReportCancelled);
                popup.UpdateProgress(NextCaptureProgress(),
                    ProgressLabel("Stormwater", "Depth", 0, 0));
                depthCaptured = stormwaterFetcher.Capture(new CaptureRequest(topView, DateTime.MinValue, 0, null, watermark));
                depthPerspectiveCaptured = velocityFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));

                analysisCollection.StormwaterManager.VelocityMode.Active = true;
                popup.UpdateProgress(NextCaptureProgress(),
                    ProgressLabel("Stormwater", "Velocity", 0, 0));
                velocityCaptured = velocityFetcher.Capture(new CaptureRequest(topView, DateTime.MinValue, 0, null, watermark));
                velocityPerspectiveCaptured = velocityFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));

                analysisCollection.StormwaterManager.VelocityMode.Active = false;
                analysisCollection.StormwaterManager.FlowlinesMode.Active = true;
                popup.UpdateProgress(NextCaptureProgress(),
                    ProgressLabel("Stormwater", "Flowlines", 0, 0));
                // Flowlines are captured twice on the perspective view, with the staging camera
                // prepared false and then true, and reset to false afterwards.
                PreparePerspectiveStagingCamera(false);
                flowlinesCaptured = stormwaterFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                PreparePerspectiveStagingCamera(true);
                flowlinesPerspectiveCaptured = velocityFetcher.Capture(new CaptureRequest(tempView, DateTime.MinValue, 0, null, watermark));
                PreparePerspectiveStagingCamera(false);

                analysisCollection.StormwaterManager.FlowlinesMode.Active = false;
                analysisCollection.StormwaterManager.Toggle.Active = false;
            }

            // Restore user settings
            FinalizeAnalysisManager();
            if (capturedPerspectiveView is not null)
            {
                capturedPerspectiveView.Dispose();
            }

            if (!freeTier)
            {
                // For the paid tier the report page becomes the active layout that the page
                // drawing below works on.
                reportPageView.SetPageAsActive();
                doc.Views.ActiveView = reportPageView;
            }

            // Page origins: index 0 = cover, then the fixed header pages.
            pageOrigins = new List<Point3d>();
            // Origins for the cover and the four fixed pages are reserved before any chapter adds
            // pages.
            pageOrigins.Add(GetNextPageLocation(0));
            for (int i = 1; i <= constantPages; i++)
                pageOrigins.Add(GetNextPageLocation(i));
            renderedPages = 0;

            // Snapshot every existing object so the free-tier pass removes only what the
            // report added.
            var preServeGeometry = new HashSet<Guid>();
            // The Ids are recorded after every capture but before any page geometry is drawn. The
            // free-tier pass later deletes exactly the objects added after this point.
            foreach (var existing in doc.Objects)
            {
                preServeGeometry.Add(existing.Id);
            }

            if (stormwaterRenderActive)
            {
                // Stormwater cover candidates in a fixed order, with null or blank paths removed.
                coverCaptures[ReportCoverChapter.Stormwater] = new[] {
                    depthPerspectiveCaptured?.BitmapPath,
                    velocityPerspectiveCaptured?.BitmapPath,
                    flowlinesCaptured?.BitmapPath,
                    flowlinesPerspectiveCaptured?.BitmapPath,
                    depthCaptured?.BitmapPath,
                    velocityCaptured?.BitmapPath,
                }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            }

            // Cover sources are chosen from the chapter captures, with the neutral and Top cover
            // shots as fallbacks.
            var (coverPerspectivePath, coverPlaneCameraPath, coverPlaneObjectPath) =
                ReportCoverCapture.SelectSources(coverCaptures,
                    new[] { neutralCoverPath, topCoverPath });
            var coverArtwork = ReportCoverArtwork.Prepare(
                coverPerspectivePath, coverPlaneCameraPath, coverPlaneObjectPath, folderPath);

            FinalizeRenderingQueue();

            // Cover page.
            var coverPageOrigin = GetNextPageLocation(0);
            var locationPlaceName = SyrarixData.GlobalSettings.LocationPlaceName.Text?.Trim();
            // Uses the place name when one is set, and a coordinate label otherwise.
            var location = !string.IsNullOrEmpty(locationPlaceName)
                ? locationPlaceName
                : LocationSearchHelper.FormatCoordinateLabel(
                    SyrarixData.GlobalSettings.Latitude,
                    SyrarixData.GlobalSettings.Longitude);
            ReportPageRenderer.DrawCoverPage(doc, coverPageOrigin, pageLayout!,
                "Sustainability Report", "Environmental Analyses",
                location,
                exportOptions.ProjectName?.Trim() ?? "",
                exportOptions.CompanyName,
                exportOptions.LogoPath,
                blackAttributes!, borderAttributes!, lineAttributes!,
                coverArtwork);
            contentsSections = new List<(string, string)>();

            // Shared by every chapter: the document, page layout and four attribute sets, plus
            // callbacks for emitting pages, aligning to a verso page and filling fixed slots.
            reportContext = new ReportContext
            {
                Doc = doc,
                PageLayout = pageLayout!,
                Black = blackAttributes!,
                Line = lineAttributes!,
                Orange = mainAttributes!,
                Grey = borderAttributes!,
                EmitPage = EmitReportPage,
                AlignVerso = AlignVersoPage,
                EmitFixedSlot = EmitReportFixedSlot,
            };

            // The how-to-read pages come straight after the cover and the reserved fixed pages,
            // ahead of any contents entry.
            new HowToReadChapter().Emit(reportContext);

            var sunlight = new SunlightResults(renderResults, sunRenderEnergyResults, sunRenderShadeResults, sunRenderPerHourResults,
                sunRenderEnergySummer, sunRenderEnergyEquinox, sunRenderShadeEquinox,
                sunRenderShadeSummerHero, sunRenderWinter, sunRenderSummer);
            var sunlightChapter = new SunlightChapter(sunShadeRenderActive, sunManager, solarRadiationPath, exposureDayGroups, allDates, sunlight)
            {
                InterventionIds = InterventionIdsFor(InterventionSelector.Section.Sunlight)
            };

            var windResults = new WindResults(airWindSpeeduCards, airWindMagCards,
                airWindSpeeduNorth, airWindSpeeduSouth, airWindSpeeduDominant,
                airWindRedNorth, airWindDominant, airWindVerticalSection,
                airComfortByMonth, airWindComfortHeroLabel);
            var windChapter = new WindChapter(airFlowRenderActive, analysisCollection.WindManager,
                windRosePath, windResults)
            {
                InterventionIds = InterventionIdsFor(InterventionSelector.Section.Wind)
            };

            var microclimateResults = new MicroclimateResults(microclimateThermalCards,
                microclimateTimelineColdest, microclimateTimelineWinter,
                microclimateTimelineHottest,
                microclimateReferenceSummer, microclimateReferenceWinter);
            var microclimateChapter = new MicroclimateChapter(microclimateRenderActive,
                analysisCollection.WindManager,
                airTempPath, humidityComfortPath, utciTypicalPath, evapCoolingPath,
                ventThermalPath, microclimateResults)
            {
                InterventionIds = InterventionIdsFor(InterventionSelector.Section.Microclimate)
            };

            var stormwaterResults = new StormwaterResults(
                depthCaptured, depthPerspectiveCaptured,
                velocityCaptured, velocityPerspectiveCaptured,
                flowlinesCaptured, flowlinesPerspectiveCaptured);
            var stormwaterChapter = new StormwaterChapter(stormwaterRenderActive,
                analysisCollection.StormwaterManager, rainfallPath, stormwaterResults)
            {
                InterventionIds = InterventionIdsFor(InterventionSelector.Section.Stormwater)
            };

            // Tiles are built from all four sections with their enabled flags and intervention
            // ids, so each section's tile depends on its flag.
            var validatedInterventions = ExecutiveSummaryChapter.BuildInterventionTiles(new[] {
                (sunShadeRenderActive, "Sunlight and Shadows", "sunlight", sunlightChapter.InterventionIds),
                (airFlowRenderActive, "Wind", "wind", windChapter.InterventionIds),
                (microclimateRenderActive, "Microclimate", "microclimate", microclimateChapter.InterventionIds),
                (stormwaterRenderActive, "Stormwater", "stormwater", stormwaterChapter.InterventionIds)
            });
            var executiveChapter = new ExecutiveSummaryChapter(executiveActive, validatedInterventions);

            AddContentsSection(new IntegratedDesignApproachChapter(engineeringActive,
                IntegratedDesignApproachChapter.ForwardChapterTitles(executiveActive, futureActive,
                    sunShadeRenderActive, airFlowRenderActive, microclimateRenderActive, stormwaterRenderActive)),
                "Integrated Design Approach");
            AddContentsSection(executiveChapter, "Executive Summary");
            AddContentsSection(new FutureClimateProjectionsChapter(futureActive,
                temperatureRangePath, temperatureDistributionPath, futureProjectionsPath,
                monthlyTemperaturePath, climateChartsAvailable),
                "Future Climate Projections");
            // Created before the four analysis chapters and read by DrawTilePointers after them,
            // so the summary tiles can point at chapter start pages.
            chapterStartPages = new Dictionary<string, int>();
            EmitChapter(sunlightChapter, "Sunlight and Shadows", "sunlight");
            EmitChapter(windChapter, "Wind", "wind");
            EmitChapter(microclimateChapter, "Microclimate", "microclimate");
            EmitChapter(stormwaterChapter, "Stormwater", "stormwater");
            executiveChapter.DrawTilePointers(reportContext, chapterStartPages);

            AddContentsSection(new MethodologyChapter(methodologyActive,
                sunShadeRenderActive, airFlowRenderActive, microclimateRenderActive,
                stormwaterRenderActive, earthworksActive),
                "Methodology");
            AddContentsSection(new GlossaryChapter(glossaryActive,
                sunShadeRenderActive, airFlowRenderActive, microclimateRenderActive, stormwaterRenderActive),
                "Glossary");
            FinalizeRenderingQueue();

            // Table of contents on page 2, right after the cover.
            ReportPageRenderer.DrawContentsPage(doc, GetNextPageLocation(2), pageLayout!, 2,
                contentsSections!, blackAttributes!, blackAttributes!, lineAttributes!, blackAttributes!);
            AlignVersoPage();
            FinalizeRenderingQueue();

            // Closing cover page.
            int closingPageIndex = pageOrigins.Count;
            var coverOrigin = GetNextPageLocation(closingPageIndex);
            pageOrigins.Add(coverOrigin);
            ReportPageRenderer.DrawClosingCoverPage(doc, coverOrigin, pageLayout!,
                ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.qrcode.png"),
                blackAttributes!, lineAttributes!, coverArtwork);
            doc.Views.Redraw();
            HeartbeatCancellation();

            // The layout keeps the staging folder as its temp directory, which the free tier uses
            // for its page JPEGs.
            var reportLayout = new ReportLayout(reportPageView, pageOrigins, orientedPageSize, -1)
            {
                TempDirectory = folderPath
            };

            popup.UpdateProgress(100, ProgressLabel("Exporting PDF", "Collecting Pages", 0, 0));
            // The paid tier closes the popup now, while the free tier keeps it open to show
            // compositing progress.
            if (!freeTier)
            {
                popup.Close();
            }

            if (freeTier)
            {
                // Rasterize every page, burn the watermark in, place the JPEGs as layout
                // pictures over the removed report geometry and print the PDF.
                using var watermarkSource = ReportResources.LoadBitmap("syrarix.Exporters.Report.Resources.syrarix_watermark_tile.png");
                // Page JPEGs go into the staging folder, which cleanup deletes for the free tier;
                // the system temp path is used only if the layout has none.
                var tempDir = string.IsNullOrEmpty(reportLayout.TempDirectory)
                    ? Path.GetTempPath() : reportLayout.TempDirectory!;
                ReportRasterContext.Current = null;
                // Every object missing from the pre-render snapshot, meaning the vector page
                // geometry, is deleted so raster pictures can take its place. ToList lets the loop
                // delete while iterating.
                foreach (var captureObject in doc.Objects.ToList())
                {
                    if (!preServeGeometry.Contains(captureObject.Id))
                    {
                        doc.Objects.Delete(captureObject.Id, true);
                    }
                }

                var freePaths = new List<string>();
                for (int p = 0; p < pageOrigins.Count; p++)
                {
                    // A page without a raster image is skipped.
                    using var rendered = rasterEmitter?.GetPageImage(p);
                    if (rendered is null) continue;
                    using var watermarked = ReportRasterizer.BurnWatermark(rendered, watermarkSource);
                    string path = Path.Combine(tempDir, $"free_page_{p:D3}.jpg");
                    SaveJpeg(watermarked, path, 90L);
                    freePaths.Add(path);
                    ReportHelpers.ReportBitmapToLayoutPictureFrame(
                        doc, path, pageOrigins[p],
                        new System.Drawing.Size(orientedPageSize.Width, orientedPageSize.Height),
                        0, false, null);
                    // Progress runs from 75 to 100. For example, with 24 pages and p = 11 it is 75
                    // + (int)(12 / 24 × 25) = 75 + 12 = 87.
                    popup.UpdateProgress(75 + (int)((p + 1) / (double)pageOrigins.Count * 25),
                        $"Compositing page {p + 1}/{pageOrigins.Count}");
                }

                // Hyperlinks gathered during raster emission are attached to the layout so the PDF
                // still carries them.
                if (rasterEmitter is not null)
                    reportLayout.Hyperlinks.AddRange(rasterEmitter.Hyperlinks);
                popup.Close();

                ReportHelpers.ReportPrint(reportLayout, pdfPath, true);

                // Temporary JPEGs are removed after printing, and any delete error is ignored.
                foreach (var temp in freePaths)
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                doc.Views.Redraw();
            }
            else
            {
                // The paid layout is registered with the report manager and kept in the document
                // once the run commits.
                SyrarixData.ReportManager.Add(reportLayout);
                ReportHelpers.ReportPrint(reportLayout, pdfPath, true);
                if (idmlEmitter is not null && idmlPath is not null)
                {
                    try
                    {
                        idmlEmitter.Save(idmlPath);
                        RhinoApp.WriteLine($"IDML written: {idmlPath}");
                    }
                    catch (Exception ex)
                    {
                        // An IDML failure is only logged. The PDF is already written and committed
                        // is still set, so the run counts as a success.
                        RhinoApp.WriteLine($"IDML export failed ({ex.Message}); PDF still written.");
                    }
                }
            }

            // Set only after the PDF, and any IDML, have been handled, which makes the cleanup
            // below keep the paid layout and its files.
            committed = true;
            ReportExportTelemetry.Log(exportOptions, "Completed");
            return Result.Success;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the popup or a fetcher arrives here as an
                // OperationCanceledException. committed stays false, so the finally removes
                // partial output.
                ReportExportTelemetry.Log(exportOptions, "Canceled");
                RhinoApp.WriteLine("Report generation cancelled.");
                return Result.Cancel;
            }
            catch (Exception ex)
            {
                // Any other exception returns Failure, and the finally removes the partial layout
                // and files because committed is false.
                ReportExportTelemetry.Log(exportOptions, "Failed");
                RhinoApp.WriteLine($"Report export failed: {ex.Message}");
                return Result.Failure;
            }
            finally
            {
                // Runs on every exit from the report try: it puts back settings and the camera and
                // closes the scratch views and the popup.
                FinalizeAnalysisManager();
                if (capturedPerspectiveView is not null)
                {
                    capturedPerspectiveView.Dispose();
                }
                CloseScratchViews();
                try { popup.Close(); } catch { }
                // A free report keeps only its PDF; a failed report keeps no layout.
                if (!committed || freeTier)
                {
                    // The page view is closed for every free run, since only the PDF is kept, and
                    // for any paid run that did not commit.
                    if (reportPageView is not null)
                    {
                        try { reportPageView.Close(); } catch { }
                    }
                }

                // Free chart staging is always erased; a failed charged report removes
                // its folder and partial PDF.
                try
                {
                    // For example: a successful free run deletes its staging folder and keeps the
                    // PDF, a paid run cancelled midway deletes its links folder and any partial
                    // PDF, and a successful paid run deletes nothing.
                    if (freeTier)
                    {
                        if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
                    }
                    else if (!committed)
                    {
                        if (linksDirectory is not null && Directory.Exists(linksDirectory))
                            Directory.Delete(linksDirectory, true);
                        if (!string.IsNullOrEmpty(pdfPath) && File.Exists(pdfPath)) File.Delete(pdfPath);
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup errors are logged instead of thrown, so they never replace the
                    // command's result.
                    RhinoApp.WriteLine($"Report footprint cleanup skipped: {ex.Message}");
                }
            }
        }
    }
}
