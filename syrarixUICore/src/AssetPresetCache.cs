/*
 * Lazily loads tree and material presets from JSON text and looks them up by name, with "Wood"
 * resolved to "Oak" for material and thumbnail lookups. Thumbnails come from a preset's base64
 * image or, for a material without one, a drawn color swatch, and stay cached under the resolved
 * name until invalidated. Custom materials are appended to the same list that holds the bundled
 * ones and are keyed by a prefix plus a GUID. Each successful add, rename or delete, and each
 * restore, raises CustomMaterialsChanged. Capture methods copy per-name values into dictionaries,
 * and restore methods rebuild the custom entries and reset each property to its saved value or a
 * default.
 */
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace syrarix.UI.Core;

/// <summary>
/// Cache for tree and material presets. Decodes base64 thumbnails on first access
/// and keeps the bitmaps for reuse.
/// </summary>
public static partial class AssetPresetCache
{
    /// <summary>
    /// Deserialized once, on first read; later reads return the same list instance.
    /// </summary>
    public static IReadOnlyList<TreePreset> Trees =>
        _trees ??= JsonSerializer.Deserialize<List<TreePreset>>(AssetPresetCache.TreePresetsJson);

    /// <summary>
    /// The custom-material methods add to and remove from this same list through _materials, so
    /// every caller sees those changes.
    /// </summary>
    public static IReadOnlyList<MaterialPreset> Materials =>
        _materials ??= JsonSerializer.Deserialize<List<MaterialPreset>>(AssetPresetCache.MaterialPresetsJson);

    // Look up a thumbnail by name (works for both trees and materials)
    public static SKBitmap? GetThumbnail(string name)
    {
        // The alias is resolved before the cache lookup, so "Wood" and "Oak" share one cache entry
        // and one bitmap.
        name = ResolveMaterialAlias(name);
        if (_thumbnailCache.TryGetValue(name, out var cached))
            return cached;

        string? b64 = null;
        MaterialPreset? matPreset = null;

        // Trees are searched first, so if a tree and a material share a name, the tree's thumbnail
        // wins.
        foreach (var t in Trees)
        {
            if (t.Name == name) { b64 = t.Thumbnail; break; }
        }

        if (b64 == null)
        {
            foreach (var m in Materials)
            {
                if (m.Name == name)
                {
                    b64 = m.Thumbnail;
                    matPreset = m;
                    break;
                }
            }
        }

        // Custom materials store an empty thumbnail, so they always take the swatch branch;
        // invalid base64 makes FromBase64String throw.
        if (!string.IsNullOrEmpty(b64))
        {
            var bytes = System.Convert.FromBase64String(b64);
            cached = SKBitmap.Decode(bytes);
        }
        else if (matPreset != null)
        {
            // Fallback: procedurally drawn color circle
            cached = CreateColorSwatch(matPreset.Color);
        }

        // A null result is not cached, so a name with no match is searched again on every call.
        if (cached != null)
            _thumbnailCache[name] = cached;

        return cached;
    }

    public static MaterialPreset? FindMaterial(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        name = ResolveMaterialAlias(name);
        foreach (var m in Materials)
        {
            if (m.Name == name) return m;
        }
        return null;
    }

    public static TreePreset? FindTree(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        foreach (var t in Trees)
        {
            if (t.Name == name) return t;
        }
        return null;
    }

    public static void InvalidateThumbnail(string name)
    {
        // Null or empty names are ignored, because ResolveMaterialAlias and the cache removal
        // expect a real key.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        name = ResolveMaterialAlias(name);
        _thumbnailCache.Remove(name);
    }

    // "Wood" shares the artwork and properties of the "Oak" preset.
    private static string ResolveMaterialAlias(string name) =>
        string.Equals(name, "Wood", System.StringComparison.OrdinalIgnoreCase) ? "Oak" : name;

    private static SKBitmap CreateColorSwatch(System.Drawing.Color color)
    {
        const int size = 256;
        var bmp = new SKBitmap(size, size);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);

        // With size 256, the white circle has radius 128 and the gradient circle has radius 110,
        // leaving an 18-pixel white rim.
        float cx = size / 2f, cy = size / 2f, r = size / 2f;

