/*
 * Turns classified CCTV recordings into a catalog. Organize first maps duplicates among undamaged
 * timed items, collects damaged and unclassified ids, then groups the remaining non-duplicate
 * items that have a channel by volume key. Cameras splits each volume by recorder, channel and
 * substream. Days splits each camera by start date and puts undated ids in a trailing day with no
 * date. Sessions merges a day's recordings whose starts fall within SessionGap of the running end.
 * Duplicate detection must run before volume grouping, which reads the duplicates map.
 */
namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>The organized form of one scan: each evidence volume with its cameras and days, then the piles
/// that need a pair of eyes — recordings that are duplicates of one already kept, damaged fragments, and
/// recordings that could not be classified.</summary>
public sealed record CctvCatalog(
    IReadOnlyList<CctvVolume> Volumes,
    /// <summary>Duplicate id → the kept id it duplicates.</summary>
    IReadOnlyDictionary<int, int> Duplicates,
    IReadOnlyList<int> Damaged,
    IReadOnlyList<int> Unclassified)
{
    /// <summary>
    /// A recording ending at 10:00:00 joins a session with one starting at 10:00:05 but not with
    /// one starting at 10:00:06.
    /// </summary>
    public static readonly TimeSpan SessionGap = TimeSpan.FromSeconds(5);

    /// <summary>Organizes classified recordings.</summary>
    public static CctvCatalog Organize(IEnumerable<CctvItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var all = items.ToList();
        var duplicates = new Dictionary<int, int>();
        // Items match only when recorder, channel, start, end and size are all equal; the first in
        // input order is kept and later ones map to its id.
        var keepers = new Dictionary<(CctvRecorder, int?, DateTime, DateTime?, long), int>();
        foreach (var i in all.Where(i => !i.Damaged && i.Recording.Start is not null))
        {
            var key = (i.Recording.Recorder, i.Recording.Channel, i.Recording.Start!.Value, i.Recording.End, i.Size);
            if (keepers.TryGetValue(key, out var kept)) duplicates[i.Id] = kept;
            else keepers[key] = i.Id;
        }

        var damaged = all.Where(i => i.Damaged).Select(i => i.Id).ToList();
        // Unclassified means undamaged with neither a channel nor a start time.
        var unclassified = all.Where(i => !i.Damaged && i.Recording.Channel is null && i.Recording.Start is null)
            .Select(i => i.Id).ToList();
        // A null volume key is grouped as the empty string so it can be ordered, and is turned
        // back into null for the volume.
        var volumes = all
            .Where(i => !duplicates.ContainsKey(i.Id) && !i.Damaged && i.Recording.Channel is not null)
            .GroupBy(i => i.VolumeKey ?? "").OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(v => new CctvVolume(v.Key.Length == 0 ? null : v.Key, Cameras(v)))
            .ToList();
        return new(volumes, duplicates, damaged, unclassified);
    }

    private static List<CctvCamera> Cameras(IEnumerable<CctvItem> items) => items
        .GroupBy(i => (i.Recording.Recorder, i.Recording.Channel, i.Recording.SubStream))
        .OrderBy(g => g.Key.Channel is null ? 1 : 0).ThenBy(g => g.Key.Channel)
        .ThenBy(g => g.Key.SubStream).ThenBy(g => g.Key.Recorder)
        .Select(g => new CctvCamera(g.Key.Recorder, g.Key.Channel,
            g.Key.Channel is null ? CctvEvidence.None : g.Max(i => i.Recording.ChannelFrom),
            Days(g), g.Key.SubStream))
        .ToList();

    private static List<CctvDay> Days(IEnumerable<CctvItem> camera)
    {
        var days = new List<CctvDay>();
        var timed = camera.Where(i => i.Recording.Start is not null).ToList();
        foreach (var day in timed.GroupBy(i => DateOnly.FromDateTime(i.Recording.Start!.Value))
                                 .OrderBy(g => g.Key))
            days.Add(new(day.Key, Sessions(day), []));
        var undated = camera.Where(i => i.Recording.Start is null).Select(i => i.Id).ToList();
        if (undated.Count > 0) days.Add(new(null, [], undated));
        return days;
    }

    private static List<CctvSession> Sessions(IEnumerable<CctvItem> day)
    {
        var sessions = new List<CctvSession>();
        List<int>? current = null;
        var start = DateTime.MinValue; var end = DateTime.MinValue; var fromTime = false;
        foreach (var i in day.OrderBy(i => i.Recording.Start).ThenBy(i => i.Id))
        {
            var s = i.Recording.Start!.Value;
            // An end that is missing or earlier than the start collapses the recording to its
            // start instant.
            var e = i.Recording.End is { } e2 && e2 >= s ? e2 : s;
            if (current is not null && s <= end + SessionGap)
            {
                current.Add(i.Id);
                // A recording contained in the current session never shortens it.
                if (e > end) end = e;
                // The session is marked as timed from the file name if any member was.
                fromTime |= i.Recording.TimeFrom == CctvEvidence.FileName;
                continue;
            }
            if (current is not null) sessions.Add(new(start, end, current, fromTime));
            current = [i.Id]; start = s; end = e; fromTime = i.Recording.TimeFrom == CctvEvidence.FileName;
        }

        // The last open session is flushed here because the loop only closes a session when a
        // later one starts.
        if (current is not null) sessions.Add(new(start, end, current, fromTime));
        return sessions;
    }
}
