using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Finds, for every video that came out damaged, a version of the same recording that was
/// found whole, and where there is one builds the repaired file out of them: the good parts of
/// each, cut and stuck together frame by frame until what is left plays.
/// </summary>
public static partial class MediaRepairer
{
    /// <summary>
    /// Compared against the file's extension as given, with no dot and in this case; an uppercase
    /// extension would miss unless it arrives lowered.
    /// </summary>
    static readonly HashSet<string> VideoExtensions = ["mp4", "mov", "m4v", "3gp", "3g2", "insv", "lrv"];

    /// <summary>The widest a file the repair will read in one piece can be.</summary>
    const long ReadBudget = 32L << 30;

    internal static IEnumerable<string> Extensions => VideoExtensions.Concat(PhotoRepair.Extensions);

    /// <summary>Whether any repair looks at this file at all.</summary>
    public static bool Considers(RecoverableFile file)
        => file.Category == FileCategory.Video && VideoExtensions.Contains(file.Extension)
           || PhotoRepair.Applies(file)
           || PhotoRepair.LooksWhole(file);

    /// <summary>
    /// Whether a file is itself a sound recording that other repairs can be cut against: a
    /// video found whole or partly, carrying no literals and not marked damaged.
    /// </summary>
    public static bool IsReference(RecoverableFile file)
        => file.Category == FileCategory.Video && VideoExtensions.Contains(file.Extension)
           && file.Confidence is RecoveryConfidence.Good or RecoveryConfidence.Partial
           && file.Literals.Count == 0 && !file.IsDamaged;

    /// <summary>
    /// Repairs <paramref name="file"/> in place — its own name, its own number — out of
    /// whatever other findings on the drive cover the parts it is missing. Null if nothing
    /// does.
    /// </summary>
    public static RecoverableFile RepairInPlace(ISectorReader reader,
                                                RecoverableFile file,
                                                IReadOnlyList<RecoverableFile> references,
                                                Func<int> nextId,
                                                CancellationToken cancellation,
                                                VideoRebuilder.SettingsPool pool = null)
    {
        // The run is asked about this file alone; what it says the file became is kept as the
        // answer to fall back on, and every repair it makes is collected here.
        RecoverableFile relabelled = null;
        // Every repair the run makes for this file lands here, including short clips found inside
        // it, which are filtered out below.
        var made = new List<RecoverableFile>();
        // The damaged file goes first and is removed from the references, so it is never cut
        // against itself; the filter keeps the run from touching any other file.
        RepairAll(reader,
            [file, .. references.Where(r => r.Id != file.Id)], nextId, null, cancellation,
            (_, now) => relabelled = now, f => f.Id == file.Id, made: made.Add, pool: pool);
        // RepairAll swallows cancellation and returns what it made; this rethrows so a stopped run
        // never hands back a partial pick as the answer.
        cancellation.ThrowIfCancellationRequested();

        // A short clip found inside the file is not the file itself. Of the rest, one recovered
        // whole or partly comes first, then the longest.
        var best = made
            .Where(m => m.RepairNote != "Short Clip Inside This File")
            .OrderByDescending(m => m.Confidence is RecoveryConfidence.Good or RecoveryConfidence.Partial)
            .ThenByDescending(m => m.SizeInBytes)
            .FirstOrDefault();

        // With no repair made, what gets handed back is whatever the run itself settled on as
        // its answer to this file, under this file's number.
        if (best == null)
            return relabelled is null ? null : relabelled with { Id = file.Id };

        // The count passed on includes every repair made, short clips as well, so the note may
        // name more recordings than were candidates.
        return InPlace(file, best, made.Count);
    }

    /// <summary>
    /// Rebuilds <paramref name="file"/> out of itself with the start cut off. Null if cutting
    /// the start away finds nothing.
    /// </summary>
    public static RecoverableFile RebuildStartInPlace(ISectorReader reader,
                                                      RecoverableFile file,
                                                      IReadOnlyList<VideoRebuilder.Reference> settings,
                                                      Func<int> nextId,
                                                      CancellationToken cancellation)
    {
        RecoverableFile best = VideoRebuilder.RebuildWithoutStart(reader, file, settings, nextId, cancellation);
        // A single result, so no note about several recordings is added.
        return best is null ? null : InPlace(file, best, 1);
    }

    /// <summary>
    /// The settings a recording carries — its dimensions, the cadence of its frames and the
    /// settings behind it — read from the twenty-four longest recordings found whole, for a
    /// run to hand along as what its repairs are cut against.
    /// </summary>
    public static List<VideoRebuilder.Reference> SettingsOf(ISectorReader reader,
                                                            IEnumerable<RecoverableFile> healthy)
        => healthy.Where(IsReference).OrderByDescending(f => f.SizeInBytes).Take(24)
                  .Select(f => VideoRebuilder.ReadReference(reader, f))
                  .OfType<VideoRebuilder.Reference>().ToList();

