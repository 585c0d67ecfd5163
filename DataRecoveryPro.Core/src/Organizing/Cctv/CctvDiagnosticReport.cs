/*
 * Builds a plain-text diagnostic report from a disk analysis and a report context by appending
 * fixed sections to one StringBuilder: header, disk summary, volumes, recorder-format text hits,
 * the Hikvision index if one was read, sampled streams, the scan if one ran, and hex samples on
 * request. Verdict turns the analysis into a single sentence, and Compose reuses it for the disk
 * summary. SchemeName and AppendHex are helpers used only by Compose. Numbers and dates are
 * formatted with the invariant culture, so the report reads the same on any machine locale.
 */
using System.Text;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// A text report to attach when asking for a recorder to be added: what is on the disk,
/// how it is laid out, and whether DRE Pro can read it.
/// The report names no drive model or serial number, no path to where the file is kept, no
/// volume label and no computer or user name.
/// </summary>
public static class CctvDiagnosticReport
{
    /// <summary>
    /// Passing createdUtc fixes the timestamp; when it is null the current UTC time is used.
    /// Sections always come in the same order, and the Hikvision, Scan and hex sections are left
    /// out entirely, heading included, when they have nothing to show.
    /// </summary>
    public static string Compose(CctvDiskAnalysis analysis, CctvReportContext context, bool includeSamples, DateTime? createdUtc = null)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(context);

