/*
 * Supplies the Lato faces embedded in the assembly in two forms: SkiaSharp typefaces loaded
 * straight from resource streams and cached per PostScript name, and Rhino Font objects, which
 * need the faces installed in Windows first. EnsureInstalled writes each face Rhino does not list
 * into the per-user fonts folder under a content-hash file name, registers it with GDI and the
 * per-user Fonts registry key, and broadcasts a message when anything changed. Rhino's Lato list
 * is read once and cached, so faces installed later in the same process are absent from it and
 * CreateRhinoFont throws for them. One lock guards both the cache and installation.
 */
using Rhino.DocObjects;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using syrarix.Data;

namespace syrarix.Exporters.Report;

/// <summary>Embedded Lato faces for the report and Rhino's font table.</summary>
internal static class FontResources
{
  /// <summary>
  /// Every embedded resource name starts with this prefix. RegisterMissingFaces strips it to get
  /// keys such as "Lato-Bold", and Typeface adds it back to a PostScript name, so each .ttf
  /// resource must be named exactly after its PostScript name.
  /// </summary>
  private const string ResourcePrefix = "syrarix.Exporters.Report.Resources.";

  public const string LatoRegular = $"{ResourcePrefix}Lato-Regular.ttf";
  public const string LatoLight = $"{ResourcePrefix}Lato-Light.ttf";
  public const string LatoMedium = $"{ResourcePrefix}Lato-Medium.ttf";
  public const string LatoExtraLight = $"{ResourcePrefix}Lato-ExtraLight.ttf";
  public const string LatoBold = $"{ResourcePrefix}Lato-Bold.ttf";
  public const string LatoLicense = $"{ResourcePrefix}LATO_LICENSE.txt";

  /// <summary>
  /// Only these five faces are installed or loaded; the licence file is not among them.
  /// </summary>
  public static readonly IReadOnlyList<string> TtfResources = new[]
  {
    LatoRegular,
    LatoLight,
    LatoMedium,
    LatoExtraLight,
    LatoBold
  };

  private static readonly object RegistrationLock = new();
  private static readonly ConcurrentDictionary<string, SKTypeface> Typefaces = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Null until InstalledFaces first runs, then kept for the rest of the process.
  /// </summary>
  private static Dictionary<string, Font>? _rhinoFaces;
  private const string WindowsFontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

  [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
  private static extern int AddFontResourceEx(string name, uint flags, IntPtr reserved);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam,
    IntPtr lParam, uint flags, uint timeout, out IntPtr result);

