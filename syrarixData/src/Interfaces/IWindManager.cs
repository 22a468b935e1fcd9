/*
 * Declares the wind analysis manager contract over six base contracts. Display settings come as
 * bindings grouped by mode: streamlines, surface flowlines, voxels, speedup and comfort, each with
 * its own range or gradient. Comfort mode adds direction count, warmup, averaging, a standard
 * selection and a NEN 8100 safety toggle, and its date range is set through SetDateRange. Analysis
 * objects, emitters and the domain are each managed through group calls, and analysis objects and
 * emitters also one at a time by Guid. AnalysisObjectsChanged is declared for listeners of the
 * analysis object list.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Wind analysis manager.
    /// </summary>
    public interface IWindManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, ISimulationControllable, IPlaybackCapable, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }
        BooleanBinding StreamlinesMode { get; }
        BooleanBinding AverageResults { get; }
        BooleanBinding SurfaceFlowlines { get; }
        NumericalBinding SurfaceFlowlineSpeed { get; }
        NumericalBinding SurfaceFlowlineLength { get; }
        NumericalBinding SurfaceFlowlineThickness { get; }
        NumericalBinding SurfaceFlowlineCount { get; }
        BooleanBinding ShowVoxels { get; }
        BooleanBinding ShowSolidVoxels { get; }

        BooleanBinding WindComfortMode { get; }
        BooleanBinding WindComfortSeasonMode { get; }
        NumericalBinding WindComfortDirections { get; }
        NumericalBinding WindComfortWarmup { get; }
        NumericalBinding WindComfortAveraging { get; }
        NumericalBinding StartMonth { get; }
        NumericalBinding StartDay { get; }
        NumericalBinding WindHour { get; }
        NumericalBinding EndMonth { get; }
        NumericalBinding EndDay { get; }
        NumericalBinding AnalysisMeshRotation { get; }

        NumericalBinding InletVelocity { get; }
        NumericalBinding StreamlinesThickness { get; }
        NumericalBinding StreamlinesCount { get; }
        NumericalBinding StreamlinesLength { get; }
        NumericalBinding FramesPerSecond { get; }
        NumericalBinding Smoothing { get; }
        NumericalBinding Resolution { get; }
        BooleanBinding AMRMode { get; }
        NumericalBinding AMRLevelCount { get; }
        NumericalBinding MinVelocity { get; }
        NumericalBinding MaxVelocity { get; }
        GradientBinding Gradient { get; }

        BooleanBinding SpeedupMode { get; }
        NumericalBinding MinSpeedup { get; }
        NumericalBinding MaxSpeedup { get; }
        GradientBinding SpeedupGradient { get; }

        /// <summary>
        /// Comfort-mode wind comfort standard selection.
        /// </summary>
        NumericalBinding ComfortStandardToggle { get; }

        /// <summary>
        /// When true and comfort mode is on, the display switches to the
        /// NEN 8100 safety pass/fail view.
        /// </summary>
        BooleanBinding NenSafetyMode { get; }

        GradientBinding ComfortGradient { get; }

        NumericalBinding AnalysisObjectCount { get; }
        NumericalBinding EmitterObjectCount { get; }
        /// <summary>
        /// Emitter grid width, height and spacing are bindings placed next to the emitter count.
        /// </summary>
        NumericalBinding EmitterGridWidth { get; }
        NumericalBinding EmitterGridHeight { get; }
        NumericalBinding EmitterGridSpacing { get; }

        NumericalBinding DomainObjectCount { get; }
        StringBinding DomainLabel { get; }
        void SelectAnalysisObjects();
        void AddAnalysisObjects();
        /// <summary>
        /// AddAnalysisObject takes a WindAnalysisObjectMode, the same type the microclimate
        /// contract uses.
        /// </summary>
        void AddAnalysisObject(WindAnalysisObjectMode mode);
        void RemoveAnalysisObjects();
        void ClearAnalysisObjects();
        IReadOnlyList<WindAnalysisObjectInfo> GetAnalysisObjects();
        /// <summary>
        /// Of the two contracts that expose this list, only the wind one declares a change event
        /// for it.
        /// </summary>
        event Action AnalysisObjectsChanged;
        void SelectAnalysisObject(Guid id);
        void ZoomAnalysisObject(Guid id);
        void SetAnalysisObjectVisibility(Guid id, bool visible);
        /// <summary>
        /// Elevation is given in document units, not in a fixed unit.
        /// </summary>
        void SetAnalysisObjectElevation(Guid id, double elevationDocUnits);
        void DeleteAnalysisObject(Guid id);

        void SelectEmitterObjects();
        /// <summary>
        /// Emitters have group calls and per-Guid calls, and AddEmitter takes no arguments.
        /// </summary>
        void AddEmitterObjects();
        void RemoveEmitterObjects();
        void ClearEmitterObjects();
        IReadOnlyList<WindEmitterObjectInfo> GetEmitterObjects();
        void AddEmitter();
        void DeleteEmitter(Guid id);
        void SetEmitterVisibility(Guid id, bool visible);
        void SelectEmitter(Guid id);
        void ZoomEmitter(Guid id);
        void SetDomain();
        void EditDomain();
        void ClearDomain();
        /// <summary>
        /// Unlike the microclimate contract, the domain here also has a select call.
        /// </summary>
        void SelectDomain();
        /// <summary>
        /// Begin and End resolution edits come as a pair, as on the sunlight contract.
        /// </summary>
        void BeginResolutionEdit();
        void EndResolutionEdit();
        /// <summary>
        /// End month and day are optional, as on the sunlight contract.
        /// </summary>
        void SetDateRange(
            int startMonth,
            int startDay,
            int? endMonth = null,
            int? endDay = null);
    }
}
