namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Logging abstraction used by the modifier stack services.
    /// </summary>
    public interface IStackLogService
    {
        /// <summary>
        /// Messages are free text; this interface sets no levels.
        /// </summary>
        void Log(string message);
    }
}
