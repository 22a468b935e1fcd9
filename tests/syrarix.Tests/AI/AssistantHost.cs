using System.Reflection;
using AssistantStandIn;
using Rhino;
using Rhino.Runtime;
using syrarix.Data;
using syrarix.License;

namespace syrarix.Tests.AI;

/// <summary>The host is one per process: these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class AssistantHostCollection
{
    public const string Name = "Assistant on the host";
}

/// <summary>
/// The plug-in loaded in the stand-in host, with the assistant's services (model, tokens,
/// telemetry, traces) pointed at one stand-in for the whole test run.
/// </summary>
internal static class AssistantHost
{
    private static readonly Lazy<AssistantServer> _server = new(() =>
    {
        var server = AssistantServer.Start();
        Constants.AssistantServiceAddress = server.Address.ToString();
        Constants.TelemetryURL = server.Address + "telemetry";
        Constants.IpLocationUrl = server.Address + "iplocation";
        return server;
    });

    public static AssistantServer Server => _server.Value;

    public static void LoadPlugIn()
    {
        _ = Server;
        StandInHost.Start();
        if (StandInHost.FindCommand("syrarixAICommand") == null)
            StandInHost.LoadPlugIn(typeof(SyrarixPlugin).Assembly);
    }

    /// <summary>
    /// The auth service asks the stand-in for the assistant's tokens and takes the traces there
    /// until disposed; the licence requests it would send there are refused as unknown.
    /// </summary>
    public static IDisposable UseTokenService()
    {
        var saved = AuthService.ServerAddress;
        AuthService.ServerAddress = Server.Address;
        return new Restore(() => AuthService.ServerAddress = saved);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>Runs a typed command line and returns what it printed.</summary>
    public static string Run(string line)
    {
        var output = new StringWriter();
        StandInHost.Output = output;
        try { RhinoApp.RunScript(line, false); }
        finally { StandInHost.Output = Console.Out; }
        return output.ToString();
    }

    /// <summary>Runs the UI thread's queue, as Rhino does between events, until done or 30 s have passed.</summary>
    public static bool PumpUntil(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            StandInHost.Pump(TimeSpan.FromMilliseconds(20));
        }
        return true;
    }
}
