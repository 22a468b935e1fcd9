// Stand-in for Rhino's document object event arguments (RhinoCommon Rhino.DocObjects, Rhino.DocObjects.Tables).
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject) { Document = doc; OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoDoc Document { get; }
        public Guid ObjectId => NewRhinoObject?.Id ?? OldRhinoObject?.Id ?? Guid.Empty;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }
    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects, bool selected) { Document = doc; RhinoObjects = objects; Selected = selected; }
        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
        public bool Selected { get; }
    }
    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        { Document = doc; RhinoObject = o; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform xform, bool copies) { Objects = objects; Transform = xform; ObjectsWillBeCopied = copies; }
        public RhinoObject[] Objects { get; }
        public Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
        /// <summary>
        /// Grips is always an empty array in this stub, even when grips are being moved; in Rhino
        /// it lists the grip objects being transformed.
        /// </summary>
        public GripObject[] Grips => Array.Empty<GripObject>();
        public int ObjectCount => Objects.Length;
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }
    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState)
        { Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = newState; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }
}
