/*
 * Finds meshes that can serve as terrain inside a simulation domain, and manages the two emitter
 * collections the wind analysis uses. Terrain lookup prefers objects tagged as imported terrain.
 * Otherwise it scores each eligible document object on name and layer hints, plan overlap and
 * coverage, how flat its faces are and how low its base sits, then filters, prunes and caps the
 * list. Rectangle emitters are kept as ordered ids in _emitterIds with rectangles cached in
 * _emitterRects, and the first one is mirrored into EmitterId/EmitterRect. Grid emitters live in
 * _emitters; their frame comes from the simulation cylinder and the current rotation, and they are
 * drawn as dot overlays that share a total dot budget. Automatic rotation of emitter curves sets
 * _isApplyingAutomaticEmitterEdit so the replace handler ignores those edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Transform = Rhino.Geometry.Transform;
using static syrarix.Data.SyrarixData;
using static syrarix.Utils.ExtensionMethods;

namespace syrarix;

using syrarix.Commands;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.UI.Core.Controls;
using syrarix.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Point3d = Rhino.Geometry.Point3d;
using BoundingBox = Rhino.Geometry.BoundingBox;
using Vector3d = Rhino.Geometry.Vector3d;

internal partial class WindManager : AnalysisManager, IWindManager
{
    /// <summary>
    /// Accepts the mesh only when its whole Z range lies inside the terrain's Z range, shifted by
    /// offset and widened by a padding on both sides. Any invalid or unreasonable bounds give
    /// false, and every rejection is logged.
    /// </summary>
    private static bool MeshHasExpectedDrapedZRange(Mesh mesh, BoundingBox terrainBounds, double offset, RhinoDoc doc)
    {
        if (mesh is null)
        {
            return false;
        }

        BoundingBox meshBounds = mesh.GetBoundingBox(false);
        if (!meshBounds.IsValid || !terrainBounds.IsValid)
        {
            return false;
        }

        if (!IsReasonableGeneratedCoordinate(meshBounds.Min.Z)
            || !IsReasonableGeneratedCoordinate(meshBounds.Max.Z))
        {
            WindDiagnostics.Log(
                "WindManager.MeshDrapedZRange",
                "false; unreasonable bounds=" + WindDiagnostics.FormatBoundingBox(meshBounds));
            return false;
        }

        // The padding is the largest of the model tolerance (ZeroTolerance when there is no doc),
        // twice the absolute offset, and ZeroTolerance. Example: tolerance 0.01 and offset 1.5
        // give a padding of 3. With terrain Z from 0 to 10, the accepted band is then -1.5..14.5.
        double zPadding = Math.Max(
            Math.Max(doc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance, Math.Abs(offset) * 2.0),
            RhinoMath.ZeroTolerance);
        double expectedMinZ = terrainBounds.Min.Z + offset - zPadding;
        double expectedMaxZ = terrainBounds.Max.Z + offset + zPadding;
        // This is a containment test, not an overlap test. A mesh that pokes above or below the
        // padded band by any amount is rejected, even if most of it lies inside.
        bool accepted = meshBounds.Min.Z >= expectedMinZ && meshBounds.Max.Z <= expectedMaxZ;
        if (!accepted)
        {
            string operation = "WindManager.MeshDrapedZRange";
            WindDiagnostics.Log(
                operation,
                $"false; expectedZ=({WindDiagnostics.FormatDouble(expectedMinZ)},{WindDiagnostics.FormatDouble(expectedMaxZ)}); actualZ=({WindDiagnostics.FormatDouble(meshBounds.Min.Z)},{WindDiagnostics.FormatDouble(meshBounds.Max.Z)}); terrain={WindDiagnostics.FormatBoundingBox(terrainBounds)}");
        }

        return accepted;
    }

    /// <summary>
    /// Imported terrain wins outright. If even one tagged object yields a usable candidate, the
    /// scored search never runs, so untagged terrain is ignored in that case.
    /// </summary>
    private List<TerrainMeshCandidate> GetTerrainMeshCandidates(RhinoDoc doc, BoundingBox domain)
    {
        List<TerrainMeshCandidate> importedTerrainCandidates = GetImportedTerrainMeshCandidates(doc, domain);
        if (importedTerrainCandidates.Count > 0)
        {
            WindDiagnostics.Log(
                "WindManager.TerrainCandidates",
                $"using imported candidates={importedTerrainCandidates.Count}");
            return importedTerrainCandidates;
        }

        List<TerrainMeshCandidate> scoredTerrainCandidates = GetScoredTerrainMeshCandidates(doc, domain);
        WindDiagnostics.Log(
            "WindManager.TerrainCandidates",
            $"using scored candidates={scoredTerrainCandidates.Count}");
        return scoredTerrainCandidates;
    }

    /// <summary>
    /// Every object carrying the imported-terrain user string with any value ("*") becomes a
    /// candidate at a fixed score of 1000. The candidates therefore stay in the order the document
    /// returns them.
    /// </summary>
    private List<TerrainMeshCandidate> GetImportedTerrainMeshCandidates(
        RhinoDoc doc,
        BoundingBox domain)
    {
        List<TerrainMeshCandidate> candidates = new();
        RhinoObject[] importedTerrainObjects = doc.Objects.FindByUserString(
            ImportedTerrainUserStringKey,
            "*",
            false);
        if (importedTerrainObjects is null)
        {
            return candidates;
        }

        foreach (RhinoObject rhinoObject in importedTerrainObjects)
        {
            TerrainMeshCandidate? candidate = CreateTerrainMeshCandidate(
                doc,
                rhinoObject,
                domain,
                score: 1000.0);
            if (candidate != null)
            {
                candidates.Add(candidate);
            }
        }

        return candidates;
    }

    private List<TerrainMeshCandidate> GetScoredTerrainMeshCandidates(RhinoDoc doc, BoundingBox domain)
    {
        List<TerrainMeshCandidate> candidates = new();
        // A domain with no plan area returns nothing. This also guards the divisions by domainArea
        // below.
        double domainArea = GetXYArea(domain);
        if (domainArea <= RhinoMath.ZeroTolerance)
        {
            return candidates;
        }

        // Locked objects and instance references are included. Hidden, reference and
        // instance-definition objects are skipped, so terrain on a hidden layer or in a
        // worksession reference is never found here.
        ObjectEnumeratorSettings settings = new()
        {
            ObjectTypeFilter = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Mesh
                               | ObjectType.SubD | ObjectType.Surface | ObjectType.InstanceReference,
            NormalObjects = true,
            LockedObjects = true,
            IdefObjects = false,
            IncludeGrips = false,
            IncludeLights = false,
            IncludePhantoms = false,
            DeletedObjects = false,
            HiddenObjects = false,
            ReferenceObjects = false
        };

        foreach (RhinoObject rhinoObject in doc.Objects.GetObjectList(settings))
        {
            if (rhinoObject.IsPageSpaceObject())
            {
                continue;
            }

            // The candidate is first built with score 0 only to validate the object and resolve
            // its mesh. A new candidate carrying the computed score is added further down.
            TerrainMeshCandidate? usableCandidate = CreateTerrainMeshCandidate(
                doc,
                rhinoObject,
                domain,
                score: 0.0);
            if (usableCandidate is null)
            {
                continue;
            }

            BoundingBox meshBounds = usableCandidate.Mesh.GetBoundingBox(false);
            double xyOverlapArea = GetXYOverlapArea(meshBounds, domain);
            // The fraction of the domain's plan area that the mesh's bounding box covers, from 0
            // (no overlap) to 1 (full cover).
            double overlapRatio = xyOverlapArea / domainArea;
            if (overlapRatio <= RhinoMath.ZeroTolerance)
            {
                continue;
            }

            double terrainHintScore = GetTerrainHintScore(doc, rhinoObject);
            double horizontalFaceRatio = EstimateHorizontalFaceRatio(usableCandidate.Mesh);
            double meshXYArea = GetXYArea(meshBounds);
            double planCoverage = Math.Min(1.0, meshXYArea / domainArea);
            double verticalToPlanRatio = GetVerticalToPlanRatio(meshBounds);
            double relativeBaseScore = GetRelativeBaseScore(meshBounds, domain);
            // Worked example: no hint, overlap 1, coverage 1, horizontal ratio 0.9, base score 1
            // and height/plan 0.1 give 6+1.5+3.6+1.5-0.15 = 12.45. A tower with overlap 0.05,
            // coverage 0.05, horizontal ratio 0.3, base 1 and height/plan 2 scores
            // 0.3+0.075+1.2+1.5-3 = 0.075. The height penalty is capped at 3.
            double score = terrainHintScore
                + overlapRatio * 6.0
                + planCoverage * 1.5
                + horizontalFaceRatio * 4.0
                + relativeBaseScore * 1.5
                - Math.Min(3.0, verticalToPlanRatio * 1.5);

            // A strong hint (3 or more, e.g. a layer containing "ground") lowers the overlap
            // threshold from 0.2% to 0.01%. It also skips the score and flatness gates below.
            bool hasStrongTerrainHint = terrainHintScore >= 3.0;
            if (overlapRatio < (hasStrongTerrainHint ? 0.0001 : 0.002))
            {
                continue;
            }

            // Without a strong hint, an object needs both a score of at least 4 and at least 45%
            // of its sampled face area classed as horizontal.
            if (!hasStrongTerrainHint && (score < 4.0
                                          || horizontalFaceRatio < 0.45))
            {
                continue;
            }

            candidates.Add(new TerrainMeshCandidate
            {
                RhinoObject = usableCandidate.RhinoObject,
                Mesh = usableCandidate.Mesh,
                Score = score
            });
        }

        candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
        if (candidates.Count > 1)
        {
            double bestScore = candidates[0].Score;
            // The loop walks backwards so that RemoveAt does not shift indexes it has not visited
            // yet. Index 0, the best candidate, is never tested. Example: with a best score of
            // 12.45, a 9.9 is dropped unless strongly hinted, while a 10.0 stays.
            for (int i = candidates.Count - 1; i >= 1; i--)
            {
                bool isStrongHint = GetTerrainHintScore(doc, candidates[i].RhinoObject)
                                    >= 3.0;
                if (candidates[i].Score < bestScore - 2.5 && !isStrongHint)
                {
                    candidates.RemoveAt(i);
                }
            }
        }

        // The cap is applied after sorting, so the eight best-scoring candidates survive. Strongly
        // hinted ones below rank eight are cut as well.
        if (candidates.Count > 8)
        {
            candidates.RemoveRange(8, candidates.Count - 8);
        }

        return candidates;
    }

    /// <summary>
    /// Returns null for excluded objects, objects whose geometry box misses the domain in plan,
    /// meshes that fail to resolve (any exception is swallowed), and empty meshes. Score is passed
    /// through unchanged.
    /// </summary>
    private TerrainMeshCandidate? CreateTerrainMeshCandidate(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        BoundingBox domain,
        double score)
    {
        if (!IsUsableTerrainCandidateObject(doc, rhinoObject))
        {
            return null;
        }

        // When the geometry has no valid box, this early check is skipped and the resolved mesh's
        // own box decides instead.
        BoundingBox candidateBounds = rhinoObject.Geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
        if (candidateBounds.IsValid && !BoundingBoxesOverlapXY(candidateBounds, domain))
        {
            return null;
        }

        Mesh? candidateMesh;
        try
        {
            candidateMesh = ResolveAnalysisSourceMesh(rhinoObject);
        }
        catch
        {
            return null;
        }

        if (candidateMesh is null
            || candidateMesh.Vertices.Count == 0
            || candidateMesh.Faces.Count == 0)
        {
            return null;
        }

        BoundingBox meshBounds = candidateMesh.GetBoundingBox(false);
        if (!BoundingBoxesOverlapXY(meshBounds, domain))
        {
            return null;
        }

        return new TerrainMeshCandidate
        {
            RhinoObject = rhinoObject,
            Mesh = candidateMesh,
            Score = score
        };
    }

    /// <summary>
    /// Excludes selector objects, vegetation, and meshes this manager produces itself (the domain
    /// analysis mesh or any stored analysis mesh), so analysis output is never mistaken for
    /// terrain.
    /// </summary>
    private bool IsUsableTerrainCandidateObject(RhinoDoc doc, RhinoObject rhinoObject)
    {
        if (rhinoObject is null || rhinoObject is SyrarixSelector)
        {
            return false;
        }

        if (IsVegetationObject(rhinoObject))
        {
            return false;
        }

        if (IsDomainAnalysisMesh(doc, rhinoObject.Id)
            || AnalysisMeshesContainsKey(rhinoObject.Id))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// An object counts as vegetation if it is a VegetationElement or carries either the current or
    /// the legacy vegetation user data.
    /// </summary>
    private static bool IsVegetationObject(RhinoObject rhinoObject)
    {
        return rhinoObject is VegetationElement
               || VegetationElement.TryGetUserData(rhinoObject, out _)
               || VegetationElement.TryGetLegacyUserData(rhinoObject, out _);
    }

    /// <summary>
    /// Sums an imported-terrain tag (+10), hints from the object name, and hints from the full
    /// layer path. Example: a tagged object named "Terrain" on layer "Site::Ground" scores 10 + 4 +
    /// 3 = 17.
    /// </summary>
    private static double GetTerrainHintScore(RhinoDoc doc, RhinoObject rhinoObject)
    {
        if (rhinoObject is null)
        {
            return 0.0;
        }

        double score = 0.0;
        if (rhinoObject.Attributes.GetUserString(ImportedTerrainUserStringKey) != null)
        {
            score += 10.0;
        }

        score += GetTerrainTextHintScore(rhinoObject.Attributes?.Name);

        int layerIndex = rhinoObject.Attributes?.LayerIndex ?? -1;
        // The layer index is range-checked, so an object with a missing or stale layer index
        // contributes only its name hints.
        if (doc != null && layerIndex >= 0 && layerIndex < doc.Layers.Count)
        {
            score += GetTerrainTextHintScore(doc.Layers[layerIndex]?.FullPath);
        }

        return score;
    }

    private static double GetTerrainTextHintScore(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0.0;
        }

        // Matching is case-insensitive and cumulative. "syrarix::site::plot::terrain" scores 8
        // for the path plus 4 for "terrain" = 12. Short tokens such as "dem" also match inside
        // longer words.
        string normalized = text.ToLowerInvariant();
        double score = 0.0;
        // Each group adds its points at most once, however often its words appear. Example:
        // "Ground Surface" scores 3 + 1 = 4.
        if (normalized.Contains("syrarix::site::plot::terrain")
            || normalized.Contains("syrarix::site::context::terrain"))
        {
            score += 8.0;
        }

        if (normalized.Contains("terrain"))
        {
            score += 4.0;
        }

        if (normalized.Contains("topo") || normalized.Contains("topography"))
        {
            score += 3.0;
        }

        if (normalized.Contains("ground") || normalized.Contains("grade"))
        {
            score += 3.0;
        }

        if (normalized.Contains("dtm") || normalized.Contains("dem"))
        {
            score += 3.0;
        }

        if (normalized.Contains("landform"))
        {
            score += 2.0;
        }

        if (normalized.Contains("surface"))
        {
            score += 1.0;
        }

        return score;
    }

    /// <summary>
    /// Returns the area-weighted fraction of sampled faces whose unit normal has |Z| above 0.25.
    /// That means a slope under about 75.5 degrees from horizontal, so moderate hillsides still
    /// count as horizontal.
    /// </summary>
    private static double EstimateHorizontalFaceRatio(Mesh mesh)
    {
        if (mesh is null || mesh.Faces.Count == 0)
        {
            return 0.0;
        }

        double totalArea = 0.0;
        double horizontalArea = 0.0;
        // Integer division sets the sampling step. Below 4000 faces every face is read, and at
        // 5000 faces every second face (2500 samples), which keeps the cost bounded on dense
        // meshes.
        int stride = Math.Max(1, mesh.Faces.Count / 2000);
        for (int faceIndex = 0; faceIndex < mesh.Faces.Count; faceIndex += stride)
        {
            MeshFace face = mesh.Faces[faceIndex];
            AccumulateHorizontalTriangleRatio(mesh, face.A, face.B, face.C,
                                              ref totalArea, ref horizontalArea);
            // Quads are split along the A–C diagonal into two triangles, so both halves
            // contribute.
            if (!face.IsTriangle)
            {
                AccumulateHorizontalTriangleRatio(mesh, face.A, face.C, face.D,
                                                  ref totalArea, ref horizontalArea);
            }
        }

        if (totalArea <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        return horizontalArea / totalArea;
    }

    /// <summary>
    /// The cross-product length is twice the triangle's area. Both totals carry the same factor, so
    /// the final ratio is unaffected.
    /// </summary>
    private static void AccumulateHorizontalTriangleRatio(
        Mesh mesh,
        int aIndex,
        int bIndex,
        int cIndex,
        ref double totalArea,
        ref double horizontalArea)
    {
        Point3d a = ToPoint3d(mesh.Vertices[aIndex]);
        Point3d b = ToPoint3d(mesh.Vertices[bIndex]);
        Point3d c = ToPoint3d(mesh.Vertices[cIndex]);
        Vector3d normal = Vector3d.CrossProduct(b - a, c - a);
        double area = normal.Length;
        if (area <= RhinoMath.ZeroTolerance)
        {
            return;
        }

        totalArea += area;
        if (Math.Abs(normal.Z) / area > 0.25)
        {
            horizontalArea += area;
        }
    }

    /// <summary>
    /// Returns height divided by the square root of plan area. Example: a 100×100 plan that is 20
    /// tall gives 0.2. A zero plan area returns double.MaxValue, and the caller's cap turns that
    /// into the full penalty of 3.
    /// </summary>
    private static double GetVerticalToPlanRatio(BoundingBox bounds)
    {
        double xyArea = GetXYArea(bounds);
        if (xyArea <= RhinoMath.ZeroTolerance)
        {
            return double.MaxValue;
        }

        double planScale = Math.Sqrt(xyArea);
        if (planScale <= RhinoMath.ZeroTolerance)
        {
            return double.MaxValue;
        }

        return Math.Max(0.0, bounds.Max.Z - bounds.Min.Z) / planScale;
    }

    /// <summary>
    /// Scores 1 when the mesh's base is at or below the domain's bottom, 0 at or above its top, and
    /// linearly in between. Example: domain Z 0..50 and mesh min Z 10 give 1 - 0.2 = 0.8. A flat
    /// domain scores 0.
    /// </summary>
    private static double GetRelativeBaseScore(BoundingBox bounds, BoundingBox domain)
    {
        double verticalRange = domain.Max.Z - domain.Min.Z;
        if (verticalRange <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        double normalizedBaseHeight = (bounds.Min.Z - domain.Min.Z) / verticalRange;
        return 1.0 - Math.Clamp(normalizedBaseHeight, 0.0, 1.0);
    }

    /// <summary>
    /// The comparisons are inclusive, so boxes that only touch count as overlapping.
    /// GetXYOverlapArea still returns 0 for them because the shared width is zero.
    /// </summary>
    private static bool BoundingBoxesOverlapXY(BoundingBox a, BoundingBox b)
    {
        return a.IsValid && b.IsValid
                         && a.Max.X >= b.Min.X && a.Min.X <= b.Max.X
                         && a.Max.Y >= b.Min.Y && a.Min.Y <= b.Max.Y;
    }

    private static double GetXYOverlapArea(BoundingBox a, BoundingBox b)
    {
        if (!BoundingBoxesOverlapXY(a, b))
        {
            return 0.0;
        }

        double width = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X);
        double depth = Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y);
        if (width <= RhinoMath.ZeroTolerance || depth <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        return width * depth;
    }

    /// <summary>
    /// Invalid boxes, and boxes with near-zero width or depth such as a line in plan, report zero
    /// area.
    /// </summary>
    private static double GetXYArea(BoundingBox bounds)
    {
        if (!bounds.IsValid)
        {
            return 0.0;
        }

        double width = bounds.Max.X - bounds.Min.X;
        double depth = bounds.Max.Y - bounds.Min.Y;
        if (width <= RhinoMath.ZeroTolerance || depth <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        return width * depth;
    }

    private static Point3d ToPoint3d(Point3f point)
    {
        return new Point3d(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Rebuilds the ordered emitter list. Append mode first keeps existing ids whose cached
    /// rectangle is still valid, without re-resolving them, then adds incoming ids. Empty,
    /// duplicate and unresolvable ids are skipped. Replace mode drops any previous id that is not
    /// passed in. Returns the stored emitter count afterwards.
    /// </summary>
    internal int SetEmitterObjects(
        IEnumerable<Guid> emitterIds,
        bool appendMode,
        bool triggerAnalysis = true,
        bool alignToCurrentRotation = true)
    {
        List<Guid> newList = new();
        HashSet<Guid> seen = new();
        Dictionary<Guid, Rectangle3d> rectCache = new();

        // This snapshot is taken before the layout is applied. It identifies the truly new ids,
        // which are the only ones rotated below.
        HashSet<Guid> previousIds = new(_emitterIds);
        List<Guid> newlyAdded = new();

        if (appendMode)
        {
            foreach (Guid id in _emitterIds)
            {
                if (seen.Add(id) && _emitterRects.TryGetValue(id, out Rectangle3d cachedRect)
                    && cachedRect.IsValid)
                {
                    newList.Add(id);
                    rectCache[id] = cachedRect;
                }
            }
        }

        if (emitterIds != null)
        {
            foreach (Guid id in emitterIds)
            {
                if (id == Guid.Empty || !seen.Add(id))
                {
                    continue;
                }

                if (!TryResolveEmitterRectangle(id, out Rectangle3d resolvedRect))
                {
                    continue;
                }

                newList.Add(id);
                rectCache[id] = resolvedRect;

                if (!previousIds.Contains(id))
                {
                    newlyAdded.Add(id);
                }
            }
        }

        // This is evaluated before ApplyEmitterLayout runs, so it sees the layout as it was on
        // entry. Otherwise the comparison would always report no change.
        bool layoutChanged = !HaveSameEmitterLayout(newList, rectCache);
        ApplyEmitterLayout(newList, rectCache);
        // New emitters are rotated by the whole current mesh rotation, normalised to the signed
        // range (e.g. 270 becomes -90). If any curve was replaced, the cached rectangles are
        // re-read. The baseline is then set to the current rotation.
        if (alignToCurrentRotation && StreamlinesMode.Active && newlyAdded.Count > 0)
        {
            double currentRotationDegrees = NormalizeSignedAngleDegrees(
                AnalysisMeshRotation.CurrentValue);
            if (RotateEmitterObjectsByDelta(newlyAdded, currentRotationDegrees))
            {
                RefreshEmitterRectangles();
            }

            SyncEmitterRotationBaseline();
        }
        RefreshAutomaticHelperObjectDisplay();

        if (layoutChanged & triggerAnalysis)
        {
            TriggerAnalysis(new ObjectManagementEventArgs
            {
                EmitterChanged = true
            });
        }

        return _emitterIds.Count;
    }

    /// <summary>
    /// The |= keeps looping after the first success, so every id is removed. At most one analysis
    /// is triggered, at the end.
    /// </summary>
    internal bool RemoveEmitters(
        IEnumerable<Guid> emitterIds,
        bool triggerAnalysis = true)
    {
        bool changed = false;

        if (emitterIds != null)
        {
            foreach (Guid id in emitterIds)
            {
                changed |= RemoveEmitter(id);
            }
        }

        if (changed & triggerAnalysis)
        {
            TriggerAnalysis(new ObjectManagementEventArgs
            {
                EmitterChanged = true
            });
        }

        return changed;
    }

    /// <summary>
    /// Returns false, and triggers nothing, when both collections are already empty. Otherwise it
    /// also resets the primary emitter and the rotation baseline.
    /// </summary>
    private bool ClearEmitters(bool triggerAnalysis = true)
    {
        if (_emitterIds.Count == 0 && _emitterRects.Count == 0)
        {
            return false;
        }

        _emitterIds.Clear();
        _emitterRects.Clear();

        SyncPrimaryEmitterState();
        SyncEmitterRotationBaseline();
        RefreshAutomaticHelperObjectDisplay();

        if (triggerAnalysis)
        {
            TriggerAnalysis(new ObjectManagementEventArgs
            {
                EmitterChanged = true
            });
        }

        return true;
    }

    /// <summary>
    /// Restored ids go through the non-append path with analysis and rotation alignment turned off,
    /// so emitters keep their saved orientation. A null array only resets the primary state and the
    /// display.
    /// </summary>
    private void RestoreEmitterIds(Guid[] emitterIds)
    {
        _emitterIds.Clear();
        _emitterRects.Clear();
        if (emitterIds != null)
        {
            SetEmitterObjects(emitterIds, false, triggerAnalysis: false,
                              alignToCurrentRotation: false);
        }
        else
        {
            SyncPrimaryEmitterState();
            RefreshAutomaticHelperObjectDisplay();
        }
    }

    /// <summary>
    /// Re-reads the rectangle of every stored id, and drops ids whose rectangle no longer resolves.
    /// The ids are copied first because ApplyEmitterLayout replaces the stored list.
    /// </summary>
    private void RefreshEmitterRectangles()
    {
        if (_emitterIds.Count == 0)
        {
            SyncPrimaryEmitterState();
            return;
        }

        List<Guid> ids = new(_emitterIds);
        List<Guid> validIds = new(ids.Count);
        Dictionary<Guid, Rectangle3d> rectCache = new(ids.Count);
        foreach (Guid id in ids)
        {
            if (TryResolveEmitterRectangle(id, out Rectangle3d resolvedRect))
            {
                validIds.Add(id);
                rectCache[id] = resolvedRect;
            }
        }

        ApplyEmitterLayout(validIds, rectCache);
    }

    /// <summary>
    /// The primary emitter is always the first stored id. If that id has no cached rectangle,
    /// EmitterRect is Unset.
    /// </summary>
    private void SyncPrimaryEmitterState()
    {
        if (_emitterIds.Count > 0)
        {
            EmitterId = _emitterIds[0];
            EmitterRect = _emitterRects.TryGetValue(EmitterId, out Rectangle3d rect)
                              ? rect
                              : Rectangle3d.Unset;
        }
        else
        {
            EmitterId = Guid.Empty;
            EmitterRect = Rectangle3d.Unset;
        }
    }

    private static bool TryResolveEmitterRectangle(Guid emitterId, out Rectangle3d rect)
    {
        rect = SyrarixAddEmitter.GetEmitterRectangleViaId(emitterId);
        return rect.IsValid;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 % 360 is -90 and the correction gives 270. The
    /// result lies in [0, 360); for example 725 becomes 5.
    /// </summary>
    private static double NormalizeAngleDegrees(double angleDegrees)
    {
        angleDegrees %= 360.0;
        if (angleDegrees < 0.0)
        {
            angleDegrees += 360.0;
        }

        return angleDegrees;
    }

    /// <summary>
    /// Maps to (-180, 180]: 190 becomes -170, and 180 stays 180.
    /// </summary>
    private static double NormalizeSignedAngleDegrees(double angleDegrees)
    {
        angleDegrees = NormalizeAngleDegrees(angleDegrees);
        return angleDegrees > 180.0 ? angleDegrees - 360.0 : angleDegrees;
    }

    /// <summary>
    /// Records the rotation now applied to emitters, as a value in [0, 360).
    /// </summary>
    private void SyncEmitterRotationBaseline()
    {
        _appliedEmitterRotationDegrees = NormalizeAngleDegrees(AnalysisMeshRotation.CurrentValue);
    }

    /// <summary>
    /// Rotates each resolvable curve emitter about the world Z axis by -delta, using a duplicate
    /// that then replaces the original. Returns true if any replace succeeded. Zero delta, an empty
    /// id list or no active document give false without touching anything.
    /// </summary>
    private bool RotateEmitterObjectsByDelta(
        IEnumerable<Guid> emitterIds,
        double deltaDegrees)
    {
        if (emitterIds is null || Math.Abs(deltaDegrees) <= RhinoMath.ZeroTolerance)
        {
            return false;
        }

        List<Guid> ids = new(emitterIds);
        if (ids.Count == 0)
        {
            return false;
        }

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return false;
        }

        // BoundingBox.IsDegenerate returns 0 only for a box with real extent in all three
        // directions. Otherwise automatic emitters fall back to rotating about their own rectangle
        // centres.
        bool hasSimulationCenter = SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) == 0;
        Point3d simulationCenter = hasSimulationCenter
                                       ? SimulationDomain.Center
                                       : Point3d.Origin;
        // While set, OnReplaceRhinoObjectForEmitter ignores the replacements made here. The
        // finally block clears it even if a replace throws.
        _isApplyingAutomaticEmitterEdit = true;
        try
        {
            bool changed = false;
            foreach (Guid emitterId in ids)
            {
                if (!TryResolveEmitterRectangle(emitterId, out Rectangle3d rect))
                {
                    continue;
                }

                RhinoObject? rhinoObject = doc.Objects.FindId(emitterId);
                if (rhinoObject?.Geometry is not Curve curve)
                {
                    continue;
                }

                // Automatic emitters orbit the simulation centre so they stay arranged around the
                // domain. Other emitters spin in place about their own rectangle centre.
                Point3d rotationCenter = hasSimulationCenter
                                             && IsAutomaticEmitter(doc, emitterId)
                                             ? simulationCenter
                                             : rect.Center;
                Transform transform = Transform.Rotation(
                    RhinoMath.ToRadians(-deltaDegrees),
                    Vector3d.ZAxis,
                    rotationCenter);
                Curve? transformed = curve.DuplicateCurve();
                if (transformed is null)
                {
                    continue;
                }

                if (!transformed.Transform(transform))
                {
                    continue;
                }

                changed |= doc.Objects.Replace(emitterId, transformed);
            }

            return changed;
        }
        finally
        {
            _isApplyingAutomaticEmitterEdit = false;
        }
    }

    /// <summary>
    /// Reacts only to replacements made outside the automatic rotation path. When a tracked emitter
    /// is replaced and its new object still carries the "auto" marker, the marker is removed from a
    /// duplicate of its attributes, and that duplicate is written back.
    /// </summary>
    private void OnReplaceRhinoObjectForEmitter(
        object? sender,
        RhinoReplaceObjectEventArgs e)
    {
        if (_isApplyingAutomaticEmitterEdit)
        {
            return;
        }

        if (!_emitterIds.Contains(e.ObjectId))
        {
            return;
        }

        RhinoDoc? doc = e.Document ?? RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        RhinoObject? newObject = e.NewRhinoObject;
        if (newObject is null)
        {
            return;
        }

        ObjectAttributes attributes = newObject.Attributes;
        if (attributes.GetUserString(AutomaticEmitterUserStringKey) != "auto")
        {
            return;
        }

        ObjectAttributes cleanedAttributes = attributes.Duplicate();
        cleanedAttributes.DeleteUserString(AutomaticEmitterUserStringKey);
        doc.Objects.ModifyAttributes(e.ObjectId, cleanedAttributes, true);
    }

    /// <summary>
    /// No geometry is rotated here. The grid frame is recomputed from the current rotation each
    /// time it is read, so making sure a grid exists is enough.
    /// </summary>
    private void RotateManagedEmittersToCurrentDirection()
    {
        EnsureEmitterGrid();
    }

    /// <summary>
    /// Vertical analysis meshes are always rotated. The emitter grid is handled only in streamlines
    /// mode.
    /// </summary>
    private void RotateManagedWindDirectionObjectsToCurrentDirection()
    {
        RotateVerticalAnalysisMeshesToCurrentDirection();
        if (StreamlinesMode.Active)
        {
            RotateManagedEmittersToCurrentDirection();
        }
    }

    /// <summary>
    /// Centre sits on the cylinder axis at mid-height. The along vector points at the rotation
    /// angle measured clockwise from +Y, and lateral is along turned 90 degrees clockwise. Example:
    /// 0° gives along (0,1,0) and lateral (1,0,0); 90° gives along (1,0,0) and lateral (0,-1,0). On
    /// failure the default axes are returned with false.
    /// </summary>
    private bool TryGetEmitterGridFrame(
        out Point3d center,
        out Vector3d along,
        out Vector3d lateral,
        out double radius,
        out double minZ,
        out double maxZ)
    {
        along = Vector3d.YAxis;
        lateral = Vector3d.XAxis;
        center = Point3d.Origin;
        radius = 0.0;
        minZ = 0.0;
        maxZ = 0.0;

        if (!TryGetSimulationCylinder(out Point3d cylCenter, out radius, out minZ, out maxZ))
        {
            return false;
        }

        center = new Point3d(cylCenter.X, cylCenter.Y, (minZ + maxZ) * 0.5);
        double angle = RhinoMath.ToRadians(AnalysisMeshRotation.CurrentValue);
        along = new Vector3d(Math.Sin(angle), Math.Cos(angle), 0.0);
        lateral = new Vector3d(Math.Cos(angle), -Math.Sin(angle), 0.0);
        return true;
    }

    /// <summary>
    /// With a usable cylinder, the default grid sits at 85% of the radius along the wind axis
    /// before clamping (radius 100 gives 85), with no height or lateral offset. Without one, the
    /// EmitterGrid defaults stand.
    /// </summary>
    private EmitterGrid CreateDefaultEmitter()
    {
        EmitterGrid emitter = new();
        if (TryGetSimulationCylinder(out _, out double radius, out _, out _)
            && radius > RhinoMath.ZeroTolerance)
        {
            double alongHalf = radius * 0.85;
            double heightOffsetMeters = 0.0;
            ClampEmitterGridAlongHeight(ref alongHalf, ref heightOffsetMeters);
            emitter.Along = alongHalf;
            emitter.Height = heightOffsetMeters;
            emitter.Lateral = 0.0;
        }

        return emitter;
    }

    /// <summary>
    /// The default grid is created only once. _emittersDefaulted stops it from reappearing after
    /// the user deletes every grid. Without a usable cylinder nothing is created, and the result
    /// just reports whether grids already exist.
    /// </summary>
    private bool EnsureEmitterGrid()
    {
        double radius;
        if (!TryGetSimulationCylinder(out _, out radius, out _, out _)
            || radius <= RhinoMath.ZeroTolerance)
        {
            return _emitters.Count > 0;
        }

        if (!_emittersDefaulted && _emitters.Count == 0)
        {
            EmitterGrid defaultEmitter = CreateDefaultEmitter();
            _emitters.Add(defaultEmitter);
            _activeEmitterId = defaultEmitter.Id;
            _emittersDefaulted = true;
        }

        return _emitters.Count > 0;
    }

    /// <summary>
    /// Only CurrentValue changes react. Programmatic updates that set _suppressEmitterGridChange,
    /// and changes before initialisation, are ignored.
    /// </summary>
    private void EmitterGridParam_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "CurrentValue"
            || _suppressEmitterGridChange || !_emitterGridInitialized)
        {
            return;
        }

        RefreshEmitterGridLive();
    }

    /// <summary>
    /// Reseeding only has an effect while the solver is running in streamlines mode. The overlay is
    /// refreshed and a redraw is requested in every case.
    /// </summary>
    private void RefreshEmitterGridLive(bool reseed = false)
    {
        if (_isRunning && _solver != null && StreamlinesMode.Active)
        {
            UpdateEmitters(_currentSimulationTransform, _currentScale, reseed);
        }

        RefreshEmitterGridConduit();
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Example: a document in millimetres gives 1000. With no document, or a non-positive or
    /// invalid scale, it falls back to 1.0.
    /// </summary>
    private static double GetMetersToDocScale()
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return 1.0;
        }

        double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        if (metersToDoc <= 0.0 || !RhinoMath.IsValidDouble(metersToDoc))
        {
            return 1.0;
        }

        return metersToDoc;
    }
    private void RefreshEmitterGridConduit()
    {
        SyrarixData.EmitterSphereHandleConduit?.RefreshEnabled();
        AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
    }

    /// <summary>
    /// Collects the particle ranges of visible grids and merges each one into the previous run when
    /// they are contiguous. Example: (0,100), (100,50), (200,30) become (0,150), (200,30). With no
    /// ranges at all null is passed, while ranges that are all hidden give an empty list. Ranges
    /// whose grid id is not found are skipped.
    /// </summary>
    private void UpdateVisibleStreamlineRuns()
    {
        if (_conduit == null)
        {
            return;
        }

        if (_emitterParticleRanges.Count == 0)
        {
            _conduit.SetVisibleStreamlineRuns(null);
            return;
        }

        List<(int offset, int count)> visibleRuns = new();
        foreach ((Guid emitterId, int offset, int count) in _emitterParticleRanges)
        {
            if (count <= 0)
            {
                continue;
            }

            EmitterGrid? grid = _emitters.Find((e) => e.Id == emitterId);
            if (grid == null || !grid.Visible)
            {
                continue;
            }

            if (visibleRuns.Count > 0
                && visibleRuns[^1].offset + visibleRuns[^1].count == offset)
            {
                visibleRuns[^1] = (visibleRuns[^1].offset, visibleRuns[^1].count + count);
            }
            else
            {
                visibleRuns.Add((offset, count));
            }
        }

        _conduit.SetVisibleStreamlineRuns(visibleRuns);
    }

    internal bool HasEmitterGridOverlay => Enabled && StreamlinesMode.Active && _emitters.Count > 0;

    private bool TryBuildEmitterOverlay(
        EmitterGrid? g,
        int budget,
        out EmitterGridOverlay? overlay)
    {
        overlay = null;
        if (g is null
            || !TryGetEmitterGridFrame(out Point3d center, out Vector3d along,
                                       out Vector3d lateral, out double radius,
                                       out double minZ, out double maxZ))
        {
            return false;
        }

        List<Point3d> dots = BuildGridDotPositions(
            g, center, along, lateral, radius, minZ, maxZ, budget,
            out Point3d _, out double _, out double _);

        if (!TryGetEmitterGridDisplayedExtent(g, out double minLateral,
                                              out double maxLateral,
                                              out double bottomZ,
                                              out double topZ))
        {
            return false;
        }

        // Example: a lateral extent of -10..30 gives a centre offset of 10 and a HalfWidth of 20.
        double centerLateral = (minLateral + maxLateral) * 0.5;
        double centerZ = (bottomZ + topZ) * 0.5;
        // Moves the overlay centre to the midpoint of the displayed extent, replacing the
        // cylinder's mid-height Z with the extent's centre Z.
        Point3d gridCenter = center + along * g.Along + lateral * centerLateral
                             + Vector3d.ZAxis * (centerZ - center.Z);
        overlay = new EmitterGridOverlay
        {
            Id = g.Id,
            Center = gridCenter,
            AlongAxis = along,
            LateralAxis = lateral,
            HalfWidth = (maxLateral - minLateral) * 0.5,
            HalfHeight = (topZ - bottomZ) * 0.5,
            Spacing = EmitterGridSpacing.CurrentValue,
            Selected = g.Id == _selectedEmitterId
        };
        overlay.Dots.AddRange(dots);
        return true;
    }

    internal bool TryGetEmitterGridOverlay(out EmitterGridOverlay? overlay)
    {
        overlay = null;
        if (!StreamlinesMode.Active || !EnsureEmitterGrid())
        {
            return false;
        }

        // The budget divides the total dot allowance across all grids, even though only the active
        // one is built. The active overlay therefore matches its share in the full list; for
        // example, 1000 dots and 3 grids give 333 each.
        int budget = Math.Max(1, EmitterMaxTotalDots / Math.Max(1, _emitters.Count));
        return TryBuildEmitterOverlay(ActiveEmitter, budget, out overlay);
    }

    /// <summary>
    /// Hidden grids are skipped but still count in the budget division, so the visible ones do not
    /// gain extra dots.
    /// </summary>
    internal List<EmitterGridOverlay> GetEmitterGridOverlays()
    {
        List<EmitterGridOverlay> overlays = new();
        if (!StreamlinesMode.Active || !EnsureEmitterGrid())
        {
            return overlays;
        }

        int budget = Math.Max(1, EmitterMaxTotalDots / Math.Max(1, _emitters.Count));
        foreach (EmitterGrid g in _emitters)
        {
            if (g.Visible
                && TryBuildEmitterOverlay(g, budget, out EmitterGridOverlay? overlay)
                && overlay is not null)
            {
                overlays.Add(overlay);
            }
        }

        return overlays;
    }
}
