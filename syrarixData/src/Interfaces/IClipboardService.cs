namespace syrarix.Data.Interfaces;

/// <summary>
/// Represents a clipboard service.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Sets a clipboard table.
    /// </summary>
    void SetTable(ClipboardTable table);
}
