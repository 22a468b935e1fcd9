/*
 * Logs its use, toggles the trace overlay in the Syrarix panel, and always returns success.
 */
using syrarix.Telemetry;
using syrarix.UI;
using Rhino;
using Rhino.Commands;

namespace syrarix.Commands;

public class SyrarixToggleTraceOverlay : Command
{
    public override string EnglishName => "syrarixToggleTraceOverlay";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        UsageLogger.Instance.Log("ToggleTraceOverlayCmd");

        SyrarixPanel.ToggleTraceOverlay();
        return Result.Success;
    }
}
