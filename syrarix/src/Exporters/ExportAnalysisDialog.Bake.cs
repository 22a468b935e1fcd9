/*
 * Builds the Bake tab. It shows one group of target toggles for each analysis whose manager toggle
 * is on, plus legend and statistics toggles. The starting selection is the remembered
 * state.BakeTargets, filtered to the groups that are active now. On first use, or when none of the
 * remembered targets still applies, it falls back to defaults taken from each active manager's
 * current display mode. The bindings go back through out parameters; CaptureDialogState in the
 * dialog later rebuilds state.BakeTargets from them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using syrarix.Data;
using syrarix.UI.Core;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		/// <summary>
		/// One section of the Bake tab: its header text and the targets listed under it, in display
		/// order.
		/// </summary>
		readonly struct BakeOptionGroup
		{
			internal BakeOptionGroup(string title, params AnalysisBakeTargetKind[] targets)
			{
				Title = title;
				Targets = targets;
			}

			internal string Title { get; }
			internal AnalysisBakeTargetKind[] Targets { get; }
		}

		/// <summary>
		/// Writes the resolved selection into state before any controls exist. The state is
		/// therefore updated even when only the "turn on an analysis" message is shown.
		/// </summary>
		static Panel BuildBakeOptionsSection(
			out List<(AnalysisBakeTargetKind target, BooleanBinding binding)> bakeTargetBindings,
			out BooleanBinding addLegendBinding,
			out BooleanBinding addStatsBinding,
			ExportAnalysisState state)
		{
			bakeTargetBindings = new List<(AnalysisBakeTargetKind target, BooleanBinding binding)>();
			addLegendBinding = new BooleanBinding { Active = state.BakeAddLegend };
			addStatsBinding = new BooleanBinding { Active = state.BakeAddStats };

			// A null list is replaced with an empty one so the count checks below can read it.
			state.BakeTargets ??= new List<AnalysisBakeTargetKind>();
			var groups = GetActiveBakeOptionGroups();
			// Example: state remembers [Daylight] but only Wind is active now. The filtered list
			// is empty while the remembered one is not, so the defaults are used instead, e.g.
			// WindComfort if comfort mode is on. If the remembered list was empty because every
			// target was excluded, that empty choice is kept.
			var activeTargets = state.BakeTargetsInitialized
				? FilterTargetsForGroups(state.BakeTargets, groups)
				: new List<AnalysisBakeTargetKind>();
			var selectedTargets = state.BakeTargetsInitialized && (activeTargets.Count > 0 || state.BakeTargets.Count == 0)
				? activeTargets
				: FilterTargetsForGroups(GetDefaultBakeTargetsForDialog(), groups);
			// A copy, so later edits to state.BakeTargets do not change selectedTargets, which the
			// toggles below still read.
			state.BakeTargets = new List<AnalysisBakeTargetKind>(selectedTargets);
			state.BakeTargetsInitialized = true;

			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};
			if (groups.Count == 0)
			{
				panel.AddChild(new Label("Turn on an analysis to bake its results into the drawing.")
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Alignment = TextAlignment.Start
				});
				return panel;
			}

			AddImageOptionToggle(panel, "Legend", addLegendBinding, "Exclude", "Include", 158f);
			AddImageOptionToggle(panel, "Statistics", addStatsBinding, "Exclude", "Include", 158f);
			foreach (var group in groups)
			{
				panel.AddChild(SectionHeader(group.Title));
				// The spacer is 8 minus twice the panel spacing, clamped at zero. With the two
				// spacings around it, the gap under each header comes to about 8.
				panel.AddChild(new Panel { FixedHeight = Math.Max(0f, 8f - Settings.ContentSpacing * 2f) });
				foreach (var target in group.Targets)
				{
					// Each toggle starts from the resolved selection. Changes stay in the binding
					// until the dialog captures its state.
					var option = new BooleanBinding { Active = ContainsTarget(selectedTargets, target) };
					bakeTargetBindings.Add((target, option));
					AddImageOptionToggle(panel, AnalysisBakeTargets.GetDisplayName(target), option, "Exclude", "Include",
						158f);
				}
			}
			return panel;
		}

		/// <summary>
		/// Groups appear in the order of these checks. Microclimate depends on the wind manager's
		/// microclimate toggle alone, so it can appear without the Wind group.
		/// </summary>
		static List<BakeOptionGroup> GetActiveBakeOptionGroups()
		{
			var groups = new List<BakeOptionGroup>();
			var managerCollection = SyrarixData.AnalysisManagerCollection;
			if (managerCollection == null)
				return groups;

			if (managerCollection.SunlightManager?.Toggle.Active == true)
				groups.Add(new BakeOptionGroup("Sunlight", AnalysisBakeTargetKind.SunHours,
					AnalysisBakeTargetKind.Energy, AnalysisBakeTargetKind.ShadowsSingle, AnalysisBakeTargetKind.ShadowsMultiple));
			if (managerCollection.DaylightManager?.Toggle.Active == true)
				groups.Add(new BakeOptionGroup("Daylight", AnalysisBakeTargetKind.Daylight));

			var wind = managerCollection.WindManager;
			if (wind?.Toggle.Active == true)
				groups.Add(new BakeOptionGroup("Wind", AnalysisBakeTargetKind.WindDirection, AnalysisBakeTargetKind.WindSpeedup, AnalysisBakeTargetKind.WindComfort));
			if (wind?.MicroclimateToggle.Active == true)
				groups.Add(new BakeOptionGroup("Microclimate", AnalysisBakeTargetKind.Microclimate));

			if (managerCollection.StormwaterManager?.Toggle.Active == true)
				groups.Add(new BakeOptionGroup("Stormwater", AnalysisBakeTargetKind.StormwaterDepth, AnalysisBakeTargetKind.StormwaterVelocity));

			if (managerCollection.EarthworksManager?.Toggle.Active == true)
				groups.Add(new BakeOptionGroup("Earthworks", AnalysisBakeTargetKind.Earthworks));

			return groups;
		}

		/// <summary>
		/// Picks one target per active analysis, chosen by the mode it currently shows, so the
		/// default bake matches the viewport.
		/// </summary>
		static List<AnalysisBakeTargetKind> GetDefaultBakeTargetsForDialog()
		{
			var defaultTargets = new List<AnalysisBakeTargetKind>();
			var managerCollection = SyrarixData.AnalysisManagerCollection;
			if (managerCollection == null)
				return defaultTargets;

			var sunlight = managerCollection.SunlightManager;
			if (sunlight?.Toggle.Active == true)
				AddUniqueTarget(defaultTargets, GetSunlightTargetForDialog(sunlight));
			if (managerCollection.DaylightManager?.Toggle.Active == true)
				AddUniqueTarget(defaultTargets, AnalysisBakeTargetKind.Daylight);

			var wind = managerCollection.WindManager;
			if (wind?.Toggle.Active == true)
				AddUniqueTarget(defaultTargets, GetWindTargetForDialog(wind));
			if (wind?.MicroclimateToggle.Active == true)
				AddUniqueTarget(defaultTargets, AnalysisBakeTargetKind.Microclimate);

			var stormwater = managerCollection.StormwaterManager;
			if (stormwater?.Toggle.Active == true)
				AddUniqueTarget(defaultTargets, GetStormwaterTargetForDialog(stormwater));

			if (managerCollection.EarthworksManager?.Toggle.Active == true)
				AddUniqueTarget(defaultTargets, AnalysisBakeTargetKind.Earthworks);

			return defaultTargets;
		}

		/// <summary>
		/// Shadow mode wins over energy mode. For example, shadows with multiple colors gives
		/// ShadowsMultiple, and neither shadows nor energy gives SunHours.
		/// </summary>
		static AnalysisBakeTargetKind GetSunlightTargetForDialog(SunlightManager manager)
		{
			if (manager.ShadowMode.Active)
				return manager.MultipleColorsMode.Active
					? AnalysisBakeTargetKind.ShadowsMultiple
					: AnalysisBakeTargetKind.ShadowsSingle;
			return manager.EnergyMode.Active ? AnalysisBakeTargetKind.Energy : AnalysisBakeTargetKind.SunHours;
		}

		/// <summary>
		/// Comfort mode wins. Speedup is chosen only when streamlines are off; every other case
		/// gives WindDirection.
		/// </summary>
		static AnalysisBakeTargetKind GetWindTargetForDialog(WindManager manager)
		{
			if (manager.WindComfortMode.Active)
				return AnalysisBakeTargetKind.WindComfort;
			return manager.SpeedupMode.Active && !manager.StreamlinesMode.Active
				? AnalysisBakeTargetKind.WindSpeedup
				: AnalysisBakeTargetKind.WindDirection;
		}

		static AnalysisBakeTargetKind GetStormwaterTargetForDialog(StormwaterManager manager)
			=> manager.VelocityMode.Active
				? AnalysisBakeTargetKind.StormwaterVelocity
				: AnalysisBakeTargetKind.StormwaterDepth;

		/// <summary>
		/// Each remembered target is normalized first, so it compares equal to the kinds the groups
		/// list. Only targets found in some group are kept, without duplicates and in their
		/// original order. A null list or no groups gives an empty result.
		/// </summary>
		static List<AnalysisBakeTargetKind> FilterTargetsForGroups(List<AnalysisBakeTargetKind> targets, List<BakeOptionGroup> groups)
		{
			var filtered = new List<AnalysisBakeTargetKind>();
			if (targets == null || groups.Count == 0)
				return filtered;

			foreach (var rawTarget in targets)
			{
				var target = AnalysisBakeTargets.Normalize(rawTarget);
				if (IsTargetInGroups(target, groups))
					AddUniqueTarget(filtered, target);
			}
			return filtered;
		}

		static bool IsTargetInGroups(AnalysisBakeTargetKind target, List<BakeOptionGroup> groups)
		{
			foreach (var group in groups)
			{
				foreach (var candidate in group.Targets)
				{
					if (candidate == target)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// ContainsTarget is a linear scan, which keeps these small lists free of duplicates.
		/// </summary>
		static void AddUniqueTarget(List<AnalysisBakeTargetKind> targets, AnalysisBakeTargetKind target)
		{
			if (!ContainsTarget(targets, target))
				targets.Add(target);
		}

		static bool ContainsTarget(List<AnalysisBakeTargetKind> targets, AnalysisBakeTargetKind target)
		{
			foreach (var candidate in targets)
			{
				if (candidate == target) return true;
			}
			return false;
		}
	}
}
