namespace syrarix.Core.GIS.GisOperations;

/// <summary>Where the import sends the geometry layer's trim diagnostics; null sends them nowhere.</summary>
public static class MeshTrim
{
    public static Action<string>? Logger { get; set; }
}

/// <summary>Where the import sends the geometry layer's repair diagnostics; null sends them nowhere.</summary>
public static class MeshRepair
{
    public static Action<string>? Logger { get; set; }
}