        // With the invariant culture, N0 always groups thousands with commas, so 1234567 prints as
        // "1,234,567", and decimals always use a dot.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        sb.AppendLine("DRE Pro CCTV disk diagnostic report");
        sb.AppendLine("====================================");
        // Minutes are the finest unit shown; seconds are dropped.
        sb.AppendLine(culture, $"Created:        {(createdUtc ?? DateTime.UtcNow):yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine(culture, $"DRE Pro:        {context.AppVersion}");
        sb.AppendLine(culture, $"Windows:        {context.WindowsVersion}");
        sb.AppendLine(culture, $"Source:         {context.SourceKind}");
        sb.AppendLine("Not included:   drive model and serial number, paths, volume labels, computer and user names, licence details.");
        sb.AppendLine();

        sb.AppendLine("Disk");
        sb.AppendLine("----");
        sb.AppendLine(culture, $"Size:           {DestinationGuard.FormatBytes(analysis.Length)} ({analysis.Length:N0} bytes)");
        sb.AppendLine(culture, $"Sector size:    {analysis.SectorSize} bytes");
        // The note follows a dash only when it is non-null and non-empty, so a null or "" note
        // prints the scheme name alone.
        sb.AppendLine(culture, $"Partitions:     {SchemeName(analysis.Scheme)}{(analysis.PartitionNote is { Length: > 0 } note ? " — " + note : "")}");
        sb.AppendLine(culture, $"Verdict:        {Verdict(analysis)}");
        // Took is a TimeSpan, so 12.345 seconds prints as "12.3 s".
        sb.AppendLine(culture, $"Looked in:      {analysis.Took.TotalSeconds:0.0} s");
        sb.AppendLine();

        sb.AppendLine("Partitions and file systems");
        sb.AppendLine("---------------------------");
        // Each volume takes one line, with the start offset right-aligned in 16 characters and the
        // formatted length in 10, so the columns line up down the list.
        foreach (var volume in analysis.Volumes)
            sb.AppendLine(string.Create(culture,
                $"#{volume.Index}  start {volume.StartOffset,16:N0}  length {DestinationGuard.FormatBytes(volume.Length),10}  type {volume.PartitionType}  →  {volume.FileSystem}")
                + (volume.Readable ? " (read by DRE Pro)" : " (not read)")
                + (volume.Encrypted ? ", encrypted" : ""));

        // This is checked after the loop, so an empty list prints the heading followed by "None
        // found."
        if (analysis.Volumes.Count == 0)
            sb.AppendLine("None found.");
        sb.AppendLine();

        sb.AppendLine("Recorder disk format");
        sb.AppendLine("--------------------");
        if (analysis.RecorderSignatures.Count == 0)
        {
            sb.AppendLine("No recorder disk-format text found in the first 4 MB of the disk or of any partition.");
        }
        else
        {
            foreach (var hit in analysis.RecorderSignatures)
            {
                // Picks the remark added after each hit. A Hikvision hit gets none when an index
                // was read, because the index section follows. A Dahua hit gets the
                // cluster-rebuild remark when some readable volume is DHFS. Every other hit,
                // including a Hikvision hit with no index read, is marked as found but not parsed.
                var notRead = hit.Recorder == CctvRecorder.Hikvision && analysis.HikvisionIndex is not null
                    ? ""
                    : hit.Recorder == CctvRecorder.Dahua && analysis.Volumes.Any(v => v.Readable && v.FileSystem == "DHFS")
                    ? " Read as DHFS: recordings are rebuilt from its clusters by channel, picture number and time; the recorder's index itself is not decoded."
                    : " Found, not parsed: DRE Pro does not read this format's index.";
                sb.AppendLine(string.Create(culture, $"\"{hit.Text}\" ({hit.Recorder}) at byte {hit.Offset:N0}.") + notRead);
            }
        }
        sb.AppendLine();

        var hik = analysis.HikvisionIndex;
        if (hik is not null)
        {
            sb.AppendLine("Recorder index (Hikvision HIKBTREE)");
            sb.AppendLine("-----------------------------------");
            sb.AppendLine(culture, $"Video area:     from byte {hik.VideoStart:N0}, {hik.BlockCount:N0} blocks of {DestinationGuard.FormatBytes(hik.BlockSize)}");
            // The same/different wording appears only when more than one copy was read; for
            // example, two agreeing copies of two print "2 of 2 read, the same".
            sb.AppendLine(culture, $"Index copies:   {hik.CopiesRead} of {hik.CopiesNamed} read{(hik.CopiesRead > 1 ? hik.CopiesAgree ? ", the same" : ", different" : "")}");
            // The three breakdowns are counted separately over the same list, so a block that
            // falls in none of them shows only in the total.
            sb.AppendLine(culture, $"Blocks listed:  {hik.Blocks.Count:N0}: {hik.Blocks.Count(b => b.HoldsFootage):N0} footage, {hik.Blocks.Count(b => b.Use == HikBlockUse.Empty):N0} free, {hik.Blocks.Count(b => b.Use == HikBlockUse.RecorderData):N0} recorder data");
            // The footage range is printed only when both its start and its end are known.
            if (hik.FootageStart is { } start && hik.FootageEnd is { } end)
                sb.AppendLine(culture, $"Footage:        {start:yyyy-MM-dd HH:mm} to {end:yyyy-MM-dd HH:mm} (recorder clock, no time zone)");
            // Groups the footage blocks by channel and stream, sorted by channel and then by
            // stream. Stream 0 is labelled "main stream", 3 "sub-stream" and any other number
            // "stream N", padded to 12 characters; for example, channel 2 stream 3 prints "Channel
            // 2 sub-stream".
            foreach (var stream in hik.Blocks.Where(b => b.HoldsFootage).GroupBy(b => (b.Channel, b.Stream)).OrderBy(g => g.Key.Channel).ThenBy(g => g.Key.Stream))
                sb.AppendLine(culture, $"Channel {stream.Key.Channel} {(stream.Key.Stream == 0 ? "main stream" : stream.Key.Stream == 3 ? "sub-stream" : $"stream {stream.Key.Stream}"),-12} {stream.Count(),6:N0} blocks, {stream.Sum(b => b.Recordings),8:N0} recordings counted");
            foreach (var remark in hik.Notes)
                sb.AppendLine(remark);
            sb.AppendLine();
        }

        sb.AppendLine("Recording streams in samples");
        sb.AppendLine("----------------------------");
        sb.AppendLine(culture, $"{analysis.SamplesTaken} samples of 1 MB spread over the disk; {analysis.SamplesUnreadable} could not be read.");
        foreach (var stream in analysis.Streams)
            sb.AppendLine(culture, $"{stream.Format,-28} in {stream.Samples} of {analysis.SamplesTaken}");
        sb.AppendLine();

        // The Scan section appears only when the context carries a scan result.
        if (context.Scan is { } scan)
        {
            sb.AppendLine("Scan");
            sb.AppendLine("----");
            sb.AppendLine(culture, $"Mode:           {scan.Mode}{(scan.Cancelled ? " (stopped before the end)" : "")}");
            sb.AppendLine(culture, $"File system:    {scan.FileSystemReported}");
            // The colons are escaped because a TimeSpan custom format string needs literal
            // characters escaped.
            sb.AppendLine(culture, $"Took:           {scan.Duration:hh\\:mm\\:ss}");
            sb.AppendLine(culture, $"Files found:    {scan.FilesFound:N0}, of which video {scan.VideoFiles:N0}");
            sb.AppendLine(culture, $"Recordings with a camera or time read: {scan.RecordingsWithCameraOrTime:N0}");
            sb.AppendLine(culture, $"Unreadable regions skipped: {scan.ReadErrors:N0}");
            sb.AppendLine();
        }

        // Hex dumps need both the caller's consent and at least one sample; without either, no
        // heading is written.
        if (includeSamples && analysis.StructureSamples.Count > 0)
        {
            sb.AppendLine("Structure samples (hex)");
            sb.AppendLine("-----------------------");
            foreach (var sample in analysis.StructureSamples)
            {
                sb.AppendLine(culture, $"{sample.What}, byte {sample.Offset:N0}:");
                // Passing the sample's offset makes each row's address an absolute byte position
                // on the disk, not a position within the sample.
                AppendHex(sb, sample.Bytes, sample.Offset);
                sb.AppendLine();
            }
        }

        // This closing prompt is always the last line, whatever sections came before it.
        sb.AppendLine("To add: the recorder's make and model, and what you expected to find (cameras, dates).");
        return sb.ToString();
    }