    /// <summary>
    /// The repair handed back as the very file that stood above it rather than beside it: the
    /// repair's bytes and notes under the name and number the user already had, its location
    /// and its method — so the answer arrives where the problem was, as one item. Where more
    /// than one repair was made, the reasons say so.
    /// </summary>
    static RecoverableFile InPlace(RecoverableFile file, RecoverableFile best, int madeCount)
    {
        // With the dot, e.g. ".mov", compared without regard to case so "CLIP.MOV" and a ".mov"
        // repair keep the original name.
        string ext = Path.GetExtension(file.Name);
        // The extension follows the bytes — one built as an elementary stream comes back out at
        // the stream's own extension rather than below a container it is not in.
        string bestExt = Path.GetExtension(best.Name);
        // E.g. "CLIP.MOV" rebuilt as ".h264" becomes "CLIP.h264"; the stem always stays the
        // user's.
        string name = bestExt.Equals(ext, StringComparison.OrdinalIgnoreCase)
            ? file.Name : Path.GetFileNameWithoutExtension(file.Name) + bestExt;

        // Location, timestamps and volume come from the damaged file so the repair replaces it in
        // the caller's lists; bytes, size and confidence stay the repair's.
        var result = best with
        {
            Id = file.Id, Name = name, OriginalPath = file.OriginalPath, Modified = file.Modified,
            Exists = file.Exists, VolumeKey = file.VolumeKey, Method = file.Method,
            IsDamaged = false,
            ConfidenceReasons = madeCount > 1
                ? [.. best.ConfidenceReasons,
                   $"{madeCount:N0} recordings were found in its data; the longest that plays is this file."]
                : best.ConfidenceReasons
        };
        // IsDamaged is cleared here even though the repair's own confidence is kept, so
        // IsReference can later accept it if that confidence is Clean or Partial.
        return result;
    }

    /// <summary>
    /// The work of <see cref="RepairAll"/>: each damaged video is cut back to the frames that are
    /// still where its index says (a carve over the drive, a listed file over its own extents), given a new index from its own frames where the index is
    /// gone, or read with the settings of the recordings found whole where its start is gone;
    /// failing those, the clips inside it are taken out. A damaged photo goes to
    /// <see cref="PhotoRepair"/>. Each repair is added to <paramref name="repaired"/> as it is made.
    /// </summary>
    static void RepairInto(List<RecoverableFile> repaired, ISectorReader reader, IReadOnlyList<RecoverableFile> files,
                           Func<int> nextId, Action<int, int> progress, CancellationToken cancellation,
                           Action<RecoverableFile, RecoverableFile> corrected, Func<RecoverableFile, bool> consider,
                           ISet<int> tried, Action<RecoverableFile> made, VideoRebuilder.SettingsPool pool)
    {
        var settings = SettingsOf(reader, files);
        var work = files.Where(f => f.RepairNote is null && (f.IsDamaged || f.Confidence == RecoveryConfidence.Partial)
                                    && !IsReference(f) && (consider is null || consider(f))
                                    && (f.Category == FileCategory.Video && VideoExtensions.Contains(f.Extension) || PhotoRepair.Applies(f)))
                        .ToList();
        var ids = files.Where(f => f.Compression is null && f.ResidentData is null).Select(f => f.DataOffset).ToHashSet();

        var done = 0;
        foreach (var file in work)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke(++done, work.Count);

            var found = new List<RecoverableFile>();
            if (PhotoRepair.Applies(file))
            {
                if (PhotoRepair.TryRepair(reader, file, nextId, cancellation) is { } photo)
                    found.Add(photo);
            }
            else
            {
                pool?.Harvest(reader, file, cancellation);
                var references = pool is null ? settings : [.. settings, .. pool.Snapshot()];
                // A carve is cut back over the drive from where it was found; a file the file
                // system lists is cut back over its own extents.
                var video = (file.Method == DiscoveryMethod.Signature
                                ? VideoRebuilder.TrimToData(reader, file, nextId, cancellation)
                                : VideoRebuilder.TrimFileToData(reader, file, nextId, cancellation))
                            ?? VideoRebuilder.RebuildWithoutIndex(reader, file, references, nextId, cancellation)
                            ?? VideoRebuilder.RebuildWithoutStart(reader, file, references, nextId, cancellation);
                if (video is not null)
                    found.Add(video);
                else if (EmbeddedClips.Applies(file, VideoExtensions))
                    found.AddRange(EmbeddedClips.Find(reader, file, nextId, at => at != file.DataOffset && ids.Contains(at), cancellation));
            }

            tried?.Add(file.Id);
            foreach (var result in found)
            {
                repaired.Add(result);
                made?.Invoke(result);
            }

            // The first repair is what the damaged entry became.
            if (found.Count > 0)
                corrected?.Invoke(file, found[0]);
        }
    }

    /// <summary>
    /// Repair every video in <paramref name="files"/> that came out damaged and that the other
    /// findings cover. <paramref name="corrected"/> says what each old entry became, so the
    /// caller can keep its own lists pointing at files that exist.
    /// </summary>
    public static IReadOnlyList<RecoverableFile> RepairAll(ISectorReader reader,
                                                           IReadOnlyList<RecoverableFile> files,
                                                           Func<int> nextId,
                                                           Action<int, int> progress,
                                                           CancellationToken cancellation,
                                                           Action<RecoverableFile, RecoverableFile> corrected = null,
                                                           Func<RecoverableFile, bool> consider = null,
                                                           ISet<int> tried = null,
                                                           Action<RecoverableFile> made = null,
                                                           VideoRebuilder.SettingsPool pool = null)
    {
        // Filled as repairs complete, so it still holds earlier results when a cancellation cuts
        // the run short.
        var repaired = new List<RecoverableFile>();
        try
        {
            RepairInto(repaired, reader, files, nextId, progress, cancellation, corrected, consider, tried, made, pool);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation on this token is caught; one raised for another reason still
            // propagates.
            AuditLog.Info("repair", $"Repairs stopped; the {repaired.Count:N0} made before the stop are kept.");
        }
        return repaired;
    }
}
