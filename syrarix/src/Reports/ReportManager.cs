/*
 * Keeps the list of report layouts tied to page views and hooks Rhino's command-start and
 * view-destroy events in its constructor, unhooking them in Dispose. When the command matching
 * _printCmdId starts on a page view that belongs to a report, the report is printed again and a
 * window titled with the command's local name is closed. Destroying a report's page view removes
 * that report. Write and Read store each report as its page number, origin count, origins and page
 * size, in that order; Read leaves the page view null, and InitializeReadData is then called on
 * each report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;

namespace syrarix.Reports;

internal class ReportManager : IBinarySerializable
{
    /// <summary>
    /// Set to null by Dispose, which is why Add, Remove and GetReport use null-conditional access.
    /// </summary>
    internal List<ReportLayout> _reports;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    const uint WM_CLOSE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    private readonly Guid _printCmdId = Guid.Parse("0bf80f53-bd10-417b-b179-76db532db91f");

    internal ReportManager()
    {
        _reports     =  new();
        Command.BeginCommand += OnBeginCommand;
        RhinoView.Destroy    += OnRhinoViewDestroy;
    }

    /// <summary>
    /// Suppress the printing window that appears when printing a layout.
    /// Don't know why it appears, but we close it right away.
    /// </summary>
    /// <see cref="OnBeginCommand"/>
    private async void SuppressPrintWindow(string cmdName)
    {
        // An empty or whitespace command name falls back to the title "Print".
        var localizedPrintTitle = cmdName;
        if (string.IsNullOrWhiteSpace(localizedPrintTitle))
            localizedPrintTitle = "Print";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        IntPtr printWindow;
        // Polls every 25 ms for up to about 5 seconds, posts WM_CLOSE to the first matching
        // top-level window, then stops; because the method is async void, the caller continues
        // after the first await.
        do
        {
            await Task.Delay(25);
            printWindow = FindWindow(null, localizedPrintTitle);
            if (printWindow == IntPtr.Zero)
                continue;

            PostMessage(printWindow, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            break;
        } while (sw.ElapsedMilliseconds < 5000);
    }

    private void OnBeginCommand(object sender, CommandEventArgs e)
    {
        if (e.CommandId != _printCmdId)
            return;
        
        // If we're busy printing a report, reprint it under the same layout number.
        if (e.Document.Views.ActiveView is not RhinoPageView pageView)
            return;
        // Only page views that belong to a stored report trigger the reprint.
        var report = GetReport(pageView);
        if (report != null)
        {
            var logName = "reprintReport";
            ReportHelpers.ReportPrint(report, logName);
            SuppressPrintWindow(e.CommandLocalName);
        }
    }

    private void OnRhinoViewDestroy(object sender, ViewEventArgs e)
    {
        if (e.View is not RhinoPageView pageView)
            return;
        
        // Garbage collect all reports that are destroyed.
        var report = GetReport(pageView);
        if (report != null)
            Remove(report);
    }

    internal void Dispose()
    {
        _reports.Clear();
        _reports = null;
        Command.BeginCommand -= OnBeginCommand;
        RhinoView.Destroy    -= OnRhinoViewDestroy;
    }

    internal void Add(ReportLayout report) => _reports?.Add(report);

    internal void Remove(ReportLayout report) => _reports?.Remove(report);

    internal ReportLayout GetReport(RhinoPageView pageView)
    {
        // Matches by runtime serial number and returns the first match, or null when there is none
        // or after Dispose.
        return _reports?
            .Where(r => r.PageView.RuntimeSerialNumber == pageView.RuntimeSerialNumber)
            .FirstOrDefault();
    }
    

    #region IBinarySerializable

    // Write
    public void Write(BinaryArchiveWriter archive)
    {
        // The field order written here must match the order read in Read.
        archive.WriteInt(_reports.Count);

        foreach (var report in _reports)
        {
            
            archive.WriteInt(report.PageView.PageNumber);
            archive.WriteInt(report.PageOrigins.Count);
            
            foreach (var origin in report.PageOrigins)
                archive.WritePoint3d(origin);

            archive.WriteSize(report.PageSize);
        }
    }

    // Read
    public void Read(BinaryArchiveReader archive)
    {
        // Read reports are appended to the current list rather than replacing it.
        var reportCount = archive.ReadInt();
        
        for (var i = 0; i < reportCount; i++)
        {
            var pageNumber = archive.ReadInt();
            var originCount = archive.ReadInt();

            var origins = new List<Point3d>(originCount);
            for (var j = 0; j < originCount; j++)
                origins.Add(archive.ReadPoint3d());

            var pageSize = archive.ReadSize();

            // The page view is unknown at read time, so the page number is kept for
            // ReportLayout.InitializeReadData to use later.
            var report = new ReportLayout(pageView: null, origins, pageSize, pageNumber);
            _reports.Add(report);
        }
    }

    public void InitializeReadData()
    {
        foreach (var readData in _reports)
            readData.InitializeReadData();
    }

    #endregion
}
