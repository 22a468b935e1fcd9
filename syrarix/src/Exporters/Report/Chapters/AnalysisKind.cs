namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// Identifies a syrarix analysis. Chapters declare which of these they need; the coordinator's
/// preflight uses the declarations to prepare the intersection of the enabled chapters'
/// requirements.
/// </summary>
internal enum AnalysisKind
{
    /// <summary>
    /// Values are declared by chapters and compared in the coordinator's preflight, so renaming or
    /// removing one changes which analyses get prepared.
    /// </summary>
    Sunlight,
    Wind,
    Microclimate,
    Stormwater
}
