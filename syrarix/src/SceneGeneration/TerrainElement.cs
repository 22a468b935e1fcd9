/*
 * Keeps a terrain's modifier stack and display settings, marks Rhino objects as terrain, and reads
 * and writes the terrain to an archive. Evaluate runs the stack on LastInput and caches the output
 * in LastResult, and GenerateMesh takes the mesh from that output. TrackedCurves maps document
 * object ids to the modifiers that use them, so deleting a tracked object clears its reference
 * inside that modifier. Write and Read must store fields in the same order, and Read only reads
 * fields that exist at the archive's minor version.
 */
using System;
using System.Collections.Generic;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Runtime;
using Rhino.FileIO;
using syrarix.Core.ModifierStack;

namespace syrarix.SceneGeneration;

/// <summary>
/// 地形表示・編集要素
/// </summary>
public sealed class TerrainElement : SceneElement
{
    /// <summary>
    /// When this user string equals "1" the object counts as terrain, even if it has no
    /// TerrainUserData.
    /// </summary>
    private const string LegacyTerrainUserString = "syrarixTerrainData";
    private const int WireframeArchiveMinorVersion = 3;
    private const int DisplayModeArchiveMinorVersion = 4;

    public TerrainElement(Guid meshId) : base(meshId)
    {
        Stack = new syrarix.Core.ModifierStack.ModifierStack();
    }

    internal static bool IsTerrainObject(RhinoObject obj)
    {
        // The typed marker counts on either the attributes or the geometry. A null object reaches
        // the string comparison with null and returns false.
        if (FindUserData(obj?.Attributes?.UserData) != null || FindUserData(obj?.Geometry?.UserData) != null)
            return true;
        return string.Equals(obj?.Attributes?.GetUserString(LegacyTerrainUserString), "1", StringComparison.Ordinal);
    }

    internal static void AttachUserData(ObjectAttributes attributes)
    {
        if (attributes == null)
            return;
        // The string is set on every call, but the typed data is added only when none is present,
        // so repeated calls never add duplicates.
        attributes.SetUserString(LegacyTerrainUserString, "1");
        if (FindUserData(attributes.UserData) == null)
            attributes.UserData.Add(new TerrainUserData());
    }

    internal static void AttachUserData(RhinoObject obj)
    {
        if (obj == null)
            return;
        AttachUserData(obj.Attributes);
        // Without CommitChanges, the attribute edits stay on the object and never reach the
        // document.
        obj.CommitChanges();
    }

    private static TerrainUserData FindUserData(UserDataList userData)
    {
        if (userData == null)
            return null;
        // Enumerating user data whose document has been collected throws, and that case is treated
        // as not found. Otherwise the first TerrainUserData in the list is returned.
        try
        {
            foreach (var item in userData)
            {
                if (item is TerrainUserData typed)
                    return typed;
            }
        }
        catch (DocumentCollectedException)
        {
            return null;
        }
        return null;
    }

    public override string ElementType => "Terrain";

    public syrarix.Core.ModifierStack.ModifierStack Stack { get; }

    /// <summary>
    /// 前回処理の入力状態。
    /// </summary>
    public IStackDataState LastInput { get; set; } = null;

    public IStackDataState LastResult { get; private set; }

    public TerrainDefinitionData Definition { get; set; } = new() { IsVisible = true };

    /// <summary>
    /// Each id maps to one modifier. Tracking an id again replaces the earlier modifier.
    /// </summary>
    public Dictionary<Guid, IModifier> TrackedCurves { get; } = new();

    public override CoreMesh GenerateMesh()
    {
        var result = Evaluate();
        // A null result or a state that is not MeshDataState gives a null mesh.
        return (result as MeshDataState)?.CoreMesh;
    }

    #region Evaluate

    private readonly object _evaluationLock = new();

    public IStackDataState Evaluate()
    {
        // With no input the stack does not run, and LastResult keeps its previous value.
        if (LastInput == null)
            return null;

        // The lock makes concurrent calls run the stack one at a time, so LastResult always
        // belongs to a finished run.
        lock (_evaluationLock)
        {
            var result = this.Stack.Execute(LastInput);
            LastResult = result;
            return result;
        }
    }
    #endregion

    #region Tracking

    public override bool ContainsTrackedObject(Guid id) => TrackedCurves.ContainsKey(id);

    public override void OnTrackedObjectChanged(Guid id)
    {
    }

