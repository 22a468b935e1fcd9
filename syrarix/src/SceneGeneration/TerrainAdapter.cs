/*
 * Connects the landscape panels to terrain state held by SyrarixData.SceneElementManager and to
 * the shared sculpt tool. Sculpt members pass straight through to SyrarixData.SculptTool, mesh
 * members look up registered terrain elements and mostly redraw the active Rhino document after a
 * change, and pick buttons run Rhino script commands that do the picking. Changing SelectedMeshId
 * stops a stroke on another terrain and rebuilds the road editing context. That context lazily
 * creates one RoadIntersectionTool and keeps the modifier, curve and intersection selection
 * consistent with the chosen terrain. Dispose tears down that tool, drops road selection
 * subscribers and unhooks the adapter from SyrarixData.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.GIS;
using syrarix.Utils;
using Unit = syrarix.Data.Unit;

namespace syrarix.SceneGeneration;

/// <summary>
/// Bridge between the landscape editing panels and the Rhino-owned terrain state.
/// It mirrors panel changes back into <see cref="SceneElementManager"/>, forwards
/// sculpting to the shared sculpt tool, runs the pick commands and keeps the road
/// editing selection.
/// </summary>
public class TerrainAdapter : ITerrainAdapter, ISculptTool, IRoadEditingAdapter, IDisposable
{
    /// <summary>
    /// Terrain whose panel context is active; an id that is not a registered terrain makes
    /// RefreshRoadEditingContext unbind the road tool and clear road selection.
    /// </summary>
    private Guid _selectedMeshId;
    /// <summary>
    /// Created on the first RefreshRoadEditingContext that finds a registered terrain, then rebound
    /// with SetTerrain; Dispose disposes and nulls it, so every use is null-conditional.
    /// </summary>
    private RoadIntersectionTool? _roads;
    /// <summary>
    /// Set only by Dispose; road selection methods and RefreshRoadEditingContext return early once
    /// it is true.
    /// </summary>
    private bool _disposed;

    #region ISculptTool forwarding

    public event EventHandler? UIRefreshRequested;
    /// <summary>
    /// Raised only by SetActiveInput, and only for the currently selected terrain, with the mesh
    /// data state object as the argument.
    /// </summary>
    public event EventHandler<object?>? ActiveInputChanged;

    /// <summary>
    /// Opaque slots typed as object; this class only stores them and never reads them.
    /// </summary>
    public object? PendingCutModifier { get; set; }
    public object? PendingStructureModifier { get; set; }
    public object? PendingLandCoverModifier { get; set; }

    public object? PendingCorridorModifier { get; set; }

    public Guid SelectedMeshId
    {
        get => _selectedMeshId;
        set
        {
            // Switching panel context to a different mesh while a brush is
            // active would leave the tool painting on the new mesh with old
            // brush settings. Stop the stroke on switch.
            if (_selectedMeshId != value)
            {
                // InitializedSculptTool may be null, leaving nothing to stop; a stroke already
                // running on the newly selected terrain is kept.
                var sculpt = SyrarixData.InitializedSculptTool;
                if (sculpt?.ActiveModifier is not null && sculpt.TerrainId != value)
                {
                    sculpt.StopSculpt();
                }
            }
            // The field is stored before the refresh because RefreshRoadEditingContext reads
            // SelectedMeshId; the refresh also runs when the id is unchanged, which re-syncs road
            // selection.
            _selectedMeshId = value;
            RefreshRoadEditingContext();
        }
    }

    /// <summary>
    /// Brush, ActiveModifier and Status read the shared SyrarixData.SculptTool on every access, so
    /// all adapters see the same sculpt state.
    /// </summary>
    public SculptBrushSettings Brush => SyrarixData.SculptTool.Brush;
    public object? ActiveModifier => SyrarixData.SculptTool.ActiveModifier;
    public string Status => SyrarixData.SculptTool.Status;

    /// <summary>
    /// Handlers are attached directly to the shared tool's event, so they must be removed through
    /// this accessor to detach.
    /// </summary>
    public event EventHandler? Changed
    {
        add => SyrarixData.SculptTool.Changed += value;
        remove => SyrarixData.SculptTool.Changed -= value;
    }

    public void StartSculpt(Guid terrainId, object modifier)
        => SyrarixData.SculptTool.StartSculpt(terrainId, modifier);

    public void StopSculpt() => SyrarixData.SculptTool.StopSculpt();
    public void ShowBrushControls() => SyrarixData.SculptTool.ShowBrushControls();

    public void UndoSculptStroke()
        => SyrarixData.SculptTool.UndoSculptStroke();

    /// <summary>
    /// The terrain is created by the Rhino command, not here.
    /// </summary>
    public void TriggerAddTerrainCommand()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixAddTerrain");
    }

    #endregion

    #region Mesh Management

    /// <summary>
    /// Returns one name per registered id, in the same order as GetMeshIds, with an empty string
    /// when the object has no name or is not in the active document, so both lists can be paired by
    /// index.
    /// </summary>
    public List<string> GetMeshNames()
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return new();
        var doc = RhinoDoc.ActiveDoc;
        var names = new List<string>();
        foreach (var id in mgr.RegisteredElementIds)
        {
            var name = doc?.Objects.FindId(id)?.Name;
            names.Add(name ?? string.Empty);
        }
        return names;
    }

    /// <summary>
    /// Returns a copy, so callers can keep the list while registrations change.
    /// </summary>
    public List<Guid> GetMeshIds()
    {
        var mgr = SyrarixData.SceneElementManager;
        return mgr is null ? new() : new List<Guid>(mgr.RegisteredElementIds);
    }

    /// <summary>
    /// Count covers every selected object, while Ids holds registered terrains that are selected
    /// directly or host a selected road curve. Example: selecting terrain A, a road curve tracked
    /// by A and an unrelated box gives Count 3 and Ids [A].
    /// </summary>
    public (int Count, Guid[] Ids) GetSelectionState()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return (0, Array.Empty<Guid>());

        // Lights and grips are excluded from the selection.
        var selected = doc.Objects.GetSelectedObjects(false, false);
        var matchedIds = new List<Guid>();
        int total = 0;
        var mgr = SyrarixData.SceneElementManager;

        foreach (var ro in selected)
        {
            total++;

            // Direct hit: this object IS a registered terrain.
            if (mgr is not null && mgr.IsRegistered(ro.Id))
            {
                matchedIds.Add(ro.Id);
                continue;
            }

            // Hosted road curve: this object is tracked by a terrain's corridor
            // modifier. Surface the host terrain so the panel can show that
            // the picked geometry counts.
            if (mgr is not null)
            {
                // Scans the terrains until one tracks the object as a CorridorModifier; other
                // tracked modifier types do not count.
                foreach (var tid in mgr.RegisteredElementIds)
                {
                    var te = mgr.GetElement<TerrainElement>(tid);
                    var tracked = te?.GetTrackedModifier(ro.Id);
                    if (tracked is CorridorModifier)
                    {
                        // Keeps a terrain listed once when several of its road curves are
                        // selected.
                        if (!matchedIds.Contains(tid))
                            matchedIds.Add(tid);
                        break;
                    }
                }
            }
        }

        return (total, matchedIds.ToArray());
    }

    /// <summary>Raises UIRefreshRequested so panels re-poll their state.</summary>
    public void TriggerRefresh()
    {
        UIRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Registers an existing Rhino object as a terrain. A Mesh is used as it is; otherwise the
    /// object's render meshes are appended into one mesh. Objects with neither are rejected with a
    /// command-line message.
    /// </summary>
    public void AddSpecificMesh(Guid meshId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        var mgr = SyrarixData.SceneElementManager;

        // Take the object's mesh, or combine its render meshes, as the
        // modifier-stack input.
        var rhinoObj = new ObjRef(doc, meshId).Object();
        // ObjRef resolves to null for ids missing from the document, which ends the call without
        // registering.
        if (rhinoObj is null) return;

        Mesh? sourceMesh = rhinoObj.Geometry as Mesh;
        if (sourceMesh is null)
        {
            // Brep / extrusion / object with a render mesh: combine all parts.
            var meshes = rhinoObj.GetMeshes(MeshType.Render);
            if (meshes is { Length: > 0 })
            {
                sourceMesh = new Mesh();
                foreach (var m in meshes) sourceMesh.Append(m);
            }
        }
        if (sourceMesh is null)
        {
            RhinoApp.WriteLine("Syrarix: Selected object must be a Mesh or have a valid render mesh.");
            return;
        }

        // An id that is already registered returns here, leaving its element and input untouched.
        if (mgr.IsRegistered(meshId)) return;
        var element = mgr.RegisterElement<TerrainElement>(meshId);
        // Seed the element's input mesh, refresh the panels and publish the
        // generated terrain mesh.
        element.LastInput = new MeshDataState(sourceMesh.ToCoreMesh());
        TriggerRefresh();

        // GenerateMesh may return null; then nothing is published, but the registration and
        // LastInput stay in place.
        var generated = element.GenerateMesh();
        if (generated is not null)
            mgr.PublishTerrainMesh(element, generated);
    }

    /// <summary>
    /// Unregisters even without an active document; only the redraw needs one.
    /// </summary>
    public void RemoveMesh(Guid meshId)
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return;
        mgr.UnregisterElement(meshId);

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        doc.RedrawFast();
    }

    /// <summary>
    /// Accepted only for ids that exist in the document and are registered terrains. Setting
    /// SelectedMeshId first stops a stroke on another terrain and refreshes the road context before
    /// the Rhino selection changes.
    /// </summary>
    public void SelectSpecificMesh(Guid meshId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        if (doc.Objects.FindId(meshId) is null) return;
        if (SyrarixData.SceneElementManager?.GetElement<TerrainElement>(meshId) is null) return;

        SelectedMeshId = meshId;

        // Unselecting first makes the terrain the only selected object.
        doc.Objects.UnselectAll();
        doc.Objects.Select(meshId, true, true);
        TriggerRefresh();
        doc.Views.Redraw();
    }

    public void ZoomExtentsMesh(Guid meshId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        var obj = doc.Objects.FindId(meshId);
        if (obj is null) return;

        var bbox = obj.Geometry.GetBoundingBox(true);
        // An invalid box, as from empty geometry, leaves the view unchanged.
        if (bbox.IsValid)
        {
            doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bbox);
            doc.Views.Redraw();
        }
    }

    public void SetMeshVisibility(Guid meshId, bool visible)
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return;
        mgr.SetTerrainVisibility(meshId, visible);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    public void SetMeshWireframe(Guid meshId, bool visible)
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return;
        mgr.SetTerrainWireframe(meshId, visible);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Unlike the visibility and wireframe setters, this setter and the two below still redraw when
    /// no scene element manager exists.
    /// </summary>
    public void SetMeshWireframeColor(Guid meshId, int colorArgb)
    {
        SyrarixData.SceneElementManager?.SetTerrainWireframeColor(meshId, colorArgb);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    public void SetMeshDisplayMode(Guid meshId, TerrainDisplayMode mode)
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return;
        mgr.SetTerrainDisplayMode(meshId, mode);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    public void SetMeshAnalysisMode(Guid meshId, TerrainAnalysisMode mode)
    {
        SyrarixData.SceneElementManager?.SetTerrainAnalysisMode(meshId, mode);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    public void SetMeshContours(Guid meshId, TerrainContourStyle style)
    {
        SyrarixData.SceneElementManager?.SetTerrainContours(meshId, style);
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    #endregion

    #region Modifier Command Forwarding

    /// <summary>
    /// Pick commands run as Rhino scripts with focus on Rhino; the picked geometry is handled by
    /// those commands.
    /// </summary>
    public void PickCutCurve()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixPickCutCurve");
    }

    public void PickSlopeCutCurve()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixPickSlopeCutCurve");
    }

    /// <summary>Stops tracking the cut curve in the scene element manager.</summary>
    public void CleanUpCutModifier(Guid modifierId)
    {
        // Empty ids are ignored before reaching the manager.
        if (modifierId == Guid.Empty) return;
        SyrarixData.SceneElementManager?.UntrackCurve(modifierId);
    }

    public void PickStructureMesh()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixPickTerrainStructure");
    }

    public void CleanUpStructureModifier(Guid structureId)
    {
        if (structureId == Guid.Empty) return;
        SyrarixData.SceneElementManager?.UntrackStructure(structureId);
    }

    /// <summary>
    /// A null list returns before the current selection is cleared, while an empty list clears the
    /// selection and redraws.
    /// </summary>
    public void SelectObjects(IReadOnlyList<Guid> objectIds)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null || objectIds is null) return;

        doc.Objects.UnselectAll();
        foreach (var id in objectIds)
            doc.Objects.Select(id, true, true);
        doc.Views.Redraw();
    }

    public void PickLandCoverCurves()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixPickLandCoverCurves");
    }

    /// <summary>Stops tracking each of the given curves in the scene element manager.</summary>
    public void CleanUpLandCoverCurves(IReadOnlyList<Guid> curveIds)
    {
        // Empty entries are skipped; a missing manager makes the loop a no-op rather than ending
        // the call early.
        if (curveIds is null) return;
        var mgr = SyrarixData.SceneElementManager;
        foreach (var id in curveIds)
            if (id != Guid.Empty) mgr?.UntrackCurve(id);
    }

    public void PickRoadCurves()
    {
        ExtensionMethods.RunScriptWithRhinoFocus("_syrarixPickRoadCurves");
    }

    public void CleanUpRoadCurves(IReadOnlyList<Guid> curveIds)
    {
        if (curveIds is null) return;
        var mgr = SyrarixData.SceneElementManager;
        foreach (var id in curveIds)
            if (id != Guid.Empty) mgr?.UntrackCurve(id);
    }

    /// <summary>
    /// Returns the modifier stack and last input mesh state for a terrain, or
    /// null if the id is not registered.
    /// </summary>
    public (object, object)? GetStackForMesh(Guid meshId)
    {
        var element = SyrarixData.SceneElementManager?.GetElement<TerrainElement>(meshId);
        // Null means the id is not a registered terrain or no scene element manager exists.
        return element is null ? null : (element.Stack, element.LastInput);
    }

    /// <summary>Returns the terrain definition data, or null if the id is not registered.</summary>
    public TerrainDefinitionData? GetTerrainStateData(Guid meshId)
    {
        var element = SyrarixData.SceneElementManager?.GetElement<TerrainElement>(meshId);
        return element?.Definition;
    }

    public void SetActiveInput(Guid meshId, object? meshDataState)
    {
        // Input updates for terrains other than the selected one are dropped, so panels only
        // follow the mesh they show.
        if (meshId == SelectedMeshId)
        {
            ActiveInputChanged?.Invoke(this, meshDataState);
        }
    }

    #endregion
    #region IRoadEditingAdapter

    /// <summary>
    /// Uses the active document's model units, falling back to UnitSystem.None when no document is
    /// open.
    /// </summary>
    public Unit RoadLengthUnit =>
        ExtensionMethods.UnitSystemConverter(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.None);

    public event EventHandler? RoadSelectionChanged;

    public Guid SelectedRoadModifierId { get; private set; }

    public Guid SelectedRoadCurveId { get; private set; }

    public ulong? SelectedIntersectionId { get; private set; }

    /// <summary>
    /// Starts true; hiding also cancels the road tool's preview.
    /// </summary>
    internal bool RoadEditingVisible { get; private set; } = true;

    internal void SetRoadEditingVisible(bool visible)
    {
        RoadEditingVisible = visible;
        if (!visible)
            _roads?.CancelPreview();
        // Both showing and hiding invalidate the tool and redraw.
        _roads?.Invalidate();
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// Rebinds the road tool to the selected terrain. Without a registered element, the tool is
    /// unbound and the selection cleared. Otherwise a selection whose modifier is not in this
    /// terrain's stack is cleared, and if no intersection is selected, the first selected Rhino
    /// object becomes the road selection when the terrain tracks it as a corridor curve.
    /// </summary>
    private void RefreshRoadEditingContext()
    {
        if (_disposed) return;

        var mgr = SyrarixData.SceneElementManager;
        var element = mgr?.GetElement<TerrainElement>(SelectedMeshId);
        if (element is null)
        {
            _roads?.SetTerrain(null);
            ClearRoadSelection();
            return;
        }

        _roads ??= new RoadIntersectionTool(this);
        _roads.SetTerrain(element);
        // Example: a selected modifier that belongs to the previously selected terrain fails this
        // check, so the selection is cleared.
        if (!element.Stack.OfType<CorridorModifier>().Any(m => m.Id == SelectedRoadModifierId)) ClearRoadSelection();

        // Only the first selected object is considered; others never drive road selection here.
        var selectedCurve = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false).FirstOrDefault();
        if (!SelectedIntersectionId.HasValue && selectedCurve is not null
            && element.GetTrackedModifier(selectedCurve.Id) is CorridorModifier selectedModifier)
        {
            SynchronizeRoadSelection(selectedModifier.Id, selectedCurve.Id);
        }
    }

    internal CorridorModifier? FindRoadModifier(Guid id)
    {
        var mgr = SyrarixData.SceneElementManager;
        if (mgr is null) return null;

        var element = mgr.GetElement<TerrainElement>(SelectedMeshId);
        // Only the selected terrain's stack is searched, so modifier ids from other terrains
        // resolve to null.
        return element?.Stack.OfType<CorridorModifier>().FirstOrDefault(m => m.Id == id);
    }

    public void SelectRoad(Guid modifierId, Guid curveId)
    {
        if (_disposed) return;
        // Curves the modifier does not own are ignored.
        if (FindRoadModifier(modifierId)?.GetCurve(curveId) is null) return;
        // Panel selection is updated before the Rhino selection, so RoadSelectionChanged fires
        // first.
        SynchronizeRoadSelection(modifierId, curveId);
        SelectObjects([curveId]);
    }

    internal void SynchronizeRoadSelection(Guid modifierId, Guid curveId)
    {
        // Nothing is raised when the same modifier and curve are already selected with no
        // intersection; choosing a road always clears the intersection.
        if (_disposed
            || (SelectedRoadModifierId == modifierId && SelectedRoadCurveId == curveId
                && SelectedIntersectionId is null)) return;

        SelectedRoadModifierId = modifierId;
        SelectedRoadCurveId = curveId;
        SelectedIntersectionId = null;
        RoadSelectionChanged?.Invoke(this, EventArgs.Empty);
        _roads?.Invalidate();
    }

    public void SelectIntersection(Guid modifierId, ulong intersectionId)
    {
        var modifier = FindRoadModifier(modifierId);
        if (_disposed || modifier is null) return;
        // RefreshIntersections is called to check the id against the modifier's current
        // intersections; unknown ids change nothing.
        if (!modifier.RefreshIntersections().Any(j => j.Id == intersectionId)) return;

        SelectedRoadModifierId = modifierId;
        // An intersection selection keeps the modifier id but clears the curve id.
        SelectedRoadCurveId = Guid.Empty;
        SelectedIntersectionId = intersectionId;
        RoadSelectionChanged?.Invoke(this, EventArgs.Empty);
        _roads?.Invalidate();
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public void ClearRoadSelection()
    {
        // Only the modifier and intersection ids are checked, so a curve id alone does not raise
        // the event; the tool is invalidated even when nothing changed.
        bool wasSelected = SelectedRoadModifierId != Guid.Empty
            || SelectedIntersectionId.HasValue;
        SelectedRoadModifierId = SelectedRoadCurveId = Guid.Empty;
        SelectedIntersectionId = null;
        if (wasSelected)
            RoadSelectionChanged?.Invoke(this, EventArgs.Empty);
        _roads?.Invalidate();
    }

    public void RoadParametersChanged(Guid modifierId, Guid curveId)
    {
        if (_disposed) return;
        // The curve state is written back with RoadCurveAttributes.Write only when the modifier
        // owns the curve; the tool is invalidated either way.
        var curve = FindRoadModifier(modifierId)?.GetCurve(curveId);
        if (curve is not null)
            RoadCurveAttributes.Write(RhinoDoc.ActiveDoc, curveId, curve);
        _roads?.Invalidate();
    }

    #endregion

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        _roads?.Dispose();
        _roads = null;
        // Drop every RoadSelectionChanged subscriber so panels aren't kept
        // alive by a disposed adapter.
        RoadSelectionChanged = null;
        // If SyrarixData still points at us, clear it; an adapter that has
        // already replaced this one is left in place.
        if (SyrarixData.TerrainAdapter == this)
        {
            SyrarixData.TerrainAdapter = null;
        }
    }
}
