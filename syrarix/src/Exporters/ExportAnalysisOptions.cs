using syrarix.Data;

namespace syrarix.Exporters;

/// <param name="KeyEvents">Key events, each entry a (date, hour) pair.</param>
/// <param name="IsFreeTier">Whether the current user is on the free tier.</param>
/// <param name="SiteInfoTransparentBackground">When true, Site Info charts keep their transparent background; when false, they are flattened onto an opaque white background.</param>
/// <param name="SiteInfoExportEpwFile">When true, the EPW weather file is also exported alongside the analysis; when false, only a relative path reference to it is written.</param>
/// <param name="SiteInfoCharts">Per-chart selections for the Site Info section.</param>
/// <param name="ImageWidth">Width in pixels of rendered image exports. When 0, the panel's native resolution is used.</param>
/// <param name="ProjectName">The project's title.</param>
/// <param name="SiteInfoCustomWindRoseRanges">User-defined month/day/hour-range filters for the Site Info wind rose tables. Null = no custom ranges.</param>
public record ExportAnalysisOptions(
    string Type,
    string CompanyName,
    string LogoPath,
    IReadOnlyList<(DateTime Date, int Hour)> KeyEvents,
    List<(int FromHour, int ToHour)> CustomDates,
    bool AddLegend = false,
    bool AddStats = false,
    bool AddTransparent = false,
    List<AnalysisBakeTargetKind>? BakeTargets = null,
    SimulationRecordingEntry? AnimationRecording = null,
    bool IsFreeTier = false,
    bool SiteInfoTransparentBackground = false,
    bool SiteInfoExportEpwFile = false,
    List<SiteInfoChartKind>? SiteInfoCharts = null,
    bool IncludeSunlight = true,
    bool IncludeWind = true,
    bool IncludeMicroclimate = true,
    bool IncludeIntegratedDesignApproach = true,
    bool IncludeExecutiveSummary = true,
    bool IncludeFutureClimateProjections = true,
    bool IncludeMethodology = true,
    bool IncludeGlossary = true,
    bool IncludeStormwater = true,
    string? MiroBoardUrl = null,
    string? MiroAccessToken = null,
    int ImageWidth = 0,
    float TextScale = 1.0f,
    string ProjectName = "",
    bool? SiteInfoWeatherChartIsLinear = null,
    IReadOnlyList<WindRoseMonthRange>? SiteInfoCustomWindRoseRanges = null);
