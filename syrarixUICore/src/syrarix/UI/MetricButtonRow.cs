/*
 * Fixed-height row that places a label on the left, a button in the centre and an optional control
 * on the right, with no intermediate layout container. Measure gives the button and the right
 * control a square box the size of the row height and reports the full available width by that
 * height. Arrange centres each child vertically, and Draw paints each visible child translated to
 * its own bounds.
 */
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI
{
    internal class MetricButtonRow : Control
    {
        private readonly Label _label;
        private readonly Button _button;
        private readonly Control? _rightControl;
        /// <summary>
        /// Row height, also used as the square size limit when measuring the button and the right
        /// control.
        /// </summary>
        private readonly float _height;

        public MetricButtonRow(Label label, Button button, Control? rightControl, float height)
        {
            _label = label;
            _button = button;
            _rightControl = rightControl;
            _height = height;

            // Manually add children without wrapping them in Panels or Grids immediately
            Children.Add(label);
            label.SetParent(this);
            
            Children.Add(button);
            button.SetParent(this);
            
            if (rightControl != null)
            {
                Children.Add(rightControl);
                rightControl.SetParent(this);
            }
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible) { DesiredSize = SizeF.Empty; return; }

            // Measure children
            _label.Measure(availableSize);
            _button.Measure(new SizeF(_height, _height));
            _rightControl?.Measure(new SizeF(_height, _height));

            // The reported height is always _height, whatever the children measured.
            DesiredSize = new SizeF(availableSize.Width, _height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible) return;
            Bounds = finalRect;

            // Center Label Vertically
            float lblY = (Bounds.Height - _label.DesiredSize.Height) / 2f;
            _label.Arrange(new RectangleF(0, lblY, _label.DesiredSize.Width, _label.DesiredSize.Height));

            // Center Button Vertically
            float btnX = (Bounds.Width - _button.DesiredSize.Width) / 2f;
            float btnY = (Bounds.Height - _button.DesiredSize.Height) / 2f;
            _button.Arrange(new RectangleF(btnX, btnY, _button.DesiredSize.Width, _button.DesiredSize.Height));

            // Right Aligned Control
            if (_rightControl != null)
            {
                // Placed flush against the right edge with no margin.
                float rcX = Bounds.Width - _rightControl.DesiredSize.Width;
                float rcY = (Bounds.Height - _rightControl.DesiredSize.Height) / 2f;
                _rightControl.Arrange(new RectangleF(rcX, rcY, _rightControl.DesiredSize.Width, _rightControl.DesiredSize.Height));
            }
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible) return;
            foreach (var child in Children)
            {
                if (!child.Visible) continue;
                canvas.Save();
                // Children draw in their own coordinates, so the canvas is shifted to each child's
                // Bounds origin and restored afterwards.
                canvas.Translate(child.Bounds.X, child.Bounds.Y);
                child.Draw(canvas);
                canvas.Restore();
            }
            IsDirty = false;
        }

        public override void Dispose()
        {
            foreach (var child in Children.ToArray()) child.Dispose();
            Children.Clear();
            base.Dispose();
        }
    }
}
