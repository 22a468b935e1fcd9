using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using syrarix.Data;

namespace syrarix.Tests.Analysis;

[CollectionDefinition("Analysis")]
public sealed class AnalysisCollection : ICollectionFixture<AnalysisHost>
{
}

/// <summary>
/// The plug-in loaded in the stand-in Rhino as the host loads it, its panel shown, a site in
/// Zurich on midsummer's day, and a small scene: a 4 x 4 x 6 m box standing on a 20 x 20 m ground
/// mesh.
/// </summary>
public sealed class AnalysisHost : IDisposable
{
    public AnalysisHost()
    {
        StandInHost.Output = Output;
        StandInHost.EchoAnswers = false;
        Doc = StandInHost.Start();
        // Nothing in the plug-in initialises the settings yet (the start area's gap).
        if (SyrarixData.GlobalSettings.LocTime is null)
            SyrarixData.GlobalSettings.Initialize();
        if (StandInHost.FindCommand("syrarixApiSetAnalysis") == null)
            StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly);
        // Analyses run while the panel shows: it is opened as a user opens it.
        if (!SyrarixData.IsSyrarixPanelVisible)
            StandInHost.RunCommand("syrarixTogglePanel");
        SyrarixData.GlobalSettings.LocTime.SetLocation(47.37, 8.54, fetchClimateData: false);
        SyrarixData.GlobalSettings.LocTime.Date = new DateTime(2025, 6, 21, 12, 0, 0);
        Ground = Doc.Objects.AddMesh(Grid(20, 8));
        Box = Doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(-2, -2, 0, 2, 2, 6), 2, 2, 3));
    }

    /// <summary>The panel closed again once the collection has run.</summary>
    public void Dispose() => StandInHost.RunCommand("syrarixTogglePanel");

    public StringWriter Output { get; } = new();
    public RhinoDoc Doc { get; }
    public Guid Ground { get; }
    public Guid Box { get; }

    internal AnalysisManagerCollection Managers => SyrarixData.AnalysisManagerCollection;

    public RhinoObject Object(Guid id) => Doc.Objects.FindId(id);

    /// <summary>
    /// A flat square mesh of size x size metres at z = 0, in cells x cells quads.
    /// </summary>
    internal static Mesh Grid(double size, int cells)
    {
        var mesh = new Mesh();
        double step = size / cells, half = size / 2;
        for (int j = 0; j <= cells; j++)
            for (int i = 0; i <= cells; i++)
                mesh.Vertices.Add(-half + i * step, -half + j * step, 0);
        for (int j = 0; j < cells; j++)
            for (int i = 0; i < cells; i++)
            {
                int a = j * (cells + 1) + i;
                mesh.Faces.AddFace(a, a + 1, a + cells + 2, a + cells + 1);
            }
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    /// <summary>
    /// The text the plug-in wrote to the command line since the last call.
    /// </summary>
    public string TakeOutput()
    {
        string text = Output.ToString();
        Output.GetStringBuilder().Clear();
        return text;
    }
}
