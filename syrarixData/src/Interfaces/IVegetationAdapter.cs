using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// TSeason must be an enum so that a season override can be a nullable value.
    /// </summary>
    public interface IVegetationAdapter<TParameters, TSeason>
      where TSeason : struct, Enum
    {
        IReadOnlyList<VegetationSelectionInfo<TParameters>> GetSelectedVegetation();
        /// <summary>
        /// Returns null when nothing, or not exactly one item, is selected.
        /// </summary>
        VegetationSelectionInfo<TParameters>? GetSelectedVegetationItem();
        IReadOnlyList<VegetationGeneratorInfo<TParameters>> GetVegetationGenerators();
        IReadOnlyList<KeyValuePair<string, string>> GetAttributes(Guid id);

        void TriggerAddVegetationCommand();
        void TriggerAddVegetationCommand(VegetationMode mode);
        /// <summary>
        /// Reports whether the current selection could be converted.
        /// </summary>
        bool TryAddVegetationFromSelection();
        void SelectVegetation(Guid id);
        void ZoomVegetation(Guid id);
        void SetVegetationVisibility(Guid id, bool visible);
        void DeleteVegetation(Guid id);
        void RenameVegetation(Guid id, string name);

        /// <summary>Apply a new parameter-pack + geometry rebuild to one instance.
        /// <paramref name="redraw"/> = false suppresses the per-call viewport invalidate
        /// for batch applies — caller drives the redraw via <c>TriggerRefresh</c>.</summary>
        void ApplyParameters(Guid id, TParameters newParams, bool redraw = true);
        /// <summary>
        /// Same redraw rule as ApplyParameters.
        /// </summary>
        void ApplySpacing(Guid id, double spacing, bool redraw = true);

        /// <summary>
        /// Recompute instance positions on a generator guide using the supplied
        /// spacing / jitter / scale-range.
        /// <paramref name="redraw"/> = false suppresses the per-call viewport invalidate
        /// for batch applies — caller drives the redraw via <c>TriggerRefresh</c>.
        /// <paramref name="recordUndo"/> = false skips the per-call internal undo
        /// push, so the caller can record one coalesced entry for a whole gesture.
        /// </summary>
        void ApplyDistribution(Guid id, double spacing, double jitter, double scaleMin, double scaleMax,
                                bool redraw = true, bool recordUndo = true,
                                bool commitPersistentData = true, bool force = false);

        /// <summary>Enter a comfort-tool live-preview: snapshot baseline for
        /// revert on cancel, suppress per-call undo records.</summary>
        void BeginDynamicPreview(IReadOnlyList<VegetationSelectionInfo<TParameters>> baseline);

        /// <summary>Apply a single frame update to many instances at once,
        /// without triggering a full display-cache rebuild. The
        /// calling tool is responsible for invalidating the viewport.</summary>
        void PreviewDynamicBatch(IReadOnlyList<(Guid Id, TParameters NewParams)> updates);

        /// <summary>Tear down the live-preview state.</summary>
        void EndDynamicPreview();

        /// <summary>
        /// The batch form of ApplyParameters, with the same redraw, undo, commit and force flags.
        /// </summary>
        void ApplyBatch(IReadOnlyList<(Guid Id, TParameters NewParams)> updates,
                                  bool redraw = true, bool recordUndo = true,
                                  bool commitPersistentData = true, bool force = false);

        /// <summary>Set or clear the per-instance season override on each
        /// matching vegetation.</summary>
        void SetSeasonOverride(IReadOnlyList<Guid> ids, TSeason? season);

        /// <summary>Read effective season override per id. Returns null
        /// entries for instances without one set.</summary>
        IReadOnlyList<TSeason?> GetSeasonOverrides(IReadOnlyList<Guid> ids);

        /// <summary>Apply an opacity change to many vegetation instances without
        /// rebuilding their display geometry.</summary>
        void ApplyPorosityBatch(IReadOnlyList<(Guid Id, double NewPorosity)> updates);
        /// <summary>
        /// Like ApplyPorosityBatch, but it can leave out undo and persistence for drags.
        /// </summary>
        void ApplyTransparencyBatch(IReadOnlyList<(Guid Id, double NewTransparency)> updates,
                                    bool recordUndo = true, bool commitPersistentData = true);
    }
}
