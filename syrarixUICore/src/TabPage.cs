using System.Collections.Generic;
using SKCanvas = SkiaSharp.SKCanvas;

namespace syrarix.UI.Core;

/// <summary>
/// One tab page — holds a title and a content control.
/// </summary>
public class TabPage
{
    /// <summary>
    /// A page may have no content.
    /// </summary>
    public Control? Content { get; set; }

    public string Title { get; set; } = "";

    /// <summary>
    /// List of gradient configs for the panel
    /// </summary>
    public List<Panel.GradientConfig> Gradients { get; set; } = new();
}
