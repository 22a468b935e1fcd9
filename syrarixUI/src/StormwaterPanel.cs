/*
 * Builds the whole stormwater panel in its constructor as a vertical stack of controls bound to
 * the manager's bindings, so edits reach the manager directly. Apart from a few local bindings,
 * the panel keeps no state of its own. From top to bottom it holds a surface/flowlines toggle,
 * terrain and building selection, a simulation section that appears only once there is simulation
 * data, rain and flowline sliders, appearance controls that swap with the flowlines and velocity
 * modes, and an expert-only resolution slider. Handlers it attaches to the manager's bindings are
 * detached through TrackDispose.
 */
using System.ComponentModel;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using Label = syrarix.UI.Core.Label;

namespace syrarix.UI;

public class StormwaterPanel : StackPanel {
    public StormwaterPanel(IGlobalSettings settings, IStormwaterManager manager) {
        // The documentation ids given to the child controls below all start with this same
        // "stormwater" prefix.
        DocumentationModuleSlug = "stormwater";
        Orientation = Orientation.Vertical;
        Spacing = Settings.ContentSpacing;
        // ToUpperInvariant gives the same header casing whatever the current culture is.
        this.AddHeader(Strings.Stormwater_Label.ToUpperInvariant());

        // The toggle writes straight into manager.FlowlinesMode. The two swappable sections
        // further down read that same binding, so flipping it changes which sliders and appearance
        // controls are shown.
        var modeToggle = new SegmentedToggle {
            Binding = manager.FlowlinesMode,
            FixedHeight = Settings.SliderHeight,
            LeftContent = new Label(Strings.Surface_Label) { Font = LabelFont.Small, IsEditable = false },
            RightContent = new Label(Strings.Flowlines_Label) { Font = LabelFont.Small, IsEditable = false }
        };
        modeToggle.WithDocumentationId("stormwater.toggle.surface-flowlines").WithExtendedTooltip();

        this.AddVerticalSpace(Settings.SpaceDouble);
        AddChild(modeToggle);

        // Each selection button gets the manager's object count plus three callbacks that remove,
        // add and clear the geometry. The callbacks ignore their argument and only forward to the
        // manager.
        var terrainButton = ButtonExtensions
            .CreateSelectionButton("terrain",
                                   manager.TerrainObjectCount,
                                   _ => manager.RemoveTerrainMesh(),
                                   _ => manager.AddTerrainMesh(),
                                   _ => manager.ClearTerrainMesh())
            .WithDocumentationId("stormwater.selection.terrain")
            .WithExtendedTooltip();
        var buildingsButton = ButtonExtensions
            .CreateSelectionButton("buildings",
                                   manager.BuildingObjectCount,
                                   _ => manager.RemoveBuildingObjects(),
                                   _ => manager.AddBuildingObjects(),
                                   _ => manager.ClearBuildingObjects())
            .WithDocumentationId("stormwater.selection.buildings")
            .WithExtendedTooltip();

        this
            .AddVerticalSpace(Settings.SpaceDouble)
            .AddHeaderSecondary(Strings.Geometry_Label);
        AddChild(terrainButton);
        AddChild(buildingsButton);

        // Recording support is optional: a manager that does not implement
        // IRecordingLibraryCapable leaves this null, and every later use treats that case as
        // having zero recordings.
        var recordingLibrary = manager as IRecordingLibraryCapable;
        // Recordings are loaded before hasSimData is first computed, so the initial value already
        // counts the recordings stored for the active document.
        recordingLibrary?.LoadRecordingsForActiveDocument();

        // Simulation data counts as present when any one of four tests holds: a simulation is
        // running, terrain is selected, the timeline spans a range, or recordings exist. For
        // example, with nothing running, no terrain, minimum equal to maximum and no recordings,
        // Active is false and the simulation section stays empty. Adding one terrain object makes
        // it true. The same expression is repeated in both handlers below, so a change to one copy
        // must be made in all three.
        var hasSimData = new BooleanBinding {
            Active = manager.IsSimulationRunning.Active
                  || manager.TerrainObjectCount.CurrentValue > 0
                  || manager.TimelinePosition.MaxValue > manager.TimelinePosition.MinValue
                  || (recordingLibrary?.Recordings.Count ?? 0) > 0
        };
        PropertyChangedEventHandler simulationControlsChangedHandler = (_, e) => {
            // An empty or null PropertyName means that every property changed, so it triggers a
            // recompute just like the four named properties do. Changes to other properties are
            // ignored.
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName is nameof(BooleanBinding.Active) or nameof(NumericalBinding.CurrentValue)
                          or nameof(NumericalBinding.MinValue) or nameof(NumericalBinding.MaxValue))
                hasSimData.Active = manager.IsSimulationRunning.Active
                                 || manager.TerrainObjectCount.CurrentValue > 0
                                 || manager.TimelinePosition.MaxValue > manager.TimelinePosition.MinValue
                                 || (recordingLibrary?.Recordings.Count ?? 0) > 0;
        };
        // The one handler is shared by all four bindings because it rereads every input on each
        // call. It never uses the sender.
        manager.IsSimulationRunning.PropertyChanged += simulationControlsChangedHandler;
        manager.TerrainObjectCount.PropertyChanged += simulationControlsChangedHandler;
        manager.BuildingObjectCount.PropertyChanged += simulationControlsChangedHandler;
        manager.TimelinePosition.PropertyChanged += simulationControlsChangedHandler;
        ListChangedEventHandler recordingsChangedHandler = (_, _) => {
            hasSimData.Active = manager.IsSimulationRunning.Active
                             || manager.TerrainObjectCount.CurrentValue > 0
                             || manager.TimelinePosition.MaxValue > manager.TimelinePosition.MinValue
                             || (recordingLibrary?.Recordings.Count ?? 0) > 0;
        };
        // The recordings list reports changes through ListChanged instead of PropertyChanged, so
        // it needs its own handler. It is attached only when the manager supports recordings.
        if (recordingLibrary != null) recordingLibrary.Recordings.ListChanged += recordingsChangedHandler;

