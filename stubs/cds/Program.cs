// Starts the climate data store stand-in (see CdsStandIn.cs) on a loopback port until Ctrl+C:
// `dotnet run --project stubs/cds -- [port]` (default 5082, where the plug-in's settings point).
using CdsStandIn;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5082;
using var server = CdsServer.Start(port);
server.RequestAnswered += request => Console.WriteLine("retrieve: " + request);
Console.WriteLine($"climate data store stand-in listening on {server.Address}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
