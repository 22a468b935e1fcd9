using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Describes the async lifecycle of an analysis module.
/// </summary>
public interface IAnalysisModuleLifecycle
{
    /// <summary>
    /// Deactivates this analysis module.
    /// </summary>
    Task DeactivateAsync();

    /// <summary>
    /// Prepares the activation of this module with the given task.
    /// </summary>
    void PrepareActivation(Task ready);

    /// <summary>
    /// Gets the activation version of this module.
    /// </summary>
    int ActivationVersion { get; }
}
