/*
 * Runs a loopback HTTP server for tests. The constructor picks a free port, starts an HttpListener
 * on it and launches a background loop. For each request, the loop records the path and
 * Authorization header, then sends the file at that path under the root, or a 404. Dispose closes
 * the listener, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Lorvinor.Tests;

/// <summary>
/// Serves a store folder over HTTP on 127.0.0.1, as the bucket or CDN does, and records each
/// request's path and Authorization header.
/// </summary>
sealed class StoreServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public ConcurrentQueue<(string Path, string? Authorization)> Requests { get; } = new();
    public string Url { get; }

    public StoreServer(string root)
    {
        _root = root;
        // Binding port 0 lets the OS choose a free port. The probe is then stopped so that
        // HttpListener can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Closing the listener makes this call throw one of these exceptions, which ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            // The leading slash is stripped, so recorded paths read like store-relative paths such
            // as "chunks/...".
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // The request is queued before it is answered, so requests that get a 404 are recorded
            // too.
            Requests.Enqueue((path, context.Request.Headers["Authorization"]));
            var file = Path.Combine(_root, path);
            try
            {
                if (File.Exists(file))
                    context.Response.Close(File.ReadAllBytes(file), willBlock: true);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { } // the client gave up on this request
        }
    }

    public void Dispose() => _listener.Close();
}
