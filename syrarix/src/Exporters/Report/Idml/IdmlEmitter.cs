namespace syrarix.Exporters.Report.Idml;

/// <summary>
/// Ambient holder for the current <see cref="IdmlEmitter"/>. Assigned and cleared through
/// <see cref="IdmlScope"/>. Null outside such a scope.
/// </summary>
internal static class IdmlContext
{
    public static IdmlEmitter? Current { get; set; }
}

/// <summary>
/// IDisposable guard that assigns an <see cref="IdmlEmitter"/> to <see cref="IdmlContext.Current"/>
/// for the scope's lifetime and clears it on dispose.
/// </summary>
internal readonly struct IdmlScope : System.IDisposable
{
    public IdmlScope(IdmlEmitter emitter)
    {
        // Scopes do not nest: an inner scope overwrites the outer emitter, and its disposal clears
        // Current rather than restoring it.
        IdmlContext.Current = emitter;
    }

    public void Dispose()
    {
        // A default-constructed scope also clears Current on dispose, even though it never
        // assigned an emitter.
        IdmlContext.Current = null;
    }
}
