/*
 * Declares the bridge between the terrain UI and the host. It lists, selects, shows and styles
 * meshes by Guid, starts pick loops for cut, structure, land cover and road inputs, and cleans up
 * after them. Pending modifiers are typed as object, so the contract carries them without naming
 * their types; GetStackForMesh likewise returns an untyped pair, or null. Two events tell the UI
 * to refresh and to follow changes of the active input.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces
{
    public interface ITerrainAdapter
    {
        event EventHandler? UIRefreshRequested;
        event EventHandler<object?>? ActiveInputChanged;

        /// <summary>
        /// There are four nullable, settable pending slots, one per pick kind.
        /// </summary>
        object? PendingCutModifier { get; set; }
        object? PendingStructureModifier { get; set; }
        object? PendingLandCoverModifier { get; set; }
        object? PendingCorridorModifier { get; set; }
        Guid SelectedMeshId { get; set; }

        void TriggerAddTerrainCommand();
        List<string> GetMeshNames();
        List<Guid> GetMeshIds();
        (int Count, Guid[] Ids) GetSelectionState();

        void TriggerRefresh();
        void AddSpecificMesh(Guid meshId);
        void RemoveMesh(Guid meshId);
        void SelectSpecificMesh(Guid meshId);
        void ZoomExtentsMesh(Guid meshId);
        void SetMeshVisibility(Guid meshId, bool visible);
        void SetMeshWireframe(Guid meshId, bool visible);
        /// <summary>
        /// The color is passed as a packed ARGB int.
        /// </summary>
        void SetMeshWireframeColor(Guid meshId, int colorArgb);
        void SetMeshDisplayMode(Guid meshId, TerrainDisplayMode mode);
        void SetMeshAnalysisMode(Guid meshId, TerrainAnalysisMode mode);
        void SetMeshContours(Guid meshId, TerrainContourStyle style);
        void SelectObjects(IReadOnlyList<Guid> objectIds);

        void PickCutCurve();
        void PickSlopeCutCurve();
        void CleanUpCutModifier(Guid modifierId);

        void PickStructureMesh();
        void CleanUpStructureModifier(Guid structureId);

        void PickLandCoverCurves();
        void CleanUpLandCoverCurves(IReadOnlyList<Guid> curveIds);

        /// <summary>Enter the viewport pick loop for road curves.</summary>
        void PickRoadCurves();

        /// <summary>Reverse a previous PickRoadCurves for the curves in
        /// <paramref name="curveIds"/>.</summary>
        void CleanUpRoadCurves(IReadOnlyList<Guid> curveIds);

        (object, object)? GetStackForMesh(Guid meshId);
        TerrainDefinitionData GetTerrainStateData(Guid meshId);
        void SetActiveInput(Guid meshId, object? meshDataState);
    }
}
