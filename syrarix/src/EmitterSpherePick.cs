using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace syrarix
{
    /// <summary>
    /// Result of picking an emitter sphere grip: its kind, anchor point and axis.
    /// </summary>
    internal readonly struct EmitterSpherePick
    {
        /// <summary>
        /// Immutable value carrying the grip kind with its anchor point and axis.
        /// </summary>
        public EmitterSpherePick(EmitterSphereGripKind kind, Point3d anchor, Vector3d axis)
        {
            Kind = kind;
            Anchor = anchor;
            Axis = axis;
        }

        public EmitterSphereGripKind Kind { get; }
        public Point3d Anchor { get; }
        public Vector3d Axis { get; }
    }
}
