using System;
using System.Collections.Generic;
using syrarix.Core.GIS;
using syrarix.Data;

namespace syrarix.SceneGeneration;

/// <summary>
/// Maps a calendar position onto a deciduous tree season using the document's
/// hemisphere convention. Leaf-on season is March 21 to September 21 inclusive;
/// everything else is leaf-off season.
/// </summary>
internal static class SeasonResolver
{
    /// <summary>
    /// The year 2000 is a leap year, so February 29 maps onto a valid reference date and only month
    /// and day take part in comparisons.
    /// </summary>
    private static readonly DateTime LeafOnStart = new(2000, 3, 21);
    /// <summary>
    /// Exclusive upper bound: September 21 is the last leaf-on day, so the range test uses &lt;
    /// against September 22.
    /// </summary>
    private static readonly DateTime LeafOffStart = new(2000, 9, 22);

    /// <summary>
    /// Pure seasonal date predicate. March 21..September 21 (southern
    /// hemisphere inverted) is leaf-on; all other dates are leaf-off.
    /// </summary>
    public static TreeSeason DeriveSeasonFromDate(DateTime date, bool isSouthernHemisphere)
    {
        // Drops the year so dates from any year compare against the same reference bounds;
        // February 29 stays valid because 2000 is a leap year.
        DateTime dayOfYear = new(2000, date.Month, date.Day);
        bool leafOn = dayOfYear >= LeafOnStart && dayOfYear < LeafOffStart;
        // Southern hemisphere inverts the northern result, e.g. June 1 is leaf-on north and
        // leaf-off south; March 21 itself is leaf-off south.
        return isSouthernHemisphere ? (!leafOn ? TreeSeason.Summer : TreeSeason.Winter)
                                    : (leafOn ? TreeSeason.Summer : TreeSeason.Winter);
    }

    public static TreeSeason DeriveActiveSeason()
    {
        // Either global may be null; every fallback below then ends at the local clock and
        // northern hemisphere.
        GlobalSettings? gs = SyrarixData.GlobalSettings;
        AnalysisManagerCollection? amc = SyrarixData.AnalysisManagerCollection;
        string? tab = gs?.ActiveTabName?.Text;
        bool isSouthernHemisphere = gs?.IsSouthernHemisphere ?? false;

        DateTime selected;
        // Tab names are compared as exact strings, so a renamed tab silently falls through to the
        // location date.
        if (tab == "Sunlight" && amc?.SunlightManager is { } sm)
        {
            // In season-only mode, SeasonStart is the source of truth.
            bool seasonOnly = sm.SeasonMode.Active && !sm.ShadowMode.Active;
            // Slider values are read as doubles and truncated by the cast; SafeDate then clamps
            // them into a real calendar date.
            selected = SafeDate(
                (int)(seasonOnly ? sm.SeasonStartMonth : sm.StartMonth).CurrentValue,
                (int)(seasonOnly ? sm.SeasonStartDay : sm.StartDay).CurrentValue);
        }
        else if (tab == "Wind" && amc?.WindManager != null)
        {
            selected = SafeDate((int)amc.WindManager.StartMonth.CurrentValue, (int)amc.WindManager.StartDay.CurrentValue);
        }
        else if (tab == "Microclimate" && amc?.WindManager != null)
        {
            // Microclimate reads the UTCI date from the wind manager, not the wind start date.
            selected = SafeDate((int)amc.WindManager.UtciMonth.CurrentValue, (int)amc.WindManager.UtciDay.CurrentValue);
        }
        else
        {
            // Used for any other tab, or when the matching manager is missing.
            selected = gs?.LocTime?.Date ?? DateTime.Now;
        }

        return DeriveSeasonFromDate(selected, isSouthernHemisphere);
    }

    /// <summary>
    /// Clamps out-of-range UI values instead of throwing, e.g. month 13, day 40 becomes December 31
    /// and February 30 becomes February 29.
    /// </summary>
    private static DateTime SafeDate(int month, int day)
    {
        month = Math.Clamp(month, 1, 12);
        // Uses the leap year 2000 so February allows day 29.
        int maxDay = DateTime.DaysInMonth(2000, month);
        day = Math.Clamp(day, 1, maxDay);
        return new DateTime(2000, month, day);
    }

