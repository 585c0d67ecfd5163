using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// What the scan learned about a drive being turned over to someone else.
/// </summary>
/// <remarks>
/// There are three answers that matter and they are not the same answer:
///
///   <list type="bullet">
///     <item><b>Found</b> — a mark whose check code verifies, stating what was
///       done to the drive and when. This is the only outcome that says
///       <i>this drive was dealt with properly</i>, and it says so without
///       anyone having to take a screenshot, without anyone's word for it.</item>
///     <item><b>NotFound</b> — nothing that looks like a mark was there. Nothing
///       on the drive records that a sanitization pass was run.</item>
///     <item><b>Unverified</b> — something that says it is a mark but does not
///       check out. That is the interesting case and the one to think about
///       twice: a mark that fails its own check code was altered after it was
///       written, or it was written by something else, or it is damaged. Either
///       way nothing in it can be relied on. Folding it into NotFound would
///       throw away the difference between <i>nothing happened</i> and
///       <i>something happened that will not add up</i>, and that difference is
///       the whole point of the finding.</item>
///   </list>
///
/// A fourth outcome — reading went wrong, so nothing can be said at all — is
/// <see cref="NotChecked"/>. It is separate for the same reason the other
/// separations matter: <i>the scan did not happen</i> must never be folded into
/// <i>the scan happened and found nothing</i>.
/// </remarks>
public enum WipeMarkOutcome
{
    /// <summary>A mark on the drive names the pass and says what was written.</summary>
    Found,
    /// <summary>No mark on the drive — nothing says a sanitization pass was run.</summary>
    NotFound,
    /// <summary>A mark-shaped thing is present, but its check code does not verify.</summary>
    Unverified,
    /// <summary>The drive would not be read at all, so no finding can be stated.</summary>
    NotChecked,
}

/// <summary>
/// The outcome of reading a drive for its sanitization history.
/// </summary>
/// <param name="Outcome">What the reading shows.</param>
/// <param name="Mark">
/// The mark that was read, verified or not, or <c>null</c> when there is none. A
/// caller that only cares about a clean answer looks at <see cref="Outcome"/>
/// and never reads this; a caller drawing a chain-of-custody record reads
/// <see cref="Mark"/> and gets the full report.
/// </param>
/// <param name="CopiesFound">How many of the scattered copies still read back.</param>
/// <param name="CopiesLooked">How many places the scan looked. Always nonzero on Found.</param>
/// <param name="Note">Plain-English detail for the operator; may be empty.</param>
public sealed record WipeMarkFinding(
    WipeMarkOutcome Outcome,
    WipeMark? Mark,
    int CopiesFound,
    int CopiesLooked,
    string Note = "")
{
    /// <summary>The neutral value: nothing has been read.</summary>
    public static readonly WipeMarkFinding None =
        new(WipeMarkOutcome.NotFound, null, 0, 0, "");
}

/// <summary>
/// Reads a drive and works out what anybody has ever done to it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is its own type rather than a method on the wipe taskpad.</b> The
/// scan has to be callable with nothing but a reader, which means it works the
/// same against a real disk, against a raw image file, and against a synthetic
/// reader in a unit test. A scanner that needed the taskpad or the device list
/// could only ever be tested on a developer's machine with a spare drive, which
/// is not a test — it is a demonstration.
/// </para>
/// <para>
/// <b>How it finds a mark it cannot be sure is there.</b> The record is written
/// to several places on the drive precisely so that erasing it once is not
/// enough. The scan reads all of those places, keeps the ones whose check code
/// verifies, and reports the first that does. A place that does not verify is
/// remembered as <see cref="WipeMarkOutcome.Unverified"/>, and that is
/// <i>only</i> reported when no place anywhere verifies.
/// </para>
/// </remarks>
public sealed class WipeMarkScanner
{
    /// <summary>
    /// Reads the drive at <paramref name="diskNumber"/> and reports what it finds.
    /// </summary>
    /// <remarks>
    /// Needs no volume and no mounted file system, deliberately: a drive that was
    /// reformatted after it was wiped has <i>no file system left at all</i>, and
    /// the mark has to be found anyway — the reformat is the single most common
    /// thing that happens between the wipe and the moment somebody hands the
    /// drive back, and exactly the case where the person holding it most needs
    /// the proof.
    /// </remarks>
    public WipeMarkFinding Scan(int diskNumber, int sectorSize = 512)
    {
        // A negative number means no physical disk was identified for the volume; it is reported
        // as NotChecked, never NotFound, because no reading took place.
        if (diskNumber < 0)
            return new WipeMarkFinding(WipeMarkOutcome.NotChecked, null, 0, 0,
                "Windows did not say which physical disk this volume is on, so the " +
                "drive could not be examined.");

        // A null reader means the disk could not be opened; the message only adds the
        // administrator hint when the process is not elevated, since that is the likely cause only
        // then.
        using var reader = RawVolumeReader.OpenPhysicalDisk(diskNumber, sectorSize);
        if (reader == null)
            return new WipeMarkFinding(WipeMarkOutcome.NotChecked, null, 0, 0,
                DeviceEnumerator.IsElevated()
                    ? $"Physical disk {diskNumber} could not be opened for reading."
                    : $"Physical disk {diskNumber} could not be opened. Reading a physical " +
                      "drive requires administrator rights.");

        // Opening the disk is the only step that needs a disk number; everything after it runs on
        // the reader alone, so an image file or a test reader gets the same scan.
        return Scan(reader);
    }