        // The manager and its bindings can outlive this panel. Detaching here stops them from
        // holding on to these handlers, and through them the panel, after disposal. The removals
        // must match the subscriptions above one for one.
        TrackDispose(() => {
            manager.IsSimulationRunning.PropertyChanged -= simulationControlsChangedHandler;
            manager.TerrainObjectCount.PropertyChanged -= simulationControlsChangedHandler;
            manager.BuildingObjectCount.PropertyChanged -= simulationControlsChangedHandler;
            manager.TimelinePosition.PropertyChanged -= simulationControlsChangedHandler;
            if (recordingLibrary != null) recordingLibrary.Recordings.ListChanged -= recordingsChangedHandler;
        });

        // The empty first builder means this section shows nothing in one state of hasSimData. The
        // other builder adds the simulation header and controls.
        this.AddSwappableSection(hasSimData, _ => { }, p => {
            p.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary("Simulation");
            // The manager is passed as both of the first two arguments.
            p.AddChild(new SimulationControlPanel(manager, manager, "stormwater.toggle.live-recording"));
        });

        this
            .AddVerticalSpace(Settings.SpaceSingle)
            .AddHeaderSecondary(Strings.Settings_Label)
            .AddDocumentedLabelAndSliderExtended("stormwater.slider.rain", Strings.Rain_Label,
                                                 manager.RainIntensity.WithSliderSettingsLimits(0, double.PositiveInfinity, true),
                                                 new UnitBinding { Unit = Unit.MillimeterPerHour }, 1f);

        // Depending on FlowlinesMode, this section shows either nothing or three flowline sliders:
        // thickness from 0.5 with an open upper limit, count between 1000 and 20000, and length
        // from 5, shown in the user's unit system.
        this.AddSwappableSection(
            manager.FlowlinesMode,
            _ => { },
            p => p.AddDocumentedLabelAndSlider("stormwater.slider.thickness", Strings.Thickness_Label,
                                               manager.FlowlinesThickness.WithSliderSettingsLimits(0.5, double.PositiveInfinity, true))
                .AddDocumentedLabelAndSlider("stormwater.flowlines.count", Strings.Count_Label,
                                             manager.FlowlinesCount.WithSliderSettingsLimits(1000, 20000, true))
                .AddDocumentedLabelAndSliderExtended("stormwater.flowlines.length", Strings.Length_Label,
                                                     manager.FlowlinesLength.WithSliderSettingsLimits(5, double.PositiveInfinity, true),
                                                     settings.UnitSystem)
        );

        // This second toggle drives manager.VelocityMode. It only decides between the depth and
        // velocity colour controls in the surface half of the appearance section.
        var velocityModeToggle = new SegmentedToggle {
            Binding = manager.VelocityMode,
            FixedHeight = Settings.SliderHeight,
            LeftContent = new Label(Strings.Depth_Label) { Font = LabelFont.Small, IsEditable = false },
            RightContent = new Label(Strings.Velocity_Label) { Font = LabelFont.Small, IsEditable = false }
        }.WithDocumentationId("stormwater.toggle.depth-velocity").WithExtendedTooltip();

        // The edit callback comes from the global settings, so colour editing is handled outside
        // this panel.
        var waterColor = new GradientControl(manager.Gradient) {
            FixedHeight = Settings.SliderHeight,
            CornerRadius = 4f,
            OnRequestEdit = settings.EditColor,
            PresetProvider = GradientPresets.GetStormwaterPresets
        };

        // Of the four bindings, only the second comes from the manager (MaxDepth). The others are
        // fresh local values starting at 0, 0 and 1000, and nothing else holds them, so changes to
        // them are not stored anywhere outside this control. The range shows whole centimetres and
        // steps by 10.
        var depthRange = new SliderRange(new NumericalBinding { CurrentValue = 0 },
                                         manager.MaxDepth.WithSliderSettingsLimits(0, double.PositiveInfinity, true),
                                         new NumericalBinding { CurrentValue = 0 },
                                         new NumericalBinding { CurrentValue = 1000 }) {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = Settings.SliderHeight,
            AutoAdjustIncrement = false,
            Increment = 10,
            DecimalPlaces = 0,
            DisplayUnit = new UnitBinding { Unit = Unit.Centimeter },
        };

