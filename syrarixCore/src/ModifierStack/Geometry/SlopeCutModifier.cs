/*
 * Mesh modifier that cuts the incoming mesh along a stored XYZ polyline, using a slope angle from
 * 0 to 90 degrees and a keep-interior flag. Changes to either binding and each SetPolyline call
 * mark the modifier dirty. Assigning PolylineXYZ directly does not call MarkDirty.
 */
using syrarix.Data;
using System;

namespace syrarix.Core.ModifierStack.Geometry
{
    public class SlopeCutModifier : ModifierBase
    {
        public float[]? PolylineXYZ { get; set; }
        public NumericalBinding SlopeAngle { get; set; }
        public BooleanBinding KeepInterior { get; set; }

        /// <summary>
        /// The polyline is usable only with at least 9 floats, meaning three XYZ points.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasPolyline => PolylineXYZ != null && PolylineXYZ.Length >= 9;

        public Guid CurveObjectId { get; set; } = Guid.Empty;

        public SlopeCutModifier()
        {
            Name = "Slope Cut";
            SlopeAngle = new NumericalBinding
            {
                Name = "Slope",
                CurrentValue = 45.0,
                MinValue = 0.0,
                MaxValue = 90.0,
                Increment = 1.0,
                Unit = Unit.Degree
            };
            KeepInterior = new BooleanBinding { Active = false };

            SlopeAngle.PropertyChanged += (s, e) => MarkDirty();
            KeepInterior.PropertyChanged += (s, e) => MarkDirty();
        }

        public void SetPolyline(float[] xyz)
        {
            PolylineXYZ = xyz;
            MarkDirty();
        }

        public void SetPolyline(float[] xyz, Guid curveId)
        {
            CurveObjectId = curveId;
            PolylineXYZ = xyz;
            MarkDirty();
        }

        protected override IStackDataState OnExecute(IStackDataState input)
        {
            // Non-mesh states and missing polylines pass through as the same instance. A null cut
            // result returns a clone of the input instead.
            if (input is not MeshDataState state) return input;
            if (!HasPolyline) return input;

            var resultMesh = state.CoreMesh.CutMeshSloped(PolylineXYZ, (float)SlopeAngle.CurrentValue, KeepInterior.Active);
            if (resultMesh == null) return state.Clone();

            return new MeshDataState(resultMesh);
        }
    }
}
