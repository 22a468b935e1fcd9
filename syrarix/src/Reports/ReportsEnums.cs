namespace syrarix.Reports;

/// <summary>
/// Only the names are stored; the sizes are noted in millimetres.
/// </summary>
public enum PaperSize
{
    /// <summary>
    /// A4 = 210mm x 297mm
    /// </summary>
    A4,
    
    /// <summary>
    /// A3 = 297mm x 420mm
    /// </summary>
    A3
}

public enum Orientation
{
    Landscape,
    Portrait
}
