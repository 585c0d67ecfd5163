using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// Rebuilds a ZIP package — directory and all — from whatever of its parts survive:
/// the common core of every ZIP repairer (the ZIP archives themselves, and the
/// EPUB, Open XML, 3D and mobile-app formats built on the same container).
/// </summary>
internal static class ZipPackageRepair
{
    private static ReadOnlySpan<byte> LocalSig => "PK\u0003\u0004"u8;

    public static IReadOnlyList<RecoverableFile> Run(
        ISectorReader reader,
        RecoverableFile file,
        Func<int> nextId,
        CancellationToken cancellation,
        PackageRules? rules,
        string kind)
    {
        var source = new SourceBytes(reader, file);
        // Too short for even one local header, so there is nothing to salvage.
        if (source.Length < ZipSalvage.LocalHeaderLength)
        {
            return [];
        }
        // A self-extracting archive leads with program code; a package signature a
        // little way in is still taken as a sign of one.
        if (!ZipSalvage.StartsLikeZip(source)
            && source.Find(0, LocalSig, Math.Min(source.Length, 1 << 20)) < 0)
        {
            return [];
        }
        // Decodes at most 8 GiB of content; past that, entries are checked by structure only, as
        // the report says.
        var scan = ZipSalvage.Scan(source, cancellation, 8L << 30);
        var plan = scan.Entries.Where(e => e.Kept).Select(ZipOutEntry.From).ToList();
        if (plan.Count == 0 && scan.Entries.Count == 0)
        {
            return [];
        }
        var package = new PackageContext(source, scan, plan, file.Extension, cancellation);
        // The format's fix runs before the whole check, because it may need to change a package
        // whose ZIP structure is intact.
        var fixedNeed = rules?.Fix(package) == true;
        // A whole package needs no rebuild unless its format's own fix changed something.
        if (scan.Whole && !fixedNeed) return [];
        if (package.Plan.Count == 0) return [];

        var builder = new RepairedFileBuilder(reader, file);
        // Everything salvaged is copied; only the new structures and the mended
        // words are written out, each as a literal run.
        if (!ZipWriter.Write(builder, package.Plan))
        {
            AuditLog.Warning("repair",
                $"'{file.Name}': the rebuilt {kind} would need more new bytes than a repair may write; left as found.");
            return [];
        }

        var lost = scan.Entries.Where(e => e.State == ZipEntryState.Damaged
                                           && !package.Mended.Contains(e))
            .Select(e => e.Name).Concat(scan.Missing).Distinct().ToList();
        var truncated = scan.Entries.Where(e => e.State == ZipEntryState.Cut
                                                && !package.Mended.Contains(e))
            .Select(e => e.Name).ToList();
        var kept = package.Plan.Count;
        var verified = scan.Entries.Count(e => e.State == ZipEntryState.Verified);
        var exact = lost.Count == 0 && truncated.Count == 0 && !package.Partial;
        var reasons = new List<string>
        {
            scan.DirectoryFound
                ? $"Reconstructed: the {kind}'s central directory no longer matched its data; a new one was built from the {kept:N0} entries found there."
                : $"Reconstructed: the {kind}'s central directory — the index every ZIP reader starts from — is missing; a new one was built from the {kept:N0} entries found in its data."
        };
        // An empty reason is added when none verified; Build drops blank reasons.
        reasons.Add(verified <= 0 ? "" : $"{verified:N0} {(verified == 1 ? "entry was" : "entries were")} decoded and match their CRC exactly.");
        if (lost.Count > 0)
        {
            reasons.Add($"{lost.Count:N0} {(lost.Count == 1 ? "entry is" : "entries are")} damaged beyond use and left out: {RepairWords.List(lost)}.");
        }
        if (truncated.Count > 0)
        {
            reasons.Add($"{truncated.Count:N0} {(truncated.Count == 1 ? "entry was" : "entries were")} cut short by the damage and now end cleanly where it begins: {RepairWords.List(truncated)}.");
        }
        if (scan.BudgetSpent)
        {
            reasons.Add("The archive is very large: past the first 8 GB of content, entries were checked by their structure rather than decoded.");
        }
        if (scan.Entries.Any(e => e.Encrypted && e.Kept))
        {
            reasons.Add("Some entries are password-protected; their structure was checked, but their content can only be checked with the password.");
        }
        reasons.AddRange(package.Notes);
        reasons.Add(RepairWords.FoundAt(file));

        var note = fixedNeed && rules is not null
            ? rules.Note
            : lost.Count == 0 && truncated.Count == 0 ? "Directory Rebuilt" : "Rebuilt From What Survives";
        AuditLog.Info("repair",
            $"'{file.Name}': {kind} rebuilt — {kept:N0} entries kept, {lost.Count:N0} lost, {truncated.Count:N0} cut short.");

        return [builder.Build(
            nextId,
            note,
            exact ? RecoveryConfidence.Excellent : RecoveryConfidence.Partial,
            reasons)];
    }

    /// <summary>UTF-8 bytes of text written out before a repair mends its words.</summary>
    public static byte[] Utf8(string text) => System.Text.Encoding.UTF8.GetBytes(text);
}
