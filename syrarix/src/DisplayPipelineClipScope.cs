using System;
using Rhino.Display;

namespace syrarix
{
    /// <summary>
    /// Enables Rhino clipping and clip-testing for the lifetime of one display pipeline draw operation.
    /// </summary>
    internal sealed class DisplayPipelineClipScope : IDisposable
    {
        private readonly DisplayPipeline _pipeline;

        /// <summary>
        /// Clipping planes are switched on but never switched off here; only the clip-testing push
        /// is undone on dispose.
        /// </summary>
        internal DisplayPipelineClipScope(DisplayPipeline pipeline, bool enableClippingPlanes = true)
        {
            _pipeline = pipeline;
            if (enableClippingPlanes)
                _pipeline?.EnableClippingPlanes(true);
            _pipeline?.PushClipTesting(true);
        }

        /// <summary>
        /// Pops exactly the one clip-testing state pushed in the constructor, so each scope must be
        /// disposed once.
        /// </summary>
        public void Dispose()
        {
            _pipeline?.PopClipTesting();
        }
    }
}
