namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Persistence provider contract for associative modifier stacks.
    /// Modules must implement this to manage their complete serialization state.
    /// </summary>
    public interface IModifierStack
    {
        /// <summary>
        /// The whole stack state travels as one JSON string; RestoreStack must accept the output of
        /// SerializeStack.
        /// </summary>
        string SerializeStack();
        void RestoreStack(string json);
    }
}
