namespace syrarix.Telemetry;

/// <summary>
/// One gzipped assistant trace (.jsonl) with the session it belongs to, as AssistantTraceUploader
/// builds it and the auth service uploads it.
/// </summary>
public sealed class AssistantTraceUploadPackage
{
    public string TraceId { get; init; }
    public string SessionUuid { get; init; }
    public string UserEmail { get; init; }
    public string LicenseId { get; init; }
    public string LicenseType { get; init; }
    public string HardwareId { get; init; }
    public string PluginVersion { get; init; }
    public string RhinoVersion { get; init; }
    public string Model { get; init; }
    public int RawBytes { get; init; }
    /// <summary>Hex SHA-256 of the uncompressed trace.</summary>
    public string Sha256 { get; init; }
    public int TurnCount { get; init; }
    public Dictionary<string, int> EventCounts { get; init; }
    public bool Truncated { get; init; }
    public string FileName { get; init; }
    /// <summary>The gzipped trace.</summary>
    public byte[] Payload { get; init; }
}