        var velocityColor = new GradientControl(manager.VelocityGradient) {
            FixedHeight = Settings.SliderHeight,
            CornerRadius = 4f,
            OnRequestEdit = settings.EditColor,
            PresetProvider = () => {
                // Velocity gradients reuse the wind preset catalogue. Each four-item preset tuple
                // is widened to five items by adding 2f, and the categories are passed through
                // unchanged.
                var (cats, presets) = GradientPresets.GetWindPresets();
                return (cats, cat => presets(cat).Select(p => (p.Item1, p.Item2, p.Item3, p.Item4, 2f)).ToList());
            }
        };

        var velocityRange = new SliderRange(new NumericalBinding { CurrentValue = 0 },
                                            manager.MaxVelocity.WithSliderSettingsLimits(0, double.PositiveInfinity, true),
                                            new NumericalBinding { CurrentValue = 0 },
                                            new NumericalBinding { CurrentValue = 10 }) {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = Settings.SliderHeight,
            AutoAdjustIncrement = false,
            Increment = 0.1,
            DisplayUnit = new UnitBinding { Unit = Unit.MeterPerSecond }
        };

        // This is a second instance built with the same settings as velocityRange and bound to the
        // same MaxVelocity, so both ranges edit one manager value. Each control is created once,
        // and the section builders capture it, so it is the same instance that gets added whenever
        // its section is built.
        var flowlineVelocityRange = new SliderRange(new NumericalBinding { CurrentValue = 0 },
                                                    manager.MaxVelocity.WithSliderSettingsLimits(0, double.PositiveInfinity, true),
                                                    new NumericalBinding { CurrentValue = 0 },
                                                    new NumericalBinding { CurrentValue = 10 }) {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = Settings.SliderHeight,
            AutoAdjustIncrement = false,
            Increment = 0.1,
            DisplayUnit = new UnitBinding { Unit = Unit.MeterPerSecond }
        };

        // This duplicates velocityColor over the same manager.VelocityGradient, giving the
        // flowlines half of the appearance section its own control instance.
        var flowlineVelocityColor = new GradientControl(manager.VelocityGradient) {
            FixedHeight = Settings.SliderHeight,
            CornerRadius = 4f,
            OnRequestEdit = settings.EditColor,
            PresetProvider = () => {
                var (cats, presets) = GradientPresets.GetWindPresets();
                return (cats, cat => presets(cat).Select(p => (p.Item1, p.Item2, p.Item3, p.Item4, 2f)).ToList());
            }
        };

        this
            .AddVerticalSpace(Settings.SpaceSingle)
            .AddHeaderSecondary(Strings.Appearance_Label);

        // In one FlowlinesMode state, this shows the depth/velocity toggle with a nested section
        // keyed on VelocityMode. In the other, it shows only the flowline velocity gradient and
        // range. The documentation ids repeat across the two halves because the same settings are
        // described.
        this.AddSwappableSection(
            manager.FlowlinesMode,
            p => {
                p.AddChild(velocityModeToggle);
                p.AddVerticalSpace(Settings.SpaceHalf);
                p.AddSwappableSection(manager.VelocityMode,
                    q => q.AddDocumentedLabelAndControlsExtended("stormwater.gradient.depth", Strings.Depth_Label, waterColor)
                          .AddDocumentedLabelAndControlsExtended("stormwater.range.depth", Strings.Range_Label, depthRange),
                    q => q.AddDocumentedLabelAndControlsExtended("stormwater.gradient.velocity", Strings.Velocity_Label, velocityColor)
                          .AddDocumentedLabelAndControlsExtended("stormwater.range.velocity", Strings.Range_Label, velocityRange));
            },
            p => p.AddDocumentedLabelAndControlsExtended("stormwater.gradient.velocity", Strings.Velocity_Label, flowlineVelocityColor)
                  .AddDocumentedLabelAndControlsExtended("stormwater.range.velocity", Strings.Range_Label, flowlineVelocityRange)
        );

        // The resolution slider exists only inside this section tied to settings.ExpertMode. Its
        // limits are 0.2 and positive infinity, and it is shown in the user's unit system.
        var expertSection = new ExpertSection(settings.ExpertMode, section => {
            section.AddVerticalSpace(Settings.SpaceDouble);
            section.AddHeaderSecondary(Strings.AdvancedSettings_Label);
            section.AddDocumentedLabelAndSliderExtended("stormwater.slider.resolution", Strings.Resolution_Label,
                                                manager.Resolution.WithSliderSettingsLimits(0.2, double.PositiveInfinity, true),
                                                settings.UnitSystem);
        });
        AddChild(expertSection);
    }
}
