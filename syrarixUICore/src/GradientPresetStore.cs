/*
 * Stores custom gradient presets as a versioned JSON document (Version 1 plus a Presets list),
 * reading and validating the whole file on every call. Save, Rename and Delete change it in the
 * same order each time: take the static monitor, open the ".lock" file, Read, change the list,
 * Write through a temporary file, release both, then raise Changed. Export and Import use the same
 * document format for single-preset files at paths chosen by the caller, without touching this
 * instance's file. Decode turns each stored entry into a CustomGradientPreset whose stops are
 * sorted by position and whose blank category becomes "Custom".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using syrarix.Data;
using SystemColor = System.Drawing.Color;

namespace syrarix.UI.Core;

/// <summary>Persists the canonical list of custom gradient presets.</summary>
public sealed class GradientPresetStore
{
    /// <summary>
    /// JSON file this instance reads and writes; AcquireWriteLock derives the lock file from it by
    /// appending ".lock".
    /// </summary>
    private readonly string path;
    /// <summary>Global store kept in the per-user application data folder.</summary>
    public static GradientPresetStore Shared { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "syrarix", "Presets", "Gradients.json"));

    /// <summary>Creates a preset list backed by a JSON file shared by every app process.</summary>
    public GradientPresetStore(string path) => this.path = path;
    /// <summary>Raised after a successful save, rename, or delete so open menus can refresh.</summary>
    public event Action? Changed;

    /// <summary>Returns presets in canonical file order.</summary>
    public IReadOnlyList<CustomGradientPreset> Load()
    {
        // Takes only the monitor, not the lock file; a missing file gives an empty array, while a
        // malformed one throws InvalidDataException from Read.
        lock (FileLock)
            return Read(path).Select(Decode).ToArray();
    }

    /// <summary>Adds one gradient to the end of the shared list.</summary>
    public CustomGradientPreset Save(GradientBinding gradient, string? category = null)
    {
        CustomGradientPreset saved;
        lock (FileLock)
        {
            // The monitor queues threads of this process first; a lock file already held by
            // another process makes the FileStream constructor throw instead of waiting.
            using var _ = AcquireWriteLock();
            var presets = Read(path);
            // Picks the lowest unused "Custom N": with "Custom 1" and "Custom 3" stored, 1 is
            // taken, 2 is free, so the new entry is "Custom 2".
            var number = 1;
            while (presets.Any(entry => entry.Name == $"Custom {number}"))
                number++;
            var preset = Encode(gradient, $"Custom {number}");
            preset.Category = string.IsNullOrWhiteSpace(category) ? "Custom" : category;
            // Runs before Add and Write, so a gradient with fewer than two stops or a position
            // outside 0..1 throws and the file stays unchanged.
            Validate(preset);
            presets.Add(preset);
            Write(path, presets);
            // Decoding the stored entry hands the caller stops sorted by position and the
            // defaulted category, as Load would return them.
            saved = Decode(preset);
        }
        // Raised after the monitor is released and the lock file has been closed, which deletes
        // it.
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Renames the entry identified by its stable id.</summary>
    public bool Rename(Guid id, string name)
    {
        // Trimming first lets whitespace-only names fail the check below, and the stored name has
        // no surrounding spaces.
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("A gradient name is required.");
        lock (FileLock)
        {
            using var _ = AcquireWriteLock();
            var presets = Read(path);
            var entry = presets.FirstOrDefault(entry => entry.Id == id);
            if (entry is null)
                return false;
            // An unchanged name returns true without rewriting the file or raising Changed.
            if (entry.Name == name)
                return true;
            entry.Name = name;
            Write(path, presets);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Deletes the entry identified by its stable id.</summary>
    public void Delete(Guid id)
    {
        bool deleted;
        lock (FileLock)
        {
            using var _ = AcquireWriteLock();
            var presets = Read(path);
            // Read rejects duplicate ids, so at most one entry is removed; an unknown id leaves
            // the file untouched and raises no event.
            deleted = presets.RemoveAll(entry => entry.Id == id) > 0;
            if (deleted)
                Write(path, presets);
        }
        if (deleted)
            Changed?.Invoke();
    }

    /// <summary>Writes a one-gradient file matching the versioned custom-gradient format.</summary>
    public static void Export(string path, GradientBinding gradient)
    {
        // Each export gets a fresh Guid, and a blank gradient name falls back to "Gradient".
        var preset = Encode(gradient, string.IsNullOrWhiteSpace(gradient.Name) ? "Gradient" : gradient.Name);
        Validate(preset);
        // Only the monitor guards the export; no lock file is created next to the target path.
        lock (FileLock)
            Write(path, [preset]);
    }

    /// <summary>Reads exactly one gradient from a setup file without modifying the shared library.</summary>
    public static GradientBinding Import(string path)
    {
        lock (FileLock)
        {
            var presets = Read(path);
            // A missing file or an empty list gives a count of 0 and is rejected, as is a file
            // with two or more presets.
            if (presets.Count != 1)
                throw new InvalidDataException("Choose a JSON file containing one gradient preset.");
            var preset = Decode(presets[0]);
            // The stored id and category are dropped; only stops, name and the stepped flag carry
            // over.
            return new GradientBinding(preset.Stops, preset.Name, preset.Stepped);
        }
    }

    /// <summary>
    /// Static, so every instance and the static Export and Import share one monitor, which orders
    /// access only within this process.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// On-disk root shape; Read accepts only Version 1 with a non-null Presets list.
    /// </summary>
    private sealed class Document
    {
        public int Version { get; set; }
        public List<Preset>? Presets { get; set; }
    }

    private sealed class Preset
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Stepped { get; set; }
        public string? Category { get; set; }
        public List<Stop> Stops { get; set; } = [];
    }

    private sealed class Stop
    {
        /// <summary>
        /// A stop missing Position or Argb raises a JsonException during deserialization, which
        /// Read turns into InvalidDataException.
        /// </summary>
        [JsonRequired] public float Position { get; set; }
        [JsonRequired] public int Argb { get; set; }
        public string? Label { get; set; }
    }

    /// <summary>
    /// Every call mints a new Guid, so saving the same gradient twice produces two distinct
    /// entries.
    /// </summary>
    private static Preset Encode(GradientBinding gradient, string name) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        Stepped = gradient.Stepped,
        Stops = gradient.Stops.OrderBy(stop => stop.Position).Select(stop => new Stop
        {
            Position = stop.Position,
            Argb = stop.Color.ToArgb(),
            Label = stop.Label,
        }).ToList(),
    };

    /// <summary>
    /// The returned stream is the lock: FileShare.None keeps other openers out until it is
    /// disposed, and DeleteOnClose removes the file then.
    /// </summary>
    private FileStream AcquireWriteLock()
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return new FileStream(fullPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    private static List<Preset> Read(string path)
    {
        // Treating a missing file as an empty list lets the first Save create the file.
        if (!File.Exists(path))
            return [];
        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path))
                ?? throw new InvalidDataException("The custom gradient file is empty.");
            if (document.Version != 1 || document.Presets is null)
                throw new InvalidDataException("The custom gradient file has an unsupported format.");
            foreach (var preset in document.Presets)
                Validate(preset);
            // Ids must be unique because Rename and Delete locate entries by id.
            if (document.Presets.Select(preset => preset.Id).Distinct().Count() != document.Presets.Count)
                throw new InvalidDataException("The custom gradient file contains duplicate entries.");
            return document.Presets;
        }
        catch (JsonException error)
        {
            // Only JSON errors are wrapped here; the InvalidDataExceptions thrown inside the try
            // pass through unchanged, so callers handle a single exception type.
            throw new InvalidDataException("The custom gradient file could not be read.", error);
        }
    }

    private static void Write(string path, List<Preset> presets)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // A random name in the target's own directory keeps concurrent writers from colliding and
        // lets the Move replace the target with a finished file.
        var temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                new Document { Version = 1, Presets = presets }, JsonOptions));
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            // Cleans up the temporary file if writing or moving failed; after a successful Move it
            // no longer exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static void Validate(Preset preset)
    {
        // Requires a non-empty id, a non-blank name, 2 to 4096 stops, and each position finite
        // within [0, 1], so NaN or 1.5 fails; colours and labels are not checked.
        if (preset is null || preset.Id == Guid.Empty || string.IsNullOrWhiteSpace(preset.Name) ||
            preset.Stops is null || preset.Stops.Count is < 2 or > 4096 ||
            preset.Stops.Any(stop => stop is null || !float.IsFinite(stop.Position) || stop.Position is < 0f or > 1f))
            throw new InvalidDataException("A custom gradient contains invalid color stops.");
    }

    /// <summary>
    /// Stops are re-sorted by position here, so entries stored out of order still come back in
    /// ascending order.
    /// </summary>
    private static CustomGradientPreset Decode(Preset preset) => new(
        preset.Id, preset.Name,
        preset.Stops.OrderBy(stop => stop.Position)
            .Select(stop => new GradientStop(stop.Position, SystemColor.FromArgb(stop.Argb), stop.Label))
            .ToList(),
        preset.Stepped) { Category = string.IsNullOrWhiteSpace(preset.Category) ? "Custom" : preset.Category };
}
