/*
 * Keeps the report layouts of page views and saves them with the document. The constructor
 * subscribes to the static command-start and view-destroy events, which Dispose detaches. While
 * subscribed, starting the command with id _printCmdId on a page view that has a report exports a
 * PDF and then closes that command's window. Closing a page view drops its report. Read restores
 * layouts with only a page number, and InitializeReadData must run later to bind them to views.
 */
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace syrarix.Exporters.Report;

class ReportManager : IBinarySerializable
{
    internal List<ReportLayout> _reports;

    internal ReportManager()
    {
        _reports = [];

        Command.BeginCommand += OnBeginCommand;
        RhinoView.Destroy += OnRhinoViewDestroy;
    }

    #region Events

    /// <summary>
    /// Polls every 25 ms for up to 5 seconds for a top-level window titled with the command's local
    /// name, or "Print" if that is blank. It posts WM_CLOSE to the first such window found. Because
    /// it is async void and started without awaiting, the event handler returns first.
    /// </summary>
    async void SuppressPrintWindow(string cmdName)
    {
        const uint WM_CLOSE = 0x0010;
        string localizedPrintTitle = cmdName;
        if (string.IsNullOrWhiteSpace(localizedPrintTitle))
            localizedPrintTitle = "Print";

        var sw = System.Diagnostics.Stopwatch.StartNew();
        IntPtr printDialog = IntPtr.Zero;
        do
        {
            await Task.Delay(25);
            printDialog = FindWindow(null, localizedPrintTitle);
            if (printDialog != IntPtr.Zero)
            {
                PostMessage(printDialog, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                break;
            }
        } while (sw.ElapsedMilliseconds < 5000);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    readonly Guid _printCmdId = System.Guid.Parse("0bf80f53-bd10-417b-b179-76db532db91f");
    
    /// <summary>
    /// Cancelling the save dialog skips the export, but the command's window is still closed.
    /// </summary>
    void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        if (e.CommandId == _printCmdId)
        {
            if (e.Document.Views.ActiveView is RhinoPageView pageView)
            {
                ReportLayout? report = GetReport(pageView);
                if (report is not null)
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "Save report",
                        Filter = "PDF report|*.pdf",
                        FileName = $"syrarixReport_{DateTime.Now:yyMMdd_HHmmss}.pdf",
                    };

                    if (dlg.ShowDialog() == true)
                    {
                        // Adds .pdf unless the name already ends with it in any letter case.
                        string path = dlg.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                            ? dlg.FileName : dlg.FileName + ".pdf";
                        ReportHelpers.ReportPrint(report, path, true);
                    }

                    SuppressPrintWindow(e.CommandLocalName);
                }
            }
        }
    }

    void OnRhinoViewDestroy(object? sender, ViewEventArgs e)
    {
        if (e.View is RhinoPageView pageView)
        {
            ReportLayout? report = GetReport(pageView);
            if (report is not null)
                Remove(report);
        }
    }
    #endregion

    #region API
    /// <summary>
    /// After Dispose the list is null, so Add and Remove do nothing and GetReport returns null.
    /// </summary>
    internal void Dispose()
    {
        _reports.Clear();
        _reports = null;

        Command.BeginCommand  -= OnBeginCommand;
        RhinoView.Destroy     -= OnRhinoViewDestroy;
    }

    internal void Add(ReportLayout report)
    {
        _reports?.Add(report);
    }

    internal void Remove(ReportLayout report)
    {
        _reports?.Remove(report);
    }

    internal ReportLayout? GetReport(RhinoPageView pageView)
    {
        // Views are matched by runtime serial number, which identifies a view only within the
        // running session; saved reports are matched by page number instead.
        return _reports?.FirstOrDefault(r => r.PageView.RuntimeSerialNumber ==
            pageView.RuntimeSerialNumber);
    }
    #endregion

    #region Serialization

    /// <summary>
    /// For each report: page number, origin count, each origin, then page size. Read must consume
    /// the same order.
    /// </summary>
    public void Write(BinaryArchiveWriter archive)
    {
        archive.WriteInt(_reports.Count);

        foreach (ReportLayout report in _reports)
        {
            archive.WriteInt(report.PageView.PageNumber);
            archive.WriteInt(report.PageOrigins.Count);
            foreach (Point3d origin in report.PageOrigins)
                archive.WritePoint3d(origin);

            archive.WriteSize(report.PageSize);
        }
    }

    public void Read(BinaryArchiveReader archive)
    {
        int reportCount = archive.ReadInt();
        for (int i = 0; i < reportCount; i++)
        {
            // The view is not bound yet; the page number is held until InitializeReadData. Reports
            // are appended to the existing list.
            int pageViewNumber = archive.ReadInt();
            int originCount    = archive.ReadInt();
            var pageOrigins    = new List<Point3d>(originCount);

            for (int j = 0; j < originCount; j++)
                pageOrigins.Add(archive.ReadPoint3d());

            Size orientedPageSize = archive.ReadSize();

            var report = new ReportLayout(null, pageOrigins, orientedPageSize, deserializedNumber: pageViewNumber);
            _reports.Add(report);
        }
    }

    // The page views of a 3dm are not yet known when Read() runs, so they are
    // looked up by page number afterwards.
    public void InitializeReadData()
    {
        // A report whose page number matches no view stays unbound and is retried on a later call.
        foreach (ReportLayout report in _reports)
            report.InitializeReadData();
    }
    #endregion
}
