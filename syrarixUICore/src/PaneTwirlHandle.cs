/*
 * Shows a fixed 22-point square holding a 10-point chevron icon, and turns unhandled left clicks
 * into a Clicked notification. The owner sets the chevron's rotation through Chevron and calls
 * ApplyTheme when the relevant style colours change, because the handle subscribes to no style
 * events itself.
 */
using System.Reactive;
using System.Reactive.Subjects;
using SkiaSharp;

namespace syrarix.UI.Core
{
    /// <summary>Pane toggle: a 22pt square with rounded outward corners and squared inner corners.</summary>
    internal sealed class PaneTwirlHandle : Panel
    {
        public const float HandleSize = 22f;
        public const float HandleWidth = HandleSize;
        public const float HandleHeight = HandleSize;

        /// <summary>How far the rounded corner and the chevron overlap the adjacent pane.</summary>
        public const float CornerOverlap = 6f;

        private const float ChevronSize = 10f;

        private readonly Icon _chevron;
        public Icon Chevron => _chevron;

        public Subject<Unit> Clicked { get; } = new();

        public PaneTwirlHandle(bool stickOutRight, float initialRotation)
        {
            FixedWidth = HandleSize;
            FixedHeight = HandleSize;
            float outwardOverlap = CornerOverlap;
            // Two of the four radii are CornerOverlap and two are 0; stickOutRight picks which
            // pair, giving rounded outward corners and square inner ones.
            CornerRadii = stickOutRight
                ? AssetsUI.Radii(0f, outwardOverlap, outwardOverlap, 0f)
                : AssetsUI.Radii(outwardOverlap, 0f, 0f, outwardOverlap);
            Padding = new Padding(0f);

            _chevron = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
            _chevron.FixedWidth = ChevronSize;
            _chevron.FixedHeight = ChevronSize;
            // The rotation is applied immediately, so the chevron starts in the owner's current
            // state without turning.
            _chevron.SetRotationImmediate(initialRotation);
            _chevron.VerticalAlignment = VerticalAlignment.Center;
            _chevron.HorizontalAlignment = HorizontalAlignment.Center;
            AddChild(_chevron);

            ApplyTheme();
        }

        public void ApplyTheme()
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.DialogBackground);
            _chevron.TintColor = StyleManager.GetColor(ColorKey.IconColor);
            MarkDirty();
        }

        protected override bool HandlesMouseClick => true;

        protected override void OnMouseClick(MouseEvent e)
        {
            // Clicks that are not left clicks, or that are already handled, pass through. Any
            // other click notifies subscribers and is then marked handled.
            if (e.Button != MouseButton.Left || e.Handled) return;
            Clicked.OnNext(Unit.Default);
            e.Handled = true;
        }

        public override void Measure(System.Drawing.SizeF availableSize)
        {
            // The size is always 22 by 22, whatever space is offered.
            DesiredSize = new System.Drawing.SizeF(HandleWidth, HandleHeight);
            _chevron.Measure(new System.Drawing.SizeF(ChevronSize, ChevronSize));
        }

        public override void Arrange(System.Drawing.RectangleF finalRect)
        {
            Bounds = finalRect;
            float overlap = CornerOverlap;
            // An offset of 6 leaves 6 + 10 + 6 = 22, so the 10-point chevron sits centred in the
            // square.
            _chevron.Arrange(new System.Drawing.RectangleF(overlap, overlap, ChevronSize, ChevronSize));
        }

        public override void Dispose()
        {
            Clicked.Dispose();
            base.Dispose();
        }
    }
}
