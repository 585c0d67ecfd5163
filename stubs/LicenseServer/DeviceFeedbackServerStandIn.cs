// Stand-in for the outside server's device-feedback endpoints, which are not available here.
// It takes an upload the way the program sends one (start, chunks, finish), puts the chunks
// together, checks the whole against the size and SHA-256 the program announced, and gives the
// report a reference number. It keeps what it received so a test can compare it with what was
// sent. It decides no licence: the licence key is only required to be present, as the program
// sends it; judging keys is the licensing server's work, and that stand-in refuses every key.
// It listens on 127.0.0.1 only and is started by the tests.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DataRecoveryPro.Stubs.LicenseServer;

/// <summary>The device-feedback receiver's stand-in.</summary>
public sealed class DeviceFeedbackServerStandIn : LoopbackHttpServer
{
    private sealed class Upload
    {
        public required string ClientRef { get; init; }
        public required long TotalSize { get; init; }
        public required string Sha256 { get; init; }
        public required int ChunkCount { get; init; }
        public Dictionary<int, byte[]> Chunks { get; } = new();
        public string? Ref { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, byte[]> _received = new();
    private int _next;

    /// <param name="chunkSize">The chunk size the server asks for.</param>
    public DeviceFeedbackServerStandIn(int chunkSize = 16 * 1024)
    {
        ChunkSize = chunkSize;
    }

    public int ChunkSize { get; }

    /// <summary>Completed reports by reference number: the bytes as put together here.</summary>
    public IReadOnlyDictionary<string, byte[]> Received
    {
        get { lock (_gate) return new Dictionary<string, byte[]>(_received); }
    }

    protected override (int Status, JsonNode Body) Handle(StandInRequest request)
    {
        lock (_gate)
        {
            var parts = request.Path.Trim('/').Split('/');
            // api/device-feedback/uploads[/{id}/chunks/{n} | /{id}/finish]
            if (parts.Length < 3 || parts[0] != "api" || parts[1] != "device-feedback" || parts[2] != "uploads")
                return (404, new JsonObject { ["detail"] = "Not found." });

            if (parts.Length == 3 && request.Method == "POST")
                return Start(request.Json);
            if (parts.Length == 4 || !_uploads.TryGetValue(parts[3], out var upload))
                return (404, new JsonObject { ["detail"] = "No such upload." });

            if (parts.Length == 6 && parts[4] == "chunks" && request.Method == "PUT" && int.TryParse(parts[5], out var n))
            {
                if (n < 0 || n >= upload.ChunkCount)
                    return (422, new JsonObject { ["detail"] = $"Chunk {n} is out of range." });
                upload.Chunks[n] = request.Body;
                return (200, new JsonObject { ["received"] = n });
            }

            if (parts.Length == 5 && parts[4] == "finish" && request.Method == "POST")
                return Finish(upload);

            return (404, new JsonObject { ["detail"] = "Not found." });
        }
    }

    private (int, JsonNode) Start(JsonObject? body)
    {
        var licence = body?["licenceKey"]?.ToString() ?? "";
        var machine = body?["machineId"]?.ToString() ?? "";
        var clientRef = body?["clientRef"]?.ToString() ?? "";
        var sha = body?["sha256"]?.ToString() ?? "";
        if (licence.Length == 0 || machine.Length == 0)
            return (401, new JsonObject { ["detail"] = "A licence key and machine id are required." });
        var total = long.TryParse(body?["totalSize"]?.ToString(), out var size) ? size : 0;
        if (clientRef.Length == 0 || sha.Length != 64 || total <= 0)
            return (400, new JsonObject { ["detail"] = "clientRef, sha256 and totalSize are required." });

        // The same report started again resumes the upload that is already there.
        var existing = _uploads.Values.FirstOrDefault(u => u.ClientRef == clientRef && u.Sha256 == sha);
        if (existing?.Ref is { } done)
            return (200, Answer(_uploads.First(p => p.Value == existing).Key, existing, done));
        if (existing is not null)
            return (200, Answer(_uploads.First(p => p.Value == existing).Key, existing, null));

        var id = Guid.NewGuid().ToString("N");
        var upload = new Upload
        {
            ClientRef = clientRef,
            TotalSize = total,
            Sha256 = sha.ToLowerInvariant(),
            ChunkCount = (int)((total + ChunkSize - 1) / ChunkSize),
        };
        _uploads[id] = upload;
        return (200, Answer(id, upload, null));
    }

    private JsonObject Answer(string id, Upload upload, string? done) => new()
    {
        ["id"] = id,
        ["chunkSize"] = ChunkSize,
        ["chunkCount"] = upload.ChunkCount,
        ["received"] = new JsonArray(upload.Chunks.Keys.Order().Select(k => (JsonNode)k).ToArray()),
        ["done"] = done is not null,
        ["ref"] = done,
    };

    private (int, JsonNode) Finish(Upload upload)
    {
        var missing = Enumerable.Range(0, upload.ChunkCount).Where(n => !upload.Chunks.ContainsKey(n)).ToArray();
        if (missing.Length > 0)
            return (409, new JsonObject
            {
                ["detail"] = $"{missing.Length} chunks are missing.",
                ["missing"] = new JsonArray(missing.Select(m => (JsonNode)m).ToArray()),
                ["restart"] = true,
            });

        var whole = Enumerable.Range(0, upload.ChunkCount).SelectMany(n => upload.Chunks[n]).ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(whole)).ToLowerInvariant();
        if (whole.Length != upload.TotalSize || hash != upload.Sha256)
        {
            upload.Chunks.Clear();
            return (422, new JsonObject { ["detail"] = "The report does not match its announced size and hash.", ["restart"] = true });
        }

        upload.Ref ??= $"DFB-{++_next:D6}";
        _received[upload.Ref] = whole;
        return (200, new JsonObject { ["ref"] = upload.Ref, ["missing"] = new JsonArray(), ["restart"] = false });
    }
}
