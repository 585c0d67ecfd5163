/*
 * Renders a finished recovery report as HTML, JSON or CSV and saves it as one UTF-8 file named
 * after the case ID inside a chosen folder. Write picks both the extension and the renderer from
 * the format value, then records the written path in the audit log. All three renderers read the
 * same report object and share helpers. ConfidenceText and ConditionText give fixed labels, and
 * Scrubbed runs free text through ReportPrivacy against the destination folder. Folder paths are
 * shortened or made relative to the destination before output. The HTML renderer escapes report
 * strings through H, and the CSV renderer passes each text field through Csv for formula prefixing
 * and quoting.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>Turns a <see cref="RecoveryReport"/> into one of the supported file formats.</summary>
public static class ReportWriter
{
    /// <summary>
    /// Returns the full path of the written file so the caller can open or attach it. An existing
    /// report for the same case ID and format in that folder is replaced, because File.WriteAllText
    /// overwrites.
    /// </summary>
    public static string Write(RecoveryReport report, ReportFormat format, string folder)
    {
        // A null report is rejected before any folder is created. The folder argument goes
        // straight to Directory.CreateDirectory, which throws on a null or empty path and does
        // nothing if the folder already exists.
        ArgumentNullException.ThrowIfNull(report);
        Directory.CreateDirectory(folder);

        // Anything other than Html or Json falls through to csv, and the content switch below has
        // the same fallback. This keeps the extension and the content matched even for an
        // unexpected enum value.
        string extension = format switch
        {
            ReportFormat.Html => "html",
            ReportFormat.Json => "json",
            _                 => "csv",
        };

        // CaseId goes into the file name as it is. For example, case C-0042 in HTML format is
        // written as C-0042.html directly inside folder.
        string path    = Path.Combine(folder, report.CaseId + "." + extension);
        string content = format switch
        {
            ReportFormat.Html => RenderHtml(report),
            ReportFormat.Json => RenderJson(report),
            _                 => RenderCsv(report),
        };

        // The UTF-8 byte order mark is written for every format. It lets spreadsheet software
        // recognise the CSV as UTF-8 rather than a local code page.
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // The log entry follows the write, so a failing write throws before anything records the
        // report as written.
        AuditLog.Info("report", $"{format} report for case {report.CaseId} written to '{path}'.");
        return path;
    }

    // ─── JSON ──────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented        = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters           = { new JsonStringEnumConverter() },
    };

    // An anonymous document rather than serialising the report's own types, so
    // what leaves the machine is a deliberate shape a consuming tool can rely
    // on rather than whatever the in-memory classes happen to look like this
    // release.
    private static string RenderJson(RecoveryReport r) => JsonSerializer.Serialize(r.CaseId switch
    {
        var _ => new
        {
            caseId             = r.CaseId,
            generatedAt        = r.GeneratedAt,
            application        = r.ApplicationVersion,
            engine             = r.EngineVersion,
            clientReference    = r.ClientReference,
            operatorNotes      = r.OperatorNotes,
            source             = new
            {
                volume        = r.SourceVolume,
                device        = r.SourceDeviceModel,
                capacityBytes = r.SourceCapacityBytes,
                fileSystem    = r.SourceFileSystem,
                unlockedWith  = r.Unlocks.Select(u => new { scheme = u.Scheme, method = u.MethodText }),
                connection    = r.SourceBus,
                media         = r.SourceMedia,
                trim          = r.SourceTrimEnabled,
            },
            loss = new
            {
                scenario        = r.Scenario.ToString(),
                overwrittenAfter = r.DeviceUsedSinceLoss,
            },
            scan   = new
            {
                mode            = r.Mode.ToString(),
                durationSeconds = Math.Round(r.ScanDuration.TotalSeconds, 2),
                bytesScanned    = r.BytesScanned,
                readErrors      = r.ReadErrors,
                cancelled       = r.ScanCancelled,
            },
            outcome = new
            {
                identified       = r.FilesFound,
                recoverable      = r.FilesRecoverable,
                zeroedByDrive    = r.Found?.Zeroed,
                overwritten      = r.Found?.Overwritten,
                damagedRecords   = r.Found?.DamagedRecords,
                fragments        = r.Found?.Fragments,
                systemFiles      = r.Found?.SystemFiles,
                selected      = r.FilesSelected,
                recovered     = r.FilesRecovered,
                partial       = r.FilesPartial,
                failed        = r.FilesFailed,
                skipped       = r.FilesSkipped,
                bytesWritten  = r.BytesWritten,
                verifiedIntact       = r.FilesVerifiedIntact,
                truncated            = r.FilesTruncated,
                structurallyDamaged  = r.FilesStructurallyDamaged,
                notChecked           = r.FilesNotChecked,
            },
            assessment = r.Assessment is null ? null : new
            {
                band           = r.Assessment.BandLabel,
                headline       = r.Assessment.Headline,
                reasons        = r.Assessment.Reasons.Select(x => new { supports = x.Supports, text = x.Text }),
                recommendation = r.Assessment.Recommendation,
            },
            destination = new { folder = ReportPrivacy.ShortFolder(r.Destination), safetyCheck = Scrubbed(r, r.DestinationVerdict) },
            summary     = r.Summary,
            limitations = r.Limitations,
            files = r.Results.Select(x => new
            {
                name          = x.Source.Name,
                originalPath  = x.Source.OriginalPath is { } p ? ReportPrivacy.ShortFolder(p) : "Unallocated Space",
                sizeBytes     = x.Source.SizeInBytes,
                modified      = x.Source.Modified,
                foundBy       = x.Source.Method.ToString(),
                confidence    = ConfidenceText(x.Source.Confidence),
                condition     = x.Source.Condition.ToString(),
                systemFile    = x.Source.IsSystemFile,
                outcome       = x.Outcome.ToString(),
                bytesWritten  = x.BytesWritten,
                sha256        = x.Sha256,
                outputPath    = ReportPrivacy.InsideFolder(x.OutputPath, r.Destination),
                note          = Scrubbed(r, x.Note),
                // What the file contains once it is written out — the difference
                // between a damaged record and a photo's last few rows failing to
                // decode.
                verification         = x.Verification?.Outcome.ToString(),
                verificationDetail   = x.Verification?.Detail,
            }),
        },
    }, JsonOptions);

    // ─── CSV ───────────────────────────────────────────────────────────────

    private static string RenderCsv(RecoveryReport r)
    {
        // Produces one header line and then one line per entry in r.Results, in list order.
        // Report-level data such as scan totals, source details and the assessment appears only in
        // the JSON and HTML outputs.
        StringBuilder csv = new();

        // Fourteen columns. The values joined below must keep exactly this order, with Condition
        // last.
        csv.AppendLine("Name,Original folder,Size (bytes),Modified,Found by,Confidence,Outcome,Bytes written,SHA-256,Output path,Note,Structure check,Structure detail,Condition");
        foreach (RecoveredFileResult row in r.Results)
        {
            // Both byte counts use the invariant culture, so a locale's group separator cannot add
            // commas inside a field. Every text column goes through Csv. A null original path is
            // written as the literal Unallocated Space. A missing timestamp, hash, output path or
            // verification becomes an empty field rather than a missing one, so every row keeps
            // fourteen fields.
            csv.AppendLine(string.Join(',',
                Csv(row.Source.Name),
                Csv(row.Source.OriginalPath ?? "Unallocated Space"),
                row.Source.SizeInBytes.ToString(CultureInfo.InvariantCulture),
                Csv(row.Source.Modified?.ToString("yyyy-MM-dd HH:mm:ss") ?? ""),
                Csv(row.Source.Method.ToString()),
                Csv(ConfidenceText(row.Source.Confidence)),
                Csv(row.Outcome.ToString()),
                row.BytesWritten.ToString(CultureInfo.InvariantCulture),
                Csv(row.Sha256 ?? ""),
                Csv(ReportPrivacy.InsideFolder(row.OutputPath, r.Destination) ?? ""),
                Csv(Scrubbed(r, row.Note)),
                Csv(row.Verification?.Outcome.ToString() ?? ""),
                Csv(row.Verification?.Detail ?? ""),
                Csv(ConditionText(row.Source))));
        }
        // AppendLine ends each row with Environment.NewLine, so line endings follow the platform
        // the report is written on.
        return csv.ToString();
    }

    /// <summary>
    /// The confidence by its own name: the grade has other names too, and the name an enum value
    /// prints as is not fixed among them.
    /// </summary>
    internal static string ConfidenceText(RecoveryConfidence confidence) => confidence switch
    {
        RecoveryConfidence.Excellent => "Excellent",
        RecoveryConfidence.Good      => "Good",
        RecoveryConfidence.Partial   => "Partial",
        RecoveryConfidence.None      => "None",
        _                            => "Unknown",
    };

    /// <summary>
    /// What the drive actually gave up, in its own word.
    /// </summary>
    internal static string ConditionText(RecoverableFile file) => file.Condition switch
    {
        FileCondition.ZeroedByDrive => "Zeroed By The Drive (TRIM)",
        FileCondition.Overwritten   => "Overwritten",
        FileCondition.DamagedRecord => "Damaged Record",
        FileCondition.Fragment      => "Fragment",
        FileCondition.PartlyMissing => "Partly On Missing RAID Member",
        _ => file.IsSystemFile ? "System Or Temporary File" : "Recoverable",
    };

    /// <summary>Quote a CSV field, doubling embedded quotes per RFC 4180.</summary>
    internal static string Csv(string value)
    {
        // A filename is on-disk attacker-controlled and spreadsheets evaluate
        // a leading '=' '+' '-' '@' as a formula. Prefix tab/CR too — Excel
        // skips a leading TAB/CR when checking for the formula sigil and
        // evaluates it anyway (OWASP CSV-Injection payload list).
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;
        // Quoting happens after the apostrophe prefix, so the prefix ends up inside the quotes:
        // =a,b becomes "'=a,b". Embedded quotes are doubled, so a"b becomes "a""b". A value that
        // began with a carriage return is both prefixed and quoted.
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        // A field with no comma, quote or line break goes out bare, so photo.jpg stays photo.jpg.
        return value;
    }

    // ─── HTML ──────────────────────────────────────────────────────────────

    private const string Css = """
        :root { --teal:#15988A; --ink:#111415; --muted:#6B7A72; --line:#E3E8E6;
                --ok:#15988A; --warn:#B37400; --bad:#B3261E; }
        * { box-sizing:border-box; }
        body { font-family:"Segoe UI",system-ui,-apple-system,sans-serif; color:var(--ink);
               margin:0; padding:40px; max-width:1100px; background:#fff; line-height:1.5; }
        header { display:flex; justify-content:space-between; align-items:flex-start;
                 border-bottom:2px solid var(--teal); padding-bottom:16px; margin-bottom:24px; }
        .brand { font-size:26px; font-weight:800; letter-spacing:-0.5px; }
        .b1 { color:var(--ink); } .b2 { color:var(--teal); margin-left:8px; }
        .case { text-align:right; }
        .cid { font-family:Consolas,monospace; font-size:15px; font-weight:700; }
        .muted { color:var(--muted); }
        .summary { font-size:16px; margin:0 0 22px; }
        .tiles { display:flex; gap:12px; flex-wrap:wrap; margin-bottom:28px; }
        .tile { border:1px solid var(--line); padding:14px 18px; min-width:120px; }
        .tile .v { font-size:22px; font-weight:700; }
        .tile .l { font-size:11px; text-transform:uppercase; letter-spacing:0.6px; color:var(--muted); }
        .ok { color:var(--ok); } .warn { color:var(--warn); } .bad { color:var(--bad); }
        h2 { font-size:13px; text-transform:uppercase; letter-spacing:1px; color:var(--teal);
             border-bottom:1px solid var(--line); padding-bottom:6px; margin:30px 0 12px; }
        table { border-collapse:collapse; width:100%; font-size:13px; }
        .kv th { text-align:left; width:170px; font-weight:600; color:var(--muted);
                 padding:5px 12px 5px 0; vertical-align:top; }
        .kv td { padding:5px 0; }
        .files th { text-align:left; background:#F5F7F6; padding:8px; border-bottom:1px solid var(--line);
                    font-size:11px; text-transform:uppercase; letter-spacing:0.4px; color:var(--muted); }
        .files td { padding:7px 8px; border-bottom:1px solid var(--line); vertical-align:top; }
        .files .n { text-align:right; white-space:nowrap; }
        .hash { font-family:Consolas,monospace; font-size:11px; color:var(--muted); }
        .band { font-size:16px; font-weight:700; margin:0 0 8px; }
        .reasons { margin:0 0 12px; padding-left:18px; }
        .reasons .for::marker { color:var(--ok); }
        .reasons .against::marker { color:var(--warn); }
        .limits li { margin-bottom:7px; }
        footer { margin-top:36px; padding-top:14px; border-top:1px solid var(--line);
                 font-size:11px; color:var(--muted); }
        @media print {
          body { padding:0; max-width:none; font-size:11px; }
          h2 { page-break-after:avoid; }
          tr { page-break-inside:avoid; }
          .tile { border-color:#ccc; }
        }
        """;

    /// <summary>
    /// Builds one self-contained page in a fixed order. The head holds the policy meta tags and the
    /// inline Css, and the page header follows. Then come the summary, the count tiles, Source,
    /// Scan, the optional Assessment, Destination, the file table, Limitations, the optional Notes
    /// and the footer.
    /// </summary>
    private static string RenderHtml(RecoveryReport r)
    {
        StringBuilder sb = new();
        sb.AppendLine("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        // The filenames this renders are attacker-controlled off the source
        // media. An inline stylesheet and nothing else: no scripts, no
        // frames, no reaching out of the file.
        sb.AppendLine("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">");
        // A local file as an attachment in a mail client is a referrer.
        sb.AppendLine("<meta name=\"referrer\" content=\"no-referrer\">");
        // The title and the other report strings below pass through H. Because H also escapes both
        // quote characters, the same helper serves inside the title attribute of the structure
        // column.
        sb.AppendLine($"<title>Data Recovery Report {H(r.CaseId)}</title>");
        // The embedded style block depends on style-src 'unsafe-inline' in the policy above. Under
        // default-src 'none', an external stylesheet, font or image would not load.
        sb.AppendLine("<style>").AppendLine(Css).AppendLine("</style></head><body>");

        sb.AppendLine("<header>");
        sb.AppendLine("<div class=\"brand\"><span class=\"b1\">DATA</span><span class=\"b2\">RECOVERY</span></div>");
        sb.AppendLine($"<div class=\"case\"><div class=\"cid\">{H(r.CaseId)}</div>");
        // GeneratedAt is formatted with the current culture, so the month name follows the locale
        // of the machine that writes the report.
        sb.AppendLine($"<div class=\"muted\">{r.GeneratedAt:dd MMMM yyyy, HH:mm}</div></div>");
        sb.AppendLine("</header>");

        // The summary paragraph is always emitted, even empty when Summary is null. The client
        // reference line is left out entirely when blank or whitespace.
        sb.AppendLine($"<p class=\"summary\">{H(r.Summary)}</p>");
        if (!string.IsNullOrWhiteSpace(r.ClientReference))
            sb.AppendLine($"<p class=\"muted\">Client Reference: <strong>{H(r.ClientReference)}</strong></p>");

        sb.AppendLine("<div class=\"tiles\">");
        // The recoverable tile appears only when its count differs from identified. For example,
        // 120 identified and 120 recoverable shows one tile, while 120 and 97 shows both.
        Tile(sb, r.FilesFound.ToString("N0"), "identified");
        if (r.FilesRecoverable != r.FilesFound)
            Tile(sb, r.FilesRecoverable.ToString("N0"), "recoverable");
        Tile(sb, r.FilesRecovered.ToString("N0"), "recovered", "ok");
        // A zero partial or failed count gets no colour class. Tile then interpolates the null cls
        // as empty, leaving the plain class "v ".
        Tile(sb, r.FilesPartial.ToString("N0"), "partial", r.FilesPartial > 0 ? "warn" : null);
        Tile(sb, r.FilesFailed.ToString("N0"), "failed", r.FilesFailed > 0 ? "bad" : null);
        Tile(sb, DestinationGuard.FormatBytes(r.BytesWritten), "written");
        // Only where the per-file check actually ran — a whole-image deep scan
        // has nothing to check, and a zero tile there would look like failed output.
        if (r.Results.Any(x => x.Verification is not null))
        {
            Tile(sb, r.FilesVerifiedIntact.ToString("N0"), "structure verified", "ok");
            // Truncated and damaged counts share one warning tile, shown only when their sum is
            // positive. For example, 2 truncated plus 1 damaged gives a tile reading 3.
            if (r.FilesTruncated + r.FilesStructurallyDamaged > 0)
                Tile(sb, (r.FilesTruncated + r.FilesStructurallyDamaged).ToString("N0"), "truncated or damaged", "warn");
        }
        sb.AppendLine("</div>");

        Section(sb, "Source");
        sb.AppendLine("<table class=\"kv\">");
        Row(sb, "Volume",       r.SourceVolume);
        Row(sb, "Device",       r.SourceDeviceModel);
        // Row turns a null or blank value into an em dash. An unreported capacity therefore reads
        // — instead of a formatted zero.
        Row(sb, "Capacity",     r.SourceCapacityBytes is { } c ? DestinationGuard.FormatBytes(c) : null);
        Row(sb, "File System",  r.SourceFileSystem);
        if (r.Unlocks.Count > 0)
            Row(sb, "Unlocked With", string.Join("; ", r.Unlocks.Select(u => u.Scheme + ": " + u.MethodLabel)));
        Row(sb, "Connection",   r.SourceBus);
        Row(sb, "Media",        r.SourceMedia);
        // SourceTrimEnabled is a nullable bool here. Null means no TRIM state was reported and
        // prints as Not Reported, not as Not Enabled.
        Row(sb, "TRIM",         r.SourceTrimEnabled switch { true => "Enabled", false => "Not Enabled", _ => "Not Reported" });
        sb.AppendLine("</table>");

        Section(sb, "Scan");
        sb.AppendLine("<table class=\"kv\">");
        // Any mode other than Quick is labelled as a deep scan.
        Row(sb, "Mode", r.Mode == ScanMode.Quick ? "Quick Scan (file-system records)" : "Deep Scan (every sector)");
        Row(sb, "Duration", $"{r.ScanDuration.TotalSeconds:N1} seconds");
        // A zero byte count becomes null, so Row prints a dash rather than a zero size.
        Row(sb, "Area Scanned", r.BytesScanned > 0
            ? DestinationGuard.FormatBytes(r.BytesScanned)
            : null);
        Row(sb, "Read Errors", r.ReadErrors.ToString("N0"));
        Row(sb, "Completed", r.ScanCancelled ? "No — the scan was stopped early" : "Yes");
        sb.AppendLine("</table>");

        // What the whole job came to, said once.
        if (r.Assessment is { } assessment)
        {
            Section(sb, "Assessment");
            // Each reason gets the class for or against, depending on Supports. The stylesheet
            // colours the list marker of each class differently. The band label itself is not
            // printed here, only the headline.
            sb.AppendLine($"<p class=\"band\">{H(assessment.Headline)}</p><ul class=\"reasons\">");
            foreach (var reason in assessment.Reasons)
                sb.AppendLine($"<li class=\"{(reason.Supports ? "for" : "against")}\">{H(reason.Text)}</li>");
            sb.AppendLine($"</ul><p>{H(assessment.Recommendation)}</p>");
        }

        Section(sb, "Destination");
        sb.AppendLine("<table class=\"kv\">");
        // The folder is shortened and the verdict scrubbed against the same destination, matching
        // the destination block of the JSON output.
        Row(sb, "Written To",   ReportPrivacy.ShortFolder(r.Destination));
        Row(sb, "Safety Check", Scrubbed(r, r.DestinationVerdict));
        sb.AppendLine("</table>");

        // The heading counts every entry in Results. This is the same number of rows the table
        // body below emits.
        Section(sb, $"Files ({r.Results.Count:N0})");
        sb.AppendLine("<table class=\"files\"><thead><tr>");
        sb.AppendLine("<th>Name</th><th>Original Folder</th><th class=\"n\">Size</th><th>Modified</th><th>Found By</th><th>Confidence</th><th>Outcome</th><th>Structure</th><th>SHA-256</th></tr></thead><tbody>");
        foreach (RecoveredFileResult row in r.Results)
        {
            // Any outcome other than these three gets an empty class and the default text colour.
            string outcomeClass = row.Outcome switch
            {
                RecoveryOutcome.Recovered => "ok",
                RecoveryOutcome.Partial   => "warn",
                RecoveryOutcome.Failed    => "bad",
                _                         => "",
            };
            // Size is shown through FormatBytes, not as a raw byte count as in the CSV. Found By
            // reduces every method other than FileSystemRecord to Signature. Confidence gains " ·
            // " and the condition text when the condition is not Recoverable or the file is a
            // system file, for example "Good · Overwritten". The structure cell carries the
            // verification detail as a hover title. The hash is cut to its first 16 characters
            // plus an ellipsis, while the full value stays in the JSON and CSV.
            sb.AppendLine(
                $"<tr><td>{H(row.Source.Name)}</td>" +
                $"<td class=\"muted\">{H(row.Source.OriginalPath ?? "Unallocated Space")}</td>" +
                $"<td class=\"n\">{DestinationGuard.FormatBytes(row.Source.SizeInBytes)}</td>" +
                $"<td class=\"muted\">{H(row.Source.Modified?.ToString("dd MMM yyyy HH:mm") ?? "—")}</td>" +
                $"<td class=\"muted\">{(row.Source.Method == DiscoveryMethod.FileSystemRecord ? "File System" : "Signature")}</td>" +
                $"<td>{H(row.Source.Condition != FileCondition.Recoverable || row.Source.IsSystemFile
                    ? ConfidenceText(row.Source.Confidence) + " · " + ConditionText(row.Source)
                    : ConfidenceText(row.Source.Confidence))}</td>" +
                $"<td class=\"{outcomeClass}\">{H(row.Outcome.ToString())}</td>" +
                // What the file contains once it is written out — the per-file
                // column, not just the destination check, because one of forty
                // photos decoding badly is otherwise invisible at a glance.
                $"<td class=\"{(row.Verification?.Outcome switch { VerifyOutcome.Intact => "ok", VerifyOutcome.Truncated or VerifyOutcome.Damaged => "warn", _ => "muted" })}\" title=\"{H(row.Verification?.Detail ?? "")}\">" +
                $"{(row.Verification?.Outcome switch { VerifyOutcome.Intact => "Verified", VerifyOutcome.Truncated => "Truncated", VerifyOutcome.Damaged => "Damaged", VerifyOutcome.NotChecked => "Not Checked", _ => "—" })}</td>" +
                $"<td class=\"hash\">{H(row.Sha256 is { Length: > 16 } hash ? hash[..16] + "…" : row.Sha256 ?? "—")}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");

        Section(sb, "Limitations");
        sb.AppendLine("<ul class=\"limits\">");
        // The list is emitted even when Limitations is empty, leaving an empty list under its
        // heading.
        foreach (string limit in r.Limitations)
            sb.AppendLine($"<li>{H(limit)}</li>");
        sb.AppendLine("</ul>");

        // The Notes section, heading included, is left out when the operator notes are blank or
        // whitespace.
        if (!string.IsNullOrWhiteSpace(r.OperatorNotes))
        {
            Section(sb, "Notes");
            sb.AppendLine($"<p>{H(r.OperatorNotes)}</p>");
        }

        sb.AppendLine($"<footer>");
        // The version strings are escaped like all other report text. The read-only sentence is
        // fixed wording and does not depend on anything in the report.
        sb.AppendLine($"Data Recovery Pro {H(r.ApplicationVersion)} · Engine {H(r.EngineVersion)} · " +
                      $"The source device was opened read-only and was not modified.");
        sb.AppendLine("</footer>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>Scrub a free-text report field the same way the per-file table's note column
    /// is scrubbed.</summary>
    private static string Scrubbed(RecoveryReport r, string? text) =>
        ReportPrivacy.Scrub(text, r.Destination);

    /// <summary>
    /// Titles are escaped too, although the only dynamic title is the file count heading.
    /// </summary>
    private static void Section(StringBuilder sb, string title) =>
        sb.AppendLine($"<h2>{H(title)}</h2>");

    /// <summary>
    /// Both label and value are escaped. A null, empty or whitespace value becomes an em dash, so
    /// every row has a visible cell.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string? value) =>
        sb.AppendLine($"<tr><th>{H(label)}</th><td>{H(string.IsNullOrWhiteSpace(value) ? "—" : value)}</td></tr>");

    /// <summary>
    /// The value arrives already formatted as text. A null cls interpolates as nothing, leaving the
    /// class attribute as "v " with a trailing space.
    /// </summary>
    private static void Tile(StringBuilder sb, string value, string label, string? cls = null) =>
        sb.AppendLine($"<div class=\"tile\"><div class=\"v {cls}\">{H(value)}</div>" +
                      $"<div class=\"l\">{H(label)}</div></div>");

    /// <summary>
    /// The ampersand is replaced first so that the entities added for the other characters are not
    /// escaped a second time. For example, a&lt;b becomes a&amp;lt;b and not a&amp;amp;lt;b. Both
    /// quote characters are escaped, so the result can sit inside an attribute value, and null
    /// becomes an empty string.
    /// </summary>
    private static string H(string? s) =>
        s is null ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                          .Replace("\"", "&quot;").Replace("'", "&#39;");
}
