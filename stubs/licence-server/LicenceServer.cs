// Stand-in for the product's licensing server, which is not to be had: it listens where the
// plug-in's AuthService setting points (http://127.0.0.1:5081/ by default) and refuses every
// request (sign-in, licence refresh, seat, EULA, AI and Miro tokens, reports) with
// 403 Forbidden and a JSON error, so no licence is ever issued and the analyses stay locked.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenceServer;

public sealed class LicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenceServer(int port)
    {
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Address { get; }

    /// <summary>
    /// The paths asked for, in order.
    /// </summary>
    public List<string> Requests { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            lock (Requests) Requests.Add(context.Request.Url?.AbsolutePath ?? string.Empty);
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                error = "This licensing server issues no licences.",
            }));
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 5081;
        using var server = new LicenceServer(port);
        Console.WriteLine($"Licensing stand-in refusing every request at {server.Address}; Enter stops it.");
        Console.ReadLine();
    }
}
