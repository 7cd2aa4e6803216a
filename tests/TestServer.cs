/*
 * A small HTTP server on 127.0.0.1 for the engine's tests. It serves byte ranges with an ETag and
 * honours If-Range, and can answer without ranges, slowly, or with 404 for an unknown path.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace FetchlineWindows.Tests;

internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Keyed by the raw request path, as the client sends it.</summary>
    public ConcurrentDictionary<string, (byte[] Data, string ETag, string? Disposition)> Files { get; } = new();
    /// <summary>One "path range" entry a request, with an empty range for a plain GET.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    public bool Ranges { get; set; } = true;
    /// <summary>Milliseconds to wait before each 16 KB chunk of a body.</summary>
    public int Delay { get; set; }
    public string BaseUrl { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => ServeAsync(context));
            }
        });
    }

    public byte[] Put(string path, int length, string? disposition = null)
    {
        var data = new byte[length];
        Random.Shared.NextBytes(data);
        Files[path] = (data, $"\"{Guid.NewGuid():N}\"", disposition);
        return data;
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var range = context.Request.Headers["Range"];
            Requests.Enqueue($"{context.Request.RawUrl} {range}");
            if (!Files.TryGetValue(context.Request.RawUrl!, out var file))
            {
                response.StatusCode = 404;
                return;
            }
            response.AddHeader("ETag", file.ETag);
            if (file.Disposition is not null)
                response.AddHeader("Content-Disposition", file.Disposition);
            long from = 0, to = file.Data.Length - 1;
            var ifRange = context.Request.Headers["If-Range"];
            if (Ranges && range is not null && (ifRange is null || ifRange == file.ETag))
            {
                var bounds = range["bytes=".Length..].Split('-');
                from = long.Parse(bounds[0]);
                if (bounds[1].Length > 0)
                    to = Math.Min(to, long.Parse(bounds[1]));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Data.Length}");
            }
            response.ContentLength64 = to - from + 1;
            for (var offset = from; offset <= to; offset += 16 * 1024)
            {
                if (Delay > 0)
                    await Task.Delay(Delay);
                await response.OutputStream.WriteAsync(file.Data.AsMemory((int)offset, (int)Math.Min(16 * 1024, to - offset + 1)));
            }
        }
        catch
        {
            // The client went away, as a pause or cancel does.
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}
