// Shared plumbing of the licensing-server stand-ins in this folder: an HttpListener on
// 127.0.0.1 at a free port, answering each request with JSON from a handler. It is not part of
// the product; tests start it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DataRecoveryPro.Stubs.LicenseServer;

/// <summary>A request as the handler sees it: method, path and body.</summary>
public sealed record StandInRequest(string Method, string Path, byte[] Body)
{
    /// <summary>The body read as a JSON object, or null when it is not one.</summary>
    public JsonObject? Json
    {
        get
        {
            try { return JsonNode.Parse(Body) as JsonObject; }
            catch (JsonException) { return null; }
        }
    }
}

/// <summary>An HTTP server on this machine only, handing every request to one handler.</summary>
public abstract class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private readonly List<StandInRequest> _requests = new();

    protected LoopbackHttpServer()
    {
        // The port is one the system says is free at this moment.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The address to point the program at, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Every request received so far, in order.</summary>
    public IReadOnlyList<StandInRequest> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>Answers one request with a status code and a JSON body.</summary>
    protected abstract (int Status, JsonNode Body) Handle(StandInRequest request);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            try
            {
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var request = new StandInRequest(context.Request.HttpMethod,
                    context.Request.Url?.AbsolutePath ?? "/", body.ToArray());
                lock (_requests) _requests.Add(request);

                var (status, answer) = Handle(request);
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The client went away mid-answer; the next request is served as usual.
            }
        }
    }

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        GC.SuppressFinalize(this);
    }
}
