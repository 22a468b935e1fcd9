/*
 * Opens the Syrarix panel if it is hidden and closes it if it is shown, logging each use.
 */
using Rhino.Commands;
using Rhino.UI;

namespace syrarix.Commands
{
    public class SyrarixTogglePanel : Command
    {
        public override string EnglishName => "syrarixTogglePanel";

        protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            syrarix.Telemetry.UsageLogger.Instance.Log("TogglePanelCmd");

            // The panel is looked up by the GUID of the SyrarixPanel type.
            System.Guid panelId = typeof(syrarix.UI.SyrarixPanel).GUID;

            if (Rhino.UI.Panels.IsPanelVisible(panelId))
                Rhino.UI.Panels.ClosePanel(panelId);
            else
                Rhino.UI.Panels.OpenPanel(panelId);

            return Result.Success;
        }
    }
}
