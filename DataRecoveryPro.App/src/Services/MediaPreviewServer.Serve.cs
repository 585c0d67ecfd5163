using System.Globalization;
using System.Net.Sockets;

namespace DataRecoveryPro.App.Services;

public sealed partial class MediaPreviewServer
{
    /// <summary>Bytes sent per read of the source.</summary>
    private const int ChunkBytes = 256 * 1024;

    /// <summary>
    /// Answers one connection: a GET or HEAD for a published token, whole or from a byte range
    /// (a <c>Range: bytes=N-</c> header, or the <c>from</c> query parameter the player sends, moved
    /// on to the next whole DHAV frame when it also asks <c>sync=dhav</c>).
    /// Unknown tokens get 404 and anything unreadable ends the connection; nothing is ever written
    /// to the source.
    /// </summary>
    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                var head = ReadHead(stream);
                if (head is null) return;

                var lines = head.Split("\r\n");
                var request = lines[0].Split(' ');
                if (request.Length < 2 || request[0] is not ("GET" or "HEAD"))
                {
                    Write(stream, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                var target = request[1];
                var token = target.TrimStart('/').Split('/', '?')[0];
                Source? source;
                lock (_gate) _sources.TryGetValue(token, out source);
                if (source is null)
                {
                    Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                // A Range header wins over the query parameter; both give the first byte wanted.
                long start = From(target);
                // A DHAV recording read from the middle (the player's "sync=dhav") starts on the
                // next whole frame, so the decoder is not handed half a frame.
                if (start > 0 && start < source.Length && target.Contains("sync=dhav", StringComparison.Ordinal))
                    start = DataRecoveryPro.Core.Preview.DirectPlayback.DhavFrameAt(source.Read, start, source.Length);
                bool ranged = start > 0;
                foreach (var line in lines)
                {
                    if (!line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) continue;
                    var spec = line["Range:".Length..].Trim();
                    if (spec.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(spec[6..].Split('-')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first))
                    {
                        start = first;
                        ranged = true;
                    }
                }

                if (start >= source.Length && source.Length > 0)
                {
                    Write(stream, $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{source.Length}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                var length = source.Length - start;
                Write(stream, (ranged ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n")
                    + $"Content-Type: {source.ContentType}\r\n"
                    + $"Content-Length: {length}\r\n"
                    + "Accept-Ranges: bytes\r\n"
                    + (ranged ? $"Content-Range: bytes {start}-{source.Length - 1}/{source.Length}\r\n" : "")
                    + "Cache-Control: no-store\r\n"
                    + "Connection: close\r\n\r\n");
                if (request[0] == "HEAD") return;

                for (var offset = start; offset < source.Length;)
                {
                    var count = (int)Math.Min(ChunkBytes, source.Length - offset);
                    var bytes = source.Read(offset, count);
                    // A source that returns nothing has no more to give; the client sees a short body.
                    if (bytes.Length == 0) break;
                    stream.Write(bytes, 0, bytes.Length);
                    offset += bytes.Length;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The player closed the connection (seeking does this all the time): nothing to do.
            }
        }
    }
}