    public override void OnTrackedObjectDeleted(Guid id)
    {
        // An unknown id does nothing. The modifier stays in the stack and only loses its reference
        // to the deleted object.
        if (TrackedCurves.TryGetValue(id, out var modifier))
        {
            if (modifier is CutHoleModifier cutHoleCleanup)
            {
                // Both the polyline and the id are cleared, so the modifier no longer refers to
                // the deleted curve.
                cutHoleCleanup.SetPolyline(null);
                cutHoleCleanup.CurveObjectId = Guid.Empty;
            }
            else if (modifier is SlopeCutModifier slopeCleanup)
            {
                slopeCleanup.SetPolyline(null);
                slopeCleanup.CurveObjectId = Guid.Empty;
            }
            else if (modifier is EmbedStructureModifier structureCleanup)
            {
                structureCleanup.ClearStructure();
            }
            else if (modifier is LandCoverLayerModifier landCoverCleanup)
            {
                // These modifiers are given the id, and only that curve is removed from them.
                landCoverCleanup.RemoveCurve(id);
            }
            else if (modifier is CorridorModifier corridorCleanup)
            {
                corridorCleanup.RemoveCurve(id);
            }
            // The entry is dropped even when no cleanup branch matched the modifier's type.
            TrackedCurves.Remove(id); // 追跡対象から除外
        }
    }

    public override void OnBasePrimitiveChanged()
    {
    }

    public void TrackCurve(Guid curveId, IModifier mod)
    {
        TrackedCurves[curveId] = mod;
    }

    public void TrackStructure(Guid structureId, EmbedStructureModifier modifier)
    {
        TrackedCurves[structureId] = modifier;
    }

    public void UntrackCurve(Guid curveId)
    {
        TrackedCurves.Remove(curveId);
    }

    public void UntrackStructure(Guid structureId)
    {
        TrackedCurves.Remove(structureId);
    }

    public IModifier GetTrackedModifier(Guid curveId)
    {
        return TrackedCurves.TryGetValue(curveId, out var modifier) ? modifier : null;
    }

    #endregion

    /// <summary>
    /// Read consumes these values in this exact order, so any new field must be added at the end,
    /// together with a matching version check in Read.
    /// </summary>
    public override void Write(BinaryArchiveWriter archive)
    {
        archive.WriteString(Definition.Name ?? string.Empty);
        archive.WriteBool(Definition.IsVisible);

        syrarix.Data.BinaryArchiveExtensions.WriteJson(archive, Definition.ElevationGradient);
        archive.WriteString(Stack.SerializeStack());
        archive.WriteBool(Definition.ShowWireframe); // archive 1.3
        archive.WriteInt((int)Definition.DisplayMode); // 1.4
        syrarix.Data.BinaryArchiveExtensions.WriteJson(archive, Definition.Contours);
        archive.WriteInt((int)Definition.AnalysisMode);
        syrarix.Data.BinaryArchiveExtensions.WriteJson(archive, Definition.SlopeGradient);
        archive.WriteInt(Definition.WireframeColorArgb);
    }

    public override void Read(BinaryArchiveReader archive)
    {
        Definition.Name = archive.ReadString();
        Definition.IsVisible = archive.ReadBool();

        var bindingsData = syrarix.Data.BinaryArchiveExtensions.ReadJson<GradientBinding>(archive);
        if (bindingsData != null) Definition.ElevationGradient.ReadAllValuesFromBinding(bindingsData);

        // The stack string sits before every version-gated field, so it is read unconditionally.
        Stack.RestoreStack(archive.ReadString());

        // Older archives lack this field, so the current value in Definition is kept.
        if (ArchiveMinorVersion >= 3) // archive 1.3
            Definition.ShowWireframe = archive.ReadBool();

        // The value is still read to move the archive forward, even though the end of Read
        // replaces it.
        if (ArchiveMinorVersion >= 4)
            Definition.DisplayMode = (TerrainDisplayMode)archive.ReadInt();

        if (ArchiveMinorVersion >= 5)
            Definition.Contours = (syrarix.Data.BinaryArchiveExtensions.ReadJson<TerrainContourStyle>(archive)
                                   ?? new TerrainContourStyle()).Validated();

        if (ArchiveMinorVersion >= 7)
        {
            // A stored 1 means Slope, and any other integer means Elevation.
            Definition.AnalysisMode = archive.ReadInt() == 1 ? TerrainAnalysisMode.Slope : TerrainAnalysisMode.Elevation;
            var slopeBinding = syrarix.Data.BinaryArchiveExtensions.ReadJson<GradientBinding>(archive);
            if (slopeBinding != null) Definition.SlopeGradient.ReadAllValuesFromBinding(slopeBinding);
            // The unit is set to Percent whatever the binding contained.
            Definition.SlopeGradient.Unit = Unit.Percent;
        }

        if (ArchiveMinorVersion >= 8)
            Definition.WireframeColorArgb = archive.ReadInt();

        // Every stored display mode comes back as the material display (wireframe is its own
        // switch, ShowWireframe).
        Definition.DisplayMode = TerrainDisplayMode.Material;
    }
}
