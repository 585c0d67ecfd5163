using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Updates;
using Microsoft.Win32;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Checks for a newer DRE Pro using the site's own REST API, downloads it, and installs
/// it - all from sources this program already trusts. No bundled credentials.
/// </summary>
public sealed class UpdateService
{
    public static UpdateService Instance { get; } = new();

    /// <summary>%LocalAppData%\DataRecoveryPro, shared with settings and logs.</summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DataRecoveryPro");

    private static string DownloadRoot => Path.Combine(Path.GetTempPath(), "DREProUpdate");

    private const int MaxRedirects = 5;

    // Not HttpClient's default handler: redirects are followed by hand (below), so that every
    // address the download is sent to is checked as an official one.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// GET, following redirects itself and only where the URL says it may go. Returns the
    /// final response; a non-redirect answer is the caller's to read.
    /// </summary>
    private static async Task<HttpResponseMessage> GetFollowingOfficialRedirectsAsync(
        string url, HttpCompletionOption completion, CancellationToken cancellation)
    {
        var current = new Uri(url);
        for (var hop = 0; ; hop++)
        {
            // Every hop is checked before any request goes out, including the first address and
            // each redirect target. An address off the official list is therefore never contacted.
            if (!UpdatePolicy.IsOfficialSource(current, ServerUri))
            {
                throw new InvalidDataException(
                    $"The update address {current.Host} is not an official DRE Pro source, so nothing was downloaded from it.");
            }

            var response = await Http.GetAsync(current, completion, cancellation);
            // Anything outside 3xx, or a 3xx without a Location header, is final and goes back to
            // the caller unread, errors included.
            if ((int)response.StatusCode is < 300 or >= 400 || response.Headers.Location is null)
            {
                return response;
            }

            // A relative Location is resolved against the address that answered, not the original
            // one.
            var target = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location
                : new Uri(current, response.Headers.Location);
            response.Dispose();
            // Hop 0 is the first request, so up to five redirects are followed; the sixth redirect
            // response throws. The response is disposed before the throw so its connection is
            // freed.
            if (hop >= MaxRedirects)
            {
                throw new InvalidDataException("The update address redirected too many times.");
            }

            current = target;
        }
    }

    private static Uri? ServerUri =>
        Uri.TryCreate(AppInfo.LicenseServerUrl, UriKind.Absolute, out var server) ? server : null;

