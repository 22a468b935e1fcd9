/*
 * Builds the result fetcher for each analysis by pairing its manager with a capture mode and a
 * stability criterion. The caller may pass a cancellation callback and, for the wind and
 * stormwater fetchers, its own criterion; when the criterion is omitted, each method supplies its
 * own default.
 */
namespace syrarix.Exporters.Report.ResultFetching;

internal static class AnalysisResultFetchers
{
    /// <summary>
    /// Both sunlight fetchers pass the same 10000 argument and differ only in capture mode.
    /// </summary>
    public static IAnalysisResultFetcher Sunlight(SunlightManager sun, Func<bool>? isCancellationRequested = null) =>
        new SunlightResultFetcher(sun, SunlightCaptureMode.HourRange, 10000, isCancellationRequested);

    public static IAnalysisResultFetcher SunlightSingleShadow(SunlightManager sun, Func<bool>? isCancellationRequested = null) =>
        new SunlightResultFetcher(sun, SunlightCaptureMode.SingleShadowHour, 10000, isCancellationRequested);

    /// <summary>
    /// Wind and Microclimate default to convergence plus a five-second settle, while WindComfort
    /// defaults to solver convergence alone.
    /// </summary>
    public static IAnalysisResultFetcher Wind(WindManager wind, StabilityCriteria? stability = null, Func<bool>? isCancellationRequested = null) =>
        new WindResultFetcher(wind, WindCaptureMode.Wind,
            stability ?? StabilityCriteria.ConvergedAndSettle(TimeSpan.FromSeconds(5)), isCancellationRequested);

    public static IAnalysisResultFetcher WindComfort(WindManager wind, StabilityCriteria? stability = null, Func<bool>? isCancellationRequested = null) =>
        new WindResultFetcher(wind, WindCaptureMode.WindComfort, stability ?? StabilityCriteria.SolverConverged(), isCancellationRequested);

    public static IAnalysisResultFetcher Microclimate(WindManager wind, StabilityCriteria? stability = null, Func<bool>? isCancellationRequested = null) =>
        new WindResultFetcher(wind, WindCaptureMode.Microclimate,
            stability ?? StabilityCriteria.ConvergedAndSettle(TimeSpan.FromSeconds(5)), isCancellationRequested);

    /// <summary>
    /// The stormwater default is solver convergence with a 120-second argument.
    /// </summary>
    public static IAnalysisResultFetcher Stormwater(StormwaterManager storm, StabilityCriteria? stability = null, Func<bool>? isCancellationRequested = null) =>
        new StormwaterResultFetcher(storm, stability ?? StabilityCriteria.SolverConverged(TimeSpan.FromSeconds(120)), isCancellationRequested);
}
