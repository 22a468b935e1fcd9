using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using syrarix.Exporters.Report;

namespace syrarix.Tests.Exports;

/// <summary>
/// The export tests drive the one host document and command line, so they run alone, after the
/// tests that run side by side.
/// </summary>
[CollectionDefinition(ExportFixture.Collection, DisableParallelization = true)]
public class ExportHostCollection
{
}

/// <summary>What the host provides for the export jobs on this system.</summary>
internal static class ExportFixture
{
    internal const string Collection = "Exports on the host";

    /// <summary>
    /// System.Drawing runs on Linux through libgdiplus when switched on; the plug-in asks for the
    /// desktop version of it, which the package's assembly answers.
    /// </summary>
    [ModuleInitializer]
    internal static void EnableDrawing()
    {
        AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name == "System.Drawing.Common"
                ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "System.Drawing.Common.dll"))
                : null;
    }

    /// <summary>
    /// The report's Lato faces installed in the user's font folder under their PostScript names,
    /// which is how the host's font table names them; editable report text needs them.
    /// </summary>
    internal static void InstallReportFonts()
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.Create);
        Directory.CreateDirectory(fonts);
        foreach (var resource in FontResources.TtfResources)
        {
            var path = Path.Combine(fonts, resource.Split('.')[^2] + ".ttf");
            if (File.Exists(path)) continue;
            using var source = typeof(FontResources).Assembly.GetManifestResourceStream(resource)!;
            using var file = File.Create(path);
            source.CopyTo(file);
        }
    }
}
