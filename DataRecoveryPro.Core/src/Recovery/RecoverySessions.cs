using System.Text.Json;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>One scan-and-recover run, kept so the application can answer "what did I get back, and from where".</summary>
/// <remarks>
///   A session remembers the numbers, the target, and whether anything was actually written.
/// </remarks>
public sealed class RecoverySession
{
    /// <summary>Unique identifier for the session.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name of the drive or device that was scanned.</summary>
    public string DriveTitle { get; set; } = "";

    /// <summary>Key that identifies the scanned target.</summary>
    public string TargetKey { get; set; } = "";

    /// <summary>Human readable label for the kind of scan performed.</summary>
    public string ScanType { get; set; } = "";

    /// <summary>Name of the on-disk file system as identified before recovery (e.g. "NTFS", "exFAT").</summary>
    public string FileSystem { get; set; } = "";

    /// <summary>Whether the drive was a recorder's drive, as the scan judged it.</summary>
    public RecoveryRecordKind RecordKind { get; set; }

    /// <summary>UTC timestamp of when the recovery session started.</summary>
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Number of files discovered by the scan.</summary>
    public int FilesFound { get; set; }

    /// <summary>Number of directories discovered by the scan.</summary>
    public int FoldersFound { get; set; }

    /// <summary>Number of files recovered whole.</summary>
    public int FilesRecovered { get; set; }

    /// <summary>Number of files recovered only in part.</summary>
    public int FilesPartial { get; set; }

    /// <summary>Number of files that could not be recovered.</summary>
    public int FilesFailed { get; set; }

    /// <summary>Total number of bytes written to the output destination during recovery.</summary>
    public long BytesRecovered { get; set; }

    /// <summary>Elapsed time for the scan phase.</summary>
    public TimeSpan ScanDuration { get; set; }

    /// <summary>Elapsed time for the recovery phase.</summary>
    public TimeSpan RecoveryDuration { get; set; }

    /// <summary>Overall result of the run.</summary>
    public RecoverySessionStatus Status { get; set; }

    /// <summary>Where the run was written, when something was written — the session view reopens it.</summary>
    public string? Destination { get; set; }

    /// <summary>The HTML report the run produced, when it produced one.</summary>
    public string? ReportPath { get; set; }

    /// <summary>Which scans could not cover part of the drive, so a later report says so without the run that produced it being on screen.</summary>
    public string? Note { get; set; }

    /// <summary>The checkpoint the run is tied to, when it has one.</summary>
    public Guid? CheckpointId { get; set; }
}

/// <summary>
///   Every run recovery has finished, oldest dropped first. The file behind it holds nothing but these numbers.
/// </summary>
public sealed class RecoverySessionStore
{
    /// <summary>
    /// History is capped at 200 runs; Save drops the oldest by StartedUtc beyond that.
    /// </summary>
    private const int Kept = 200;

    public RecoverySessionStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataRecoveryPro")) { }

    /// <param name="folder">Where the file lives; the default is the application's folder under local application data.</param>
    public RecoverySessionStore(string folder)
    {
        // The folder is created up front, so Write only meets errors from the file itself.
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, "sessions.json");
    }

    public string FilePath { get; }
    /// <summary>
    /// One lock per store instance: each Save or Delete does its load, change and write under it.
    /// </summary>
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Every session this machine remembers, most recent first — including the ones that found nothing.</summary>
    /// <remarks>A run that found nothing is the run a person needs in order to remember which drives already failed them; leaving it out of history made it pointless.</remarks>
    public IReadOnlyList<RecoverySession> All() { lock (_gate) return Load().OrderByDescending(s => s.StartedUtc).ToList(); }

    public void Save(RecoverySession session)
    {
        lock (_gate)
        {
            var all = Load();
            // Saving an Id already stored replaces that run, so a run saved again as it goes on
            // stays one entry.
            all.RemoveAll(s => s.Id == session.Id);
            all.Add(session);
            // The trim happens only on Save; Delete writes the list back in the order it was read.
            Write(all.OrderByDescending(s => s.StartedUtc).Take(Kept).ToList());
        }
    }

    /// <summary>Removes one remembered outcome. The files recovered are never touched — this only forgets that the run happened.</summary>
    public bool Delete(Guid id)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.RemoveAll(s => s.Id == id) == 0) return false;
            Write(all);
            AuditLog.Info("sessions", $"Session {id:N} removed from the history. Recovered files and reports were not touched.");
            return true;
        }
    }

    private List<RecoverySession> Load()
    {
        try
        {
            // A file holding JSON null reads as an empty history, not as an error.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<RecoverySession>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AuditLog.Warning("sessions", "The session history could not be read: " + ex.Message);
            // An unreadable or corrupt file reads as empty, so the next Save writes over it with
            // only the new session.
            return [];
        }
    }

    private void Write(List<RecoverySession> list)
    {
        try
        {
            var temp = FilePath + ".tmp";
            // Writing to ".tmp" and then moving it over the file means a failed write leaves the
            // old history in place.
            File.WriteAllText(temp, JsonSerializer.Serialize(list, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write is logged and swallowed; the caller is not told, and the change is
            // lost.
            AuditLog.Warning("sessions", "The session history could not be saved: " + ex.Message);
        }
    }
}
