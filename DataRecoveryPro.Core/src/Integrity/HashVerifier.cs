using System.Globalization;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// Reads hash strings the way people write them — with a scheme prefix, an <c>=</c>, colons or
/// dashes between the bytes, mixed case, a trailing newline — and compares the value computed with
/// the value given.
///
/// Comparison is always on the hex value: the software that recorded it may have written it
/// upper-case, colon-separated, with a prefix. The algorithm is taken from the length of the value.
/// </summary>
public static class HashVerifier
{
    public const string StoredFrom = "Stored In The E01";

    /// <param name="text">A bare value; <c>MD5:2c0e0f2e29b17b84d29f7f7eb8c47d54</c>;
    /// <c>sha-256 = 2c0e…</c>; or 64 colon-separated byte pairs.</param>
    /// <returns>The algorithm and the value in lower-case hex, or <c>null</c> for text that is not
    /// a hash at all.</returns>
    public static (HashKinds Kind, string Hex)? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var value = text.Trim();
        // Only an = or : in the first nine characters can end a scheme prefix; a later one is
        // taken as a byte separator.
        var separator = value.IndexOfAny(['=', ':']);
        // A prefix must contain a letter and must not itself be hex, so "ab:cd:…" keeps its first
        // byte while "MD5:" and "sha-256 =" are dropped.
        if (separator is > 0 and <= 8
            && value[..separator].Any(char.IsLetter)
            && !IsHex(value[..separator].Replace("-", "").Trim()))
        {
            value = value[(separator + 1)..];
        }

        var hex = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Whitespace, dashes and colons are dropped anywhere, so "2C:0E…" and "2c0e…" give the
            // same value.
            if (char.IsWhiteSpace(c) || c is '-' or ':') continue;
            if (!Uri.IsHexDigit(c)) return null;
            hex.Append(char.ToLowerInvariant(c));
        }

        // The length alone picks the algorithm: 32 digits for MD5 and 64 for SHA-256, for example.
        // A length no algorithm has gives null.
        var kind = HashKind.ForHexLength(hex.Length);
        return kind == HashKinds.None ? null : (kind, hex.ToString());
    }

    /// <summary>
    /// Compares one expected value with the hash computed for its algorithm.
    /// </summary>
    /// <param name="result">What <see cref="Hasher"/> returned.</param>
    /// <param name="expected">A hash string in any of the forms <see cref="Parse"/> accepts.</param>
    /// <param name="from">Where the expected value came from, for the report.</param>
    /// <returns><see cref="HashMatch.NotComputed"/> when no value of that algorithm exists,
    /// <c>null</c> when <paramref name="expected"/> is not a hash.</returns>
    public static HashCheck? Check(HashResult result, string? expected, string from = "Given")
    {
        ArgumentNullException.ThrowIfNull(result);

        // Text that does not parse as a hash gives no check at all, rather than a mismatch.
        if (Parse(expected) is not var (kind, hex)) return null;

        var actual = result.ValueOf(kind);
        var match = actual is null ? HashMatch.NotComputed
                  : string.Equals(actual, hex, StringComparison.Ordinal) ? HashMatch.Match
                  : HashMatch.Mismatch;

        return new HashCheck(kind, hex, actual, match, from);
    }

    /// <summary>
    /// Computes every hash a stored E01 already holds and compares each with the stored value.
    /// </summary>
    /// <remarks>
    /// This checks that the image still says what the examiner recorded: a mismatch is reported,
    /// not hidden.
    /// </remarks>
    public static (HashResult Result, IReadOnlyList<HashCheck> Checks)? VerifyStored(
        ImageFileReader image, IProgress<HashProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        var stored = image.StoredHashes;
        if (stored.Count == 0) return null;

        // Every stored algorithm is hashed in one pass over the image.
        var kinds = stored.Aggregate(HashKinds.None, static (k, v) => k | v.Kind);
        var result = Hasher.HashReader(image, kinds, progress, cancellation);

        // Stored values come from the image as hex strings, and the code assumes each one parses,
        // so Check is not null here.
        var checks = stored.Select(v => Check(result, v.Hex, StoredFrom)!).ToList();
        return (result, checks);
    }

    /// <summary>
    /// Empty text is not hex, so a bare separator is never mistaken for a byte.
    /// </summary>
    private static bool IsHex(string text) => text.Length > 0 && text.All(Uri.IsHexDigit);
}

