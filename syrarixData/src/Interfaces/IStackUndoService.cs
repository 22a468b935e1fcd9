namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Abstraction encapsulating undo state mechanics and serialization tracking.
    /// </summary>
    public interface IStackUndoService
    {
        /// <summary>
        /// Attach a stack first, so that RecordUndo has something to snapshot.
        /// </summary>
        void Attach(IModifierStack stack);
        void RecordUndo(string description);
        /// <summary>
        /// Pass stateJson to record a snapshot you already hold; the one-argument overload leaves
        /// the capture to the service.
        /// </summary>
        void RecordUndo(string description, string? stateJson);
    }
}
