using System.ComponentModel;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Contract for analyses that expose a per-document library of past runs.
    /// Headless — pairs with an analysis-specific legend/list control on the
    /// view side.
    /// </summary>
    public interface IRecordingLibraryCapable
    {
        /// <summary>
        /// BindingList raises list-change events so a bound legend refreshes by itself.
        /// </summary>
        BindingList<SimulationRecordingEntry> Recordings { get; }
        /// <summary>
        /// Reloads the list for the document now active; call it when documents switch.
        /// </summary>
        void LoadRecordingsForActiveDocument();
        void ActivateRecording(SimulationRecordingEntry entry);
        void DeleteRecording(SimulationRecordingEntry entry);
    }
}
