using System;
using System.Text.Json.Serialization;
using syrarix.Data;

namespace syrarix.Core.ModifierStack.Geometry
{
    /// <summary>
    /// Modifier that cuts a polyline hole into a mesh.
    /// </summary>
    public class CutHoleModifier : ModifierBase
    {
        /// <summary>
        /// Flat x,y pairs. HasPolyline needs at least three points, which is six floats.
        /// </summary>
        public float[] PolylineXY { get; set; }

        public BooleanBinding KeepInterior { get; set; }

        public Guid CurveObjectId { get; set; } = Guid.Empty;

        /// <summary>
        /// Derived from PolylineXY, so it is excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasPolyline => PolylineXY != null && PolylineXY.Length >= 6;

        public CutHoleModifier()
        {
            Name = "Cut Hole";
            KeepInterior = new BooleanBinding { Active = false };

            // Mark dirty when selection config changes
            KeepInterior.PropertyChanged += (s, e) => MarkDirty();
        }

        /// <summary>
        /// Sets the target polyline.
        /// </summary>
        public void SetPolyline(float[] xy)
        {
            // The array is stored by reference. Changing it afterwards will not mark the modifier
            // dirty.
            PolylineXY = xy;
            MarkDirty();
        }

        /// <summary>
        /// Clears the target polyline.
        /// </summary>
        public void ClearPolyline()
        {
            CurveObjectId = Guid.Empty;
            PolylineXY = null;
            MarkDirty();
        }

        /// <summary>
        /// Sets the polyline and its source object ID.
        /// </summary>
        public void SetPolyline(float[] xy, Guid curveId)
        {
            CurveObjectId = curveId;
            PolylineXY = xy;
            MarkDirty();
        }

        protected override IStackDataState OnExecute(IStackDataState input)
        {
            if (input is not MeshDataState meshState)
            {
                return input;
            }

            if (!HasPolyline)
            {
                return input;
            }

            // The CutMesh call receives the input mesh itself. A non-null result is wrapped in a
            // new state, while a null result returns a duplicate so the output never shares the
            // input mesh.
            var result = meshState.CoreMesh.CutMesh(PolylineXY, KeepInterior.Active);
            if (result == null)
            {
                // Fallback to a copy of the unchanged CoreMesh on failure
                return meshState.Clone();
            }

            return new MeshDataState(result);
        }
    }
}