    /// <summary>
    /// Uninstall registry key for the DRE Pro installer (AppId in the Inno script, inside a
    /// literal set of braces - they are part of the registry key name).
    /// </summary>
    private const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6E3F2B1A-8C44-4D57-9A0E-2F1B7C9D5A31}_is1";

    public async Task<UpdateCheckResult> CheckAsync(
        CancellationToken cancellation = default)
    {
        var endpoint = AppInfo.LicenseServerUrl.TrimEnd('/') + "/api/releases/available";

        try
        {
            using var listResponse =
                await GetFollowingOfficialRedirectsAsync(endpoint, HttpCompletionOption.ResponseContentRead, cancellation);
            listResponse.EnsureSuccessStatusCode();

            var array = JsonNode.Parse(await listResponse.Content.ReadAsStringAsync(cancellation)) as JsonArray;
            var releases = array?.Select(Parse).OfType<ReleaseInfo>().ToList() ?? [];

            // The check time is saved only once the list has been fetched and parsed, so offline
            // or failed checks do not count.
            AppSettings.Current.LastUpdateCheckUtc = DateTime.UtcNow;
            AppSettings.Current.Save();

            // The highest version in the list wins, whatever order the server sends them in. An
            // empty or unreadable list counts as up to date.
            var production = releases.OrderByDescending(r => r.Version).FirstOrDefault();
            if (production is null || production.Version <= AppInfo.Version)
            {
                return new UpdateCheckResult(
                    UpdateCheckOutcome.UpToDate, production, "This is the newest version of DRE Pro.");
            }

            AuditLog.Info("update",
                $"Version {production.VersionText} is available (this is {AppInfo.VersionText}).");
            return new UpdateCheckResult(
                UpdateCheckOutcome.UpdateAvailable, production,
                Localization.Loc.F("Version {0} is available.", production.VersionText));
        }
        catch (HttpRequestException ex)
        {
            AuditLog.Info("update", "Update check could not reach the server: " + ex.Message);
            return new UpdateCheckResult(
                UpdateCheckOutcome.Offline, null,
                "The update server could not be reached. Check the internet connection and try again.");
        }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new UpdateCheckResult(
                UpdateCheckOutcome.Offline, null, "The update server did not answer in time.");
        }
        catch (Exception ex) when (
            ex is JsonException or FormatException or InvalidOperationException or InvalidDataException)
        {
            AuditLog.Warning("update", "Update list could not be read: " + ex.Message);
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, "The update list could not be read.");
        }
    }

    /// <summary>
    /// Downloads the release into a fresh folder of the program's work area, reporting 0..1 progress.
    /// </summary>
    public async Task<string> DownloadAsync(
        ReleaseInfo release, IProgress<double> progress, CancellationToken cancellation,
        Action? verifying = null)
    {
        // This check runs before anything is created, so a refused download leaves no folder
        // behind.
        if (AppDataWriteHold.IsHeld)
        {
            // The update would be saved on the drive being recovered; running it while that
            // is happening layers two jobs on one drive, which the guard exists to avoid.
            throw new InvalidOperationException(
                "The system drive is being recovered, and the update would be saved on it. " +
                "Download the update once that recovery is finished, or choose another drive to recover.");
        }

        // Earlier downloads are cleared first, so the work area holds at most this one.
        RemoveOldDownloads();

        var folder = Path.Combine(DownloadRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only the name part of the listed file name is used. Parse has already rejected any name
        // that is a path.
        var path = Path.Combine(folder, Path.GetFileName(release.FileName));

        try
        {
            // The listing's own size, when it has one, bounds the download: nothing saved to
            // the work area may grow past what it was listed as.
            var limit = UpdatePolicy.DownloadLimit(release.SizeBytes);

            using (var response = await GetFollowingOfficialRedirectsAsync(
                       release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                // A size from the server header wins over the listed one. If neither is known,
                // total is null, the size check passes, and progress is simply not reported.
                var total = response.Content.Headers.ContentLength ?? release.SizeBytes;
                if (total > limit)
                {
                    throw new InvalidDataException(
                        "The download is larger than the release it was listed as, so it was not saved. " +
                        "Try again later.");
                }

                await using var source = await response.Content.ReadAsStreamAsync(cancellation);
                // CreateNew: each download is its own empty folder, so this only fails if two
                // updates share GUIDs - it never overwrites anything already on disk.
                await using var target = new FileStream(
                    path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    done += read;
                    // The cap is checked against the bytes actually received, because a server can
                    // send more than its header claimed. The check runs before the write, so the
                    // file never exceeds the limit.
                    if (done > limit)
                    {
                        throw new InvalidDataException(
                            "The download ran past the size of the release it was listed as, so it was " +
                            "stopped and deleted.");
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    if (total > 0)
                    {
                        // Progress runs from 0 to 1 against the expected total. For example, 32
                        // MiB of a 64 MiB file reports 0.5.
                        progress.Report((double)done / total.Value);
                    }
                }
            }

            verifying?.Invoke();

            // Integrity: compare against the SHA256 published next to the file (when there is
            // one) plus the publisher's release signature. No update ever runs an unverified file.
            var checksum = release.Sha256;
            // A release without a published checksum relies on the signature check below alone.
            if (!string.IsNullOrEmpty(checksum))
            {
                await using var stream = File.OpenRead(path);
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
                // Hex case does not matter here: a listing may publish either upper or lower case.
                if (!string.Equals(actual, checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The download did not match its published checksum and was deleted. Try again.");
                }
            }

            // Not just any signed file: the publisher's own key must have signed exactly this
            // version.
            var signature = await Task.Run(() => VerifyPublisher(path, release), cancellation);
            if (signature.State != SignatureState.Valid)
            {
                AuditLog.Warning("update",
                    $"Update {release.VersionText} refused: {signature.State}. {signature.Detail}");
                throw new InvalidDataException(
                    Localization.Loc.F(
                        "The download does not carry DravoVia' release signature for version {0}, so " +
                        "it was deleted and not run. Download DRE Pro from {1} instead. ({2})",
                        release.VersionText, AppInfo.WebsiteText,
                        Localization.Loc.S(signature.Detail)));
            }
        }
        catch
        {
            // Nothing half-downloaded is ever left behind; the folder holds only this file.
            TryDelete(folder);
            throw;
        }

        AuditLog.Info("update",
            $"Update {release.VersionText} downloaded and its publisher signature verified: {path}");
        return path;
    }

    /// <summary>
    /// Hands the verified installer over, after licence, settings and scan history are copied aside.
    /// </summary>
    public void Launch(string path, ReleaseInfo release)
    {
        // The publisher check runs again on the exact file about to run, in a handle that stops
        // it being replaced until the hand-over. No update ever carries an unverified binary.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var signature = VerifyPublisher(path, release);
            if (signature.State != SignatureState.Valid)
            {
                AuditLog.Warning("update",
                    $"Update {release.VersionText} changed after download and was not started: {signature.Detail}");
                throw new InvalidDataException(
                    "The downloaded update changed after it was checked, so it was not started. " +
                    "Download it again.");
            }

            // Licence, settings and scan history are copied aside first, so a Cancel on the
            // elevation prompt - or an install that does not finish - can be put back to what
            // it was rather than left half-replaced.
            var journal = new UpdateJournal(DataFolder);
            // The backup is taken only after the re-check passes, so a refused file leaves no
            // pending journal entry.
            var pending = journal.Begin(AppInfo.Version, release.Version);
            AuditLog.Info("update",
                $"Licence, settings and scan history copied to {pending.BackupFolder} before updating to {release.VersionText}.");

            // /RELAUNCH makes the installer start the new DRE Pro itself once it finishes.
            // The installer arguments are only passed to an .exe file.
            try
            {
                var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
                if (Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    startInfo.Arguments = "/SILENT /CLOSEAPPLICATIONS /NORESTART /RELAUNCH=1";
                }

                Process.Start(startInfo);
            }
            catch
            {
                // If the process cannot start, for example when the elevation prompt is declined,
                // the pending entry is withdrawn at once rather than waiting for the next start to
                // reconcile it.
                journal.Cancel();
                throw;
            }

            AuditLog.Info("update", $"Update started from {path}.");
        }
    }

    /// <summary>
    /// The version this install was replaced by, when it is still on disk, can be gone back to,
    /// and is still properly signed - null otherwise.
    /// </summary>
    public static PreviousProgram? FindPrevious()
    {
        var exePath = Environment.ProcessPath;
        if (exePath is null)
        {
            return null;
        }

        PreviousProgram? previous;
        try
        {
            previous = ProgramRollback.Find(exePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable install folder just means no rollback is offered.
            return null;
        }

        // The kept version is verified only after the rollback rules accept it, so an unusable
        // copy is never opened for verification.
        if (!ProgramRollback.CanGoBack(previous, AppInfo.Version))
        {
            return null;
        }

        // Only a kept version that still carries the publisher's signature is offered.
        var check = VerifyKept(previous!);
        if (check.State != SignatureState.Valid)
        {
            AuditLog.Warning("update", $"The kept version {previous!.VersionText} is not offered: {check.State}. {check.Detail}");
            return null;
        }

        return previous;
    }

    /// <summary>Verifies the kept version's publisher signature, as the normal update installer does.</summary>
    private static SignatureCheck VerifyKept(PreviousProgram previous)
    {
        using var key = ReleaseSignatureKey.PublicKey();
        return ReleaseSignature.VerifyRelease(previous.ExePath, key, previous.VersionText);
    }

    /// <summary>
    /// Restarts as the version this install was replaced by. The installed-version record
    /// is put back first, so the older program does not start believing it is the newer one.
    /// </summary>
    public void GoBack(PreviousProgram previous)
    {
        var exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own file was not found.");

        // The kept version must still carry the publisher's signature.
        var check = VerifyKept(previous);
        if (check.State != SignatureState.Valid)
        {
            throw new InvalidDataException(
                $"Version {previous.VersionText} does not carry the publisher's signature, so it was not " +
                $"started. ({check.Detail})");
        }

        // Licence, settings and scan history are copied aside first, so a swap that does not
        // finish can be put back, exactly as a download that did not finish is.
        var journal = new UpdateJournal(DataFolder);
        var pending = journal.Begin(AppInfo.Version, previous.Version);
        AuditLog.Info("update",
            $"Licence, settings and scan history copied to {pending.BackupFolder} before going back to {previous.VersionText}.");
        try
        {
            ProgramRollback.SwapIn(exePath, previous, AppInfo.Version);

            // Swapped and restarted on facts from before the swap; if the keeper is missing or
            // altered now, this version stays rather than starting in its place.
            check = VerifyKept(previous with { ExePath = exePath });
            if (check.State != SignatureState.Valid)
            {
                var back = ProgramRollback.Find(exePath);
                if (back is not null)
                {
                    // The current version is swapped back only if it can be found again. Either
                    // way, the failure is still reported.
                    ProgramRollback.SwapIn(exePath, back, previous.Version);
                }

                throw new InvalidDataException(
                    $"Version {previous.VersionText} changed while it was being put back, so it was not " +
                    $"started and this version stays installed. ({check.Detail})");
            }
        }
        catch
        {
            journal.Cancel();
            throw;
        }
        AuditLog.Info("update", $"Went back from {AppInfo.VersionText} to {previous.VersionText}; {AppInfo.VersionText} is kept to update to again.");

        // The version is recorded only after the swap has fully succeeded, so a failed attempt
        // leaves the record unchanged.
        RecordInstalledVersion(previous.VersionText);

        // UseShellExecute resolves an extension-less file by its registered handler.
        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
    }

    /// <summary>
    /// Puts the installed version number back, in the two places the running program and
    /// the next installer each read it. Failing to do that is logged, not fatal.
    /// </summary>
    private static void RecordInstalledVersion(string version)
    {
        try
        {
            // The 64-bit view is used so the keys are found in the same place whatever the bitness
            // of this process.
            using var productKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var write = productKey.OpenSubKey(@"SOFTWARE\DREPro", true))
            {
                // A missing key is skipped without error. Only access or I/O failures are logged.
                write?.SetValue("InstalledVersion", version);
            }

            using var uninstall = productKey.OpenSubKey(UninstallKey, true);
            uninstall?.SetValue("DisplayVersion", version);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            AuditLog.Warning("update", "The installed version could not be recorded as " + version + ": " + ex.Message);
        }
    }

    /// <summary>
    /// What the last update left behind, written to the log.
    /// </summary>
    public static UpdateReconcileResult? ReconcileLastUpdate()
    {
        var result = new UpdateJournal(DataFolder).Reconcile(AppInfo.Version);
        switch (result.Outcome)
        {
            case UpdateReconcileOutcome.Installed:
                AuditLog.Info("update",
                    $"Updated from {result.Pending!.FromVersion} to {AppInfo.VersionText}." +
                    (result.Restored.Count > 0 ? " Put back from the backup: " + string.Join(", ", result.Restored) + "." : ""));
                break;
            case UpdateReconcileOutcome.NotInstalled:
                AuditLog.Warning("update",
                    $"The update to {result.Pending!.ToVersion} did not finish; {AppInfo.VersionText} is still installed.");
                break;
        }

        // Either way the installer is gone, and its download folder with it.
        if (result.Outcome != UpdateReconcileOutcome.NothingPending)
        {
            RemoveOldDownloads();
        }

        return result;
    }

    /// <summary>Empties the work area of old downloads.</summary>
    private static void RemoveOldDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadRoot))
            {
                return;
            }

            foreach (var folder in Directory.GetDirectories(DownloadRoot))
            {
                TryDelete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leftovers are small and the next cleanup removes them.
        }
    }

    /// <summary>
    /// Verifies the downloaded file against the publisher's release signature key for this
    /// version. No update is installed without this check.
    /// </summary>
    private static SignatureCheck VerifyPublisher(string path, ReleaseInfo release)
    {
        // The publisher's own key against the file's bytes - a valid Authenticode signature from
        // some unrelated certificate says where the file came from, not whether its owner
        // published it, so the web trust list is never consulted here.
        using var key = ReleaseSignatureKey.PublicKey();
        return ReleaseSignature.VerifyRelease(path, key, release.VersionText);
    }

    private static void TryDelete(string folder)
    {
        try
        {
            // The whole folder is removed recursively, which matters because each download lives
            // in its own folder.
            Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked or gone - the OS cleans up Temp eventually.
        }
    }

    /// <summary>
    /// Where an update may come from at all: an official DRE Pro source for the configured
    /// server address. Everything else is never downloaded, run or elevated, even if the
    /// listing names it.
    /// </summary>
    internal static bool IsAcceptableUrl(string url) => UpdatePolicy.IsOfficialSource(url, AppInfo.LicenseServerUrl);

    /// <summary>
    /// A release's file name has to be a single installer file, never a path: this name
    /// becomes a file inside the download's own folder, so a name like "..\..\x.exe" must
    /// not be able to lead anywhere else.
    /// </summary>
    internal static bool IsAcceptableFileName(string name) =>
        name.Length > 0 &&
        Path.GetFileName(name) == name &&
        Path.GetExtension(name).ToLowerInvariant() is ".exe" or ".msi";

    private static ReleaseInfo? Parse(JsonNode? node)
    {
        // Betas are never offered, and a missing is_beta field counts as a normal release.
        if (node is null || (node["is_beta"]?.GetValue<bool?>() ?? false))
        {
            return null;
        }

        var versionText = node["version"]?.ToString() ?? "";
        // An entry with no parseable version is dropped, because version order decides which
        // release wins.
        if (!Version.TryParse(versionText, out var version))
        {
            return null;
        }

        var downloadUrl = node["file_url"]?.ToString() ?? "";
        // A server-relative path is joined to the configured server address before the
        // official-source check runs on it.
        if (downloadUrl.StartsWith('/'))
        {
            downloadUrl = AppInfo.LicenseServerUrl.TrimEnd('/') + downloadUrl;
        }

        // With no name given, the default is built from the version text, for example
        // "DREPro-2.1.0.exe".
        var fileName = node["file_name"]?.ToString() ?? $"DREPro-{versionText}.exe";
        if (!IsAcceptableUrl(downloadUrl) || !IsAcceptableFileName(fileName))
        {
            // A release with an unexpected download address is skipped entirely rather than
            // offered: nothing is downloaded from a source this program does not know.
            AuditLog.Warning("update", $"Release {versionText} ignored: '{downloadUrl}' / '{fileName}' is not an installer on an official HTTPS source.");
            return null;
        }

        return new ReleaseInfo(
            version,
            versionText,
            node["version_name"]?.ToString() ?? Localization.Loc.F("Version {0}", versionText),
            node["release_notes"]?.ToString() ?? "",
            downloadUrl,
            fileName,
            long.TryParse(node["file_size_bytes"]?.ToString(), out var size) ? size : null,
            node["sha256_hash"]?.ToString(),
            DateTime.TryParse(node["created_at"]?.ToString(), out var created)
                ? created.ToUniversalTime()
                : null);
    }
}
