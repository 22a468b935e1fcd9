/*
 * Runs a Rhino command that collects paper size, orientation, key-event and viewport choices, then
 * runs the sunlight analysis once per date and captures the chosen view to an image file after
 * each change. It then adds one page view sized to hold a grid of paper-sized pages and draws, for
 * each run, a framed page with a header, info text, a footer and the captured picture. Finally it
 * registers the layout with the report manager and prints it to a PDF in the temp directory. The
 * sunlight manager settings, the value-label display and the page unit system are saved first and
 * put back on the exits that follow their change. The progress popup is polled between steps for
 * cancellation, and OnDynamicDrawFrame is attached only to the viewport-picking point prompt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto;
using syrarix.Data;
using syrarix.Exporters;
using syrarix.Exporters.Report;
using syrarix.Telemetry;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands;

public class SyrarixCreateReport : Command
{
    /// <summary>
    /// Name typed at the Rhino command line to run this command.
    /// </summary>
    public override string EnglishName => "syrarixCreateReport";

    /// <summary>
    /// Dynamic draw centered square.
    /// </summary>
    private void OnDynamicDrawFrame(object sender, GetPointDrawEventArgs e)
    {
        // don't draw the square in page views
        if (e.Viewport.ParentView is RhinoPageView)
            return;

        // only continue if we are drawing in the active SceneView
        // we don't want the Square to draw in other viewport on dynamic drawing
        if (e.Viewport.Id != e.RhinoDoc.Views.ActiveView.ActiveViewport.Id)
            return;

        // Outlines the largest centred square in the active non-page viewport while the user is
        // picking a view.
        var squareColor = Color.White; // Square color
        var lineWidth   = 2;           // Square width
        var vp          = e.Viewport;

        // Get the viewports current width and height
        var vpw = vp.Size.Width;
        var vph = vp.Size.Height;

        // Square in the center of the view will have the size of the smallest
        // side of the viewport
        var sqSize = Math.Min(vpw, vph);

        // local coordinates of the top/left corner of the square
        var x = (vpw - sqSize) / 2;
        // Integer math: an 800 x 600 viewport gives sqSize 600, x = (800 - 600) / 2 = 100 and y =
        // 0, so the square touches the top and bottom edges.
        var y = (vph - sqSize) / 2;

        var frame = new Rectangle(x, y, sqSize, sqSize);
        // Only the outline is drawn, because the fill colour is transparent.
        e.Display.Draw2dRectangle(frame, squareColor, lineWidth, Color.Transparent);
    }

    /// <summary>
    /// Has two phases: the analysis runs and captures fill the first half of the progress bar
    /// (0–50), and page building fills the second half (50–100).
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        UsageLogger.Instance.Log("CreateReportCmd");

        #region Options

        // AcceptNothing lets Enter end the option loop with GetResult.Nothing, which proceeds with
        // the current choices.
        var go = new GetOption();

        // Clicking enter. 
        go.AcceptNothing(true);
        
        go.SetCommandPrompt("Create report:");
        
        // Options creation.
        var paperSizes = Enum.GetValues(typeof(PaperSize)).Cast<PaperSize>();
        // These same sequences are passed back when reading the selection, so the list index maps
        // to the same enum value.
        var orientations = Enum.GetValues(typeof(Orientation)).Cast<Orientation>();


        // Settings
        var includeKeyEvents = new OptionToggle(true, "Exclude", "Include");
        
        // Options addition.
        var paperSizeIdx    = go.AddOptionEnumSelectionList("Format", paperSizes, 0);
        var orientationIdx  = go.AddOptionEnumSelectionList("Orientation", orientations, 0);

        // AddOptionToggle updates includeKeyEvents.CurrentValue when the toggle is clicked; that
        // value is copied into currentKeyEvents below.
        var keyEventsIdx    = go.AddOptionToggle("KeyEvents", ref includeKeyEvents);
        
        var viewIdx         = go.AddOption("PickView");
        
        // These defaults match index 0 of each list above (A4 and Landscape are the first enum
        // members).
        var currentPaperSize = PaperSize.A4;
        var currentOrientation = Orientation.Landscape;
        // Stays null unless a non-page view is picked, in which case the temporary view created
        // later is used for captures.
        RhinoView viewport = null;
        
        var currentKeyEvents = includeKeyEvents.CurrentValue;
        
        GetResult get;
        // Re-prompts after each option click; any result other than an option click (Enter,
        // Escape, and so on) leaves the loop.
        while (true)
        {
            // Get user option input.
            get = go.Get();

            if (get != GetResult.Option)
                break;

            var option = go.Option();
            if (option.Index == paperSizeIdx)
            {
                currentPaperSize = go.GetSelectedEnumValueFromSelectionList<PaperSize>(paperSizes);
            }
            else if (option.Index == orientationIdx)
            {
                currentOrientation = go.GetSelectedEnumValueFromSelectionList<Orientation>(orientations);
            }
            else if (option.Index == keyEventsIdx)
            {
                currentKeyEvents = includeKeyEvents.CurrentValue;
            }
            else if (option.Index == viewIdx)
            {
                // The picked point itself is unused: clicking in a viewport makes it the active
                // view, and that active view is what gets stored.
                var getPoint = new GetPoint();
                getPoint.ClearDefault();
                getPoint.AcceptNothing(true);
                getPoint.SetCommandPrompt("Pick the viewport to use");
                getPoint.PermitConstraintOptions(false);
                getPoint.PermitElevatorMode(0);
                getPoint.PermitFromOption(false);
                getPoint.PermitObjectSnap(false);
                getPoint.PermitOrthoSnap(false);
                getPoint.PermitTabMode(false);
                getPoint.DynamicDraw += OnDynamicDrawFrame;
                
                var res = getPoint.Get();
                // Any result other than a point or Enter returns to the option prompt, so Escape
                // here leaves the current choice unchanged instead of cancelling the command.
                if (res != GetResult.Point && res != GetResult.Nothing)
                    continue;
                
                // Page views are ignored and keep any earlier choice.
                if (!(doc.Views.ActiveView is RhinoPageView))
                    viewport = doc.Views.ActiveView;
            }
        }
        
        // User clicks escape.
        if (get == GetResult.Cancel)
            return Result.Cancel;

        #endregion
        
        // Shown before the work starts so its Cancelled flag can be checked in both loops.
        var popup = new ReportProgressPopup(title: "Generating report", message: "Initializing");
        popup.Show();
        
        var dateStrings = new string[] {
            "12 January", "7 April", "25 August", "4 February", "19 November"
        };

        // Fixed with the dateStrings array.
        var numberOfHoursStandard = new int[] { 8, 6, 2, 4, 11 };
                
        // Settings
        string[] analysisDateStrings;
        int[] analysisNumberOfHours;
        
        // The date and hour arrays are index-aligned: analysisNumberOfHours[i] is the run length
        // for analysisDateStrings[i], so both must keep the same length.
        analysisDateStrings = dateStrings;
        analysisNumberOfHours = numberOfHoursStandard;

        if (currentKeyEvents)
        {
            // Key events are placed before the standard dates, and three 11-hour durations are
            // placed before the standard hours to stay aligned with them.
            analysisDateStrings = ReportHelpers.ReportAstronomicalKeyEventsDateStrings.Concat(analysisDateStrings).ToArray();
            analysisNumberOfHours = new int[] { 11, 11, 11 }.Concat(analysisNumberOfHours).ToArray();
        }

        // Without key events this is 5; it sets the layout grid size, the number of loop
        // iterations and the progress steps.
        var analysisCount = analysisDateStrings.Length;
        var resultRuns = new List<AnalysisResult>();

        var initUnitSystem = doc.PageUnitSystem;
        // Millimetres let the paper sizes and paddings below be used directly as page-space
        // coordinates; the saved value is restored on each later exit.
        doc.PageUnitSystem = UnitSystem.Millimeters;
        
        var layoutName = $"Report_{DateTime.Now:yyMMdd_HHmmss}";
        var paperSizeMm = PaperSizeHelper.GetSizeMM(currentPaperSize, currentOrientation);
        // The layout is one large page holding a grid of paper-sized pages; pageGrid.Item2 is used
        // below as the number of columns.
        var layoutSize = PaperSizeHelper.GetLayoutSize(analysisCount, paperSizeMm, out var pageGrid);
        var layoutView = doc.Views.AddPageView(
            layoutName,
            layoutSize.Width,
            layoutSize.Height);
        
        if (layoutView == null)
        {
            popup.Close();
            doc.PageUnitSystem = initUnitSystem;
            RhinoApp.WriteLine("Layout creation failed.");
            return Result.Failure;
        }
        
        // Attribute sets for the title (amber), the info text (grey), the footer text (black) and
        // the border lines.
        var layoutAttrs1 = ReportHelpers.ReportCreateAttributes(doc, Color.FromArgb(255, 191,   0));
        var layoutAttrs2 = ReportHelpers.ReportCreateAttributes(doc, Color.FromArgb(85 , 85,  85));
        var layoutAttrs3 = ReportHelpers.ReportCreateAttributes(doc, Color.FromArgb(0  , 0  ,  0));
        var attrsBorders = ReportHelpers.ReportCreateAttributes(doc, Color.FromArgb(145, 145, 145));
        
        var paddingX1 = 10;
        var paddingX2 = 10;
        var paddingY1 = 10;
        var paddingY2 = 10;
        
        // Offsets are relative to a page's top-left corner, and negative Y moves down the page;
        // moveUp is (0, -10) even though it points downward.
        var moveRight  = new Point3d(paddingX1                   , 0             , 0);
        var moveRight2 = new Point3d(paperSizeMm.Width - paddingX2, 0             , 0);
        var moveUp     = new Point3d(0                          , -paddingY1      , 0);
        var moveUp2    = new Point3d(0                          , -(paperSizeMm.Height - paddingY2), 0);
        
        // With 10 mm padding: underHDr = (0, -30), underHr = (0, -20), underInfo = (20, -40) and
        // underCopy = (40, -80); with a 210 mm page height, moveUp2 is (0, -200).
        var underHDr   = new Point3d(0, 3 * moveUp.Y, 0);
        var underHr    = new Point3d(0, 2 * moveUp.Y, 0);
        var underInfo  = new Point3d(2 * moveRight.X, 4 * moveUp.Y, 0);
        var underCopy  = new Point3d(4 * moveRight.X, 8 * moveUp.Y, 0);
        
        popup.UpdateProgress(0, "Creating report");

        var ams = SyrarixData.AnalysisManagerCollection;
        var sunAnalysisManager = ams.SunlightManager;

        // Checked before any analysis settings are changed, so only the unit system needs
        // restoring here.
        if (sunAnalysisManager.AnalysisMeshes.Count() == 0)
        {
            popup.Close();
            doc.PageUnitSystem = initUnitSystem;
            RhinoApp.WriteLine("There are no objects to analyze. Go ahead and add one!");
            return Result.Failure;
        }
        
        var initValueLabels = SyrarixData.GlobalSettings.DisplayValueLabel.Active;
        
        // Value labels stay off for both loops and are restored on each exit after this point.
        SyrarixData.GlobalSettings.DisplayValueLabel.Active = false;
        
        // Saved so that the cancel path and the normal path can put the sunlight manager back the
        // way the user had it.
        var initToggle = sunAnalysisManager.Toggle.Active;
        var initStartMonth = sunAnalysisManager.StartMonth.CurrentValue;
        var initStartDay = sunAnalysisManager.StartDay.CurrentValue;
        var initStartHour = sunAnalysisManager.StartHour.CurrentValue;
        var initEndHour = sunAnalysisManager.EndHour.CurrentValue;

        doc.Views.ActiveView = layoutView;
        var viewport2 = doc.Views.ActiveView.Bounds;
        // Activating the layout first means the temporary perspective view is created with the
        // layout view's bounds.
        var runTempView = doc.Views.Add("RunAnalysisView", DefinedViewportProjection.Perspective, viewport2, false);

        // Use provided viewport or standard runtemp view default.
        var runView = viewport ?? runTempView;
        
        // The analysis must be active while the dates are set and the view is captured.
        sunAnalysisManager.Toggle.Active = true;
        
        for (int i = 0; i < analysisCount; i++)
        {
            // Checked before each run; on cancel, the temporary view is closed and every saved
            // setting is restored before returning.
            if (popup.Cancelled)
            {
                runTempView.Close();
                sunAnalysisManager.Toggle.Active = initToggle;
                sunAnalysisManager.StartMonth.CurrentValue = initStartMonth;
                sunAnalysisManager.StartDay.CurrentValue   = initStartDay;
                sunAnalysisManager.StartHour.CurrentValue  = initStartHour;
                sunAnalysisManager.EndHour.CurrentValue    = initEndHour;
                popup.Close();
                SyrarixData.GlobalSettings.DisplayValueLabel.Active = initValueLabels;
                doc.PageUnitSystem = initUnitSystem;
                RhinoApp.WriteLine("Report generation cancelled.");
                return Result.Cancel;
            }
            
            // The fixed year 2000 and the invariant culture make the month names parse the same on
            // any machine; for example, "12 January" gives 2000-01-12 at 08:00 after adding 8
            // hours.
            var currentTime = DateTime.ParseExact(
                    s: analysisDateStrings[i] + " 2000",
                    format: "d MMMM yyyy",
                    provider: System.Globalization.CultureInfo.InvariantCulture)
                .AddHours(8);

            // Fills the first half of the bar: with 5 runs, i = 0 gives 10 and the last run gives
            // 50.
            var currProgress = (int)(((double)i+1) / analysisCount * 50);
            popup.UpdateProgress(percent: currProgress, message: $"Analyzing {i + 1}/{analysisCount}");

            sunAnalysisManager.StartMonth.CurrentValue = currentTime.Month;
            sunAnalysisManager.StartDay.CurrentValue = currentTime.Day;
            sunAnalysisManager.StartHour.CurrentValue = currentTime.Hour;
            // Each run starts at 08:00; a duration of 11 gives an end hour of 19.
            sunAnalysisManager.EndHour.CurrentValue = currentTime.Hour + analysisNumberOfHours[i];
            
            // Captures runView after the date and hours are applied, and keeps the returned path
            // for the page picture.
            var capturePath = ReportHelpers.ReportCaptureViewportToFile(runView);
            var analysisResult = new AnalysisResult(currentTime, analysisNumberOfHours[i], capturePath);
            resultRuns.Add(analysisResult);
        }
        
        runTempView.Close();
        sunAnalysisManager.Toggle.Active = initToggle;
        
        sunAnalysisManager.StartMonth.CurrentValue = initStartMonth;
        sunAnalysisManager.StartDay.CurrentValue   = initStartDay;
        sunAnalysisManager.StartHour.CurrentValue  = initStartHour;
        sunAnalysisManager.EndHour.CurrentValue    = initEndHour;

        // The layout page is made active again before text, lines and pictures are added to it.
        layoutView.SetPageAsActive();
        doc.Views.ActiveView = layoutView;
        // The toggle is set off here, after being restored to its saved value above, and is not
        // changed again in this method.
        sunAnalysisManager.Toggle.Active = false;

        var origins = new List<Point3d>();
        for (int i = 0; i < analysisCount; i++)
        {
            if (popup.Cancelled)
            {
                popup.Close();
                SyrarixData.GlobalSettings.DisplayValueLabel.Active = initValueLabels;
                doc.PageUnitSystem = initUnitSystem;
                RhinoApp.WriteLine("Report generation cancelled.");
                return Result.Cancel;
            }
            
            // Fills the second half of the bar: with 5 pages, i = 0 gives 60 and the last page
            // gives 100.
            var currProgress = 50 + (int)(((double)i+1) / analysisCount * 50);
            popup.UpdateProgress(percent: currProgress, message: $"Creating page {i + 1}/{analysisCount}");
            
            var analysisIndex     = i + 1;
            var analysisResult    = resultRuns[i];
            
            // Pages are placed row by row: with 3 columns, i = 4 gives column 1 and row 1.
            var gridX = i % pageGrid.Item2; 
            var gridY = i / pageGrid.Item2; 
            var originX = gridX * paperSizeMm.Width;
            // Page-space Y increases upward, so the first row's top edge sits at the layout height
            // and each later row sits one paper height lower.
            var originY = (layoutSize.Height- gridY * paperSizeMm.Height); // flip Y
            
            var pageOrigin = new Point3d(originX, originY, 0.0);
            origins.Add(pageOrigin);
            
            var topLeft     = pageOrigin;
            
            ReportHelpers.ReportDrawRectangle(doc, topLeft, paperSizeMm.Width, paperSizeMm.Height, attrsBorders);
            
            ReportHelpers.ReportAddLine(doc, topLeft + underHDr + moveRight, topLeft + underHDr + moveRight2, attrsBorders);
            
            ReportHelpers.ReportAddLine(doc, topLeft + moveUp2 + moveRight, topLeft + moveUp2 + moveRight2, attrsBorders);
            
            // A short vertical divider 20 mm left of the right padding, spanning 2 to 8 mm below
            // the footer rule, separates the date from the page number.
            ReportHelpers.ReportAddLine(doc, topLeft + moveUp2 + moveRight2 + new Point3d(-20, -2, 0), 
                topLeft + moveUp2 + moveRight2 + new Point3d(-20, -8, 0), attrsBorders);
            
            ReportHelpers.ReportAddTextEntity(doc, "SUNLIGHT", topLeft + moveRight + underHr, 10, layoutAttrs1, TextJustification.Left | TextJustification.Middle, "Arial");
            
            ReportHelpers.ReportAddTextEntity(doc, "Location:    Brussels (50.82, 4.35)", topLeft + underInfo, 3, layoutAttrs2, TextJustification.Left | TextJustification.Top, "Arial");
            // Info lines are spaced 8 mm apart; the duration reads, for example, "8:00 - 19:00"
            // for an 11-hour run.
            ReportHelpers.ReportAddTextEntity(doc, $"Duration:    {analysisResult.Date.Hour}:00 - {analysisResult.Date.Hour + analysisResult.Duration}:00", topLeft + underInfo + new Point3d(0, -8, 0), 3, layoutAttrs2, TextJustification.Left | TextJustification.Top, "Arial");
            ReportHelpers.ReportAddTextEntity(doc, "Date:          " + analysisResult.GetDateString(), topLeft + underInfo + new Point3d(0, -16, 0), 3, layoutAttrs2, TextJustification.Left | TextJustification.Top, "Arial");
            
            ReportHelpers.ReportAddTextEntity(doc, "Calculated with Syrarix",
                topLeft + moveUp2 + moveRight + new Point3d(5, -5, 0), 2, layoutAttrs3, TextJustification.Left | TextJustification.Middle, "Arial");
            
            // Shows the generation date, while the page number next to it counts from 1.
            ReportHelpers.ReportAddTextEntity(doc, $"{DateTime.Now:dd/MM/yyyy}", topLeft + moveUp2 + moveRight2 + new Point3d(-25, -5, 0), 2, layoutAttrs3, TextJustification.Right | TextJustification.Middle, "Arial");
            ReportHelpers.ReportAddTextEntity(doc, $"{analysisIndex}", topLeft + moveUp2 + moveRight2 + new Point3d(-10, -5, 0), 2, layoutAttrs3, TextJustification.Center | TextJustification.Middle, "Arial");
            
            // The captured image is placed at the underCopy offset, below the info block.
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, analysisResult.BitmapPath, topLeft + underCopy, default);
        }
        
        SyrarixData.GlobalSettings.DisplayValueLabel.Active = initValueLabels;
        doc.PageUnitSystem                                = initUnitSystem;
        doc.Views.Redraw();
        
        // Checked once more so that a cancel pressed during the last page skips registering and
        // printing.
        if (popup.Cancelled)
        {
            popup.Close();
            RhinoApp.WriteLine("Report generation cancelled.");
            return Result.Cancel;
        }

        // Stores the page view, page origins and paper size so that ReportManager can find,
        // reprint and save this layout.
        var report = new ReportLayout(layoutView, origins, paperSizeMm);
        SyrarixData.ReportManager.Add(report);
        popup.UpdateProgress(percent: 100, message: "Collecting pages to export");
        popup.Close();
        var logName = "paramReport";
        // The PDF name is the prefix followed by a yyMMdd_HHmmss timestamp.
        ReportHelpers.ReportPrint(report, System.IO.Path.Combine(Constants.TempDirectoryPath, $"{logName}{DateTime.Now:yyMMdd_HHmmss}.pdf"));

        return Result.Success;
    }

    /// <summary>
    /// Holds one run's start time, its length in hours and the path of its captured image.
    /// </summary>
    private class AnalysisResult
    {
        internal DateTime Date { get; private set; }
        internal int Duration { get; private set; }
        internal string BitmapPath { get; private set; }

        internal AnalysisResult(DateTime date, int duration, string bitmapPath)
        {
            Date = date;
            Duration = duration;
            BitmapPath = bitmapPath;
        }

        /// <summary>
        /// Gives day and month only, for example "12 January", because the year is the fixed parse
        /// year.
        /// </summary>
        internal string GetDateString() => Date.ToString(format: "d MMMM", provider: System.Globalization.CultureInfo.InvariantCulture);
    }
}
