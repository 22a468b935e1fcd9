/*
 * Duplicates the incoming mesh and remeshes the duplicate in place, using the edge length,
 * iteration count and crease angle bindings plus two fixed settings. Non-mesh input passes through
 * unchanged. Changes to any binding call MarkDirty so the cached result is recomputed.
 */
using System.Text.Json.Serialization;
using syrarix.Data;

namespace syrarix.Core.ModifierStack.Geometry
{
    /// <summary>
    /// Modifier that performs incremental isotropic remeshing on a mesh.
    /// </summary>
    public class RemeshModifier : ModifierBase
    {
        /// <summary>
        /// Target edge length.
        /// </summary>
        public NumericalBinding TargetEdgeLength { get; set; }

        /// <summary>
        /// Number of smoothing iterations.
        /// </summary>
        public NumericalBinding Iterations { get; set; }

        /// <summary>
        /// Crease angle threshold in degrees.
        /// </summary>
        public NumericalBinding CreaseAngle { get; set; }

        /// <summary>
        /// Private constants, passed unchanged to every Remesh call. They are not exposed as
        /// bindings and not serialized.
        /// </summary>
        private const float SmoothingWeight = 1.0f;
        private const bool PreserveBoundary = true;

        public RemeshModifier()
        {
            Name = "Remesh";
            TargetEdgeLength = new NumericalBinding
            {
                Name = "Edge length",
                CurrentValue = 1.0,
                MinValue = 0.1,
                MaxValue = 10.0,
                Increment = 0.01,
                Unit = Unit.Meter
            };

            Iterations = new NumericalBinding
            {
                Name = "Iterations",
                CurrentValue = 3.0,
                MinValue = 1.0,
                MaxValue = 10.0,
                Increment = 1.0
            };

            CreaseAngle = new NumericalBinding
            {
                Name = "Angle",
                CurrentValue = 45.0,
                MinValue = 0.0,
                MaxValue = 180.0,
                Increment = 1.0,
                Unit = Unit.Degree
            };

            TargetEdgeLength.PropertyChanged += (s, e) => MarkDirty();
            Iterations.PropertyChanged += (s, e) => MarkDirty();
            CreaseAngle.PropertyChanged += (s, e) => MarkDirty();
        }

        protected override IStackDataState OnExecute(IStackDataState input)
        {
            if (input is not MeshDataState meshState)
            {
                return input;
            }

            // The input may be an upstream modifier's cached result, so editing it in place would
            // also change that cache. The clone also gives the output a new DataSignature.
            var clone = (MeshDataState)meshState.Clone();
            // Iterations is truncated to an int, so for example 3.9 gives 3 passes.
            clone.CoreMesh.Remesh(
                (float)TargetEdgeLength.CurrentValue,
                (int)Iterations.CurrentValue,
                SmoothingWeight,
                PreserveBoundary,
                (float)CreaseAngle.CurrentValue);

            return clone;
        }
    }
}
