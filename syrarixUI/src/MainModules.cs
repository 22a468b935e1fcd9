/*
 * Defines the fixed set of main modules, each with a key, a label read through a delegate, an
 * embedded icon resource path and a flag. It exposes them as an ordered list, a menu-filtered list
 * and a case-insensitive key lookup. These collections are built once during static initialization
 * from the fields above them, so declaration order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI
{
	public static class MainModules
	{
		/// <summary>
		/// Keys are matched ignoring case, so they must stay distinct even case-insensitively.
		/// Otherwise ByKey construction throws and the whole type fails to initialize.
		/// </summary>
		public const string StartKey = "start";
		public const string SunlightKey = "sunlight";
		public const string DaylightKey = "daylight";
		public const string WindKey = "wind";
		public const string MicroclimateKey = "microclimate";
		public const string StormwaterKey = "stormwater";
		public const string EarthworksKey = "earthworks";
		public const string ViewsKey = "views";
		public const string BiodiversityKey = "biodiversity";

		/// <summary>
		/// Resolves through ByKey, so "SUNLIGHT" finds Sunlight. An unknown key returns false with
		/// module set to null, and a null key throws from the underlying Dictionary.
		/// </summary>
		public static bool TryGetByKey (string key, out MainModuleDefinition module)
		{
			return ByKey.TryGetValue (key, out module);
		}

		public static readonly MainModuleDefinition Start = new MainModuleDefinition (
			StartKey,
			() => Strings.Start_Label,
			"syrarix.UI.Core.Icons.Main_Start.svg",
			true);

		public static readonly MainModuleDefinition Sunlight = new MainModuleDefinition (
			SunlightKey,
			() => Strings.Sunlight_Label,
			"syrarix.UI.Core.Icons.Main_Sun.svg",
			true);

		public static readonly MainModuleDefinition Daylight = new MainModuleDefinition (
			DaylightKey,
			() => Strings.Daylight_Label,
			"syrarix.UI.Core.Icons.Main_Daylight.svg",
			true);

		public static readonly MainModuleDefinition Wind = new MainModuleDefinition (
			WindKey,
			() => Strings.Wind_Label,
			"syrarix.UI.Core.Icons.Main_Wind.svg",
			true);

		public static readonly MainModuleDefinition Microclimate = new MainModuleDefinition (
			MicroclimateKey,
			() => Strings.Microclimate_Label,
			"syrarix.UI.Core.Icons.Main_Microclimate.svg",
			true);

		public static readonly MainModuleDefinition Stormwater = new MainModuleDefinition (
			StormwaterKey,
			() => Strings.Stormwater_Label,
			"syrarix.UI.Core.Icons.Main_Stormwater.svg",
			true);

		public static readonly MainModuleDefinition Earthworks = new MainModuleDefinition (
			EarthworksKey,
			() => Strings.Earthworks_Label,
			"syrarix.UI.Core.Icons.Main_CutFill.svg",
			true);

		public static readonly MainModuleDefinition Views = new MainModuleDefinition (
			ViewsKey,
			() => Strings.Views_Label,
			"syrarix.UI.Core.Icons.Main_Views.svg",
			true);

		public static readonly MainModuleDefinition Biodiversity = new MainModuleDefinition (
			BiodiversityKey,
			() => Strings.Biodiversity_Label,
			"syrarix.UI.Core.Icons.Main_Biodiversity.svg",
			true);

		/// <summary>
		/// This list, not the field order, sets list and menu order, for example Wind before
		/// Daylight. It must stay below the module fields because static initializers run in
		/// textual order, and moving it up would fill it with nulls.
		/// </summary>
		public static IReadOnlyList<MainModuleDefinition> All { get; } = [
			Start,
			Sunlight,
			Wind,
			Microclimate,
			Daylight,
			Stormwater,
			Earthworks,
			Views,
			Biodiversity
		];

		/// <summary>
		/// Filtered once at type initialization, keeping the order of All.
		/// </summary>
		public static IReadOnlyList<MainModuleDefinition> VisibleInMenu { get; } = All
			.Where (module => module.VisibleInMenu)
			.ToArray ();

		/// <summary>
		/// Must follow All for the same initialization-order reason.
		/// </summary>
		private static IReadOnlyDictionary<string, MainModuleDefinition> ByKey { get; } =
			All.ToDictionary (module => module.Key, StringComparer.OrdinalIgnoreCase);
	}
}