    /// <summary>The single sentence that says what this disk is and what will happen to it.</summary>
    public static string Verdict(CctvDiskAnalysis analysis) => analysis.Layout switch
    {
        CctvLayout.FileSystem when analysis.HikvisionIndex is { } filesIndex
            && analysis.Volumes.Any(v => v.Readable && v.FileSystem == "Hikvision")
            => $"A Hikvision recorder disk format. Its index was read ({filesIndex.Channels.Count()} cameras): each recording is listed by channel and day from the recorder's "
               + $"record database (a block it does not list, whole), and a Deep Scan also finds the recordings one by one by their content.",
        CctvLayout.FileSystem when analysis.Volumes.Any(v => v.Readable && v.FileSystem == "DHFS")
            => "A Dahua recorder disk format (DHFS): recordings are rebuilt from its clusters and listed by channel and day.",
        CctvLayout.FileSystem => "A file system DRE Pro reads: folders and names are recovered, then recordings are grouped by camera and time.",
        CctvLayout.RecorderFormat when analysis.HikvisionIndex is { } recorderIndex
            => $"A Hikvision recorder disk format. Its index was read ({recorderIndex.Channels.Count()} cameras); recordings are recovered by their content and each is given its camera from the index.",
        CctvLayout.RecorderFormat => analysis.Recorder != CctvRecorder.Unknown
            ? $"A {analysis.Recorder} recorder disk format. Its index is not read; recordings are recovered by their content."
            : "No file system DRE Pro reads, but recording streams are on the disk: recordings are recovered by their content.",
        _ => "Neither a file system DRE Pro reads nor any recording stream in the samples taken.",
    };

    /// <summary>
    /// Any scheme other than MBR or GPT is reported as having no partition table.
    /// </summary>
    private static string SchemeName(PartitionScheme scheme) => scheme switch
    {
        PartitionScheme.Mbr => "MBR",
        PartitionScheme.Gpt => "GPT",
        _ => "no partition table",
    };

    /// <summary>
    /// Writes one row per 16 bytes: a hexadecimal address, sixteen byte columns and then the
    /// printable characters.
    /// </summary>
    private static void AppendHex(StringBuilder sb, byte[] bytes, long offset)
    {
        for (var row = 0; row < bytes.Length; row += 16)
        {
            // Only the last row can be short; with 20 bytes, row 0 holds 16 and row 16 holds 4.
            var count = Math.Min(16, bytes.Length - row);
            // X10 sets a minimum width of ten digits, so offsets past 16^10 - 1 simply print with
            // more digits.
            sb.Append((offset + row).ToString("X10", System.Globalization.CultureInfo.InvariantCulture)).Append("  ");
            for (var i = 0; i < 16; i++)
                sb.Append(i < count ? bytes[row + i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture) + " " : "   ");
            sb.Append(' ');
            for (var i = 0; i < count; i++)
            {
                var b = bytes[row + i];
                // Only bytes 32 to 126, printable ASCII, are shown as themselves; every other byte
                // shows as '.'.
                sb.Append(b is >= 32 and < 127 ? (char)b : '.');
            }
            sb.AppendLine();
        }
    }
}
