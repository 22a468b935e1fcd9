/*
 * Logs usage events for a report export. Each call logs the outcome under a "Report_Preview_" or
 * "Report_Final_" prefix, chosen by IsFreeTier. Only the "Started" outcome also logs one event for
 * each selected chapter and one for custom dates.
 */
using syrarix.Exporters;

namespace syrarix.Telemetry;

internal static class ReportExportTelemetry
{
    internal static void Log(ExportAnalysisOptions options, string outcome)
    {
        var prefix = "Report_" + (options.IsFreeTier ? "Preview" : "Final") + "_";
        void Chapter(bool selected, string name)
        {
            if (selected) UsageLogger.Instance.Log(prefix + "Chapter_" + name);
        }
        // For example, a free-tier start with only wind selected logs "Report_Preview_Started" and
        // "Report_Preview_Chapter_Wind".
        UsageLogger.Instance.Log(prefix + outcome);
        if (outcome != "Started") return;
        Chapter(options.IncludeSunlight, "Sunlight");
        Chapter(options.IncludeWind, "Wind");
        Chapter(options.IncludeMicroclimate, "Microclimate");
        Chapter(options.IncludeStormwater, "Stormwater");
        Chapter(options.IncludeIntegratedDesignApproach, "IntegratedDesignApproach");
        Chapter(options.IncludeExecutiveSummary, "ExecutiveSummary");
        Chapter(options.IncludeFutureClimateProjections, "FutureClimateProjections");
        Chapter(options.IncludeMethodology, "Methodology");
        Chapter(options.IncludeGlossary, "Glossary");
        // A null CustomDates makes the comparison false, so no event is logged for it.
        if (options.CustomDates?.Count > 0) UsageLogger.Instance.Log(prefix + "CustomDates");
    }
}
