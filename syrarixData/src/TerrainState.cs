/*
 * Holds one terrain's editable display state as UI bindings: selection and visibility, appearance
 * and slope gradients, wireframe, contours and analysis. ContourStyle packs the contour bindings
 * into one value. ReadContours does the reverse and writes a validated style back into them. The
 * constructor requires a modifier stack and an appearance gradient and sets how each gradient
 * steps.
 */
using System;
using System.Drawing;
using syrarix.Data.Interfaces;

namespace syrarix.Data
{
    public class TerrainState
    {
        public Guid MeshId { get; }
        public string Name { get; set; }
        /// <summary>
        /// This is required; the constructor throws ArgumentNullException when it is null.
        /// </summary>
        public IModifierStack Stack { get; }
        
        // Global Display
        public BooleanBinding IsSelected { get; } = new BooleanBinding { Active = false };
        public BooleanBinding IsViewportSelected { get; } = new BooleanBinding { Active = false };
        public BooleanBinding IsVisible { get; } = new BooleanBinding { Active = true };
        public GradientBinding AppearanceGradient { get; }
        public BooleanBinding Wireframe { get; } = new BooleanBinding { Active = true };
        public ColorBinding WireframeColor { get; } = new ColorBinding(Color.Black);
        
        // Appearance: Slope
        public BooleanBinding Slope { get; } = new BooleanBinding();
        public GradientBinding SlopeGradient { get; }
        
        // Contours
        public BooleanBinding Contours { get; } = new BooleanBinding();
        public BooleanBinding ContourLabels { get; } = new BooleanBinding();
        /// <summary>
        /// This helper builds a length binding in metres. ContourThickness is built without it, so
        /// no unit is set on that binding.
        /// </summary>
        private static NumericalBinding Length(double min, double max, double value, double increment)
            => new NumericalBinding { MinValue = min, MaxValue = max, Increment = increment, CurrentValue = value, Unit = Unit.Meter };
        /// <summary>
        /// The interval ranges from 0.05 to 5 m, starts at 1 m, and moves in 0.01 m steps.
        /// </summary>
        public NumericalBinding ContourInterval { get; } = Length(0.05, 5.0, 1.0, 0.01);
        public NumericalBinding ContourThickness { get; } = new NumericalBinding { MinValue = 0.1, MaxValue = 3.0, CurrentValue = 1.0, Increment = 0.1 };
        public NumericalBinding ContourLabelSpacing { get; } = Length(1.0, 20.0, 10.0, 0.1);
        public NumericalBinding ContourLabelSize { get; } = Length(0.1, 0.5, 0.2, 0.01);
        public ColorBinding ContourColor { get; } = new ColorBinding(Color.White);

        /// <summary>
        /// A new snapshot is built on each read, so editing it does not touch the bindings; use
        /// ReadContours to apply changes.
        /// </summary>
        public TerrainContourStyle ContourStyle => new()
        {
            Visible = Contours.Active,
            Labels = ContourLabels.Active,
            Interval = ContourInterval.CurrentValue,
            Thickness = ContourThickness.CurrentValue,
            LabelSpacing = ContourLabelSpacing.CurrentValue,
            LabelSize = ContourLabelSize.CurrentValue,
            ColorArgb = ContourColor.Color.ToArgb()
        };

        public void ReadContours(TerrainContourStyle style)
        {
            // The validated copy is what gets applied, not the raw input.
            style = style.Validated();
            Contours.Active = style.Visible;
            ContourLabels.Active = style.Labels;
            ContourInterval.CurrentValue = style.Interval;
            ContourThickness.CurrentValue = style.Thickness;
            ContourLabelSpacing.CurrentValue = style.LabelSpacing;
            ContourLabelSize.CurrentValue = style.LabelSize;
            // The colour goes through its packed ARGB integer, mirroring ToArgb in ContourStyle.
            ContourColor.Color = Color.FromArgb(style.ColorArgb);
        }
        
        // Appearance: Analysis
        public BooleanBinding Analysis { get; } = new BooleanBinding(); 

        /// <summary>
        /// The gradient argument must not be null, because its FixedStepped is set below. A null
        /// slope gradient is replaced with the default terrain slope gradient.
        /// </summary>
        public TerrainState(Guid meshId, string name, IModifierStack stack, GradientBinding gradient, GradientBinding slopeGradient = null)
        {
            MeshId = meshId;
            // A blank name becomes "Terrain " plus the first four hex digits of the id; for
            // example, an id starting 3f2a9c gives "Terrain 3f2a".
            Name = string.IsNullOrWhiteSpace(name) ? "Terrain " + meshId.ToString().Substring(0, 4) : name;
            Stack = stack ?? throw new ArgumentNullException(nameof(stack));
            AppearanceGradient = gradient;
            SlopeGradient = slopeGradient ?? GradientDefaults.CreateTerrainSlope();
            // These lines override whatever stepping the passed gradients had: the appearance
            // gradient is continuous and the slope gradient is stepped.
            AppearanceGradient.FixedStepped = false;
            SlopeGradient.FixedStepped = true;
        }
    }
}
