using syrarix.Data;

namespace syrarix.Exporters;

/// <summary>
/// Mutable UI/session state for the ExportAnalysisPanel.
/// </summary>
public class ExportAnalysisState
{
    // General tab — user-level
    public string CompanyName = "";
    public string ProjectName = "";
    public List<AnalysisBakeTargetKind> BakeTargets = new();

    // General tab — project-level
    public string? LogoPath;

    // Image tabs
    public bool BakeTargetsInitialized;
    /// <summary>
    /// Legend and stats start on here, while the options record defaults them to false, so these
    /// state values must be passed into the record explicitly.
    /// </summary>
    public bool AddLegend = true;
    public bool AddStats = true;
    /// <summary>
    /// Percent, so 100 is unscaled; the options record takes a float factor where 1.0 means the
    /// same, e.g. 150 here maps to 1.5.
    /// </summary>
    public double TextSizePercent = 100;
    public bool AddTransparent;

    // Image tabs — dimensions
    public int ImageWidth;
    public int ViewportWidth;

    // Animation styling
    public bool BakeAddLegend;
    public bool BakeAddStats;
    public bool AnimationAddLegend = true;

    // Animation tab
    public Guid? AnimationRecordingId;

    // Site Info — transparent background toggle for chart exports.
    // When off, charts are flattened onto an opaque white background.
    public bool SiteInfoTransparentBackground;

    // Site Info — export the EPW weather file alongside the analysis.
    public bool SiteInfoExportEpwFile;

    // Site Info — per-chart selections. Null until first load.
    public List<SiteInfoChartKind>? SiteInfoCharts;

    // Collapsible section and tile layout state.
    public bool AdvancedExpanded;
    public bool NamedViewsExpanded;
    /// <summary>
    /// Null until the user resizes the tiles.
    /// </summary>
    public float? NamedViewsTileWidth;
    public bool ImageNamedViewsExpanded;

    public float? ImageNamedViewsTileWidth;

    // Miro Board tab — transparent-background toggle for the screenshot tiles.
    public bool MiroAddTransparent;

    // Section toggles — user-level
    public bool IncludeSunlight = true;
    public bool IncludeWind = true;
    public bool IncludeMicroclimate = true;
    public bool IncludeIntegratedDesignApproach = true;
    public bool IncludeExecutiveSummary = true;
    public bool IncludeFutureClimateProjections = true;
    public bool IncludeMethodology = true;
    public bool IncludeGlossary = true;

    /// <summary>
    /// Not a user choice; it is carried into the options record's IsFreeTier.
    /// </summary>
    public bool IsFreeTier;

    /// <summary>
    /// Hour pairs as (from, to), matching the CustomDates tuple shape the options record takes.
    /// </summary>
    public List<(int FromHour, int ToHour)> CustomDates = new();

    public string MiroBoardUrl = "";
    public bool MiroAddLegend = true;
    public bool MiroAddStats = true;

    public bool IncludeStormwater = true;

    /// <summary>
    /// Index of the open tab, restored between sessions.
    /// </summary>
    public int SelectedTab;
}
