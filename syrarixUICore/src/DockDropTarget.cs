using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Describes what kind of drop a hover screen-point would produce.
/// </summary>
public readonly struct DockDropTarget
{
	/// <summary>The kind of operation this target would perform on drop.</summary>
	public DockDropKind Kind { get; init; }
	/// <summary>Outermost edge the panel would dock to (Left/Right/Top/Bottom).</summary>
	public PlaceholderDock Edge { get; init; }
	/// <summary>Target host for <see cref="DockDropKind.MergeAreas"/>; null otherwise.</summary>
	public DockHostPanel MergeHost { get; init; }
	/// <summary>Split direction for <see cref="DockDropKind.MergeAreas"/>.</summary>
	public SplitOrientation MergeOrientation { get; init; }
	/// <summary>Insertion index inside the host's children list (<see cref="DockDropKind.MergeAreas"/>).</summary>
	public int InsertIndex { get; init; }
	/// <summary>Which dock surface (HUD overlay or Main content) this target resolves against.</summary>
	public DockDropSurface Surface { get; init; }

	/// <summary>
	/// Null object for "no drop"; the other properties keep their defaults.
	/// </summary>
	public static DockDropTarget None => new() { Kind = DockDropKind.None };
	/// <summary>
	/// EdgeStack targets resolve against the HUD overlay surface, and MainEdgeStack against the
	/// Main content surface.
	/// </summary>
	public static DockDropTarget EdgeStack(PlaceholderDock edge) => new() { Kind = DockDropKind.EdgeStack, Edge = edge, Surface = DockDropSurface.Hud };
	public static DockDropTarget MainEdgeStack(PlaceholderDock edge) => new() { Kind = DockDropKind.EdgeStack, Edge = edge, Surface = DockDropSurface.Main };

	/// <summary>
	/// Edge is copied from the host, so a merge target also reports which outer edge it belongs to.
	/// </summary>
	public static DockDropTarget Merge(DockHostPanel host, SplitOrientation orientation, int insertIndex)
		=> new()
		{
			Kind = DockDropKind.MergeAreas,
			MergeHost = host,
			MergeOrientation = orientation,
			InsertIndex = insertIndex,
			Edge = host.Edge,
			Surface = DockDropSurface.Hud
		};

	public static DockDropTarget MainMerge(DockHostPanel host, SplitOrientation orientation, int insertIndex)
		=> new()
		{
			Kind = DockDropKind.MergeAreas,
			MergeHost = host,
			MergeOrientation = orientation,
			InsertIndex = insertIndex,
			Edge = host.Edge,
			Surface = DockDropSurface.Main
		};
}