/// <summary>Text and CSV reports of a hashing run, for the examiner's record.</summary>
public static class HashReport
{
    public static string Text(HashResult result, IReadOnlyList<HashCheck> checks,
        string? description = null, string? appVersion = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(checks);

        var b = new StringBuilder();
        b.AppendLine("Data Recovery Pro — hash report");
        b.AppendLine(new string('=', 44));
        b.AppendLine($"Source           : {result.Source}");
        b.AppendLine($"Size             : {result.Length:N0} bytes ({DestinationGuard.FormatBytes(result.Length)})");
        // The local time is for the reader and the UTC time is for the record. The invariant
        // culture keeps the month name the same on every machine.
        b.AppendLine($"Started          : {result.StartedUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture)} ({result.StartedUtc:yyyy-MM-dd HH:mm:ss} UTC)");
        b.AppendLine($"Duration         : {result.Duration:hh\\:mm\\:ss}");
        b.AppendLine($"Access           : read-only; nothing was written to the source");
        if (appVersion is { Length: > 0 }) b.AppendLine($"DRE Pro version  : {appVersion}");
        if (!string.IsNullOrWhiteSpace(description))
            b.AppendLine($"Description      : {description.Trim()}");
        b.AppendLine();

        if (result.Cancelled)
        {
            // A cancelled run lists no values, so a partial hash is never mistaken for the hash of
            // the source.
            b.AppendLine($"Stopped after {result.Length:N0} bytes. No hash is given: a hash of part of the source is not a hash of it.");
        }
        else
        {
            foreach (var v in result.Values)
                b.AppendLine($"{v.Name,-17}: {v.Hex}");
        }

        if (checks.Count > 0)
        {
            b.AppendLine();
            b.AppendLine("Comparisons:");
            foreach (var c in checks)
            {
                b.AppendLine($"  {c.Name} ({c.From.ToLowerInvariant()}): {Verdict(c.Result)}");
                b.AppendLine($"    expected {c.Expected}");
                b.AppendLine($"    computed {c.Actual ?? "not computed"}");
            }
        }

        if (result.Unreadable.Count > 0)
        {
            b.AppendLine();
            b.AppendLine($"Unreadable: {result.Unreadable.Count:N0} regions, {result.UnreadableBytes:N0} bytes, hashed as zeros (as an image of the drive holds them):");
            // The list is capped at 10,000 regions so a failing drive cannot make the report
            // unbounded. The count and byte total above still cover every region.
            foreach (var r in result.Unreadable.Take(10_000))
                b.AppendLine($"  0x{r.Offset:X12}  {r.Length:N0} B");
        }

        return b.ToString();
    }

    public static string Csv(HashResult result, IReadOnlyList<HashCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(checks);

        var b = new StringBuilder();
        b.AppendLine("Source,Size (bytes),Started (UTC),Algorithm,Value,Compared With,Expected,Result,Unreadable (bytes)");

        var started = result.StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var rows = result.Values.Select(v => (v.Kind, v.Hex)).ToList();
        // An algorithm that was only compared, never computed, still gets a row with an empty
        // value, so no comparison is dropped from the CSV.
        foreach (var check in checks.Where(c => rows.All(r => r.Kind != c.Kind)))
            rows.Add((check.Kind, ""));

        foreach (var (kind, hex) in rows)
        {
            var comparisons = checks.Where(c => c.Kind == kind).ToList();
            // A null entry makes sure an algorithm with no comparison is still written as one row.
            // The c?. uses below depend on this.
            if (comparisons.Count == 0) comparisons.Add(null!);
            foreach (var c in comparisons)
            {
                b.AppendJoin(',',
                    Field(result.Source),
                    result.Length.ToString(CultureInfo.InvariantCulture),
                    started,
                    HashKind.Name(kind),
                    hex,
                    Field(c?.From ?? ""),
                    c?.Expected ?? "",
                    c is null ? "" : Verdict(c.Result),
                    result.UnreadableBytes.ToString(CultureInfo.InvariantCulture));
                b.AppendLine();
            }
        }

        return b.ToString();
    }

    public static void Write(string path, HashResult result, IReadOnlyList<HashCheck> checks,
        string? description = null, string? appVersion = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        var csv = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);
        var text = csv
            ? DataRecoveryPro.Core.Integrity.HashReport.Csv(result, checks)
            : DataRecoveryPro.Core.Integrity.HashReport.Text(result, checks, description, appVersion);

        // UTF-8 with a byte-order mark, which is what Excel needs to read the file as text.
        var temp = path + ".tmp";
        // The report is written to a temporary file and then moved over the target, so an
        // interrupted write never leaves a half-written report under the real name.
        File.WriteAllText(temp, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.Move(temp, path, overwrite: true);
    }

    public static string Verdict(HashMatch result) => result switch
    {
        HashMatch.Match       => "MATCH",
        HashMatch.Mismatch    => "DOES NOT MATCH",
        _                     => "not computed",
    };

    private static string Field(string text) =>
        text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text
                                                  : "\"" + text.Replace("\"", "\"\"") + "\"";
}
