/*
 * Provides one factory that builds the microclimate panel from the given settings, manager and
 * clipboard service.
 */
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;
using System.Reactive.Subjects;

namespace syrarix.UI
{
    public static class Microclimate
    {
        /// <summary>
        /// Each call creates a new panel and returns it as the base Control type.
        /// </summary>
        public static syrarix.UI.Core.Control Build(IGlobalSettings globalSettings, IMicroclimateManager manager, IClipboardService clipboardService)
            => new MicroclimatePanel(globalSettings, manager, clipboardService);
    }
}
