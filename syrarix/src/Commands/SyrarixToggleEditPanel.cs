using Rhino.Commands;
using Rhino.UI;

namespace syrarix.Commands
{
    public class SyrarixToggleEditPanel : Command
    {
        public override string EnglishName => "syrarixToggleEditPanel";

        protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            syrarix.Telemetry.UsageLogger.Instance.Log("ToggleEditPanelCmd");

            // The slideout's open or closed state is kept inside SyrarixPanel; this command only
            // asks it to toggle.
            syrarix.UI.SyrarixPanel.ToggleEditSlideout();

            return Result.Success;
        }
    }
}