        // White base circle
        using (var clip = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = SKColors.White
        })
        {
            canvas.DrawCircle(cx, cy, r, clip);
        }

        // Paint with palette color
        var fillColor = new SKColor(color.R, color.G, color.B);

        // Gradient from a lighter tint top-left to a darker shade bottom-right
        var darker = new SKColor(
            (byte)System.Math.Min(255, color.R + 28),
            (byte)System.Math.Min(255, color.G + 24),
            (byte)System.Math.Min(255, color.B + 18));
        // Channels are clamped to stay in 0–255; for R = 240, the first stop gets Min(255, 268) =
        // 255 and the last gets 208.
        var lighter = new SKColor(
            (byte)System.Math.Max(0, color.R - 32),
            (byte)System.Math.Max(0, color.G - 28),
            (byte)System.Math.Max(0, color.B - 22));

        using var gradientPaint = new SKPaint { IsAntialias = true };
        // The gradient runs along the diagonal from (0,0) to (256,256): the brightened color at
        // the start, the base color at 55 percent, and the darkened color at the end.
        using (var shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0), new SKPoint(size, size),
            new[] { darker, fillColor, lighter },
            new[] { 0f, 0.55f, 1f },
            SKShaderTileMode.Clamp))
        {
            gradientPaint.Shader = shader;
            canvas.DrawCircle(cx, cy, r - 18, gradientPaint);
        }

        return bmp;
    }

    // ─── Custom material management (Edit Mode CRUD) ───
    // Bundled materials are read-only; only custom ones can be edited.
    public static event System.Action? CustomMaterialsChanged;

    /// <summary>
    /// Matches ids built by AddCustomMaterial: the prefix followed by exactly 32 hex digits (GUID
    /// format "N"), so a prefix with any other suffix is rejected.
    /// </summary>
    internal static bool IsCustomMaterialId(string id) =>
        id != null && id.StartsWith(CustomMaterialPrefix, System.StringComparison.Ordinal)
        && System.Guid.TryParseExact(id.Substring(CustomMaterialPrefix.Length), "N", out _);

    public static MaterialPreset AddCustomMaterial(string? name = null,
        MaterialPropertiesSnapshot? properties = null)
    {
        // A blank name becomes the first free "Custom n" (case-sensitive check); if "Custom 1"
        // exists, the result is "Custom 2".
        if (string.IsNullOrWhiteSpace(name))
        {
            var n = 1;
            while (Materials.Any(m => m.DisplayName == $"Custom {n}")) n++;
            name = $"Custom {n}";
        }
        else
        {
            var proposed = name.Trim();
            name = proposed;
            // Given names are trimmed and made unique without regard to case; if "Brick" exists,
            // "brick" becomes "brick (2)", then "brick (3)" if that is also taken.
            var suffix = 2;
            while (Materials.Any(m =>
                string.Equals(m.DisplayName, name, System.StringComparison.OrdinalIgnoreCase)))
                name = $"{proposed} ({suffix++})";
        }

        var preset = new MaterialPreset
        {
            Name = CustomMaterialPrefix + System.Guid.NewGuid().ToString("N"),
            CustomName = name,
            Thumbnail = "",
            HexColor = "#808080"
        };
        // New presets start from the "Default" property set unless a snapshot supplies valid
        // values.
        ApplyMaterialProperties(preset, properties, DefaultMaterialProperties.Value["Default"]);
        _ = Materials; // ensure lazy init has run so we can append in-place
        _materials.Add(preset);
        CustomMaterialsChanged?.Invoke();
        return preset;
    }

    public static bool RenameCustomMaterial(string id, string name)
    {
        var preset = FindMaterial(id);
        // FindMaterial resolves "Wood" to the bundled "Oak", so that id fails the IsCustom check
        // and returns false; the name is stored trimmed.
        if (preset?.IsCustom != true || string.IsNullOrWhiteSpace(name)) return false;
        preset.CustomName = name.Trim();
        CustomMaterialsChanged?.Invoke();
        return true;
    }

    public static bool DeleteCustomMaterial(string id)
    {
        var preset = FindMaterial(id);
        if (preset?.IsCustom != true) return false;
        // FindMaterial has already read Materials, so _materials is initialized before the
        // removal.
        _materials.Remove(preset);
        InvalidateThumbnail(id);
        CustomMaterialsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Snapshot current (Reflectivity, VisibleTransmittance) per material, followed
    /// by a format marker of 1.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, double[]> CaptureDaylightProperties() =>
        Materials.ToDictionary(p => p.Name,
            p => new[] { p.Reflectivity, p.VisibleTransmittance, 1.0 });

    /// <summary>
    /// Restore (Reflectivity, VisibleTransmittance) values for materials in the saved
    /// snapshot. Materials missing from the snapshot or with invalid values are reset
    /// to defaults. Mutates each preset in place.
    /// </summary>
    public static void RestoreDaylightProperties(
        System.Collections.Generic.IReadOnlyDictionary<string, double[]> saved)
    {
        // Resetting first removes all custom presets and restores bundled defaults, so the loop
        // below only indexes the default daylight table with bundled names.
        RestoreMaterialProperties(null);

        foreach (var preset in Materials)
        {
            var values = DefaultDaylightProperties.Value[preset.Name];
            // A snapshot is accepted when it has two values, or three with the marker 1.0, and
            // both ratios are finite and in [0, 1]; {0.3, 0.6, 1.0} is used, while {0.3, 1.2} or
            // {0.3, 0.6, 2.0} falls back to defaults.
            if (saved != null && saved.TryGetValue(preset.Name, out var stored) && stored != null
                && (stored.Length == 2 || stored.Length == 3 && stored[2] == 1.0)
                && stored.Take(2).All(v => double.IsFinite(v) && v >= 0.0 && v <= 1.0))
                values = stored;

            preset.Reflectivity = values[0];
            preset.VisibleTransmittance = values[1];

            // Two-value snapshots with zero transmittance on glazing fall back to the default transmittance.
            if (values.Length == 2 && values[1] == 0.0
                && preset.Name is "Tinted" or "Low-E" or "Double" or "Frosted")
                preset.VisibleTransmittance = DefaultDaylightProperties.Value[preset.Name][1];

            // A diffuse transmitter cannot reflect and transmit more than all light, so
            // reflectivity is cut: 0.5 and 0.7 become 0.3 and 0.7.
            if (preset.DaylightModel == DaylightOpticalModel.DiffuseTransmitter
                && preset.Reflectivity + preset.VisibleTransmittance > 1.0)
                preset.Reflectivity = 1.0 - preset.VisibleTransmittance;
        }
    }

    public static System.Collections.Generic.Dictionary<string, MaterialPropertiesSnapshot> CaptureMaterialProperties() =>
        Materials.ToDictionary(p => p.Name, MaterialPropertiesSnapshot.Capture);

    public static void RestoreMaterialProperties(
        System.Collections.Generic.IReadOnlyDictionary<string, MaterialPropertiesSnapshot> saved)
    {
        // ToArray copies the matches before removal, so the list is not changed while it is being
        // enumerated; reading Materials also initializes _materials.
        foreach (var custom in Materials.Where(p => p.IsCustom).ToArray())
        {
            InvalidateThumbnail(custom.Name);
            _materials.Remove(custom);
        }

        if (saved != null)
        {
            foreach (var (id, values) in saved)
            {
                // Only valid custom ids with a non-blank name are recreated; other keys apply to
                // bundled presets in the loop below.
                if (IsCustomMaterialId(id) && !string.IsNullOrWhiteSpace(values?.CustomName))
                    _materials.Add(new MaterialPreset
                    {
                        Name = id, CustomName = values.CustomName.Trim(),
                        Thumbnail = "", HexColor = "#808080"
                    });
            }
        }

        foreach (var preset in Materials)
        {
            // Custom presets share the "Default" defaults, and bundled ones use their own name as
            // the key.
            var defaults = DefaultMaterialProperties.Value[preset.IsCustom ? "Default" : preset.Name];
            MaterialPropertiesSnapshot values = null;
            // A missing entry leaves values null, so every property takes its default.
            saved?.TryGetValue(preset.Name, out values);
            ApplyMaterialProperties(preset, values, defaults);
        }
        CustomMaterialsChanged?.Invoke();
    }

    // Every property falls back to its default when absent or invalid.
    private static void ApplyMaterialProperties(
        MaterialPreset preset, MaterialPropertiesSnapshot values,
        MaterialPropertiesSnapshot defaults)
    {
        preset.Albedo = Ratio(values?.Albedo, defaults.Albedo);
        preset.RunoffCoefficient = Ratio(values?.RunoffCoefficient, defaults.RunoffCoefficient);
        preset.Reflectivity = Ratio(values?.Reflectivity, defaults.Reflectivity);
        preset.Opacity = Ratio(values?.Opacity, defaults.Opacity);
        preset.VisibleTransmittance = Ratio(values?.VisibleTransmittance, defaults.VisibleTransmittance);
        preset.EvaporativeFraction = Ratio(values?.EvaporativeFraction, defaults.EvaporativeFraction);
        // An undefined enum value from a snapshot is treated as absent, so the default model is
        // used.
        preset.DaylightModel = values?.DaylightModel is { } daylightModel
                               && System.Enum.IsDefined(typeof(DaylightOpticalModel), daylightModel)
            ? daylightModel : defaults.DaylightModel.Value;

        if (preset.DaylightModel == DaylightOpticalModel.DiffuseTransmitter
            && preset.Reflectivity + preset.VisibleTransmittance > 1.0)
            preset.Reflectivity = 1.0 - preset.VisibleTransmittance;

        var argb = values?.ColorArgb ?? defaults.ColorArgb.Value;
        // Compared before ApplyColor so the old color is measured; only a real change drops the
        // cached swatch.
        var colorChanged = preset.Color.ToArgb() != argb;
        preset.ApplyColor(System.Drawing.Color.FromArgb(argb));
        if (colorChanged) InvalidateThumbnail(preset.Name);
    }

    /// <summary>
    /// A null, non-finite or out-of-range value yields the fallback, which must then be non-null.
    /// </summary>
    private static double Ratio(double? value, double? fallback) =>
        value is { } ratio && double.IsFinite(ratio) && ratio >= 0.0 && ratio <= 1.0
            ? ratio : fallback.Value;
}
