using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Serves registered media streams over loopback HTTP: one process-lifetime server with a random
/// token per source.
/// </summary>
public sealed partial class MediaPreviewServer : IDisposable
{
    public static MediaPreviewServer Instance { get; } = new();

    /// <summary>
    /// Guards the source table and the listener field; Publish, Withdraw, EnsureStarted and Dispose
    /// all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Source> _sources = new();
    private TcpListener? _listener;
    private int _port;

    /// <summary>
    /// Registers a media stream and returns its loopback URI. The token is a random name for a
    /// port bound to loopback. Withdrawn when the view leaves.
    /// </summary>
    public Uri Publish(Func<long, int, byte[]> read, long length, string contentType,
                       string extension)
    {
        EnsureStarted();
        string token = Guid.NewGuid().ToString("N");
        lock (_gate)
            _sources[token] = new Source(read, length, contentType);
        return new Uri($"http://127.0.0.1:{_port}/{token}/media.{extension}");
    }

    /// <summary>Called when the view using this media lets go.</summary>
    public void Withdraw(Uri? uri)
    {
        if (uri is null) return;
        // The token is the first path segment, so "/abc/media.mp4" yields "abc"; an unknown token
        // removes nothing.
        string token = uri.AbsolutePath.Trim('/').Split('/')[0];
        lock (_gate) _sources.Remove(token);
    }

    private void EnsureStarted()
    {
        lock (_gate)
        {
            if (_listener is not null) return;
            // Port 0 lets the OS pick a free loopback port, read back into _port before any URI is
            // built from it.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(16);
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Started inside the lock so only one accept loop exists per listener.
            Task.Run(AcceptLoop);
        }
    }

    private async Task AcceptLoop()
    {
        // Dispose nulls the listener, which ends the loop after the pending accept fails.
        while (_listener is { } listener)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { break; } // Stopped or disposed: the socket has nothing left to serve.
            // Each connection is served on its own task so a slow reader does not block further
            // accepts.
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>Reads the value of the "from" query parameter of a request target, or 0.</summary>
    internal static long From(string target)
    {
        int query = target.IndexOf('?');
        if (query < 0) return 0;
        // The first "from=" pair that parses as a plain unsigned integer wins; "from=-5" or
        // "from=1e3" fail to parse and are skipped.
        foreach (string pair in target[(query + 1)..].Split('&'))
            if (pair.StartsWith("from=", StringComparison.Ordinal) && long.TryParse(pair.AsSpan(5), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long value))
                return value;
        return 0;
    }

    private static string? ReadHead(NetworkStream stream)
    {
        var head = new List<byte>(1024);
        int b;
        // The header is read a byte at a time and capped at 16384 bytes; a longer or unterminated
        // header returns null.
        while (head.Count < 16384 && (b = stream.ReadByte()) >= 0)
        {
            head.Add((byte)b);
            int c = head.Count;
            // Stops at the CR LF CR LF that ends an HTTP header block, so no body bytes are
            // consumed.
            if (c >= 4 && head[c - 4] == 13 && head[c - 3] == 10 && head[c - 2] == 13 && head[c - 1] == 10)
                return Encoding.ASCII.GetString(head.ToArray());
        }
        return null;
    }

    private static void Write(NetworkStream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _listener?.Stop();
            _listener = null;
            _sources.Clear();
        }
    }

    private sealed record Source(Func<long, int, byte[]> Read, long Length, string ContentType);
}
