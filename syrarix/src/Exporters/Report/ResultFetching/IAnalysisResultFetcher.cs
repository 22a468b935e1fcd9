namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Drives one engine's production path in replay mode and captures a decorated color/depth page.
/// Lives in syrarix.UI and is instantiated by the coordinator through reflection, the same way the
/// UI instantiates engine interfaces defined in syrarix.Core.
/// </summary>
internal interface IAnalysisResultFetcher
{
    /// <summary>
    /// Implementations are found through reflection from the coordinator, so the method signature
    /// is part of a contract that the compiler does not check across assemblies.
    /// </summary>
    AnalysisPageResult Capture(CaptureRequest request);
}

/// <summary>
/// How a Sunlight capture should interpret CaptureRequest.Time.
/// HourRange selects the combined interval that ends at Time; SingleShadowHour selects one
/// native result hour, which HSA intervals exclude by definition.
/// </summary>
internal enum SunlightCaptureMode
{
    /// <summary>
    /// The combined interval ends at CaptureRequest.Time, so Time marks the interval's closing hour
    /// rather than its first hour.
    /// </summary>
    HourRange,
    /// <summary>
    /// Picks one native result hour, which HourRange intervals exclude, so the two modes never
    /// return the same hour.
    /// </summary>
    SingleShadowHour
}

/// <summary>How a Wind sub-mode capture should interpret CaptureRequest.Time.</summary>
internal enum WindCaptureMode
{
    /// <summary>
    /// The solver captures a full 24-hour cycle; Time selects the combined 07-20 CFD-DCWV
    /// assessment or the combined 21-06 flow assessment.
    /// </summary>
    Wind,

    /// <summary>Time selects the durative Wind Comfort hour, or fixed 13:00 for Typical Year Average.</summary>
    WindComfort,

    /// <summary>Time selects the Microclimate hour.</summary>
    Microclimate
}
