/*
 * Builds the stormwater settings panel and returns it as a plain Control.
 */
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI;

public static class Stormwater {
    public static Control Build(IGlobalSettings settings, IStormwaterManager manager) =>
        new StormwaterPanel(settings, manager);
}
