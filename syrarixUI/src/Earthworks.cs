/*
 * Factory that builds the earthworks panel from the given settings, manager and clipboard service
 * and returns it as a Control.
 */
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.UI
{
    public static class Earthworks
    {
        public static Control Build(IGlobalSettings globalSettings, IEarthworksManager manager, IClipboardService clipboardService)
        {
            return new EarthworksPanel(globalSettings, manager, clipboardService);
        }
    }
}