    /// <summary>Reads an already-open drive for its sanitization history.</summary>
    public WipeMarkFinding Scan(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // A reader reporting zero or a negative sector size falls back to 512, so the offset
        // arithmetic below never multiplies by zero.
        var sectorSize = reader.SectorSize > 0 ? reader.SectorSize : 512;

        // Where the copies live is taken from WipeMark's own mirror layout when
        // the drive's length is known, so the reader looks where the writer put
        // them; without a length only a fixed set of early places is read.
        var places = reader.Length > 0
            ? WipeMark.MirrorLbas(reader.Length, sectorSize)
            : new long[] { 0, 1, 2, 16, 64 };

        // Once a copy verifies, later copies cannot replace it; the inner check only ever admits
        // the first authentic one.
        WipeMark? verified = null;        // an authentic mark, if any copy has one
        WipeMark? firstCandidate = null;  // anything that claimed to be a mark
        var intact = 0;
        // Recorded separately from the intact count so that a tampered copy alongside a verified
        // one still yields Found, and Unverified appears only when no copy verifies.
        var magicSeenButUnverified = false;

        foreach (var lba in places)
        {
            byte[] sector;
            try
            {
                // Each place is read at least 512 bytes long even on a smaller reported sector,
                // because the check below rejects anything shorter before parsing.
                sector = reader.Read(lba * sectorSize, Math.Max(sectorSize, 512));
            }
            catch
            {
                // A place that cannot be read holds no copy as far as the scan
                // is concerned; the other places are still read.
                continue;
            }

            // A short read, such as one at the very end of the drive, is treated as holding no
            // copy rather than being parsed.
            if (sector.Length < 512) continue;

            var mark = WipeMark.TryParse(sector);
            if (mark == null) continue;

            // The location is stamped on the parsed mark so a custody report can say where it was
            // read, for verified and unverified copies alike.
            mark.FoundAtLba = lba;

            if (mark.Authentic)
            {
                intact++;
                // Keep the first intact one — the rest are copies of it.
                if (verified == null || !verified.Authentic) verified = mark;
            }
            else
            {
                magicSeenButUnverified = true;
                // Only the first unverified candidate is kept; later failing copies still set the
                // flag but do not replace it.
                firstCandidate ??= mark;
            }
        }

        // CopiesFound is the number of verified copies out of every place looked, e.g. 3 of 5 when
        // two copies were erased or overwritten.
        if (intact > 0 && verified != null)
        {
            AuditLog.Info("wipe-mark",
                $"Verified sanitization mark on {reader.DevicePath}: {intact} of {places.Length} copies intact, " +
                $"standard {verified.StandardTag}, wiped {verified.WipedAtOrNull?.ToString("u") ?? "date not stated"}.");
            return new WipeMarkFinding(WipeMarkOutcome.Found, verified, intact, places.Length, "");
        }

        if (magicSeenButUnverified)
        {
            AuditLog.Warning("wipe-mark",
                $"A record on {reader.DevicePath} carries the sanitization magic but failed its check.");
            // CopiesFound is zero here because no copy verified; the candidate is passed on so a
            // caller can still show what the record claimed.
            return new WipeMarkFinding(
                WipeMarkOutcome.Unverified, firstCandidate, 0, places.Length,
                "A record on this drive claims to be a Data Sanitization Pro mark, but it does not verify. " +
                "It has been altered, or it was written by something else. Nothing in it can be relied on.");
        }

        // Reached when every place read cleanly or failed to read with nothing mark-shaped found;
        // CopiesLooked still says how many places were tried.
        return new WipeMarkFinding(WipeMarkOutcome.NotFound, null, 0, places.Length, "");
    }
}
