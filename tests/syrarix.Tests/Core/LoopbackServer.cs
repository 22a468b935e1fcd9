/*
 * Starts an HttpListener on a free loopback port found by briefly binding a TcpListener, then
 * serves requests one at a time on a background task until it is disposed. Each body is read in
 * full and recorded before the handler runs, so handlers can count calls and tests can inspect
 * Requests once the client call has finished.
 */
using System.Net;
using System.Net.Sockets;

namespace syrarix.Tests.Core;

/// <summary>
/// A one-handler HTTP server on 127.0.0.1 for tests whose code takes a service address: each
/// request (method, path and query, headers, body) is recorded and answered by the handler.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string ContentType, byte[] Body)> _respond;

    public LoopbackServer(Func<HttpListenerRequest, string, (int Status, string ContentType, byte[] Body)> respond)
    {
        _respond = respond;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        // The serving loop is not awaited and ends when the listener closes.
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    /// <summary>
    /// Entries are added under a lock on this list, in arrival order.
    /// </summary>
    public List<(string Method, string PathAndQuery, string? Authorization, string Body)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            lock (Requests)
                Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["Authorization"], body));
            var (status, contentType, bytes) = _respond(context.Request, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            // A set content length sends the body with a known size rather than chunked.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing stops listening, which ends ServeAsync.
    /// </summary>
    public void Dispose() => _listener.Close();
}
