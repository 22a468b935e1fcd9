/*
 * Saves and loads a single material's properties as indented JSON, with enums written as names,
 * inside a wrapper carrying a version number and kind tag. Export captures a snapshot, validates
 * it and writes it through a temporary file. Import rejects oversized files, wrapper mismatches
 * and invalid values, reporting every such failure as InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace syrarix.UI.Core;

/// <summary>Versioned, self-describing material preset interchange file.</summary>
public static class MaterialPresetFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed class Document
    {
        /// <summary>
        /// JsonRequired makes a missing member a JsonException, which Import rewraps. The defaults
        /// are what Export writes.
        /// </summary>
        [JsonRequired] public int Version { get; set; } = 1;
        [JsonRequired] public string Kind { get; set; } = "syrarix.material";
        [JsonRequired] public MaterialPropertiesSnapshot Properties { get; set; } = null!;
    }

    public static void Export(string path, MaterialPreset material)
    {
        var properties = MaterialPropertiesSnapshot.Capture(material);
        properties.CustomName = material.DisplayName;
        Validate(properties);
        string destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Writing to a uniquely named sibling file and then moving it means the destination is
        // replaced only after the write finished.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(new Document { Properties = properties }, Options));
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // The temporary file is left over only if writing or moving failed, and it is removed
            // then.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static MaterialPropertiesSnapshot Import(string path)
    {
        // Files larger than 1 MiB are refused before anything is read.
        if (new FileInfo(path).Length > 1024 * 1024)
            throw new InvalidDataException("The material preset is too large.");
        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Options);
            if (document?.Version != 1 ||
                document.Kind != "syrarix.material" || document.Properties is null)
            {
                throw new InvalidDataException("Choose a supported material preset JSON file.");
            }

            Validate(document.Properties);
            return document.Properties;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The material preset could not be read.", exception);
        }
    }

    private static void Validate(MaterialPropertiesSnapshot properties)
    {
        // Requires a non-blank name of at most 1024 characters, a colour, a defined daylight
        // model, and six finite fractions in 0 to 1. A diffuse transmitter must also keep
        // reflectivity plus transmittance at or below 1, with a tiny margin allowed above it.
        if (string.IsNullOrWhiteSpace(properties.CustomName) ||
            properties.CustomName.Length > 1024 || properties.ColorArgb is null ||
            properties.DaylightModel is null || !Enum.IsDefined(properties.DaylightModel.Value) ||
            new[] {
                properties.Albedo, properties.RunoffCoefficient, properties.Reflectivity,
                properties.Opacity, properties.VisibleTransmittance,
                properties.EvaporativeFraction
            }.Any(value => value is null || !double.IsFinite(value.Value) ||
                           value < 0.0 || value > 1.0) ||
            (properties.DaylightModel == DaylightOpticalModel.DiffuseTransmitter &&
             properties.Reflectivity + properties.VisibleTransmittance > 1.000000000001))
        {
            throw new InvalidDataException("The material preset contains invalid properties.");
        }
    }
}
