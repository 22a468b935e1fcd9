using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using syrarix.Core.GIS;
using syrarix.SceneGeneration;
using syrarix.UI.Core;
using syrarix.Utils;

namespace syrarix
{
    // owns the document-side half of the vegetation GH integration.
    //
    // it has three jobs:
    // (1) read an existing syrarix tree's parameters + origin, for the dissect
    //     component to expand into meters
    // (2) reconcile a batch of GH-authored tree specs against the document --
    //     the one-shot add/update/delete the sync component drives
    // (3) let the component ask for "all syrarix trees" or pick trees
    //
    // every method returns or no-ops on a missing document, so the component
    // degrades to an empty/neutral result outside a runnable Rhino instance.
    internal static class GrasshopperVegetationBridge
    {
        // user-dictionary key tying GH-owned trees back to their host component
        // instance (the component's GUID). the tag here is the stray-detection
        // identity.
        private const string SourceComponentKey = "SyrarixGrasshopperSource";

        // owned-tree id lists keyed by the host component's GUID. static so it
        // survives a component being recreated; the in-memory ids here are what
        // actually stable-ize the reconcile. on a fresh load this starts empty
        // and tagged trees no list claims get deleted as strays in UpdateTrees.
        private static readonly object _lock = new();
        private static readonly Dictionary<Guid, List<Guid>> _ownedTrees = new();

        // one-time hook on the Rhino object-add stream that untags
        // user-pasted syrarix-tree copies: a copied element lands tagged but
        // untracked, which the reconcile's tag scan would stray-delete.
        private static bool _pasteWatcherHooked;

        // dissect input --------------------------------------------------
        // a syrarix tree as the dissect component wants it: origin + the doc
        // dictionary parameters, **expanded into meters** (height and crown
        // width rescaled from document units). the document stores u; meters
        // is the GH-facing contract. seed/style/complexity pass through.
        internal static bool TryGetTree(Guid id, out GrasshopperTreeInfo info)
        {
            info = default;
            var doc = RhinoDoc.ActiveDoc;
            // Only point-mode vegetation counts as a tree here. Any other id, or a missing
            // document, returns false with info left at its default.
            if (doc?.Objects.FindId(id) is not VegetationElement el || el.Mode != VegetationPlacementMode.Point)
            {
                return false;
            }

            // Both values are scaled by the same factor. For example, a document in millimeters
            // gives 0.001, so a stored 8000 becomes 8 m.
            double docToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var p = el.Parameters;          // internally-consistent document-units triple
            p.Height *= docToMeters;
            p.CrownWidth *= docToMeters;
            info = new GrasshopperTreeInfo(el.Origin, p, VegetationElement.GetSeasonOverride(el));
            return true;
        }

        // pick-side: native point-selection filter (point tree owner proxies
        // only) driven by a blocking pick, so the Pick component matches the
        // other GH components' gesture. focus moves to the main window first.
        internal static Guid[] PickTrees(bool single)
        {
            if (RhinoDoc.ActiveDoc is null)
            {
                return Array.Empty<Guid>();
            }

            RhinoApp.SetFocusToMainWindow();

            using var go = new GetObject();
            go.SetCommandPrompt(single
                ? "Select a syrarix tree"
                : "Select syrarix trees");
            // The filter limits picking to point-mode vegetation, the same set GetAllTreeIds and
            // TryGetTree accept.
            go.SetCustomGeometryFilter(static (obj, _, _) => obj is VegetationElement ve
                && ve.Mode == VegetationPlacementMode.Point);
            go.SubObjectSelect = false;

            // GetMultiple(1, 0) asks for at least one object with no upper limit.
            var result = single
                ? go.Get()
                : go.GetMultiple(1, 0);

            // A cancel or a non-object result returns an empty array rather than a partial
            // selection.
            if (result != GetResult.Object || go.CommandResult() != Result.Success)
            {
                return Array.Empty<Guid>();
            }

            var ids = new List<Guid>(go.ObjectCount);
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objId = go.Object(i).ObjectId;
                // Empty ids and duplicates are skipped, and pick order is kept.
                if (objId != Guid.Empty && !ids.Contains(objId))
                {
                    ids.Add(objId);
                }
            }
            return ids.ToArray();
        }

