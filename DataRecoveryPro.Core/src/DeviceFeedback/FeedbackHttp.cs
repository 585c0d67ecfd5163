/*
 * Uploads a device-feedback package to the server in resumable chunks, with a copy kept in a local
 * outbox folder until the server confirms it. SubmitAsync saves the package, asks the server which
 * chunks it already holds, sends the missing ones, and then asks it to finish. PostAsync and
 * PutChunkAsync retry dropped connections and busy answers. ReadAsync turns error responses into
 * FeedbackException, and Transient uses that exception's message and CanRetry flag to decide
 * whether to retry. The retry rules therefore depend on the "Server busy" message text staying the
 * same in both places.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataRecoveryPro.Core.Licensing;

namespace DataRecoveryPro.Core.DeviceFeedback
{
    /// <summary>
    /// CanRetry false marks a failure that repeating the request will not cure. Transient and the
    /// finish step in SubmitAsync both check it before trying again.
    /// </summary>
    public sealed class FeedbackException : Exception
    {
        public FeedbackException(string message, bool canRetry = true) : base(message)
        { CanRetry = canRetry; }
        public bool CanRetry { get; }
    }

    /// <summary>
    /// Sends a package to the server. The package is written to the outbox before any of this
    /// runs, so a cut connection costs nothing. The server tells the client which chunks it
    /// already holds and how large each chunk is.
    /// </summary>
    public sealed class FeedbackClient
    {
        /// <summary>
        /// One client is shared by every instance. The ten-minute timeout applies to each single
        /// request, including each chunk PUT.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        private readonly string _baseUrl;
        private readonly string _licenceKey;
        private readonly string _machineId;

        /// <summary>
        /// Missing arguments fall back to the licence manager's server, key and fingerprint. An
        /// address that is neither HTTPS nor loopback throws a non-retryable error here, before any
        /// request is made.
        /// </summary>
        public FeedbackClient(string? baseUrl = null, string? licenceKey = null, string? machineId = null)
        {
            // Trailing slashes are removed because every path added later starts with "/". Without
            // this the joined address would contain "//".
            _baseUrl = (baseUrl ?? LicenseManager.DefaultServerUrl).TrimEnd('/');
            // With no activated licence the key becomes an empty string. SubmitAsync then refuses
            // to send.
            _licenceKey = licenceKey ?? LicenseManager.Instance.Current.LicenseKey ?? "";
            _machineId = machineId ?? LicenseManager.Instance.MachineFingerprint;
            // A reported disk carries a serial number, a model and data from its first sectors,
            // so it is only sent over an encrypted connection or to this machine itself.
            if (!_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !_baseUrl.StartsWith("http://127.0.0.1", StringComparison.Ordinal)
                && !_baseUrl.StartsWith("http://localhost", StringComparison.Ordinal))
                throw new FeedbackException("Device feedback is only sent over HTTPS.", canRetry: false);
        }

        /// <summary>The folder the packages are parked in while they wait; in this program's data folder unless set.</summary>
        public static string? OutboxFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataRecoveryPro", "FeedbackOutbox");

        /// <summary>
        /// The file is named after ClientRef, so saving the same package again replaces its earlier
        /// copy.
        /// </summary>
        public static void SaveToOutbox(FeedbackPackage package)
        {
            Directory.CreateDirectory(OutboxFolder!);
            var path = Path.Combine(OutboxFolder!, package.ClientRef + ".json");
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, package.Bytes);
            // The bytes go to a ".tmp" file first and are then moved over the final name.
            // PendingInOutbox, which only lists "*.json", therefore never reads a half-written
            // file.
            File.Move(tmp, path, overwrite: true);
        }

        /// <summary>
        /// Delete errors are swallowed. A file that cannot be deleted stays in the outbox and is
        /// picked up again by PendingInOutbox.
        /// </summary>
        public static void RemoveFromOutbox(string clientRef)
        {
            try { File.Delete(Path.Combine(OutboxFolder!, clientRef + ".json")); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public static IReadOnlyList<FeedbackPackage> PendingInOutbox()
        {
            if (!Directory.Exists(OutboxFolder)) return Array.Empty<FeedbackPackage>();
            var found = new List<FeedbackPackage>();
            // Oldest files by last write time come first, so packages are resent in the order they
            // were parked.
            foreach (var file in new DirectoryInfo(OutboxFolder!)
                .GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
            {
                try
                {
                    // Files over 8 MiB are skipped but left on disk.
                    if (file.Length > 8L * 1024 * 1024) continue;
                    var package = FeedbackPackage.FromSaved(File.ReadAllBytes(file.FullName));
                    // A null result from FromSaved means the file is dropped from the list without
                    // being deleted.
                    if (package != null) found.Add(package);
                }
                catch (IOException) { }
            }
            return found;
        }

        /// <summary>
        /// Returns the server's reference number. Errors from the start request or from chunk
        /// uploads propagate at once; only the finish step is retried across rounds.
        /// </summary>
        public async Task<string> SubmitAsync(FeedbackPackage package,
                                              IProgress<UploadProgress>? progress = null,
                                              CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(_licenceKey))
                throw new FeedbackException("This computer has no activated licence.", canRetry: false);
            // Saving happens before any network call, so a failure at any later point leaves the
            // package for the next attempt.
            SaveToOutbox(package);

            // Each round starts the upload again, and the server lists the chunks it already
            // holds. A finish answer without a reference, or a retryable finish error in rounds 0
            // or 1, leads into the next round.
            for (var round = 0; round < 3; round++)
            {
                progress?.Report(new UploadProgress(0, 1, "Connecting"));
                var start = await PostAsync<StartAnswer>("/api/device-feedback/uploads", new
                {
                    licenceKey = _licenceKey, machineId = _machineId,
                    totalSize = package.Bytes.Length, sha256 = package.Sha256,
                    clientRef = package.ClientRef
                }, cancellation);
                // The server can report the whole package as already complete, in which case no
                // chunks are sent.
                if (start.Done && !string.IsNullOrEmpty(start.Ref))
                {
                    RemoveFromOutbox(package.ClientRef);
                    return start.Ref!;
                }

                // A null "received" list is treated as empty. The count starts at the number of
                // chunks already held, so the progress bar resumes instead of starting from zero.
                var have = new HashSet<int>(start.Received ?? Array.Empty<int>());
                var done = have.Count;
                for (int n = 0; n < start.ChunkCount; n++)
                {
                    if (have.Contains(n)) continue;
                    cancellation.ThrowIfCancellationRequested();
                    // For example, a 2,500,000-byte package with ChunkSize 1,000,000 and
                    // ChunkCount 3 gives offset 2,000,000 for chunk 2. Its count is then
                    // min(1,000,000, 500,000) = 500,000. The slices depend on the server's
                    // ChunkSize and ChunkCount matching the package length.
                    int offset = n * start.ChunkSize;
                    int count = Math.Min(start.ChunkSize, package.Bytes.Length - offset);
                    await PutChunkAsync(start.Id, n, new ReadOnlyMemory<byte>(package.Bytes, offset, count), cancellation);
                    progress?.Report(new UploadProgress(++done, start.ChunkCount, "Sending"));
                }

                // Progress shows complete before the finish request, even if finishing then fails.
                progress?.Report(new UploadProgress(start.ChunkCount, start.ChunkCount, "Checking on the server"));
                try
                {
                    var done2 = await PostAsync<FinishAnswer>(
                        "/api/device-feedback/uploads/" + start.Id + "/finish",
                        new { licenceKey = _licenceKey, machineId = _machineId }, cancellation);
                    // An empty reference without an error falls through to another round.
                    if (!string.IsNullOrEmpty(done2.Ref))
                    {
                        RemoveFromOutbox(package.ClientRef);
                        return done2.Ref!;
                    }
                }
                catch (FeedbackException ex) when (ex.CanRetry && round < 2)
                {
                    // Starting the upload again is harmless; the server reports the chunks it holds.
                }
            }
            // This is reached only after three rounds end without a reference.
            throw new FeedbackException(
                "The package could not be completed on the server. It is kept and will be sent again next time.");
        }

        /// <summary>Reference numbers this computer has sent, with their outcomes.</summary>
        public async Task<IReadOnlyList<FeedbackHistoryItem>> HistoryAsync(CancellationToken cancellation = default)
        {
            var answer = await PostAsync<JsonElement>("/api/device-feedback/mine",
                new { licenceKey = _licenceKey, machineId = _machineId }, cancellation);
            // An answer without "items" gives an empty list instead of an error.
            if (!answer.TryGetProperty("items", out var items)) return new List<FeedbackHistoryItem>();
            return JsonSerializer.Deserialize<List<FeedbackHistoryItem>>(items.GetRawText()) ?? new();
        }

        /// <summary>
        /// The version the server asks for and, when it gives one, a package to send instead.
        /// </summary>
        public async Task<(int Version, string? Replacement)> CompatAsync(int have,
                                                                          CancellationToken cancellation = default)
        {
            var answer = await PostAsync<JsonElement>("/api/device-feedback/compat",
                new { licenceKey = _licenceKey, machineId = _machineId, version = have }, cancellation);
            // A missing or non-integer "version" becomes 0.
            int version = answer.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
            // The replacement is taken only when "package" is a JSON string; any other kind gives
            // null.
            string? replacement = answer.TryGetProperty("package", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            return (version, replacement);
        }

        /// <summary>
        /// Non-transient exceptions, including a refusal from ReadAsync, pass through unchanged.
        /// Transient ones are retried after waits of 2, 4 and 6 seconds. On the fourth transient
        /// failure they become a FeedbackException whose message does not start with "Server busy",
        /// so Transient will not retry that exception again.
        /// </summary>
        private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellation)
        {
            // Up to three retries on dropped connections or a busy server, each waiting a little longer.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using var response = await Http.PostAsJsonAsync(_baseUrl + path, body, cancellation);
                    return await ReadAsync<T>(response, cancellation);
                }
                catch (Exception ex) when (Transient(ex, cancellation) && attempt < 4)
                {
                    // Passing the token lets a cancel interrupt the wait, not just the next
                    // request.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellation);
                }
                catch (Exception ex) when (Transient(ex, cancellation))
                {
                    throw new FeedbackException(
                        "The server could not be reached. Check the internet connection; the package is kept and will be sent again.");
                }
            }
        }

        /// <summary>
        /// Same retry timing as PostAsync. The licence key and machine id travel in headers because
        /// the body carries raw chunk bytes.
        /// </summary>
        private async Task PutChunkAsync(string id, int n, ReadOnlyMemory<byte> data, CancellationToken cancellation)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Put,
                        $"{_baseUrl}/api/device-feedback/uploads/{id}/chunks/{n}")
                    {
                        Content = new ReadOnlyMemoryContent(data)
                    };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    request.Headers.Add("X-DRE-Licence", _licenceKey);
                    request.Headers.Add("X-DRE-Machine", _machineId);
                    using var response = await Http.SendAsync(request, cancellation);
                    // The JSON answer is read only so that error statuses turn into exceptions;
                    // its content is discarded.
                    await ReadAsync<JsonElement>(response, cancellation);
                    return;
                }
                catch (Exception ex) when (Transient(ex, cancellation) && attempt < 4)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellation);
                }
                catch (Exception ex) when (Transient(ex, cancellation))
                {
                    throw new FeedbackException(
                        "The connection kept dropping while sending. The package is kept and will be sent again.");
                }
            }
        }

        /// <summary>
        /// Counts as transient: network errors, timeouts, and FeedbackException from 5xx or 429
        /// answers, which keep the default CanRetry true and the "Server busy" prefix. A cancel
        /// requested by the caller is never transient, so a TaskCanceledException then propagates
        /// without retry.
        /// </summary>
        private static bool Transient(Exception ex, CancellationToken cancellation) =>
            !cancellation.IsCancellationRequested
            && (ex is HttpRequestException or TaskCanceledException or TimeoutException
                || (ex is FeedbackException fe && fe.CanRetry && fe.Message.StartsWith("Server busy", StringComparison.Ordinal)));

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellation)
        {
            var text = await response.Content.ReadAsStringAsync(cancellation);
            if (response.IsSuccessStatusCode)
                return JsonSerializer.Deserialize<T>(text) ?? throw new FeedbackException("The server's answer could not be read.");

            // "detail" is taken from the error body when that body is JSON; a body that is not
            // JSON leaves it empty.
            string detail = "";
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("detail", out var d)) detail = d.GetString() ?? "";
            }
            catch (JsonException) { }

            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new FeedbackException($"Server busy ({(int)response.StatusCode}). {detail}".Trim());
            // Because of operator precedence, a 409 is always retryable. A 422 is retryable only
            // when the body contains "restart":true. Any other status becomes a non-retryable
            // refusal.
            bool restart = (response.StatusCode == HttpStatusCode.UnprocessableEntity
                            || response.StatusCode == HttpStatusCode.Conflict)
                && text.Contains("\"restart\":true", StringComparison.Ordinal)
                || response.StatusCode == HttpStatusCode.Conflict;
            throw new FeedbackException(detail.Length > 0 ? detail : $"The server refused the request ({(int)response.StatusCode}).", restart);
        }

        /// <summary>
        /// The start answer maps the server's JSON names onto these fields. Received may be absent,
        /// which is why it is null-checked where it is used.
        /// </summary>
        private sealed record StartAnswer(
            [property: JsonPropertyName("id")] string Id,
            [property: JsonPropertyName("chunkSize")] int ChunkSize,
            [property: JsonPropertyName("chunkCount")] int ChunkCount,
            [property: JsonPropertyName("received")] int[] Received,
            [property: JsonPropertyName("done")] bool Done,
            [property: JsonPropertyName("ref")] string? Ref);

        /// <summary>
        /// SubmitAsync reads only Ref from this answer.
        /// </summary>
        private sealed record FinishAnswer(
            [property: JsonPropertyName("ref")] string? Ref,
            [property: JsonPropertyName("missing")] int[] Missing,
            [property: JsonPropertyName("restart")] bool Restart);
    }
}
