/*
 * Exposes nine display-related bindings from the global settings under shorter names. They are
 * read once in the constructor and have no setters, so the adapter holds no other state.
 */
using syrarix.Data.Interfaces;

namespace syrarix.Core.AI;

/// <summary>
/// Provides access to display settings via IGlobalSettings.
/// </summary>
public sealed class DisplaySettingsAdapter
{
  public syrarix.Data.BooleanBinding Map { get; }
  public syrarix.Data.NumericalBinding MapOpacity { get; }
  public syrarix.Data.BooleanBinding InspectResults { get; }
  public syrarix.Data.BooleanBinding InspectGeometry { get; }
  public syrarix.Data.BooleanBinding GridPoints { get; }
  public syrarix.Data.BooleanBinding Statistics { get; }
  public syrarix.Data.BooleanBinding ExpertMode { get; }
  public syrarix.Data.BooleanBinding SyrarixView { get; }
  public syrarix.Data.BooleanBinding MapPan { get; }

  /// <summary>
  /// Several names differ from their sources: Map reads DisplayViewportMap, InspectResults reads
  /// DisplayValueLabel, and GridPoints reads DisplayPointCloud.
  /// </summary>
  public DisplaySettingsAdapter(IGlobalSettings settings)
  {
    Map = settings.DisplayViewportMap;
    MapOpacity = settings.MapOpacity;
    InspectResults = settings.DisplayValueLabel;
    InspectGeometry = settings.InspectGeometry;
    GridPoints = settings.DisplayPointCloud;
    Statistics = settings.DisplayStatistics;
    ExpertMode = settings.ExpertMode;
    SyrarixView = settings.DisplaySyrarixView;
    MapPan = settings.MapPanEnabled;
  }
}