        // every syrarix point-tree id in the active document, for the component's
        // no-input default. empty outside a doc -- the component renders empty.
        internal static Guid[] GetAllTreeIds()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return Array.Empty<Guid>();
            }

            var ids = new List<Guid>();
            // Locked and hidden trees are included, so the default list does not depend on
            // visibility state.
            foreach (var rh in doc.Objects.GetObjectList(TreeEnumeratorSettings()))
            {
                if (rh is VegetationElement el && el.Mode == VegetationPlacementMode.Point)
                {
                    ids.Add(rh.Id);
                }
            }
            return ids.ToArray();
        }

        // style -> catalog display name for the readout. resolves through the
        // same preset table TryResolveTreeType reads, so the two mappings can't
        // drift; falls back to the enum name for a catalog miss.
        internal static string GetTreeTypeName(CrownStyle style)
        {
            string key = style.ToString();
            foreach (var preset in AssetPresetCache.Trees)
            {
                // The first preset whose style matches wins when several share the same style.
                if (string.Equals(preset.CrownStyle, key, StringComparison.OrdinalIgnoreCase))
                {
                    return preset.Name;
                }
            }
            return key;
        }

        // input: catalog tree -> presetDefaults
        // the presetDefaults are whatever the tree catalog _currently_ says. There's no
        // internal default fallback so we can follow the users custom presets.
        internal static bool TryResolveTreeType(string name, out TreeParameters presetDefaults)
        {
            // On failure the out value is TreeParameters.Default. Callers must check the return
            // value and not treat that default as a catalog entry.
            presetDefaults = TreeParameters.Default;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            name = name.Trim();

            foreach (var preset in AssetPresetCache.Trees)
            {
                // A name matches either the preset's display name or its style text, ignoring
                // case. The first matching preset wins.
                if (string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(preset.CrownStyle, name, StringComparison.OrdinalIgnoreCase))
                {
                    presetDefaults = new TreeParameters
                    {
                        Height        = preset.Height,
                        CrownWidth    = preset.CrownWidth,
                        Bulge         = preset.Bulge,
                        Lift          = preset.Lift,
                        Porosity      = preset.Porosity,
                        Complexity    = TreeParameters.Default.Complexity,
                        Seed          = 0,
                        CrownStyle    = Enum.TryParse<CrownStyle>(preset.CrownStyle, out var s) ? s : CrownStyle.Blob,
                        Season        = TreeSeason.Summer,
                        Transparency  = 0d
                    };
                    return true;
                }
            }
            return false;
        }

        // stable reconcile -------------------------------------------------

        // re-converges the GH-owned tree set for one host component instance
        // against a batch of specs. The specs have no stable document identity
        // by the time they reach us -- GH re-flats the grafted tree list each
        // solve, and moving a source point may even change how many trees're -- so
        // the reconcile rides ours: `_ownedTrees` maps
        // component -> live id list between solves. match by position within
        // that list --> update height/crown/attributes in place, append new
        // trees for more, and delete the surplus at the tail. Transform across
        // the surviving head so moving a source point moves its tree instead of
        // recreating it.
        //
        // `_ownedTrees` doesn't survive a process restart, so on the first
        // solve for a component a tag scan stray-deletes the tagged trees none
        // of our ids claim; the specs then regenerate them.
        internal static void UpdateTrees(Guid sourceId, IReadOnlyList<GrasshopperTreeSpec> specs)
        {
            if (sourceId == Guid.Empty)
            {
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return;
            }

            EnsurePasteWatcher();

            List<Guid> owned;
            bool primed;
            lock (_lock)
            {
                // The list is shared by reference, so later edits outside the lock change the
                // stored entry. A missing entry marks the first solve for this source since the
                // process started.
                primed = _ownedTrees.TryGetValue(sourceId, out owned);
                if (!primed)
                {
                    owned = new List<Guid>();
                    _ownedTrees[sourceId] = owned;
                }
            }

            // Undo recording is off for the whole reconcile so each solve leaves no undo entries.
            // The finally block restores the previous state even when a step throws.
            bool recording = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            try
            {
                // Strays are only scanned on the first solve for this source in the process. After
                // that the in-memory list is taken as complete.
                if (!primed)
                {
                    DeleteTaggedStrays(doc, sourceId, owned);
                }

                // thin belt-and-braces: drop ids whose tree was removed some
                // other way so positional matching stays aligned.
                for (int i = owned.Count - 1; i >= 0; i--)
                {
                    if (doc.Objects.FindId(owned[i]) is not VegetationElement)
                    {
                        owned.RemoveAt(i);
                    }
                }

                double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

                // batch-apply (rerender once) the positionally-matched trees
                // whose parameters changed, on top of the cheap transforms.
                var changes = new List<(Guid, TreeParameters)>();
                bool seasonsChanged = false;

                for (int i = 0; i < specs.Count; i++)
                {
                    var spec = specs[i];
                    var p = ResolveSeed(spec);

                    if (i < owned.Count && doc.Objects.FindId(owned[i]) is VegetationElement existing)
                    {
                        // The spec location is taken as document coordinates. Only height and
                        // crown width are converted between meters and document units, never
                        // positions.
                        var delta = spec.Location - existing.Origin;
                        if (!delta.IsTiny(2.3283064365386963e-10))
                        {
                            // Translating with deleteOriginal keeps the same object id, so the
                            // owned list stays aligned by position. The tolerance skips sub-noise
                            // moves that would otherwise rewrite the object on every solve.
                            doc.Objects.Transform(owned[i], Transform.Translation(delta), deleteOriginal: true);
                        }
                        // The comparison is against the meters spec rescaled to document units. A
                        // match adds nothing to the batch, so an unchanged solve causes no
                        // rebuild.
                        if (!ParametersMatch(existing.Parameters, p, metersToDoc))
                        {
                            changes.Add((owned[i], p));
                        }
                        // per-tree color override: re-apply when it differs
                        // from the spec, which is the spec of record.
                        var curOvr = VegetationElement.GetSeasonOverride(existing);
                        if (curOvr != spec.SeasonOverride)
                        {
                            // the season sweep below carries the rebuild.
                            VegetationElement.SetSeasonOverride(existing, spec.SeasonOverride);
                            seasonsChanged = true;
                        }
                    }
                    else
                    {
                        var docParams = p;
                        docParams.Height *= metersToDoc;
                        docParams.CrownWidth *= metersToDoc;
                        var newId = VegetationElement.CreatePoint(
                            docParams, spec.Location, doc, doc.Layers.CurrentLayerIndex);
                        if (newId != Guid.Empty)
                        {
                            owned.Add(newId);
                            if (doc.Objects.FindId(newId) is VegetationElement createdTree)
                            {
                                // The tag is written only after the id is in the owned list. The
                                // paste watcher's idle re-check therefore finds it claimed and
                                // keeps the tag.
                                createdTree.Attributes.UserDictionary.Set(SourceComponentKey, sourceId);
                                createdTree.CommitChanges();
                                // A season override on a new tree is applied here directly. Only
                                // matched trees go through the global season sweep below.
                                if (spec.SeasonOverride.HasValue)
                                {
                                    VegetationElement.SetSeasonOverride(createdTree, spec.SeasonOverride);
                                    createdTree.SetActiveSeason(spec.SeasonOverride!.Value);
                                }
                            }
                        }
                    }
                }

                // spec count shrank below owned (removed source)
                for (int i = owned.Count - 1; i >= specs.Count; i--)
                {
                    doc.Objects.Delete(owned[i], quiet: true);
                    owned.RemoveAt(i);
                }

                if (changes.Count > 0)
                {
                    // Parameter changes are applied in one batch so the rebuild happens once,
                    // after the moves and additions.
                    new VegetationAdapter().ApplyBatch(changes);
                }

                // The sweep runs once for any number of override changes rather than once per
                // tree.
                if (seasonsChanged)
                {
                    SeasonResolver.ApplyActiveSeasonToAllTrees();
                }
            }
            finally
            {
                doc.UndoRecordingEnabled = recording;
            }

            doc.RedrawFast();
        }

        // forget + delete everything this component owned.
        internal static void RemoveTrees(Guid sourceId)
        {
            if (sourceId == Guid.Empty)
            {
                return;
            }

            List<Guid> owned;
            lock (_lock)
            {
                // The entry is removed even when no document is open. A later UpdateTrees for this
                // id then counts as a first solve and does a stray scan.
                _ownedTrees.TryGetValue(sourceId, out owned);
                _ownedTrees.Remove(sourceId);
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return;
            }

            bool recording = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            try
            {
                if (owned is not null)
                {
                    foreach (var id in owned)
                    {
                        doc.Objects.Delete(id, quiet: true);
                    }
                }

                // stray owned-tagged geometry none of our ids covered (fresh
                // load, or a source that never solved this session).
                DeleteTaggedStrays(doc, sourceId, owned ?? new List<Guid>());
            }
            finally
            {
                doc.UndoRecordingEnabled = recording;
            }

            doc.RedrawFast();
        }

        // -----------------------------------------------------------------

        private static ObjectEnumeratorSettings TreeEnumeratorSettings() => new()
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            DeletedObjects = false,
            IncludeGrips = false,
            IncludeLights = false,
            IncludePhantoms = false,
            ReferenceObjects = false
        };

        // resolves the per-tree RNG seed: an honoured explicit input wins;
        // otherwise a position hash so "every tree varies" costs no input and
        // is stable across recomputes/save-load.
        private static TreeParameters ResolveSeed(GrasshopperTreeSpec spec)
        {
            var p = spec.Parameters;
            if (spec.UsePositionSeed)
            {
                // An explicit seed is kept unless UsePositionSeed is set. The position hash makes
                // the seed follow a moved tree, so moving a point also changes its seed.
                p.Seed = HashPoint(spec.Location);
            }
            return p;
        }

        private static int HashPoint(Point3d pt)
        {
            unchecked
            {
                // unchecked lets the multiply wrap around instead of throwing. The same double
                // coordinates always give the same hash.
                int hash = pt.X.GetHashCode();
                hash = (hash * 397) ^ pt.Y.GetHashCode();
                hash = (hash * 397) ^ pt.Z.GetHashCode();
                return hash;
            }
        }

        // true when an existing tree already matches the incoming parameters,
        // so the reconcile no-ops (stops inputs-changed -> re-solve ->
        // a rebuild per tree per tick with nothing changed). compares the
        // doc-stored params against the incoming meters spec rescaled to doc
        // units; float tolerance for the lossless-but-not-bitwise rescale.
        private static bool ParametersMatch(TreeParameters docParams, TreeParameters meters, double metersToDoc)
        {
            // Integer and enum fields are compared exactly. Only the double fields use the
            // tolerance.
            const double eps = 1e-9;
            return Math.Abs(docParams.Height - meters.Height * metersToDoc) < eps
                && Math.Abs(docParams.CrownWidth - meters.CrownWidth * metersToDoc) < eps
                && Math.Abs(docParams.Bulge - meters.Bulge) < eps
                && Math.Abs(docParams.Lift - meters.Lift) < eps
                && Math.Abs(docParams.Porosity - meters.Porosity) < eps
                && Math.Abs(docParams.Transparency - meters.Transparency) < eps
                && docParams.Seed == meters.Seed
                && docParams.Complexity == meters.Complexity
                && docParams.CrownStyle == meters.CrownStyle;
        }

        // deletes every point tree tagged to `sourceId` that isn't in `owned`
        // — the defensive pass for trees the reconcile can't claim by
        // position: a process restart dropped the in-memory id list for trees
        // a prior run authored, so a reopened doc comes back tagged and the
        // fresh source reconciles a spec list it has no memory of. the stray
        // is the prior run's trees under no current claim -- delete it so the
        // recompute regenerates rather than orphaning it. an id already in
        // `owned` is left for the reconcile's remove-the-extras step, so the
        // component's own intended shrink semantics are untouched.
        private static void DeleteTaggedStrays(RhinoDoc doc, Guid sourceId, List<Guid> owned)
        {
            // Ids are collected first and deleted after the loop, so the object list is not
            // changed while it is being walked.
            List<Guid> strays = null;
            foreach (var rh in doc.Objects.GetObjectList(TreeEnumeratorSettings()))
            {
                // Only point trees tagged with this exact source and missing from owned are
                // collected. Ids already owned are left for the tail trim.
                if (rh is VegetationElement el
                    && el.Mode == VegetationPlacementMode.Point
                    && el.Attributes.UserDictionary.TryGetGuid(SourceComponentKey, out var owner)
                    && owner == sourceId
                    && !owned.Contains(rh.Id))
                {
                    (strays ??= new List<Guid>()).Add(rh.Id);
                }
            }

            if (strays is null)
            {
                return;
            }

            foreach (var id in strays)
            {
                doc.Objects.Delete(id, quiet: true);
            }
        }

        // one-time per process: the Rhino object-add event fires per added
        // object; a tagged tree schedules a re-check on the next idle pass.
        // if no source component's id list holds it by then, it is an
        // untracked copy and its tag is dropped.
        private static void EnsurePasteWatcher()
        {
            // The flag is read and set without the lock. It is only ever set to true, so after the
            // first call the handler stays attached for the life of the process.
            if (_pasteWatcherHooked)
            {
                return;
            }

            _pasteWatcherHooked = true;
            RhinoDoc.AddRhinoObject += static (_, e) =>
            {
                if (e.TheObject is not VegetationElement el || !el.Attributes.UserDictionary.ContainsKey(SourceComponentKey))
                {
                    return;
                }

                var id = e.ObjectId;
                // The check waits for idle because at add time a reconcile may not have recorded
                // the new id yet. Each tagged add subscribes one handler, and that handler
                // unsubscribes itself when it runs.
                RhinoApp.Idle += OnIdle;
                return;

                void OnIdle(object sender, EventArgs args)
                {
                    RhinoApp.Idle -= OnIdle;
                    // The object may have been deleted or the document closed before idle. In that
                    // case there is nothing to untag.
                    if (RhinoDoc.ActiveDoc?.Objects.FindId(id) is not VegetationElement pasted)
                    {
                        return;
                    }

                    lock (_lock)
                    {
                        foreach (var list in _ownedTrees.Values)
                        {
                            if (list.Contains(id))
                            {
                                return; // a source claimed it in the meantime
                            }
                        }
                    }

                    // untracked copy: drop the tag so no reconcile stray-deletes it
                    pasted.Attributes.UserDictionary.Remove(SourceComponentKey);
                    pasted.CommitChanges();
                }
            };
        }
    }
}
