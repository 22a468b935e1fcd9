using SkiaSharp;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace syrarix.UI.Core;

/// <summary>
/// The bundled preset data behind AssetPresetCache: the tree and material lists ship as embedded
/// JSON, and the defaults that restore and custom materials fall back to are read from a fresh,
/// never-edited copy of the same JSON.
/// </summary>
public static partial class AssetPresetCache
{
    private const string CustomMaterialPrefix = "custom_";

    private static List<TreePreset>? _trees;
    private static List<MaterialPreset>? _materials;
    private static readonly Dictionary<string, SKBitmap> _thumbnailCache = new();

    private static string TreePresetsJson => ReadPresetResource("syrarix.UI.Core.Presets.TreePresets.json");
    private static string MaterialPresetsJson => ReadPresetResource("syrarix.UI.Core.Presets.MaterialPresets.json");

    /// <summary>Bundled material values by name, including the "Default" material.</summary>
    private static readonly System.Lazy<Dictionary<string, MaterialPropertiesSnapshot>> DefaultMaterialProperties = new(() =>
        JsonSerializer.Deserialize<List<MaterialPreset>>(MaterialPresetsJson)!
            .ToDictionary(p => p.Name, MaterialPropertiesSnapshot.Capture));

    /// <summary>Bundled (Reflectivity, VisibleTransmittance) by material name.</summary>
    private static readonly System.Lazy<Dictionary<string, double[]>> DefaultDaylightProperties = new(() =>
        DefaultMaterialProperties.Value.ToDictionary(p => p.Key,
            p => new[] { p.Value.Reflectivity!.Value, p.Value.VisibleTransmittance!.Value }));

    private static string ReadPresetResource(string name)
    {
        using var stream = typeof(AssetPresetCache).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded preset data not found: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
