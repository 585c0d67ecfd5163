using System.Reflection;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// The catalogue of <see cref="IFileRepairer"/>s: every concrete repairer the assembly defines,
/// found at startup and sorted by <see cref="IFileRepairer.Order"/> then name. Dispatch picks the
/// repairers that Apply to a file and tries them in that order — the first one that returns a
/// non-empty result wins.
/// </summary>
public static class FileRepairers
{
    /// <summary>The largest literal blob a repairer keeps: 64 MiB.</summary>
    public const long MaxLiteralBytes = 64L * 1024 * 1024;

    /// <summary>Per-pass read budget: once the source sizes of attempted repairs exceed this, the rest are skipped: 16 GiB.</summary>
    public const long ReadBudget = 16L * 1024 * 1024 * 1024;

    /// <summary>Per-pass kept-literal budget: once the repaired copies keep more than this many literal bytes, the rest are skipped: 1 GiB.</summary>
    public const long KeptLiteralBudget = 1024L * 1024 * 1024;

    /// <summary>Repairers that apply to a file, in dispatch order.</summary>
    public static IEnumerable<IFileRepairer> For(RecoverableFile file) => All.Where(r => r.Applies(file));

    /// <summary>
    /// Run the repairers over a file in dispatch order, returning the first non-empty result. A
    /// broken repairer must not take the scan down: its failure is noted and the next repairer
    /// tried. Cancellation and running out of memory propagate untouched.
    /// </summary>
    public static IReadOnlyList<RecoverableFile> TryRepair(ISectorReader reader, RecoverableFile file,
        Func<int> nextId, CancellationToken cancellation)
    {
        foreach (var repairer in For(file))
        {
            cancellation.ThrowIfCancellationRequested();

            try
            {
                var result = repairer.Repair(reader, file, nextId, cancellation);
                if (result.Count > 0)
                    return result;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Diagnostics.AuditLog.Warning("repair", $"{repairer.Name} could not repair '{file.Name}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        // An empty list means no repairer applied or none produced output; failures are visible
        // only in the audit log.
        return Array.Empty<RecoverableFile>();
    }

    /// <summary>
    /// Does this file hold a defect a repairer could rebuild or recover data from? The file must be
    /// unrepaired and not itself a repaired copy, a whole file or a fragment, with nonzero bytes,
    /// and show evidence of damage: flagged damaged, or a confidence that already admits a defect.
    /// Files the <see cref="MediaRepairer"/> considers are left out, and at least one repairer
    /// must <see cref="IFileRepairer.Applies"/> to the file.
    /// </summary>
    public static bool Considers(RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Only unrepaired sources qualify: a file carrying a repair note or a RepairedFromId is
        // never fed back into repair.
        return file.RepairNote is null && file.RepairedFromId is null
            && (file.Condition is FileCondition.Recoverable or FileCondition.Fragment)
            && file.SizeInBytes > 0
            && (file.IsDamaged || file.Confidence is RecoveryConfidence.Partial)
            && !MediaRepairer.Considers(file)
            && For(file).Any();
    }

    /// <summary>
    /// One constructed instance of every <see cref="IFileRepairer"/> in the assembly, in a stable
    /// dispatch order: by <see cref="IFileRepairer.Order"/>, then ordinal name. One shared set
    /// serves every device.
    /// </summary>
    public static IReadOnlyList<IFileRepairer> All { get; } = typeof(IFileRepairer).Assembly.GetTypes()
        .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IFileRepairer).IsAssignableFrom(t)
                    && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes) is not null)
        .Select(t => (IFileRepairer)Activator.CreateInstance(t)!)
        .OrderBy(r => r.Order).ThenBy(r => r.Name, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Repair every file that <see cref="Considers"/> — the cancellable repair pass run after a
    /// successful scan. The repaired files are returned for the caller to add to its list directly.
    /// Bounded by two budgets: the source bytes of attempted repairs (<see cref="ReadBudget"/>) and
    /// the literal bytes kept in the returned files (<see cref="KeptLiteralBudget"/>) — once either
    /// is exceeded, the remaining files are skipped.
    /// <para>Hooks: <paramref name="consider"/> ANDs with <see cref="Considers"/> so the caller can
    /// limit the pass; <paramref name="tried"/> collects every file attempted (success or failure);
    /// <paramref name="made"/> fires per repaired file as it is created.</para>
    /// </summary>
    public static IReadOnlyList<RecoverableFile> RepairAll(ISectorReader reader, IReadOnlyList<RecoverableFile> files,
        Func<int> nextId, Action<int, int>? progress, CancellationToken cancellation,
        Func<RecoverableFile, bool>? consider = null, ISet<int>? tried = null,
        Action<RecoverableFile>? made = null, Action? beforeEach = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(nextId);

        var result = new List<RecoverableFile>();

        // Source ids that already have a repaired copy (a repeat pass): each source is repaired
        // at most once.
        var alreadyRepaired = files.Where(f => f.RepairedFromId is not null).Select(f => f.RepairedFromId!.Value).ToHashSet();

        // Order the work with damaged files first, then by source size ascending, so small
        // repairs are not starved behind large ones.
        var considered = files.Where(f => Considers(f) && !alreadyRepaired.Contains(f.Id)
                                          && (consider is null || consider(f))).ToList();
        // IsDamaged sorts descending, so true comes before false; within each group smaller
        // sources go first.
        var work = considered
            .OrderByDescending(f => f.IsDamaged)
            .ThenBy(f => f.SizeInBytes)
            .ToList();
        // Returning here skips all logging when nothing qualifies.
        if (work.Count == 0)
            return result;

        long bytesRead = 0; // source bytes of the files whose repair was attempted
        long literalBytesKept = 0; // literal bytes the returned files keep
        int done = 0;
        int repaired = 0;
        try
        {
            foreach (var file in work)
            {
                cancellation.ThrowIfCancellationRequested();
                beforeEach?.Invoke();
                // Progress counts a file before the budget check, so the file that hits the limit
                // is reported as done even though it is never attempted.
                progress?.Invoke(++done, work.Count);

                // Once either budget is exceeded, the pass stops beginning new repairs.
                if (bytesRead > ReadBudget || literalBytesKept > KeptLiteralBudget)
                {
                    // done was already advanced for this file, so done - 1 is the number of files
                    // actually attempted.
                    Diagnostics.AuditLog.Info("repair", $"Damaged-file repairs reached their limit after {done - 1:N0} of {work.Count:N0} files; the rest are listed as found.");
                    break;
                }

                // The file's full source size is charged before the attempt, whether or not any
                // repairer succeeds, so failed repairs still use up the read budget.
                bytesRead += file.SizeInBytes;

                IReadOnlyList<RecoverableFile> repairs;
                repairs = TryRepair(reader, file, nextId, cancellation);

                foreach (var repaired0 in repairs)
                {
                    // Each copy is stamped with the source id, which is what the alreadyRepaired
                    // set reads on a later pass to keep this source from being repaired again.
                    var finalized = repaired0 with
                    {
                        RepairedFromId = file.Id,
                        // The output is a reconstruction: the damaged flag is cleared and it is
                        // not awaiting a check.
                        IsDamaged = false,
                        AwaitingCheck = false
                    };
                    // Literal bytes are counted after a file's repairs are added, so one file can
                    // push the total past the budget; the check only stops the next file. Example:
                    // at 0.9 GiB kept, a repair keeping 0.5 GiB is still returned, leaving 1.4
                    // GiB.
                    literalBytesKept += finalized.Literals.Sum(static l => (long)l.Length);
                    result.Add(finalized);
                    made?.Invoke(finalized);
                }

                if (repairs.Count > 0)
                    repaired++;
                // Tried is only updated after TryRepair returns, so a file interrupted by
                // cancellation is not recorded as tried.
                tried?.Add(file.Id);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Diagnostics.AuditLog.Info("repair", $"Damaged-file repairs stopped; the {result.Count:N0} made before the stop are kept.");
            return result;
        }

        Diagnostics.AuditLog.Info("repair", $"{repaired:N0} of {work.Count:N0} damaged files repaired; {result.Count:N0} repaired copies listed beside them.");
        return result;
    }
}
