// Starts the assistant stand-in (see AssistantStandIn.cs) on a loopback port until Ctrl+C:
// `dotnet run --project stubs/assistant -- [port]` (default 5080, where the plug-in's settings point).
using AssistantStandIn;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
using var server = AssistantServer.Start(port);
server.TelemetryReceived += json => Console.WriteLine("telemetry: " + json);
server.RequestAnswered += answer => Console.WriteLine("model: " + answer);
Console.WriteLine($"assistant stand-in listening on {server.Address}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
