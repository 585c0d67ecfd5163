using System.Text.Json;

namespace DataRecoveryPro.Core.Updates;

/// <summary>An update that has been started but not shown to have finished.</summary>
/// <param name="FromVersion">The version the installer replaces, which is the one whose data has to come back.</param>
/// <param name="ToVersion">The version the installer lays down, which is the only one new data is understood by.</param>
/// <param name="StartedUtc">When this update began. Not used to prune, which is a property of the data folder.</param>
/// <param name="BackupFolder">Where the customer's files were copied before the installer was started.</param>
/// <param name="Files">The files that were copied, by name, so "kept" and "damaged" are not guesses made later.</param>
public sealed record PendingUpdate(
    string FromVersion,
    string ToVersion,
    DateTime StartedUtc,
    string BackupFolder,
    string[] Files);

/// <summary>What one start-up did with the record of an interrupted update.</summary>
public sealed record UpdateReconcileResult(
    UpdateReconcileOutcome Outcome,
    PendingUpdate? Pending,
    IReadOnlyList<string> Restored);

/// <summary>
/// The record of a download install that started and has not finished, kept across the relaunch, because the program
/// is the thing being replaced.
/// </summary>
/// <remarks>
/// Before the installer is started the kept files are copied to a backup folder and a record is written naming the
/// version being replaced, the version expected and the files copied. Starting the installer does not remove the
/// record, because the whole point is that the next launch is the proof that it worked. Two backups are kept; an update
/// is not a thing that happens often enough to need more.
/// </remarks>
public sealed class UpdateJournal(string dataFolder)
{
    private const string PendingName = "pending-update.json";
    private const string BackupRoot = "UpdateBackup";
    private const int BackupsKept = 2;

    /// <summary>The files that decide the customer's position. The installer replaces the rest.</summary>
    public static readonly string[] KeptFiles =
    [
        "settings.json",
        "license.dat",
        "machine-codes.json",
        "deactivations.json",
        "sessions.json",
    ];

    private readonly string _folder = dataFolder;

    private string PendingPath => Path.Combine(_folder, PendingName);

    /// <summary>Copies the kept files and records the update that is about to be handed to the installer.</summary>
    public PendingUpdate Begin(Version from, Version to, DateTime? nowUtc = null)
    {
        DateTime started = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // The folder name is the old version plus the UTC start time to the second, for example
        // 1.4.2-20240101-093000. Two Begins in the same second share a folder, and the overwrite
        // below lets the second one replace its files.
        string backupFolder = Path.Combine(_folder, BackupRoot, $"{from.ToString(3)}-{started:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backupFolder);

        var copied = new List<string>();
        foreach (string name in KeptFiles)
        {
            string source = Path.Combine(_folder, name);
            if (!File.Exists(source))
            {
                // A missing file is left out of Files rather than recorded, so Reconcile never
                // looks for a backup that was never taken.
                continue;
            }

            File.Copy(source, Path.Combine(backupFolder, name), overwrite: true);
            copied.Add(name);
        }

        var pending = new PendingUpdate(from.ToString(3), to.ToString(3), started, backupFolder, copied.ToArray());

        // Written to a temporary and renamed, so a half-written record is never read.
        string temporary = PendingPath + ".tmp";
        // The record is written only after every copy has finished, so an existing record always
        // points at a complete backup.
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(pending));
        File.Move(temporary, PendingPath, overwrite: true);

        return pending;
    }

    /// <summary>
    /// Discards the record without restoring anything, for when starting the update failed before it could start
    /// (the download was cancelled, or the file failed its signature check). A pending record with no update behind
    /// it would be reconciled as if one had been attempted.
    /// </summary>
    public void Cancel()
    {
        try
        {
            File.Delete(PendingPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Decides what the last run of this update meant, and undoes it if it went wrong. Called once, on start-up,
    /// before anything reads the store.
    /// </summary>
    public UpdateReconcileResult Reconcile(Version current)
    {
        PendingUpdate? pending;
        try
        {
            if (!File.Exists(PendingPath))
            {
                // No record means no update was in flight. Nothing is restored and backups are not
                // pruned.
                return new UpdateReconcileResult(UpdateReconcileOutcome.NothingPending, null, Array.Empty<string>());
            }

            pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllBytes(PendingPath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            pending = null;
        }

        // A record that cannot be read, or that names no valid target version, is thrown away. The
        // customer's files are left as they are.
        if (pending is null || !Version.TryParse(pending.ToVersion, out Version? expected))
        {
            Cancel();
            return new UpdateReconcileResult(UpdateReconcileOutcome.NothingPending, null, Array.Empty<string>());
        }

        // Only the files Begin copied are put back, and only where the current copy is missing or empty.
        var restored = new List<string>();
        foreach (string name in pending.Files ?? Array.Empty<string>())
        {
            // Names come from a file on disk, so only bare names from KeptFiles are used. Anything
            // with a directory part could otherwise be copied outside the data folder.
            if (Path.GetFileName(name) != name || !KeptFiles.Contains(name))
            {
                continue;
            }

            string target = Path.Combine(_folder, name);
            string backup = Path.Combine(pending.BackupFolder, name);
            try
            {
                // A file that is present and non-empty is never overwritten, even if the installer
                // changed it. Only files that are missing or empty are put back.
                if (File.Exists(target) && new FileInfo(target).Length > 0)
                {
                    continue;
                }

                if (!File.Exists(backup))
                {
                    continue;
                }

                File.Copy(backup, target, overwrite: true);
                restored.Add(name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Reaching the expected version counts as completed, and so does passing it. Anything
        // lower means the installer did not take.
        UpdateReconcileOutcome outcome = UpdatePolicy.Normalised(current) >= UpdatePolicy.Normalised(expected)
            ? UpdateReconcileOutcome.Installed
            : UpdateReconcileOutcome.NotInstalled;

        // The record is removed whatever the outcome, so Reconcile acts on one update only once.
        Cancel();
        PruneBackups();
        return new UpdateReconcileResult(outcome, pending, restored);
    }

    private void PruneBackups()
    {
        try
        {
            string root = Path.Combine(_folder, BackupRoot);
            if (!Directory.Exists(root))
            {
                return;
            }

            // Newest first by creation time, with the name breaking ties. The timestamp in the
            // name sorts in time order within one source version.
            DirectoryInfo[] folders = new DirectoryInfo(root).GetDirectories()
                .OrderByDescending(d => d.CreationTimeUtc)
                .ThenByDescending(d => d.Name)
                .ToArray();
            // Only the newest two are kept. With an empty or shorter list, nothing is deleted.
            foreach (DirectoryInfo folder in folders.Skip(BackupsKept))
            {
                try
                {
                    folder.Delete(recursive: true);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
