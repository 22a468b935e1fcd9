/*
 * Declares the stormwater analysis manager contract over six base contracts. Rainfall, depth,
 * velocity and flowline settings are bindings, and terrain meshes and building objects have edit
 * calls.
 */
namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Stormwater analysis manager.
    /// </summary>
    public interface IStormwaterManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IPlaybackCapable, ISimulationControllable, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }

        NumericalBinding RainIntensity { get; }

        GradientBinding Gradient { get; }
        NumericalBinding MaxDepth { get; }

        BooleanBinding VelocityMode { get; }
        GradientBinding VelocityGradient { get; }
        NumericalBinding MaxVelocity { get; }

        BooleanBinding FlowlinesMode { get; }
        NumericalBinding FlowlinesCount { get; }
        NumericalBinding FlowlinesLength { get; }
        NumericalBinding FlowlinesThickness { get; }

        /// <summary>
        /// These four repeat members of the same name and type from IPlaybackCapable and, for
        /// IsSimulationRunning, ISimulationControllable. One public property on the implementing
        /// class satisfies every such declaration at once.
        /// </summary>
        NumericalBinding SimulationDuration { get; }
        NumericalBinding TimelinePosition { get; }
        BooleanBinding IsSimulationRunning { get; }
        BooleanBinding IsLive { get; }

        NumericalBinding Resolution { get; }

        /// <summary>
        /// Terrain meshes have a select call; building objects do not.
        /// </summary>
        NumericalBinding TerrainObjectCount { get; }
        NumericalBinding BuildingObjectCount { get; }
        void SelectTerrainMesh();
        void AddTerrainMesh();
        void RemoveTerrainMesh();
        void ClearTerrainMesh();
        void AddBuildingObjects();
        void RemoveBuildingObjects();
        void ClearBuildingObjects();
    }
}