  private static Dictionary<string, Font> InstalledFaces()
  {
    lock (RegistrationLock)
    {
      // Keyed by PostScript name, ignoring case. Simulated faces are left out, and when several
      // fonts share a name the first one listed wins.
      return _rhinoFaces ??= Font.InstalledFonts()
        .Where(f => f.IsInstalled && !f.IsSimulated &&
          f.PostScriptName.StartsWith("Lato-", StringComparison.OrdinalIgnoreCase))
        .GroupBy(f => f.PostScriptName, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// ExtraLight is tested before Light because "ExtraLight" also contains "Light". For example,
  /// "Lato ExtraLight" gives "Lato-ExtraLight", "Lato Bold" gives "Lato-Bold", and null or "Lato"
  /// give "Lato-Regular".
  /// </summary>
  internal static string PostScriptName(string? name) => "Lato-" +
    (name?.Contains("ExtraLight", StringComparison.OrdinalIgnoreCase) == true ? "ExtraLight" :
     name?.Contains("Light", StringComparison.OrdinalIgnoreCase) == true ? "Light" :
     name?.Contains("Medium", StringComparison.OrdinalIgnoreCase) == true ? "Medium" :
     name?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true ? "Bold" : "Regular");

  /// <summary>Installs the bundled fonts for the current Windows user if Rhino cannot see them.</summary>
  internal static void EnsureInstalled()
  {
    lock (RegistrationLock)
    {
      // InstalledFaces takes the same lock again; Monitor locks are reentrant, so this thread does
      // not block on itself.
      var installedFaces = InstalledFaces().Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
      var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "Fonts");
      using var registry = Registry.CurrentUser.CreateSubKey(WindowsFontsKey)!;

      // The callbacks tie the file logic to this machine: the first reads the path already
      // registered under a name, and the second adds the font to GDI and then records it in the
      // registry.
      var changed = RegisterMissingFaces(installedFaces, directory,
        name => registry.GetValue(name) as string,
        (name, path) =>
        {
          // A zero result means Windows did not add the font; throwing here leaves the registry
          // value for that face unwritten.
          if (AddFontResourceEx(path, 0, IntPtr.Zero) == 0)
            throw new InvalidOperationException($"Windows could not register the bundled {name} font.");
          registry.SetValue(name, path, RegistryValueKind.String);
        });
      if (!changed) return;
      // Runs only when RegisterMissingFaces reports at least one registration; the broadcast's
      // result is discarded.
      SendMessageTimeout(new IntPtr(0xffff), 0x001d, IntPtr.Zero, IntPtr.Zero,
        0x0002, 100, out _);
    }
  }

  /// <summary>Registers missing faces; separated from Win32/Rhino.</summary>
  internal static bool RegisterMissingFaces(ISet<string> installed, string directory,
    Func<string, string?> registeredPath, Action<string, string> register)
  {
    var changed = false;
    foreach (var resource in TtfResources)
    {
      // For example "syrarix.Exporters.Report.Resources.Lato-Bold.ttf" gives "Lato-Bold".
      var resourceKey = Path.GetFileNameWithoutExtension(resource[ResourcePrefix.Length..]);
      // Faces Rhino already lists are skipped without any disk or registry access.
      if (installed.Contains(resourceKey)) continue;
      using var stream = typeof(FontResources).Assembly.GetManifestResourceStream(resource)
        ?? throw new InvalidOperationException($"Embedded font not found: {resource}");
      using var buffer = new MemoryStream();
      stream.CopyTo(buffer);
      var bytes = buffer.ToArray();
      // The first 12 hex digits of the SHA-256 of the font bytes go into the file name, so changed
      // font data lands in a new file rather than over an existing one.
      var version = Convert.ToHexString(SHA256.HashData(bytes))[..12];
      Directory.CreateDirectory(directory);
      var path = Path.Combine(directory, $"syrarix-{resourceKey}-{version}.ttf");
      // The file counts as present only if its bytes match exactly; a missing or differing file is
      // rewritten.
      var exists = File.Exists(path) &&
        bytes.SequenceEqual(File.ReadAllBytes(path));
      if (!exists)
      {
        // The bytes are written to a uniquely named sibling file and then moved onto the final
        // path, so the final path never holds a partly written font; finally removes the staging
        // file if the move did not happen.
        var staged = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
          File.WriteAllBytes(staged, bytes);
          File.Move(staged, path, overwrite: true);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
      }
      var registryName = $"{resourceKey.Replace('-', ' ')} (TrueType)";
      // Registration is skipped only when the file already held these bytes and the registry
      // already points at this path, compared without case; a freshly written file is always
      // registered.
      if (exists && string.Equals(registeredPath(registryName), path,
            StringComparison.OrdinalIgnoreCase)) continue;
      register(registryName, path);
      changed = true;
    }
    return changed;
  }

  /// <summary>Maps a requested face to Rhino's matching installed Lato font.</summary>
  internal static Font CreateRhinoFont(string? name)
  {
    var postScriptName = PostScriptName(name);
    // Throws if Rhino's cached list lacks the face, including faces that EnsureInstalled
    // registered after the cache was built.
    if (!InstalledFaces().TryGetValue(postScriptName, out var font))
      throw new InvalidOperationException(
        "The bundled Lato fonts have been registered. Restart Rhino once to enable editable report text.");
    return font;
  }

  internal static void EnsureEditableFonts()
  {
    EnsureInstalled();
    // Each name is mapped through PostScriptName and checked against Rhino's list; the first
    // missing face throws.
    foreach (var name in new[] { "Lato", "Lato Light", "Lato Medium", "Lato ExtraLight", "Lato Bold" })
      CreateRhinoFont(name);
  }

  /// <summary>Returns a cached typeface for the given font name ("Lato", "Lato Light", etc.).</summary>
  internal static SKTypeface Typeface(string? fontName)
  {
    // The key is the normalised PostScript name, so "Lato" and null share one cached typeface. The
    // factory may run more than once under contention, but the dictionary keeps only one result.
    return Typefaces.GetOrAdd(PostScriptName(fontName), postScriptName =>
    {
      var resource = $"{ResourcePrefix}{postScriptName}.ttf";
      using var stream = typeof(FontResources).Assembly.GetManifestResourceStream(resource)
        ?? throw new InvalidOperationException($"Embedded font not found: {resource}");
      return SKTypeface.FromStream(stream, 0) ??
        throw new InvalidOperationException($"Could not load embedded font: {resource}");
    });
  }

  public static string ExtractToTemp(string resourceName)
  {
    var parts = resourceName.Split('.');
    // The last two dot-separated parts form the file name; for example, the licence resource
    // becomes "LATO_LICENSE.txt".
    var extractedFileName = $"{parts[^2]}.{parts[^1]}";
    var tempPath = Path.Combine(Constants.TempDirectoryPath, extractedFileName);
    // An existing file with that name is returned as it is, without comparing its contents.
    if (File.Exists(tempPath))
      return tempPath;

    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
      ?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
    using var fileStream = File.Create(tempPath);
    stream.CopyTo(fileStream);
    return tempPath;
  }
}
