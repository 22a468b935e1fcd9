/*
 * Builds the asset browser's catalog of materials, tree objects and gradients from the preset
 * cache, and keeps one shared browser session alongside it. Name lookup tables sort materials and
 * trees into subcategories. Built-in entries are built once and cached. Custom materials are
 * re-read and appended on every read of All, so Find and the subcategory lists see them.
 * Subcategory lists are derived from All on first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;

namespace syrarix.UI.Core
{
	/// <summary>
	/// Immutable descriptor for one browser tile; DisplayName and DragCategory are worked out from
	/// Kind on each read.
	/// </summary>
	public sealed class AssetCatalogEntry
	{
		public AssetCatalogEntry(string name, AssetKind kind, string subcategory, string? id = null, GradientBinding? gradient = null)
		{
			// A null name becomes empty, and Id falls back to that name, so Find matches by name
			// unless an explicit id is given.
			Name = name ?? string.Empty;
			Id = id ?? Name;
			Gradient = gradient;
			Kind = kind;
			Subcategory = subcategory ?? string.Empty;
		}

		public string Name { get; }

		/// <summary>
		/// Looks up the cached preset on each read, so a custom material shows its CustomName; a
		/// missing preset falls back to Name.
		/// </summary>
		public string DisplayName => Kind == AssetKind.Material
			? AssetPresetCache.FindMaterial(Name)?.DisplayName ?? Name
			: Name;

		public string Id { get; }
		internal GradientBinding? Gradient { get; }
		/// <summary>
		/// Returns a copy made by the editor's Clone, so editing the result leaves the catalog's
		/// stored binding unchanged.
		/// </summary>
		public GradientBinding? CreateGradient() => Gradient == null ? null : GradientEditorPanel.Clone(Gradient);
		public AssetKind Kind { get; }
		public string Subcategory { get; }

		/// <summary>
		/// Any kind other than Material or Object is treated as a gradient drag.
		/// </summary>
		public string DragCategory => Kind switch
		{
			AssetKind.Material => "MATERIALS",
			AssetKind.Object => "OBJECTS",
			_ => "GRADIENTS"
		};
	}

	/// <summary>
	/// Process-session state for the standalone asset browser dialog.
	/// </summary>
	public sealed class AssetCatalogSession
	{
		/// <summary>
		/// These match the property initializers below, so after ResetSession the session starts at
		/// these values.
		/// </summary>
		public const double DefaultTileSize = 64d;
		public const float DefaultOutlinerFraction = 0.2f;
		public const float DefaultPropertiesFraction = 0.2f;

		public AssetKind SelectedKind { get; set; }
		public string? SelectedSubcategory { get; set; }
		public string? SelectedAssetName { get; set; }
		public bool ObjectsExpanded { get; set; }
		public bool GradientsExpanded { get; set; }
		public string SearchQuery { get; set; } = string.Empty;
		public double TileSize { get; set; } = 64;
		/// <summary>Outliner share of the outliner-plus-properties preview stack.</summary>
		public float OutlinerFraction { get; set; } = .2f;
		/// <summary>Properties share of the same preview stack.</summary>
		public float PropertiesFraction { get; set; } = .2f;
		public bool OutlinerExpanded { get; set; } = true;
		public bool PropertiesExpanded { get; set; } = true;
		public bool MaterialsExpanded { get; set; } = true;
	}

	public static class AssetCatalog
	{
		public const string MaterialsGroup = "Materials";
		public const string ObjectsGroup = "Objects";
		public const string GradientsGroup = "Gradients";
		public const string AllSubcategory = "All";
		public const string OtherSubcategory = "Other";

		static IReadOnlyList<AssetCatalogEntry>? _all;
		static IReadOnlyList<string>? _materialSubcategories, _objectSubcategories;

		static readonly Dictionary<string, string> MaterialSubcategoriesByName = new(StringComparer.OrdinalIgnoreCase)
		{
			["Default"] = "Ground cover", ["Grass"] = "Ground cover", ["Soil"] = "Ground cover", ["Sand"] = "Ground cover",
			["Clay"] = "Ground cover", ["Gravel"] = "Ground cover", ["Water"] = "Ground cover", ["Asphalt"] = "Ground cover",
			["Cedar"] = "Wood", ["Plywood"] = "Wood", ["Shingles"] = "Wood", ["Pine"] = "Wood", ["Ash"] = "Wood", ["Oak"] = "Wood", ["Walnut"] = "Wood", ["Maple"] = "Wood",
			["Glass"] = "Glass", ["Tinted"] = "Glass", ["Low-E"] = "Glass", ["Frosted"] = "Glass", ["Double"] = "Glass",
			["Steel"] = "Metal", ["Stainless"] = "Metal", ["Aluminum"] = "Metal", ["Copper"] = "Metal", ["Zinc"] = "Metal", ["Corten"] = "Metal", ["Corrugated"] = "Metal",
			["Slate"] = "Stone", ["Marble"] = "Stone", ["Stone"] = "Stone",
			["Brick"] = "Masonry", ["Blockwork"] = "Masonry", ["Concrete"] = "Masonry", ["Ceramic"] = "Masonry", ["Terracotta"] = "Masonry",
			["Plaster"] = "Finishes", ["Stucco"] = "Finishes"
		};

		static readonly Dictionary<string, string> ObjectSubcategoriesByName = new(StringComparer.OrdinalIgnoreCase)
		{
			["Deciduous"] = "Trees", ["Conifer"] = "Trees", ["Columnar"] = "Trees", ["Umbrella"] = "Trees", ["Palm"] = "Trees",
			["Bush"] = "Shrubs"
		};

		/// <summary>
		/// ResetSession replaces the whole object, so a caller still holding an earlier Session
		/// reference keeps the old state.
		/// </summary>
		static AssetCatalogSession _session = new();

		public static AssetCatalogSession Session => _session;

		/// <summary>New browser session.</summary>
		public static void ResetSession() => _session = new AssetCatalogSession();

		/// <summary>
		/// Base entries are cached in _all on first read. Custom materials are appended fresh on
		/// each call with subcategory "Custom", so each call allocates a new array and reflects
		/// presets added since.
		/// </summary>
		public static IReadOnlyList<AssetCatalogEntry> All => (_all ??= BuildAll())
			.Concat(AssetPresetCache.Materials.Where(material => material.IsCustom)
				.Select(material => new AssetCatalogEntry(material.Name, AssetKind.Material, "Custom")))
			.ToArray();

		/// <summary>
		/// Appending "Custom" makes that group exist even before any custom material does, and
		/// Distinct drops the duplicate once custom entries supply it. The list is cached after
		/// first read, unlike All.
		/// </summary>
		public static IReadOnlyList<string> MaterialSubcategories =>
			_materialSubcategories ??= DistinctSubcategories(AssetKind.Material).Append("Custom").Distinct().ToArray();

		/// <summary>
		/// Cached on first read, in the order subcategories first appear in All.
		/// </summary>
		public static IReadOnlyList<string> ObjectSubcategories =>
			_objectSubcategories ??= DistinctSubcategories(AssetKind.Object);

		/// <summary>
		/// Linear scan where the first entry whose Id matches, ignoring case, wins; built-in
		/// entries come before custom ones in All.
		/// </summary>
		public static AssetCatalogEntry? Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			foreach (var entry in All)
				if (string.Equals(entry.Id, name, StringComparison.OrdinalIgnoreCase)) return entry;
			return null;
		}

		public static string GroupLabel(AssetKind kind) => kind switch
		{
			AssetKind.Material => MaterialsGroup,
			AssetKind.Object => ObjectsGroup,
			_ => GradientsGroup
		};

		/// <summary>
		/// Null, empty or whitespace counts as All, but the literal comparison is case-sensitive,
		/// so "all" is not treated as All.
		/// </summary>
		public static bool IsAllSubcategory(string? subcategory) =>
			string.IsNullOrWhiteSpace(subcategory) || string.Equals(subcategory, AllSubcategory, StringComparison.Ordinal);

		static IReadOnlyList<AssetCatalogEntry> BuildAll()
		{
			var entries = new List<AssetCatalogEntry>();
			// Custom materials are skipped here because All appends them on every read.
			foreach (var material in AssetPresetCache.Materials.Where(material => !material.IsCustom))
			{
				// The lookup ignores case, so "oak" maps to Wood; names missing from the table
				// fall into Other.
				var subcategory = MaterialSubcategoriesByName.TryGetValue(material.Name, out var display)
					? display : OtherSubcategory;
				entries.Add(new(material.Name, AssetKind.Material, subcategory));
			}
			foreach (var tree in AssetPresetCache.Trees)
			{
				var subcategory = ObjectSubcategoriesByName.TryGetValue(tree.Name, out var display)
					? display : OtherSubcategory;
				entries.Add(new(tree.Name, AssetKind.Object, subcategory));
			}
			// Gradient entries keep whatever subcategories their own catalog gives them.
			entries.AddRange(GradientAssetCatalog.BuiltIn);
			return entries;
		}

		static IReadOnlyList<string> DistinctSubcategories(AssetKind kind)
		{
			// The set tracks names already seen while the list keeps first-seen order, so Wood,
			// Glass, Wood yields Wood, Glass.
			var seen = new HashSet<string>(StringComparer.Ordinal);
			var ordered = new List<string>();
			foreach (var entry in All)
				if (entry.Kind == kind && seen.Add(entry.Subcategory))
					ordered.Add(entry.Subcategory);
			return ordered;
		}
	}
}
