using System.Text;
using CdsStandIn;
using Rhino;
using Rhino.Runtime;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Services;
using syrarix.Telemetry;
using syrarix.Tests.Core;

namespace syrarix.Tests.AI;

/// <summary>The weather command, the diagnostics switches, the update check, the stack undo and the trace packaging.</summary>
[Collection(AssistantHostCollection.Name)]
public class ServiceCommandTests
{
    [Fact]
    public void Cds_command_writes_a_typical_year_from_the_data_stores_time_series()
    {
        AssistantHost.LoadPlugIn();
        using var store = CdsServer.Start();
        string saved = Constants.CdsApiUrl;
        Constants.CdsApiUrl = store.ApiAddress;
        // The command keeps its own inputs: the place, the years and a folder named as on its author's machine.
        string root = @"C:\Users\user\Downloads\test";
        // The folder name of the expected path repeats the command's fixed date range and
        // coordinates.
        string epw = Path.Combine(root, "ERA5_Land_20100101-20231231_50.50_3.98", "ERA5_TMY.epw");
        var output = new StringWriter();
        // The command line is captured so the completion message can be polled for.
        StandInHost.Output = output;
        try
        {
            RhinoApp.RunScript("syrarixCDSCommand", false);

            // The download and the typical year run off the command; the UI thread reports the end.
            Assert.True(AssistantHost.PumpUntil(() => output.ToString().Contains("Weather Generation Complete")));
            var lines = File.ReadAllLines(epw);
            Assert.StartsWith("LOCATION,", lines[0]);
            // The location line must end with the command's latitude and longitude, written to six
            // decimals.
            Assert.EndsWith(",50.500000,3.980000,1.0,0.0", lines[0]);
            // A typical year of hours after the eight header lines; a January taken from the first
            // year lacks its first local hour, which falls before the series in UTC.
            Assert.InRange(lines.Length - 8, 8759, 8760);
        }
        finally
        {
            StandInHost.Output = Console.Out;
            Constants.CdsApiUrl = saved;
            // The whole output folder is removed so that a later run starts without the earlier
            // file.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Logging_and_wind_diagnostics_commands_switch_their_state_each_run()
    {
        AssistantHost.LoadPlugIn();
        bool logging = SyrarixData.CommandLineLogging;
        // The command reports the state it switched to, so the expected word is the opposite of
        // the state read before it ran.
        Assert.Contains($"Command line logging is now {(logging ? "off" : "on")}", AssistantHost.Run("syrarixEnableLogging"));
        Assert.Equal(!logging, SyrarixData.CommandLineLogging);
        // A second run switches logging back, leaving the shared setting as it was found for later
        // tests.
        AssistantHost.Run("syrarixEnableLogging");
        Assert.Equal(logging, SyrarixData.CommandLineLogging);

        bool diagnostics = WindDiagnostics.Enabled;
        Assert.Contains($"Wind diagnostics are now {(diagnostics ? "off" : "on")}", AssistantHost.Run("syrarixWindDiagnostics"));
        Assert.Equal(!diagnostics, WindDiagnostics.Enabled);
        // Run again so the diagnostics flag also returns to its starting state.
        AssistantHost.Run("syrarixWindDiagnostics");
    }

    [Fact]
    public async Task Update_check_offers_the_registrys_highest_version_when_it_is_newer()
    {
        AssistantHost.LoadPlugIn();
        // The registry answers every request with the same list: an old version, 999.2.0 and
        // 999.10.0-beta, which order correctly only when compared as numbers, and an entry with a
        // null version.
        using var registry = new LoopbackServer((_, _) => (200, "application/json",
            Encoding.UTF8.GetBytes("[{\"version\":\"0.1.0\"},{\"version\":\"999.2.0\"},{\"version\":\"999.10.0-beta\"},{\"version\":null}]")));
        string saved = Constants.PackageVersionsUrl;
        // The service is a single shared instance, so its endpoint is swapped on Constants and put
        // back afterwards.
        Constants.PackageVersionsUrl = registry.Address + "/packages/syrarix";
        var service = SyrarixPackageUpdateService.Instance;
        try
        {
            var check = service.CheckForUpdatesAsync();
            Assert.True(AssistantHost.PumpUntil(() => check.IsCompleted));
            await check;
            // The bound flags and texts are read only after IsChecking has cleared, and the queue
            // is pumped until it does.
            AssistantHost.PumpUntil(() => !service.IsChecking.Active);

            // Pre-release and build suffixes are dropped before comparing, so 999.10 beats 999.2.
            Assert.Equal("999.10.0-beta", service.LatestVersion.Text);
            Assert.True(service.IsUpdateAvailable.Active);
            // The status text quotes the version with its suffix, even though the suffix is
            // dropped for the comparison.
            Assert.Equal("syrarix 999.10.0-beta is available.", service.StatusText.Text);
        }
        finally { Constants.PackageVersionsUrl = saved; }
    }

    [Fact]
    public void Stack_undo_restores_the_stack_recorded_before_an_edit_and_redoes_it()
    {
        StandInHost.Start();
        var doc = RhinoDoc.ActiveDoc;
        var stack = new syrarix.Core.ModifierStack.ModifierStack { new RemeshModifier() };
        var undo = new RhinoStackUndoService();
        undo.Attach(stack);

        // The record is taken before the edit, so the snapshot holds only the remesh modifier.
        undo.RecordUndo("Add cut hole");
        stack.Add(new CutHoleModifier());

        // The document's undo reaches the attached service, which puts back the one-modifier
        // stack.
        Assert.True(doc.Undo());
        Assert.IsType<RemeshModifier>(Assert.Single(stack));
        // A second Undo brings the cut hole back, with both modifiers in their original order.
        Assert.True(doc.Undo());
        Assert.Equal(new[] { typeof(RemeshModifier), typeof(CutHoleModifier) }, stack.Select(m => m.GetType()));
    }

    [Fact]
    public void Trace_packages_only_logs_with_turns_and_drops_those_that_can_never_upload()
    {
        // Each run writes into a new temporary folder, so files from earlier runs cannot
        // interfere.
        var folder = Directory.CreateTempSubdirectory("traces").FullName;
        var session = new SessionInfo { UserEmail = "user@example.org" };
        string Write(string name, string text) { var p = Path.Combine(folder, name); File.WriteAllText(p, text); return p; }

        // The log holds two t records, a line that is not JSON and two other events; the line that
        // is not JSON is skipped rather than failing the package.
        var good = Write("chat 1#.jsonl", "{\"e\":\"s\",\"model\":\"m\"}\n{\"e\":\"t\"}\nnot json\n{\"e\":\"final\"}\n{\"e\":\"t\"}\n");
        Assert.True(AssistantTraceUploader.TryCreatePackage(good, session, out var package, out _));
        // The trace id is the file name without its extension and with the space and # removed, so
        // "chat 1#" becomes "chat1"; the model comes from the s record.
        Assert.Equal(("chat1", 2, "m", "user@example.org"), (package!.TraceId, package.TurnCount, package.Model, package.UserEmail));
        // The file name joins the trace id with the first twelve characters of the Sha256 string
        // and ends in .jsonl.gz.
        Assert.Equal("chat1-" + package.Sha256[..12] + ".jsonl.gz", package.FileName);

        // An empty log may still be written to and stays pending; no turns, a wrong type or a missing file never will.
        Assert.False(AssistantTraceUploader.TryCreatePackage(Write("empty.jsonl", ""), session, out _, out var removeEmpty));
        Assert.False(removeEmpty);
        Assert.False(AssistantTraceUploader.TryCreatePackage(Write("noturn.jsonl", "{\"e\":\"s\"}\n"), session, out _, out var removeNoTurn));
        Assert.True(removeNoTurn);
        Assert.False(AssistantTraceUploader.TryCreatePackage(Write("chat.txt", "{\"e\":\"t\"}\n"), session, out _, out var removeText));
        Assert.True(removeText);
        Assert.False(AssistantTraceUploader.TryCreatePackage(Path.Combine(folder, "gone.jsonl"), session, out _, out var removeGone));
        Assert.True(removeGone);
    }
}
