/*
 * Lets the user pick a folder, then writes the chosen site insight charts into it and, when asked,
 * copies in the weather file. It prints how many files were written and reports success only if at
 * least one was.
 */
using System.IO;
using Rhino;
using Rhino.Commands;
using syrarix.AI;
using syrarix.Data;
using syrarix.UI;

namespace syrarix.Exporters;

/// <summary>
/// The Site info export: the chosen site insight charts, and the weather file when asked for,
/// written into a folder the user picks.
/// </summary>
internal static class SiteInfoExporter
{
    internal static Result ExportSiteInfoCharts(ExportAnalysisOptions opts)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Export site info to folder" };
        // A dismissed dialog returns Cancel before anything is written.
        if (dialog.ShowDialog() != true)
            return Result.Cancel;
        return ExportSiteInfoCharts(opts, dialog.FolderName);
    }

    internal static Result ExportSiteInfoCharts(ExportAnalysisOptions opts, string folder)
    {
        var settings = SyrarixData.GlobalSettings;
        // A null chart selection is replaced by an empty list.
        int written = InsightsUI.ExportSiteInfoCharts(settings, SyrarixAIService.Instance.SiteInsights, folder,
            opts.SiteInfoCharts ?? new List<SiteInfoChartKind>(), opts.SiteInfoTransparentBackground,
            opts.SiteInfoWeatherChartIsLinear, opts.SiteInfoCustomWindRoseRanges);
        var epw = settings.WeatherDataPath;
        // The weather file is copied only when requested, set and present on disk.
        if (opts.SiteInfoExportEpwFile && !string.IsNullOrEmpty(epw) && File.Exists(epw))
        {
            // The copy keeps the weather file's own name and overwrites any file of that name.
            File.Copy(epw, Path.Combine(folder, Path.GetFileName(epw)), true);
            written++;
        }
        RhinoApp.WriteLine($"Site info exported: {written} file(s) in {folder}");
        // Nothing is returned when no file was written.
        return written > 0 ? Result.Success : Result.Nothing;
    }
}
