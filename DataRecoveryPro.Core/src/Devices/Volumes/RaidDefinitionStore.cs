using System.Text.Json;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// An array the user identified, kept for next time.
/// </summary>
/// <param name="Definition">The definition exactly as the user built it.</param>
/// <param name="SavedUtc">When. The newest entry is the one most likely to be wanted on the next
/// reconnection and is the one offered first.</param>
public sealed record SavedRaid(RaidDefinition Definition, DateTime SavedUtc);

/// <summary>
/// Arrays the user has identified, persisted so that re-attaching the same drives on another day
/// is a single step rather than a re-identification.
/// </summary>
/// <remarks>
///  <para>
///  One file, written atomically. Losing it loses nothing but a few clicks — an entry is only a
///  note of how the members were put together, and nothing here touches a byte on any member.
///  </para>
/// </remarks>
public sealed class RaidDefinitionStore
{
    /// <summary>
    /// Every read-modify-write of the file happens under this lock, so two saves in one process
    /// can't overwrite each other's changes.
    /// </summary>
    private readonly object _gate = new();

    // Fifty entries. The list is a convenience for recognising a handful of sets again and is written on
    // every save; an unbounded list would be a file that grows with nothing but time and a longer read
    // at every start-up just to fill the management dialog. Reaching it displaces the oldest saved entry.
    private const int Kept = 50;

    public RaidDefinitionStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataRecoveryPro"))
    { }

    public RaidDefinitionStore(string folder)
    {
        // The folder is created up front, so later reads and writes need only handle the file
        // itself.
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, "raid-arrays.json");
    }

    public string FilePath { get; }

    public IReadOnlyList<SavedRaid> All()
    {
        lock (_gate)
        {
            // Newest first, so the entry offered first is the one most recently saved.
            return Load().OrderByDescending(s => s.SavedUtc).ToList();
        }
    }

    public void Save(RaidDefinition definition, string? replacing = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            var list = Load();

            // No second entry for the same array: an entry with the same key is replaced rather than kept
            // alongside the new one.
            var key = definition.Key;
            // Replacing: the entry named by the caller is the same array, saved again under a new key.
            // It makes way for the new one. Nothing is deleted by a memory being forgotten.
            list.RemoveAll(s => s.Definition.Key == key
                || (replacing is not null && s.Definition.Key == replacing));
            list.Add(new SavedRaid(definition, DateTime.UtcNow));

            // The most recently saved entries are what this list is for; anything before that is
            // noise that has to be read on every start-up.
            var kept = list.OrderByDescending(s => s.SavedUtc).Take(Kept).ToList();
            Write(kept);
            AuditLog.Info("raid", $"Array saved: {definition.Summary} ({key}).");
        }
    }

    /// <summary>
    /// Forgets one remembered array. Nothing on the members is touched — an entry is only a note of
    /// how they were put together.
    /// </summary>
    public bool Delete(string key)
    {
        lock (_gate)
        {
            var list = Load();
            // An unknown key leaves the file unwritten and returns false.
            if (list.RemoveAll(s => s.Definition.Key == key) == 0) return false;
            Write(list);
            AuditLog.Info("raid", $"Array {key} removed from the list. Nothing on its members was touched.");
            return true;
        }
    }

    private List<SavedRaid> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<SavedRaid>();
            var text = File.ReadAllText(FilePath);
            // An entry without a definition or without members is dropped on read.
            var list = JsonSerializer.Deserialize<List<SavedRaid>>(text, Json) ?? new List<SavedRaid>();
            // Entries with no definition or no member list are dropped here, so nothing past this
            // point has to check for them.
            return list.Where(s => s?.Definition?.Members is not null).ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException)
        {
            AuditLog.Warning("raid", $"The saved arrays could not be read: {ex.Message}");
            return new List<SavedRaid>();
        }
    }

    private void Write(List<SavedRaid> list)
    {
        try
        {
            // The temporary file sits beside the target so the move stays within one folder.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(list, Json));
            // Replacing the finished file with the temporary one means a failure partway through a
            // write leaves the previous list intact, so a reader never sees a half-written file.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("raid", $"The saved arrays could not be written: {ex.Message}");
        }
    }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
