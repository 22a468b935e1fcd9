/*
 * Declares the microclimate analysis manager contract. It builds on the simulation control,
 * statistics, preset, playback and module lifecycle contracts, not on IAnalysisManager. UTCI
 * inputs, date and hour, mesh rotation, resolution and shadow overlay are exposed as bindings.
 * Analysis objects are handled two ways: as a group through select, add, remove and clear, and one
 * at a time by Guid. AddAnalysisObject takes a WindAnalysisObjectMode and GetAnalysisObjects
 * returns WindAnalysisObjectInfo, the same types the wind contract uses.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Microclimate analysis manager.
    /// </summary>
    public interface IMicroclimateManager : ISimulationControllable, IAnalysisStatisticsProvider, IAnalysisPresetManager, IPlaybackCapable, IAnalysisModuleLifecycle
    {
        BooleanBinding Toggle { get; }
        BooleanBinding Feature { get; }
        BooleanBinding WindComfortMode { get; }
        NumericalBinding UtciAirTemp { get; }
        NumericalBinding UtciRelativeHumidity { get; }
        NumericalBinding UtciDNI { get; }
        NumericalBinding UtciDHI { get; }
        NumericalBinding SkyCondition { get; }
        NumericalBinding UtciMonth { get; }
        NumericalBinding UtciDay { get; }
        NumericalBinding UtciHour { get; }
        NumericalBinding AnalysisMeshRotation { get; }
        NumericalBinding Resolution { get; }
        BooleanBinding AverageResults { get; }
        BooleanBinding ShadowOverlay { get; }
        ColorBinding ShadowOverlayColor { get; }
        GradientBinding Gradient { get; }

        NumericalBinding AnalysisObjectCount { get; }
        NumericalBinding DomainObjectCount { get; }
        StringBinding DomainLabel { get; }
        /// <summary>
        /// The domain is set, edited and cleared apart from the analysis objects, and its count and
        /// label are bindings.
        /// </summary>
        void SetDomain();
        void EditDomain();
        void ClearDomain();
        void SelectAnalysisObjects();
        void AddAnalysisObjects();
        void RemoveAnalysisObjects();
        void ClearAnalysisObjects();

        void AddAnalysisObject(WindAnalysisObjectMode mode);
        IReadOnlyList<WindAnalysisObjectInfo> GetAnalysisObjects();
        void SelectAnalysisObject(Guid id);
        void ZoomAnalysisObject(Guid id);
        void SetAnalysisObjectVisibility(Guid id, bool visible);
        void DeleteAnalysisObject(Guid id);
    }
}