    /// <summary>
    /// Applies the active season to all VegetationElements (respecting per-tree overrides).
    /// Returns an event args describing the updated meshes, or null when there are no
    /// trees or no active document. Pass <paramref name="forceReplace"/> to replace the
    /// season geometry even when it did not change.
    /// If <paramref name="deferAnalysisTriggerFor"/> is set, analysis meshes that would
    /// otherwise get an inline trigger on that manager are not triggered here; the caller
    /// must trigger that manager after merging the returned event (so a single callback
    /// delivers both base- and analysis-mesh updates atomically).
    /// </summary>
    public static ObjectManagementEventArgs? ApplyActiveSeasonToAllTrees(bool forceReplace = false, AnalysisManager? deferAnalysisTriggerFor = null)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null) return null;

        var activeSeason = DeriveActiveSeason();

        int treeCount = 0;
        var changedIds = new List<Guid>();

        foreach (var ro in doc.Objects)
        {
            if (ro is not VegetationElement tree) continue;
            treeCount++;

            // A per-tree override wins over the active season, so overridden trees keep their own
            // season whatever the tab date is.
            var effectiveSeason = VegetationElement.GetSeasonOverride(tree) ?? activeSeason;
            bool changedBase = tree.SetActiveSeason(effectiveSeason, forceReplace, true);

            // With forceReplace every tree is reported as changed, even when its season stayed the
            // same.
            if (changedBase || forceReplace)
            {
                changedIds.Add(tree.Id);
            }
        }

        // Checked after the loop so that a document with trees but no changes still refreshes
        // analyses and returns an event, possibly empty.
        if (treeCount == 0) return null;

        // Process the season change eagerly.
        var registeredEvent = RefreshAnalysisGeometry(changedIds, deferAnalysisTriggerFor, seasonOnly: true);
        // A forced replace rebuilds all trees, so the conduit marks them fully dirty instead of
        // only flagging a season change.
        if (forceReplace)
        {
            var conduit = SyrarixData.DiagramConduit;
            conduit?.MarkObjectsDirty(changedIds);
        }
        else
        {
            // User-driven season change: mark the changed trees so their
            // analysis meshes realign with the new season.
            SyrarixData.DiagramConduit?.MarkTreeSeasonsChanged(changedIds);
        }

        // Explicit redraw so the user-driven path doesn't need an external
        // Redraw call. Skipped when an analysis manager called us with a
        // deferred trigger.
        if (changedIds.Count > 0 && deferAnalysisTriggerFor == null)
        {
            // Skipped when nothing changed, to avoid a needless redraw.
            doc.Views.Redraw();
        }

        return registeredEvent;
    }

    /// <summary>
    /// Resets the cached transforms of each changed tree in every analysis manager that
    /// holds it, refreshes its BVH entry (or marks it pending while the manager is
    /// disabled) and triggers analysis on enabled managers.
    /// When AnalysisManagerCollection is null, nothing is done.
    /// Returns an event args for one manager whose trigger was deferred (so the
    /// caller can merge it before invoking that manager's single trigger).
    /// </summary>
    internal static ObjectManagementEventArgs? RefreshAnalysisGeometry(
        IReadOnlyCollection<Guid> changedTreeIds,
        AnalysisManager? deferAnalysisTriggerFor = null,
        bool seasonOnly = false)
    {
        // A null or empty list returns before any manager is touched, so no trigger fires.
        if (changedTreeIds == null || changedTreeIds.Count == 0) return null;

        var amc = SyrarixData.AnalysisManagerCollection;
        var analysisManagers = amc?.Collection;
        if (analysisManagers == null) return null;

        ObjectManagementEventArgs? deferred = null;
        foreach (var manager in analysisManagers)
        {
            bool baseChanged = false;
            bool analysisChanged = false;
            // Collects only the ids this manager holds, so each event lists just its own objects.
            List<Guid> changedObjectIds = [];
            foreach (var id in changedTreeIds)
            {
                if (!manager.ContainsKey(id)) continue;

                changedObjectIds.Add(id);
                var builder = manager[id];
                // Clears cached transforms so the next build recomputes placement from the new
                // season geometry instead of reusing a stale transform.
                builder.IsDynamic = false;
                builder.DynamicXform = Rhino.Geometry.Transform.Identity;
                builder.Xform = Rhino.Geometry.Transform.Unset;

                bool isAnalysis = manager.AnalysisMeshesContainsKey(id);
                if (isAnalysis) analysisChanged = true;
                else baseChanged = true;

                if (manager.Enabled)
                {
                    // A season-only change swaps the tree's seasonal geometry in place; otherwise
                    // analysis meshes need a full rebuild and base meshes only a refresh.
                    if (seasonOnly)
                        manager.ApplyActiveTreeSeasonInBVH(id);
                    else if (isAnalysis)
                        manager.RefreshAndReplaceInBVH(id);
                    else
                        manager.RefreshAndReplaceInBVH(id);
                }
                else
                {
                    // Mark dirty; the manager will re-sync on enable.
                    if (seasonOnly)
                        builder.HasPendingSeasonChange = true;
                    else
                        builder.HasPendingChanges = true;
                }
            }

            // Disabled managers get no event; their pending flags take over once re-enabled.
            if (manager.Enabled && (baseChanged || analysisChanged))
            {
                var eventArgs = new ObjectManagementEventArgs
                {
                    BaseMeshChanged = baseChanged,
                    AnalysisMeshChanged = analysisChanged,
                    ChangedObjectIds = [.. changedObjectIds],
                };
                // Only one deferred event is kept; it belongs to the single manager the caller
                // named.
                if (ReferenceEquals(manager, deferAnalysisTriggerFor))
                {
                    // Caller will invoke TriggerAnalysis on this manager once;
                    // merging is done by the caller.
                    deferred = eventArgs;
                }
                else
                {
                    manager.TriggerAnalysis(eventArgs);
                }
            }
        }

        return deferred;
    }
}
