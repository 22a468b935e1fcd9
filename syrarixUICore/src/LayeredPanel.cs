/*
 * Lays every visible child over the others in the same padded area, so the panel is as large as
 * its largest visible child plus padding. Measure gives each child the available size minus
 * padding, and Arrange then gives each child the whole inner rectangle.
 */
using System;
using System.Drawing;
using syrarix.UI.Core;

namespace syrarix.UI.Core
{
    public class LayeredPanel : Panel
    {
        /// <summary>Raised once, when the panel is disposed.</summary>
        public event Action? Disposed;

        public override void Dispose()
        {
            // IsDisposed is read before base.Dispose runs, so Disposed fires only on the first
            // call and repeated calls stay silent.
            bool wasDisposed = IsDisposed;
            base.Dispose();
            if (!wasDisposed) Disposed?.Invoke();
        }

        public override void Measure(SizeF availableSize)
        {
            // A hidden panel reserves no space and does not measure its children.
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }
            
            float maxWidth = 0;
            float maxHeight = 0;
            
            foreach (var child in Children)
            {
                if (child.Visible)
                {
                    child.Measure(new SizeF(
                        Math.Max(0, availableSize.Width - Padding.Left - Padding.Right),
                        Math.Max(0, availableSize.Height - Padding.Top - Padding.Bottom)));
                    maxWidth = Math.Max(maxWidth, child.DesiredSize.Width);
                    maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
                }
            }
            
            DesiredSize = new SizeF(maxWidth + Padding.Left + Padding.Right, maxHeight + Padding.Top + Padding.Bottom);
        }
        
        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            
            // The inner rectangle is in the panel's own coordinates, starting at the top-left
            // padding offset, and shrinks to zero rather than going negative.
            RectangleF innerRect = new RectangleF(
                Padding.Left,
                Padding.Top,
                Math.Max(0, Bounds.Width - Padding.Left - Padding.Right),
                Math.Max(0, Bounds.Height - Padding.Top - Padding.Bottom));
            
            foreach (var child in Children)
            {
                if (child.Visible)
                {
                    child.Arrange(innerRect);
                }
            }
        }
    }
}
