using System;

namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Polled-stability contract for mode-specific fetchers that need more than simple idleness
/// to decide a capture is ready (frame-count floor, elapsed-settle floor, solver convergence,
/// or a combination).
/// </summary>
internal readonly struct StabilityCriteria
{
    /// <summary>If set, the fetcher waits until the current iteration count advances past the
    /// capture's starting baseline by at least this amount. Null = no frame-count floor.</summary>
    public int? MinIterations { get; init; }

    /// <summary>If set, the fetcher waits until at least this much wall-clock time has passed
    /// since the capture began. Null = no elapsed floor.</summary>
    public TimeSpan? MinElapsed { get; init; }

    /// <summary>If true, the fetcher waits until the manager reports the solver as complete.</summary>
    public bool RequireSolverConverged { get; init; }

    /// <summary>Hard ceiling — the fetcher proceeds with the current state after this elapsed even
    /// if the criteria were never satisfied.</summary>
    public TimeSpan MaxWait { get; init; }

    /// <summary>Default MaxWait when none is supplied.</summary>
    public static readonly TimeSpan DefaultMaxWait = TimeSpan.FromSeconds(30);

    /// <summary>Wait for the solver's own completion state. Gives up after
    /// <paramref name="maxWait"/>.</summary>
    public static StabilityCriteria SolverConverged(TimeSpan? maxWait = null) =>
        new() { RequireSolverConverged = true, MaxWait = maxWait ?? DefaultMaxWait };

    /// <summary>Wait until the iteration counter advances by at least <paramref name="iterations"/>
    /// steps past the iteration observed at the start of the capture.</summary>
    public static StabilityCriteria MinFrames(int iterations, TimeSpan? maxWait = null) =>
        new() { MinIterations = iterations, MaxWait = maxWait ?? DefaultMaxWait };

    /// <summary>Wait at least <paramref name="settle"/> of wall-clock time before returning.</summary>
    public static StabilityCriteria SettleFor(TimeSpan settle, TimeSpan? maxWait = null) =>
        new() { MinElapsed = settle, MaxWait = maxWait ?? DefaultMaxWait };

    /// <summary>Combination: solver converged AND at least <paramref name="settle"/> elapsed.</summary>
    public static StabilityCriteria ConvergedAndSettle(TimeSpan settle, TimeSpan? maxWait = null) =>
        new() { RequireSolverConverged = true, MinElapsed = settle, MaxWait = maxWait ?? DefaultMaxWait };
}
