using System.Text.RegularExpressions;
using DataRecoveryPro.App.Localization;

namespace DataRecoveryPro.App;

/// <summary>
/// One line of the Activity feed — parsed straight out of the operations log, so the dashboard
/// history and the log can never disagree. <see cref="Glyph"/> names a Material icon and
/// <see cref="BrushKey"/> a brush resource.
/// </summary>
public sealed record ActivityItem(DateTime When, string Title, string Detail, string Glyph, string BrushKey)
{
    // Shape of an operations.log line: "2026-05-07 09:14:03.421  INF  recover    message…"
    private static readonly Regex LineShape = new(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\.\d{3}\s+(?<lvl>\w+)\s+(?<cat>\S+)\s+(?<msg>.*)$",
        RegexOptions.Compiled);

    // The completion / export lines OperationsLog writes on a user's behalf.
    private static readonly Regex ScanFinished  = new(@"^Scan of (?<dev>.+?) finished in .*?(identified (?<n>[\d,]+) recoverable|No recoverable)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only the opening words, so any trailing reason text after "was stopped" is ignored
    /// and the line still maps to a Scan Stopped item.
    /// </summary>
    private static readonly Regex ScanStopped   = new(@"^Scan of (?<dev>.+?) was stopped", RegexOptions.Compiled);
    private static readonly Regex Recovered     = new(@"^Recovery finished\. (?<n>[\d,]+) recovered.*?to '(?<dest>[^']+)'", RegexOptions.Compiled);
    private static readonly Regex ReportWritten = new(@"^(?<fmt>\w+) report for case (?<case>\S+) written", RegexOptions.Compiled);
    /// <summary>
    /// The size is everything up to the first comma, so a size written with a comma in it would be
    /// cut short.
    /// </summary>
    private static readonly Regex ImageCreated  = new(@"^Disk image created from (?<dev>.+?): (?<size>[^,]+),", RegexOptions.Compiled);
    private static readonly Regex VaultOpened   = new(@"^Opened (?<name>.+?): \d+ volume", RegexOptions.Compiled);

    /// <summary>
    /// Compared against today's date each time it is read, so an item rendered before midnight
    /// keeps its "Today" text until the binding refreshes.
    /// </summary>
    public string WhenText => When.Date == DateTime.Today
        ? Loc.F("Today, {0:hh:mm tt}", When)
        : When.Date == DateTime.Today.AddDays(-1)
            ? Loc.F("Yesterday, {0:hh:mm tt}", When)
            : When.ToString("dd MMM yyyy, hh:mm tt");

    public static ActivityItem? TryParseLine(string line)
    {
        // A log written with CRLF endings leaves a trailing '\r' on each line, and '.' in the
        // message group would otherwise capture it into the feed text.
        var m = LineShape.Match(line.TrimEnd('\r'));
        if (!m.Success)
            return null;

        // Only whole seconds reach the item; the milliseconds in the log line are matched and
        // dropped, so items logged within the same second share one time.
        if (!DateTime.TryParse(m.Groups["ts"].Value, out var when))
            return null;

        return From(when, m.Groups["cat"].Value, m.Groups["msg"].Value);
    }

    /// <summary>Maps a log category and message to a feed item, or null when the line
    /// is not something the feed shows.</summary>
    public static ActivityItem? From(DateTime when, string category, string message)
    {
        // Memory-image and test runs are not things the person did to their own recovery,
        // so the feed leaves them out.
        if (message.Contains("memory-image", StringComparison.Ordinal)
            || message.Contains("drp-tests", StringComparison.Ordinal))
        {
            return null;
        }

        // The category must equal the log column exactly; a known message under any other category
        // yields no item.
        switch (category)
        {
            case "scan":
                Match scan;
                // A finished scan that found files captures a count in "n"; the "No recoverable"
                // branch leaves "n" unmatched and gets its own title and icon.
                if ((scan = ScanFinished.Match(message)).Success)
                    return scan.Groups["n"].Success
                        ? new ActivityItem(when, Loc.F("Scan Completed · {0} Files", scan.Groups["n"].Value), Shorten(scan.Groups["dev"].Value), "CheckCircle", "SuccessBrush")
                        : new ActivityItem(when, Loc.T("Scan Completed · Nothing Found"), Shorten(scan.Groups["dev"].Value), "CheckCircleOutline", "TextTertiaryBrush");

                if ((scan = ScanStopped.Match(message)).Success)
                    return new ActivityItem(when, Loc.T("Scan Stopped"), Shorten(scan.Groups["dev"].Value), "StopCircle", "WarningBrush");
                break;

            case "recover":
                Match rec;
                if ((rec = Recovered.Match(message)).Success)
                    return new ActivityItem(when, Loc.F("Recovered {0} Files", rec.Groups["n"].Value), Shorten(rec.Groups["dest"].Value), "FileRestore", "PrimaryBrush");
                break;

            case "report":
                Match rep;
                if ((rep = ReportWritten.Match(message)).Success)
                    return new ActivityItem(when, Loc.F("{0} Report Exported", rep.Groups["fmt"].Value), rep.Groups["case"].Value, "FileDocument", "AccentPurpleBrush");
                break;

            case "imaging":
                Match img;
                if ((img = ImageCreated.Match(message)).Success)
                    return new ActivityItem(when, Loc.T("Disk Image Created"), Shorten(img.Groups["dev"].Value) + " · " + img.Groups["size"].Value, "Harddisk", "AccentBlueBrush");
                break;

            case "vault":
                Match vau;
                if ((vau = VaultOpened.Match(message)).Success)
                    return new ActivityItem(when, Loc.T("Recovery Vault Opened"), Shorten(vau.Groups["name"].Value), "ShieldKey", "AccentOrangeBrush");
                break;
        }

        return null;
    }

    /// <summary>
    /// Keeps the text within 46 characters: a 50-character path becomes its first 45 characters
    /// plus "…".
    /// </summary>
    private static string Shorten(string s) => s.Length > 46 ? s[..45] + "…" : s;
}
