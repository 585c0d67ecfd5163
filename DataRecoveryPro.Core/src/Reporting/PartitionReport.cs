/*
 * Builds the lost-partitions report as one HTML string and saves it to disk. Render is pure: it
 * takes the disk's title and size, the found partitions, the search mode and an optional
 * timestamp, and returns the whole page. Every caller-supplied text passes through E, while the
 * CSS is fixed text. Export first asks a DestinationGuard whether the target folder may be used.
 * It then writes Render's output to a ".partial" file beside the target and renames it into place,
 * so the final name only appears once the whole page is written. The audit entry is written only
 * after that rename succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// Renders the lost-partitions report (the partition scan's results) to a
/// self-contained HTML page.
///
/// The thing being reported on is a partition found by signature, not a
/// recoverable file.
///
/// Single file, no scripts, no external resources, nothing leaves the machine,
/// and the save path runs through <see cref="DestinationGuard"/>.
/// </summary>
public static class PartitionReport
{
    /// <summary>
    /// Content-Security-Policy for the page: default-src 'none' blocks scripts, images, fonts and
    /// any network fetch. style-src 'unsafe-inline' is what lets the embedded style block apply.
    /// base-uri and form-action are shut as well.
    /// </summary>
    private const string Policy =
        "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'";

    /// <summary>Renders the full page. Pure, so it is testable without a disk.</summary>
    public static string Render(string? diskTitle, long diskBytes,
        IReadOnlyList<FoundPartition> found, bool thorough, DateTime? at = null)
    {
        // A caller can pass a fixed time so the output is repeatable. Otherwise the local clock is
        // used. After this line at is non-null, which is why the header can read at.Value.
        at ??= DateTime.Now;
        // A null or blank title falls back to "Disk"; any other title is trimmed. It is still
        // HTML-encoded wherever it is written.
        string disk = string.IsNullOrWhiteSpace(diskTitle) ? "Disk" : diskTitle.Trim();
        // Counts the partitions found on disk that the partition table does not list. For example,
        // three found with one missing from the table gives lost = 1.
        int lost = found.Count(f => !f.InPartitionTable);

        // The 8 KB starting capacity cuts down on early regrowth. The builder still grows as the
        // partition rows are added.
        StringBuilder s = new(8 * 1024);
        // The head and stylesheet are fixed text. Only the title goes through E. The theme
        // variables switch to dark under prefers-color-scheme unless the root carries
        // data-theme=light, and data-theme=dark forces dark.
        s.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
         .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(Policy).Append("\">\n")
         .Append("<meta name=\"referrer\" content=\"no-referrer\">\n")
         .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
         .Append("<meta name=\"color-scheme\" content=\"light dark\">\n")
         .Append("<title>Lost Partitions — ").Append(E(disk)).Append("</title>\n")
         .Append("<style>")
         .Append(":root{--bg:#f6f7f9;--panel:#fff;--alt:#f0f2f5;--text:#16181d;--muted:#5b6270;--faint:#8a909c;--line:#e3e6eb;--accent:#2563eb;--accent-soft:#e6eefc;--del:#c2410c;--del-soft:#fdeee6;--ok:#15803d;--ok-soft:#e5f6ea;--folder:#d9a521;--hl:#fff3bf;color-scheme:light}\n")
         .Append("@media (prefers-color-scheme:dark){:root:not([data-theme=light]){--bg:#0f1115;--panel:#171a21;--alt:#1d2129;--text:#e7e9ee;--muted:#a3a9b6;--faint:#737a88;--line:#2a2f39;--accent:#6ea0ff;--accent-soft:#1c2a45;--del:#fb923c;--del-soft:#3a2416;--ok:#4ade80;--ok-soft:#173322;--folder:#e5b53a;--hl:#4a3f12;color-scheme:dark}}\n")
         .Append(":root[data-theme=dark]{--bg:#0f1115;--panel:#171a21;--alt:#1d2129;--text:#e7e9ee;--muted:#a3a9b6;--faint:#737a88;--line:#2a2f39;--accent:#6ea0ff;--accent-soft:#1c2a45;--del:#fb923c;--del-soft:#3a2416;--ok:#4ade80;--ok-soft:#173322;--folder:#e5b53a;--hl:#4a3f12;color-scheme:dark}\n")
         .Append("*{box-sizing:border-box}\n")
         .Append("html,body{margin:0;background:var(--bg);color:var(--text);font:14px/1.45 \"Segoe UI\",system-ui,-apple-system,Roboto,\"Helvetica Neue\",Arial,sans-serif}\n")
         .Append("body{max-width:1500px;margin:0 auto;padding:24px 24px 48px}\n")
         .Append("h1{font-size:24px;font-weight:650;margin:0 0 4px;word-break:break-word}\n")
         .Append(".sub{margin:0;color:var(--muted)}.faint{color:var(--faint)}\n")
         .Append(".top{display:flex;gap:16px;align-items:flex-start;justify-content:space-between;margin-bottom:18px}\n")
         .Append(".btn{font:inherit;font-size:13px;color:var(--text);background:var(--panel);border:1px solid var(--line);border-radius:6px;padding:6px 12px;cursor:pointer}\n")
         .Append(".btn:hover{border-color:var(--accent)}.btn.ghost{background:transparent}\n")
         .Append(".stats{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;margin-bottom:14px}\n")
         .Append(".stat{background:var(--panel);border:1px solid var(--line);border-radius:8px;padding:10px 14px}\n")
         .Append(".stat .label{display:block;font-size:12px;color:var(--muted);text-transform:uppercase;letter-spacing:.04em}\n")
         .Append(".stat .value{display:block;font-size:20px;font-weight:650;margin-top:2px}\n")
         .Append(".stat.warn .value{color:var(--del)}.stat.good .value{color:var(--ok)}\n")
         .Append(".partial{background:var(--del-soft);border:1px solid var(--line);border-radius:8px;padding:10px 14px;margin-bottom:14px}\n")
         .Append(".partial ul{margin:6px 0 0;padding-left:20px}\n")
         .Append(".partial li{margin-bottom:4px}.stat.bad .value{color:var(--del)}\n")
         .Append("h2.section{font-size:15px;font-weight:650;margin:18px 0 8px}\n")
         // ---- explorer view -------------------------------------------
         .Append("@media print{.toolbar,#theme{display:none}}\n")
         .Append(".toolbar{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-bottom:10px}\n")
         .Append("#q{font:inherit;flex:1 1 260px;min-width:200px;padding:7px 12px;border:1px solid var(--line);border-radius:6px;background:var(--panel);color:var(--text)}\n")
         .Append("#q:focus{outline:2px solid var(--accent);outline-offset:-1px}\n")
         .Append(".seg{display:inline-flex;background:var(--alt);border-radius:7px;padding:3px}\n")
         .Append(".seg button{font:inherit;font-size:13px;border:0;background:transparent;color:var(--muted);padding:5px 12px;border-radius:5px;cursor:pointer}\n")
         .Append(".seg button.on{background:var(--panel);color:var(--text);box-shadow:0 1px 2px rgba(0,0,0,.12)}\n")
         .Append(".table{background:var(--panel);border:1px solid var(--line);border-radius:8px;overflow:hidden}\n")
         .Append(".row{display:grid;grid-template-columns:minmax(260px,1fr) 110px 170px 140px 140px 90px;align-items:center;min-height:30px;border-bottom:1px solid var(--line);padding-right:10px}\n")
         .Append(".row.head{position:sticky;top:0;background:var(--alt);font-size:12px;font-weight:600;color:var(--muted);text-transform:uppercase;letter-spacing:.04em;z-index:1}\n")
         .Append(".row.head>div{padding-top:6px;padding-bottom:6px}.row.head .c-name{padding-left:12px}\n")
         .Append(".row:not(.head):hover{background:var(--alt)}\n")
         .Append(".row.sel{background:var(--accent-soft)!important}.row.flash{background:var(--hl)!important}\n")
         .Append(".c-name{display:flex;align-items:center;gap:6px;min-width:0;overflow:hidden;white-space:nowrap}\n")
         .Append(".c-name .nm{overflow:hidden;text-overflow:ellipsis}\n")
         .Append(".c-size,.c-rec{text-align:right;font-variant-numeric:tabular-nums;color:var(--muted)}\n")
         .Append(".c-type,.c-date{padding-left:16px;color:var(--muted);overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n")
         .Append(".c-date{font-variant-numeric:tabular-nums}\n")
         .Append(".tog{flex:0 0 18px;width:18px;height:18px;border:0;background:transparent;color:var(--faint);cursor:pointer;padding:0;position:relative}\n")
         .Append(".tog::before{content:\"\";position:absolute;left:6px;top:5px;border:4px solid transparent;border-left:5px solid currentColor}\n")
         .Append(".open>.row .tog::before,.tog.down::before{transform:rotate(90deg);transform-origin:2px 4px;left:5px;top:6px}\n")
         .Append(".tog.none{visibility:hidden}\n")
         .Append(".ico{flex:0 0 16px;width:16px;height:16px;fill:var(--faint)}\n")
         .Append(".ico.folder{fill:var(--folder)}.ico.vol{fill:var(--accent)}.ico.lost{fill:var(--del)}\n")
         .Append(".ico.file{fill:none;stroke:var(--faint);stroke-width:1.6}\n")
         .Append(".del .nm{color:var(--del);text-decoration:line-through;text-decoration-thickness:1px}\n")
         .Append(".badge{font-size:10.5px;font-weight:600;letter-spacing:.03em;border-radius:4px;padding:1px 5px;color:var(--muted);background:var(--alt);flex:0 0 auto}\n")
         .Append(".badge.b-del{color:var(--del);background:var(--del-soft)}\n")
         .Append(".badge.b-ok{color:var(--ok);background:var(--ok-soft)}\n")
         .Append(".cnt{color:var(--faint);font-size:12px;flex:0 0 auto}\n")
         .Append(".path{display:block;color:var(--faint);font-size:12px;overflow:hidden;text-overflow:ellipsis}\n")
         .Append(".res .c-name{flex-direction:row}.res .stack{display:flex;flex-direction:column;min-width:0}\n")
         .Append(".more{display:block;margin:6px auto;font:inherit;font-size:13px;color:var(--accent);background:transparent;border:1px solid var(--line);border-radius:6px;padding:4px 12px;cursor:pointer}\n")
         .Append(".pad{padding:14px}\n")
         .Append("@media (max-width:760px){.row{grid-template-columns:minmax(180px,1fr) 90px}.c-type,.c-date,.c-rec{display:none}body{padding:16px}}\n")
         .Append("@media print{:root{--bg:#fff;--panel:#fff;--alt:#f3f3f3;--text:#000;--muted:#333;--faint:#555;--line:#ccc;color-scheme:light}\n")
         .Append("body{max-width:none;padding:0}.toolbar,#theme,.more,.tog{display:none}.table{border:0}.row{break-inside:avoid;min-height:22px}\n")
         .Append(".row.head{position:static}}")
         // ---- the report's own tables ---------------------------------
         .Append("table{width:100%;border-collapse:collapse;background:var(--panel);border:1px solid var(--line)}")
         .Append("th,td{text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top}")
         .Append("th{font-weight:600;color:var(--muted);background:var(--alt)}td.n{text-align:right;font-variant-numeric:tabular-nums}")
         .Append(".lost{color:var(--del)}.ok{color:var(--ok)}")
         .Append("</style>\n</head>\n<body>\n");

        // The date uses the invariant culture, so month names and digits do not change with the
        // machine's locale settings.
        s.Append("<div class=\"top\"><div><h1>Lost Partitions — ").Append(E(disk)).Append("</h1><p class=\"sub\">")
         .Append(E(Size(diskBytes))).Append(" · ")
         .Append(thorough ? "Deep search (every sector)" : "Quick search (usual partition starts)").Append(" · ")
         .Append(E(at.Value.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture))).Append("</p></div></div>\n");

        // Counts use "N0" with the invariant culture, so 1234 prints as "1,234". For example, 3
        // found with lost = 1 reads "3 file systems found, 1 of them not in the partition table
        // (lost)." The singular "file system" is used only when exactly one was found.
        s.Append("<p>").Append(found.Count.ToString("N0", CultureInfo.InvariantCulture))
         .Append(found.Count == 1 ? " file system found" : " file systems found")
         .Append(lost > 0
             ? ", " + lost.ToString("N0", CultureInfo.InvariantCulture) + " of them not in the partition table (lost)."
             : "; every one is in the partition table.")
         .Append(" Nothing was written to the disk.</p>\n");

        // With nothing found, a single message takes the place of the table, so no empty table
        // headers are rendered.
        if (found.Count == 0)
        {
            s.Append("<p class=\"faint\">No file system was found by its boot sector.</p>\n");
        }
        else
        {
            s.Append("<table>\n<thead><tr><th>#</th><th>Label</th><th>File System</th><th>Size</th><th>Start Sector</th><th>End Sector</th>")
             .Append("<th>Sector Size</th><th>Status</th><th>Evidence</th></tr></thead>\n<tbody>\n");
            // The counter starts at 0 and is incremented before it is printed, so rows are
            // numbered from 1 in the list's own order.
            int number = 0;
            foreach (FoundPartition p in found)
            {
                number++;
                // An empty or null label shows as an em dash. Start and end sectors get group
                // separators, but sector size does not, so 4096 stays "4096". The status literal
                // closes the class attribute itself, giving class "ok" or "lost" along with the
                // matching text. The evidence cell depends only on BackupConfirmed.
                s.Append("<tr><td class=\"n\">").Append(number).Append("</td><td>")
                 .Append(E(string.IsNullOrEmpty(p.Label) ? "—" : p.Label)).Append("</td><td>")
                 .Append(E(p.FileSystem)).Append("</td><td class=\"n\">")
                 .Append(E(Size(p.LengthBytes))).Append("</td><td class=\"n\">")
                 .Append(p.StartSector.ToString("N0", CultureInfo.InvariantCulture)).Append("</td><td class=\"n\">")
                 .Append(p.EndSector.ToString("N0", CultureInfo.InvariantCulture)).Append("</td><td class=\"n\">")
                 .Append(p.SectorSize.ToString(CultureInfo.InvariantCulture)).Append("</td><td class=\"")
                 .Append(p.InPartitionTable ? "ok\">In partition table" : "lost\">Lost")
                 .Append("</td><td>").Append(p.BackupConfirmed
                     ? "Boot sector and its backup agree"
                     : "Boot sector found")
                 .Append("</td></tr>\n");
            }
            s.Append("</tbody>\n</table>\n");
        }

        // Closing note and end of document. The string is complete HTML once this chain finishes.
        s.Append("<p class=\"faint\">Made by DRE Pro. A lost partition is read and scanned where it lies; ")
         .Append("the partition table is never changed.</p>\n")
         .Append("</body>\n</html>\n");
        return s.ToString();
    }

    /// <summary>
    /// Writes the page through the destination guard. A partial file on a
    /// failure is deleted, so nothing half-written is left looking finished.
    /// </summary>
    public static DestinationCheck Export(string filePath, RecoverySource source,
        string? diskTitle, long diskBytes, IReadOnlyList<FoundPartition> found, bool thorough,
        DestinationGuard? guard = null)
    {
        // A blank path is answered with a Blocked verdict instead of an exception, before any path
        // or file work is done.
        if (string.IsNullOrWhiteSpace(filePath))
            return new DestinationCheck(DestinationVerdict.Blocked, "Choose where to save the page.",
                "No file has been chosen yet.");

        // Relative paths are resolved against the process's current directory, so the guard and
        // the write both see the same absolute location.
        string fullPath = Path.GetFullPath(filePath);
        // Path.GetDirectoryName returns null for a root path. In that case the full path itself is
        // used as the folder to check.
        string? destinationFolder = Path.GetDirectoryName(fullPath) ?? fullPath;
        // When no guard is supplied, a new default DestinationGuard is made for this call only.
        DestinationGuard effective = guard ?? new DestinationGuard();
        // The guard judges the containing folder, not the file name. A blocked verdict is handed
        // straight back, and nothing is created or written.
        DestinationCheck check = effective.Check(destinationFolder, source);
        if (check.IsBlocked) return check;

        // The folder may not exist yet. CreateDirectory makes any missing levels and does nothing
        // if the folder already exists, so the temporary write below does not fail on a missing
        // folder.
        Directory.CreateDirectory(destinationFolder);
        // The temporary file sits in the same folder as the target, for example "report.html"
        // becomes "report.html.partial". This keeps the final Move a rename within one folder.
        string tempPath = fullPath + ".partial";
        try
        {
            // UTF-8 with no BOM, so the page opens cleanly in any browser.
            File.WriteAllText(tempPath, Render(diskTitle, diskBytes, found, thorough),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // overwrite: true replaces an existing report of the same name. Until this line runs,
            // the target name still holds its old content, or nothing at all.
            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch
        {
            // This catch also covers an exception thrown by Render, since Render is evaluated
            // inside the WriteAllText call. Failures to delete the temporary file are swallowed so
            // they cannot hide the original error.
            try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The bare throw rethrows the original exception with its stack trace, so the caller
            // sees why the write failed rather than a cleanup error.
            throw;
        }

        // This line is reached only after the rename succeeded, so the audit never records a save
        // that did not complete. It logs the count and the resolved full path.
        AuditLog.Info("report", $"Lost partitions report ({found.Count} found) saved to '{fullPath}'.");
        return check;
    }

    // ---------------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------------

    /// <summary>HTML-encodes a value for the page body.</summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Byte sizes are formatted by the guard's FormatBytes, so this page and the guard share one
    /// formatting routine. The result is still passed through E before it reaches the page.
    /// </summary>
    private static string Size(long bytes) => DestinationGuard.FormatBytes(bytes);
}
