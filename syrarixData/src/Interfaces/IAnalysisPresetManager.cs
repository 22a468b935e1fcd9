using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Manages named analysis presets.
/// </summary>
public interface IAnalysisPresetManager
{
    /// <summary>
    /// Returns list of saved preset names.
    /// </summary>
    IReadOnlyList<string> GetPresetNames(string scope);

    /// <summary>
    /// Occurs when the presets change.
    /// </summary>
    event EventHandler<string>? PresetsChanged;

    /// <summary>
    /// Saves the current settings as a preset for the given scope.
    /// </summary>
    void SaveCurrentSettingsAsPreset(string scope);

    /// <summary>
    /// Loads the named preset for the given scope.
    /// </summary>
    void LoadPreset(string scope, string presetName);
}
