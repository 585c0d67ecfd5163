/*
 * Rebuilds the bookkeeping parts of a damaged Office Open XML package from the parts that survive.
 * Fix works in a fixed order. First it has every XML part mended through MendXmlParts, with
 * GrainOf choosing where a cut part may end and Tail adding what some cut parts still need. Then
 * it swaps damaged pictures for a blank one and, for workbooks, restores the workbook part or its
 * relationships. Last it rewrites the package relationships and then the content-type list, so the
 * list is built from every part already put. Each of the steps taken in Fix itself records a note
 * and marks the package edited.
 */
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DataRecoveryPro.Core.Repair.Archives;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Opens a Word, Excel, PowerPoint or Visio document when <c>[Content_Types].xml</c> — the part
/// that names every part's kind, without which a package will not open at all — is lost, or when
/// damage or a stripped directory have taken its siblings too: the parts are walked (XML goes
/// through <see cref="XmlCloser"/>), and from what is there the list, the package relationships,
/// the workbook's worksheet list and the workbook's relationships are written again.
/// </summary>
internal sealed class OfficeOpenXmlRules(string extension) : PackageRules
{
    /// <summary>
    /// The label reported for a package this rule has changed.
    /// </summary>
    public override string Note => "Document Rebuilt";

    /// <summary>
    /// Chooses by the extension's first letter alone, so any extension not starting with 'd', 'x'
    /// or 'p' is reported as a Visio drawing.
    /// </summary>
    public static string KindOf(string extension) => extension[0] switch
    {
        'd' => "Word document",
        'x' => "Excel workbook",
        'p' => "PowerPoint presentation",
        _ => "Visio drawing",
    };
    /// <summary>
    /// The same first-letter test drives DefaultMain and the workbook-only steps in Fix, where 'x'
    /// means a spreadsheet.
    /// </summary>
    private char Family => extension[0];
    /// <summary>
    /// Used only when the package relationships cannot be read or name no officeDocument target.
    /// </summary>
    private string DefaultMain => Family switch
    {
        'd' => "word/document.xml",
        'x' => "xl/workbook.xml",
        'p' => "ppt/presentation.xml",
        _ => "visio/document.xml",
    };
    /// <summary>
    /// Matched on the whole extension, unlike Family. Any extension not listed here, such as
    /// "vsdx", gets the Visio main type.
    /// </summary>
    private string MainType => extension switch
    {
        "docx" => Officedoc + "wordprocessingml.document.main+xml",
        "docm" => "application/vnd.ms-word.document.macroEnabled.main+xml",
        "dotx" => Officedoc + "wordprocessingml.template.main+xml",
        "dotm" => "application/vnd.ms-word.template.macroEnabledTemplate.main+xml",
        "xlsx" => Officedoc + "spreadsheetml.sheet.main+xml",
        "xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.main+xml",
        "xltx" => Officedoc + "spreadsheetml.template.main+xml",
        "xltm" => "application/vnd.ms-excel.template.macroEnabled.main+xml",
        "xlam" => "application/vnd.ms-excel.addin.macroEnabled.main+xml",
        "pptx" => Officedoc + "presentationml.presentation.main+xml",
        "pptm" => "application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml",
        "ppsx" => Officedoc + "presentationml.slideshow.main+xml",
        "ppsm" => "application/vnd.ms-powerpoint.slideshow.macroEnabled.main+xml",
        "potx" => Officedoc + "presentationml.template.main+xml",
        "potm" => "application/vnd.ms-powerpoint.template.macroEnabled.main+xml",
        _ => "application/vnd.ms-visio.drawing.main+xml",
    };
    // Each a container of small records — cut at the end of the last whole one, the grain the
    // markup itself draws.
    private static readonly HashSet<string> WordGrain = ["w:p", "w:tbl", "w:sdt"];
    /// <summary>
    /// Worksheets are cut after the last whole row; each grain name is listed both bare and in a
    /// "*:" form.
    /// </summary>
    private static readonly HashSet<string> RowGrain = ["row", "*:row"];
    /// <summary>
    /// Shared strings are cut after the last whole si entry, which Tail then pads up to the
    /// declared count.
    /// </summary>
    private static readonly HashSet<string> StringGrain = ["si", "*:si"];
    /// <summary>
    /// Every ppt/ part shares this one set, from shapes on slides to the id lists of the
    /// presentation.
    /// </summary>
    private static readonly HashSet<string> SlideGrain =
        ["p:sp", "p:pic", "p:graphicFrame", "p:grpSp", "p:cxnSp", "p:sldLayoutId", "p:sldId"];
    /// <summary>
    /// Used for every .rels part except the package one, so a cut relationships file keeps only
    /// whole Relationship entries.
    /// </summary>
    private static readonly HashSet<string> RelationshipGrain = ["Relationship", "*:Relationship"];
    /// <summary>
    /// Only xl/workbook.xml uses this set.
    /// </summary>
    private static readonly HashSet<string> SheetGrain = ["sheet", "*:sheet", "definedName", "*:definedName"];
    /// <summary>
    /// Visio parts are cut after the last whole Shape or Page.
    /// </summary>
    private static readonly HashSet<string> VisioGrain = ["Shape", "*:Shape", "Page", "*:Page"];
    /// <summary>
    /// Returned for XML parts with no grain of their own; it is one shared instance and is never
    /// filled.
    /// </summary>
    private static readonly HashSet<string> Any = [];

    /// <summary>
    /// Extensions whose damaged parts Fix replaces with a blank PNG; the test lowercases the
    /// extension first, so "image3.JPG" counts as "jpg".
    /// </summary>
    private static readonly HashSet<string> Pictures =
        ["png", "jpg", "jpeg", "jpe", "gif", "bmp", "tif", "tiff", "jfif"];

    // Every kind of part the packages keep — so the list, once the directory is gone, is written
    // for what is really there (a style sheet under word/styles.xml declared as a chart would
    // keep it from opening).
    private static readonly (Regex Name, string Type)[] PartTypes =
    [
        (new Regex(@"^word/styles\.xml$"), Officedoc + "wordprocessingml.styles+xml"),
        (new Regex(@"^word/stylesWithEffects\.xml$"), "application/vnd.ms-word.stylesWithEffects+xml"),
        (new Regex(@"^word/settings\.xml$"), Officedoc + "wordprocessingml.settings+xml"),
        (new Regex(@"^word/webSettings\.xml$"), Officedoc + "wordprocessingml.webSettings+xml"),
        (new Regex(@"^word/fontTable\.xml$"), Officedoc + "wordprocessingml.fontTable+xml"),
        (new Regex(@"^word/numbering\.xml$"), Officedoc + "wordprocessingml.numbering+xml"),
        (new Regex(@"^word/footnotes\.xml$"), Officedoc + "wordprocessingml.footnotes+xml"),
        (new Regex(@"^word/endnotes\.xml$"), Officedoc + "wordprocessingml.endnotes+xml"),
        (new Regex(@"^word/comments\.xml$"), Officedoc + "wordprocessingml.comments+xml"),
        (new Regex(@"^word/header\d*\.xml$"), Officedoc + "wordprocessingml.header+xml"),
        (new Regex(@"^word/footer\d*\.xml$"), Officedoc + "wordprocessingml.footer+xml"),
        (new Regex(@"^word/glossary/document\.xml$"), Officedoc + "wordprocessingml.document.glossary+xml"),
        (new Regex(@"^xl/worksheets/sheet\d+\.xml$"), Officedoc + "spreadsheetml.worksheet+xml"),
        (new Regex(@"^xl/chartsheets/sheet\d+\.xml$"), Officedoc + "spreadsheetml.chartsheet+xml"),
        (new Regex(@"^xl/sharedStrings\.xml$"), Officedoc + "spreadsheetml.sharedStrings+xml"),
        (new Regex(@"^xl/styles\.xml$"), Officedoc + "spreadsheetml.styles+xml"),
        (new Regex(@"^xl/calcChain\.xml$"), Officedoc + "spreadsheetml.calcChain+xml"),
        (new Regex(@"^xl/tables/table\d+\.xml$"), Officedoc + "spreadsheetml.table+xml"),
        (new Regex(@"^xl/comments\d+\.xml$"), Officedoc + "spreadsheetml.comments+xml"),
        (new Regex(@"^xl/pivotTables/pivotTable\d+\.xml$"), Officedoc + "spreadsheetml.pivotTable+xml"),
        (new Regex(@"^xl/pivotCache/pivotCacheDefinition\d+\.xml$"),
            Officedoc + "spreadsheetml.pivotCacheDefinition+xml"),
        (new Regex(@"^xl/pivotCache/pivotCacheRecords\d+\.xml$"),
            Officedoc + "spreadsheetml.pivotCacheRecords+xml"),
        (new Regex(@"^xl/externalLinks/externalLink\d+\.xml$"), Officedoc + "spreadsheetml.externalLink+xml"),
        (new Regex(@"^xl/connections\.xml$"), Officedoc + "spreadsheetml.connections+xml"),
        (new Regex(@"^xl/drawings/drawing\d+\.xml$"), Officedoc + "drawing+xml"),
        (new Regex(@"^ppt/slides/slide\d+\.xml$"), Officedoc + "presentationml.slide+xml"),
        (new Regex(@"^ppt/slideLayouts/slideLayout\d+\.xml$"), Officedoc + "presentationml.slideLayout+xml"),
        (new Regex(@"^ppt/slideMasters/slideMaster\d+\.xml$"), Officedoc + "presentationml.slideMaster+xml"),
        (new Regex(@"^ppt/notesSlides/notesSlide\d+\.xml$"), Officedoc + "presentationml.notesSlide+xml"),
        (new Regex(@"^ppt/notesMasters/notesMaster\d+\.xml$"), Officedoc + "presentationml.notesMaster+xml"),
        (new Regex(@"^ppt/handoutMasters/handoutMaster\d+\.xml$"),
            Officedoc + "presentationml.handoutMaster+xml"),
        (new Regex(@"^ppt/presProps\.xml$"), Officedoc + "presentationml.presProps+xml"),
        (new Regex(@"^ppt/viewProps\.xml$"), Officedoc + "presentationml.viewProps+xml"),
        (new Regex(@"^ppt/tableStyles\.xml$"), Officedoc + "presentationml.tableStyles+xml"),
        (new Regex(@"^ppt/commentAuthors\.xml$"), Officedoc + "presentationml.commentAuthors+xml"),
        (new Regex(@"^ppt/comments/comment\d+\.xml$"), Officedoc + "presentationml.comments+xml"),
        (new Regex(@"^visio/pages/pages\.xml$"), "application/vnd.ms-visio.pages+xml"),
        (new Regex(@"^visio/pages/page\d+\.xml$"), "application/vnd.ms-visio.page+xml"),
        (new Regex(@"^visio/masters/masters\.xml$"), "application/vnd.ms-visio.masters+xml"),
        (new Regex(@"^visio/masters/master\d+\.xml$"), "application/vnd.ms-visio.master+xml"),
        (new Regex(@"^visio/windows\.xml$"), "application/vnd.ms-visio.windows+xml"),
        (new Regex(@"(^|/)theme/theme\d+\.xml$"), Officedoc + "theme+xml"),
        (new Regex(@"(^|/)charts/chart\d+\.xml$"), Officedoc + "drawingml.chart+xml"),
        (new Regex(@"(^|/)charts/style\d+\.xml$"), "application/vnd.ms-office.chartstyle+xml"),
        (new Regex(@"(^|/)charts/colors\d+\.xml$"), "application/vnd.ms-office.chartcolorstyle+xml"),
        (new Regex(@"(^|/)diagrams/data\d+\.xml$"), Officedoc + "drawingml.diagramData+xml"),
        (new Regex(@"(^|/)diagrams/layout\d+\.xml$"), Officedoc + "drawingml.diagramLayout+xml"),
        (new Regex(@"(^|/)diagrams/quickStyle\d+\.xml$"), Officedoc + "drawingml.diagramStyle+xml"),
        (new Regex(@"(^|/)diagrams/colors\d+\.xml$"), Officedoc + "drawingml.diagramColors+xml"),
        (new Regex(@"(^|/)diagrams/drawing\d+\.xml$"), "application/vnd.ms-office.drawingml.diagramDrawing+xml"),
        (new Regex(@"^docProps/core\.xml$"), "application/vnd.openxmlformats-package.core-properties+xml"),
        (new Regex(@"^docProps/app\.xml$"), Officedoc + "extended-properties+xml"),
        (new Regex(@"^docProps/custom\.xml$"), Officedoc + "custom-properties+xml"),
        (new Regex(@"^customXml/itemProps\d+\.xml$"), Officedoc + "customXmlProperties+xml"),
    ];

    /// <summary>
    /// Looked up case-insensitively, so a part named "IMAGE1.PNG" still gets image/png. Any
    /// extension not found here falls back to application/octet-stream in ContentTypes.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rels"] = "application/vnd.openxmlformats-package.relationships+xml",
        ["xml"] = "application/xml",
        ["png"] = "image/png",
        ["jpeg"] = "image/jpeg",
        ["jpg"] = "image/jpeg",
        ["jpe"] = "image/jpeg",
        ["jfif"] = "image/jpeg",
        ["gif"] = "image/gif",
        ["bmp"] = "image/bmp",
        ["tif"] = "image/tiff",
        ["tiff"] = "image/tiff",
        ["emf"] = "image/x-emf",
        ["wmf"] = "image/x-wmf",
        ["svg"] = "image/svg+xml",
        ["wdp"] = "image/vnd.ms-photo",
        ["ico"] = "image/x-icon",
        ["bin"] = Officedoc + "oleObject",
        ["vml"] = Officedoc + "vmlDrawing",
        ["odttf"] = Officedoc + "obfuscatedFont",
        ["fntdata"] = "application/x-fontdata",
        ["mp4"] = "video/mp4",
        ["m4a"] = "audio/mp4",
        ["mp3"] = "audio/mpeg",
        ["wav"] = "audio/wav",
        ["xlsx"] = Officedoc + "spreadsheetml.sheet",
        ["docx"] = Officedoc + "wordprocessingml.document",
        ["pptx"] = Officedoc + "presentationml.presentation",
        ["sigs"] = "application/vnd.openxmlformats-package.digital-signature-origin",
    };

    /// <summary>
    /// Returns true when anything in the package was changed or written. The order of the steps
    /// matters, because each later step reads what the earlier ones put.
    /// </summary>
    public override bool Fix(PackageContext package)
    {
        // Read before mending, so the grain test knows which word/ part is the main one even when
        // it has an unusual name.
        string main = MainPart(package);
        // GrainOf picks where each XML part may be cut, and Tail supplies extra closing markup for
        // shared strings and the presentation.
        bool edited = package.MendXmlParts(name => GrainOf(name, main), Tail);
        // ToList takes a snapshot before Replace changes the package. Entries already mended as
        // XML are left out, so only damaged parts that mending did not cover reach the picture
        // test.
        foreach (var found in package.Broken.Where(f =>
                     f.State == ZipEntryState.Damaged && !package.Mended.Contains(f)).ToList())
        {
            // A picture no program would open — a blank one keeps the document whole, and the
            // note says what stands in its place.
            if (Pictures.Contains(Path.GetExtension(found.Name).TrimStart('.').ToLowerInvariant()))
            {
                package.Replace(found, Placeholder.Png, false);
                package.Partial = true;
                package.Notes.Add($"The picture '{found.Name}' is damaged beyond use; a blank picture stands " +
                                  "in its place so the document still opens.");
                // A damaged part with any other extension is left as it is and does not count as
                // an edit.
                edited = true;
            }
        }
        // A missing main part can be rebuilt only for a workbook, and only when at least one
        // worksheet part survives.
        if (!package.Has(main))
        {
            // For a spreadsheet this writes both xl/workbook.xml and its relationships, so the
            // else-if branch below does not need to run.
            if (Family == 'x' && WorkbookFromSheets(package))
            {
                edited = true;
                // If the old package relationships named some other path, main now differs from
                // MainPart, and that marks them for rewriting below.
                main = "xl/workbook.xml"; // the package relationships points at it
            }
            else
            {
                package.Partial = true;
                package.Notes.Add($"Its main part ('{main}') is lost, so its program will not open it as a " +
                                  "document; the parts that survive — pictures and the rest — are kept, and can " +
                                  "be taken out of it as from a ZIP.");
            }
        }
        else if (Family == 'x' && !package.Has("xl/_rels/workbook.xml.rels") && WorkbookRelationships(package))
            edited = true;
        // The package relationships — without them Office cannot find the document inside; they
        // name the main part (the recorded one when there is, else the usual).
        bool relsDamaged = !string.Equals(main, MainPart(package), StringComparison.Ordinal) ||
            package.Scan.Entries.Any(e => e.Name == "_rels/.rels" &&
            e.State is not ZipEntryState.Verified and not ZipEntryState.Unchecked);
        // Rewritten when missing, when it names a different main part than the one settled on, or
        // when the scan marked it as anything other than verified or unchecked.
        if (!package.Has("_rels/.rels") || relsDamaged)
        {
            package.Put("_rels/.rels", PackageRelationships(package, main), false, false);
            package.Notes.Add("Its package relationships ('_rels/.rels'), which tell Office where the " +
                              "document starts, were lost; they were written again.");
            // Marking this as an edit lets the content-type check below ask whether a kept list
            // still covers the main part.
            edited = true;
        }
        // The list — unless a good one is there, whose Override entries for the sheets and charts
        // and drawings it names are real; written again from the parts themselves only when it is
        // lost, or when its parts have been rebuilt and no longer match what it names.
        bool typesDamaged = package.Scan.Entries.Any(e => e.Name == "[Content_Types].xml" &&
            e.State is not ZipEntryState.Verified and not ZipEntryState.Unchecked);
        // A list that is present and not flagged is still rewritten after an edit, unless
        // TypesCover finds it names a main type and the main part. For example, after a workbook
        // rebuild it must contain "/xl/workbook.xml".
        if (!package.Has("[Content_Types].xml") || typesDamaged
            || (edited && !TypesCover(package, main)))
        {
            package.Put("[Content_Types].xml", ContentTypes(package, main), true, false);
            package.Notes.Add("Its list of parts ('[Content_Types].xml'), without which Office will not open " +
                              "it, was lost or no longer matched; it was written again from the parts that " +
                              "are there.");
            // Written after every other Put, so ContentTypes sees each part this method added.
            edited = true;
        }
        return edited;
    }

    /// <summary>Where the main part is — the package relationships names it; else the usual name.</summary>
    private string MainPart(PackageContext package)
    {
        // Read through the package, so a relationships file that the mend step already rewrote is
        // the one consulted.
        byte[]? rels = package.Read("_rels/.rels");
        if (rels is not null)
        {
            // Parse returns null for markup that will not load, and the method then falls back to
            // DefaultMain.
            XDocument? xml = Parse(rels);
            // Takes the first Relationship, in any namespace, whose Type ends with
            // "/officeDocument", and reads its Target.
            string? target = xml?.Descendants().Where(e => e.Name.LocalName == "Relationship")
                .FirstOrDefault(e => ((string?)e.Attribute("Type"))?.EndsWith("/officeDocument",
                    StringComparison.Ordinal) == true)
                ?.Attribute("Target")?.Value;
            // A leading slash is dropped, so "/word/document.xml" becomes "word/document.xml", the
            // form package names use. A relative target is kept as written.
            if (!string.IsNullOrEmpty(target))
                return target.TrimStart('/');
        }
        return DefaultMain;
    }

    /// <summary>
    /// Prefix shared by most of the content types below; each entry appends its own suffix.
    /// </summary>
    private const string Officedoc = "application/vnd.openxmlformats-officedocument.";
    /// <summary>
    /// Used both to find the r:id attribute on workbook sheets and to build relationship Type URIs.
    /// </summary>
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// The namespace for the root Relationships element of every .rels file written here.
    /// </summary>
    private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The element grain each part asks for (empty = there is none: a break lands anywhere).</summary>
    private static IReadOnlySet<string>? GrainOf(string name, string main)
    {
        // Lowercased once, so every test below is case-insensitive. The main-part test is the only
        // one that also compares against the original name.
        string lower = name.ToLowerInvariant();
        // Parts that are not .xml, .rels or .vml get null.
        if (!(lower.EndsWith(".xml", StringComparison.Ordinal)
              || lower.EndsWith(".rels", StringComparison.Ordinal)
              || lower.EndsWith(".vml", StringComparison.Ordinal)))
            return null;
        // These two names also get null, since Fix decides on its own whether to write them again.
        if (lower is "[content_types].xml" or "_rels/.rels")
            return null; // the mend rewrites it anyway
        // Checked before the word/ tests, so "word/_rels/document.xml.rels" is treated as
        // relationships, not as Word text.
        if (lower.EndsWith(".rels", StringComparison.Ordinal))
            return RelationshipGrain;
        // Catches a main Word part whose name the fixed pattern below would miss, such as
        // "word/document2.xml".
        if (string.Equals(name, main, StringComparison.OrdinalIgnoreCase)
            && lower.StartsWith("word/", StringComparison.Ordinal))
            return WordGrain;
        // Headers and footers match with or without a number, for example "word/header3.xml" and
        // "word/header.xml".
        if (Regex.IsMatch(lower, @"^word/(document|header\d*|footer\d*|footnotes|endnotes|" +
                                 @"comments|glossary/document)\.xml$"))
            return WordGrain;
        // Every part under xl/worksheets/ gets the row grain, whatever its file name.
        if (lower.StartsWith("xl/worksheets/", StringComparison.Ordinal))
            return RowGrain;
        if (lower == "xl/sharedstrings.xml")
            return StringGrain;
        // Matched exactly, so a workbook under another name falls through to Any.
        if (lower == "xl/workbook.xml")
            return SheetGrain;
        if (lower.StartsWith("ppt/", StringComparison.Ordinal))
            return SlideGrain;
        if (lower.StartsWith("visio/", StringComparison.Ordinal))
            return VisioGrain;
        // The empty set, which the summary above defines as having no grain.
        return Any;
    }

    /// <summary>
    /// A truncated sharedStrings keeps its strings from the start — its declared count is filled
    /// with blanks, or the string indexes of every sheet after it end. A truncated presentation
    /// gets its <c>p:notesSz</c>, the one element it needs after the id lists.
    /// </summary>
    private static string? Tail(string name, XmlCloser.Closing closing)
    {
        // Open.Count of 1 means only the root element is still open, so the cut fell between whole
        // si entries and padding can follow directly.
        if (string.Equals(name, "xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase)
            && closing.Open.Count == 1)
        {
            // Reads uniqueCount from the root's start tag. At most nine digits are taken, so
            // int.Parse cannot overflow.
            Match declared = Regex.Match(closing.RootTag, "uniqueCount=\"(\\d{1,9})\"");
            // Example: uniqueCount="120" with 100 entries kept gives 20 blank entries. A missing
            // attribute gives a negative number and no padding, and the count is capped at one
            // million.
            int missing = Math.Min((declared.Success
                ? int.Parse(declared.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                : 0) - closing.Elements, 1_000_000);
            // Blank entries reuse the root's prefix. A root of "x:sst" gives "x:si", and a root
            // with no prefix gives plain "si".
            string prefix = closing.Open[0].Contains(':')
                ? closing.Open[0][..(closing.Open[0].IndexOf(':') + 1)] : "";
            // The padding goes before the closers that XmlCloser reports, so the blanks land
            // inside the root.
            return (missing > 0 ? string.Concat(Enumerable.Repeat(
                       $"<{prefix}si><{prefix}t></{prefix}t></{prefix}si>", missing)) : "")
                + closing.Closers;
        }
        // Applied only when the cut came before any p:notesSz element.
        if (string.Equals(name, "ppt/presentation.xml", StringComparison.OrdinalIgnoreCase)
            && !closing.Seen.Contains("p:notesSz"))
        {
            IReadOnlyList<string> tags = closing.Open;
            // Closes every open element except the root, innermost first, then adds a fixed-size
            // p:notesSz and closes the root. For example, an Open of [p:presentation, p:sldIdLst]
            // gives "</p:sldIdLst><p:notesSz …/></p:presentation>".
            return string.Concat(tags.Skip(1).Reverse().Select(n => $"</{n}>"))
                   + "<p:notesSz cx=\"6858000\" cy=\"9144000\"/></" + tags[0] + ">";
        }
        // Any other part, or a shared-strings cut inside an entry, is closed by XmlCloser alone.
        return null;
    }

    /// <summary>Every worksheet's name in order — from its own part, since the workbook is gone.</summary>
    private bool WorkbookFromSheets(PackageContext package)
    {
        // Worksheet parts come back in numeric order, and that order becomes the sheet order of
        // the new workbook.
        var sheets = Sheets(package);
        // With no worksheet part there is nothing to list, and Fix then reports the main part as
        // lost.
        if (sheets.Count == 0)
            return false;
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n");
        xml.Append("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " +
                   "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                   "<bookViews><workbookView/></bookViews><sheets>");
        // The ids rId1, rId2 … here match those that WorkbookRels is given below, pairing the i-th
        // sheet with the i-th worksheet part.
        for (int i = 0; i < sheets.Count; i++)
            xml.Append($"<sheet name=\"Sheet{i + 1}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
        xml.Append("</sheets></workbook>");
        package.Put("xl/workbook.xml", ZipPackageRepair.Utf8(xml.ToString()), false, false);
        package.Put("xl/_rels/workbook.xml.rels", WorkbookRels(package,
            sheets.Select((s, i) => (Id: $"rId{i + 1}", Part: s)).ToList()), false, false);
        package.Partial = true;
        package.Notes.Add($"Its workbook part, which lists the sheets, is lost; a new one lists the " +
                          $"{sheets.Count:N0} worksheets that survive, named Sheet1 onward (their original names were in the lost part).");
        // Partial is set because the sheet names are new.
        return true;
    }

    /// <summary>
    /// A workbook with no relationships file has nothing to follow to its sheets — a new one is
    /// written with the ids the workbook's own sheets name, in the order of the list.
    /// </summary>
    private bool WorkbookRelationships(PackageContext package)
    {
        // Runs only when the workbook is present but its relationships part is not.
        byte[]? xmlBytes = package.Read("xl/workbook.xml");
        XDocument? xml = xmlBytes is null ? null : Parse(xmlBytes);
        // A workbook that will not parse gives nothing to pair, and the relationships stay
        // missing.
        if (xml is null)
            return false;
        // Collects each sheet's r:id in document order. A sheet with no such attribute adds null,
        // which keeps the positions aligned.
        var refs = xml.Descendants().Where(e => e.Name.LocalName == "sheet")
            .Select(e => e.Attributes().FirstOrDefault(a =>
                a.Name.LocalName == "id" && a.Name.NamespaceName == RelNs)?.Value).ToList();
        var sheets = Sheets(package);
        // Either side empty leaves nothing to link.
        if (refs.Count == 0 || sheets.Count == 0)
            return false;
        // Zip pairs by position and stops at the shorter list. Example: three sheet ids and two
        // worksheet parts give two pairs, and a null id drops its pair.
        var pairs = refs.Zip(sheets).Where(p => p.First is not null)
            .Select(p => (Id: p.First!, Part: p.Second)).ToList();
        package.Put("xl/_rels/workbook.xml.rels", WorkbookRels(package, pairs), false, false);
        package.Notes.Add($"Its workbook's relationships, which link each sheet to its data, were lost; " +
                          $"they were written again for the {pairs.Count:N0} sheets, in order.");
        package.Partial |= refs.Count != sheets.Count;
        // Partial is set whenever the two counts differ, since some sheets then have no part or
        // some parts no sheet.
        return true;
    }

    /// <summary>
    /// Ordered by the number parsed from the name rather than by the text, so sheet2 comes before
    /// sheet10. Matching ignores case.
    /// </summary>
    private static List<string> Sheets(PackageContext package) =>
        package.Plan.Select(e => e.Name)
            .Select(n => (Name: n, Match: Regex.Match(n, @"^xl/worksheets/sheet(\d+)\.xml$",
                RegexOptions.IgnoreCase)))
            .Where(p => p.Match.Success)
            .OrderBy(p => int.Parse(p.Match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))
            .Select(p => p.Name).ToList();

    /// <summary>
    /// Each sheet part is given as its path under xl/, so "xl/worksheets/sheet1.xml" is written as
    /// Target "worksheets/sheet1.xml".
    /// </summary>
    private static byte[] WorkbookRels(PackageContext package, List<(string Id, string Part)> sheets)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                                    $"<Relationships xmlns=\"{PackageRelNs}\">");
        foreach (var (id, part) in sheets)
            xml.Append($"<Relationship Id=\"{SecurityElement.Escape(id)}\" Type=\"{RelNs}/worksheet\" " +
                       $"Target=\"{part.Substring("xl/".Length)}\"/>");
        // Styles, shared strings and the first theme are linked with fixed ids, and only when
        // those parts exist in the package.
        if (package.Has("xl/styles.xml"))
            xml.Append($"<Relationship Id=\"rIdStyles\" Type=\"{RelNs}/styles\" Target=\"styles.xml\"/>");
        if (package.Has("xl/sharedStrings.xml"))
            xml.Append($"<Relationship Id=\"rIdStrings\" Type=\"{RelNs}/sharedStrings\" " +
                       "Target=\"sharedStrings.xml\"/>");
        if (package.Has("xl/theme/theme1.xml"))
            xml.Append($"<Relationship Id=\"rIdTheme\" Type=\"{RelNs}/theme\" Target=\"theme/theme1.xml\"/>");
        xml.Append("</Relationships>");
        // Returned as bytes for package.Put, encoded by ZipPackageRepair.Utf8.
        return ZipPackageRepair.Utf8(xml.ToString());
    }

    /// <summary>
    /// The officeDocument entry is always written as rId1.
    /// </summary>
    private static byte[] PackageRelationships(PackageContext package, string main)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                                    $"<Relationships xmlns=\"{PackageRelNs}\">");
        xml.Append($"<Relationship Id=\"rId1\" Type=\"{RelNs}/officeDocument\" " +
                   $"Target=\"{SecurityElement.Escape(main)}\"/>");
        // The property parts keep the fixed ids rId2 to rId4 whether or not the earlier ones are
        // present, so the ids can have gaps.
        if (package.Has("docProps/core.xml"))
            xml.Append("<Relationship Id=\"rId2\" " +
                       "Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/" +
                       "core-properties\" Target=\"docProps/core.xml\"/>");
        if (package.Has("docProps/app.xml"))
            xml.Append($"<Relationship Id=\"rId3\" Type=\"{RelNs}/extended-properties\" " +
                       "Target=\"docProps/app.xml\"/>");
        if (package.Has("docProps/custom.xml"))
            xml.Append($"<Relationship Id=\"rId4\" Type=\"{RelNs}/custom-properties\" " +
                       "Target=\"docProps/custom.xml\"/>");
        xml.Append("</Relationships>");
        return ZipPackageRepair.Utf8(xml.ToString());
    }

    /// <summary>The list, written from the parts themselves — every kind the program knows.</summary>
    private byte[] ContentTypes(PackageContext package, string main)
    {
        // Takes every planned entry except the list itself and directory entries, whose names end
        // in '/'.
        var parts = package.Plan.Select(e => e.Name)
            .Where(n => n != "[Content_Types].xml" && !n.EndsWith('/')).ToList();
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
        // The defaults cover the parts whose names vary (media, thumbnails, rels) — whichever the
        // package itself holds, so every picture still gets its content type.
        var extensions = parts.Select(n => Path.GetExtension(n).TrimStart('.'))
            .Where(e => e.Length > 0)
            .Append("rels").Append("xml")
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Every extension present gets a Default, plus rels and xml even when absent. An extension
        // not in Defaults, such as "emz", is declared application/octet-stream.
        foreach (string extension in extensions)
            xml.Append($"<Default Extension=\"{SecurityElement.Escape(extension)}\" " +
                       $"ContentType=\"{Defaults.GetValueOrDefault(extension, "application/octet-stream")}\"/>");
        foreach (string name in parts)
        {
            // The main part wins over every other rule, then any name ending in vbaProject.bin,
            // then the first PartTypes pattern that matches. The patterns are tested
            // case-sensitively.
            string? type = string.Equals(name, main, StringComparison.OrdinalIgnoreCase) ? MainType
                : name.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase) ? "application/vnd.ms-office.vbaProject"
                // A known part by its name.
                : PartTypes.FirstOrDefault(p => p.Name.IsMatch(name)).Type;
            // A part that nothing matches gets no Override and falls back to its extension's
            // Default, so an unknown .xml part is declared application/xml.
            if (type is not null)
                xml.Append($"<Override PartName=\"/{SecurityElement.Escape(name)}\" ContentType=\"{type}\"/>");
        }
        xml.Append("</Types>");
        return ZipPackageRepair.Utf8(xml.ToString());
    }

    /// <summary>The list speaks for the main part — the check is for not leaving one that does not.</summary>
    private static bool TypesCover(PackageContext package, string main)
    {
        // A main+xml entry must be there, and the main part must be named, so a list kept from a
        // main part under another name is written again.
        byte[]? bytes = package.Read("[Content_Types].xml");
        // A list that cannot be read counts as not covering, so Fix writes it again.
        if (bytes is null) return false;
        var text = Encoding.UTF8.GetString(bytes);
        // A plain text search: any "main+xml" type, and the main part's name with a leading slash,
        // must both appear somewhere in the list.
        return text.Contains("main+xml", StringComparison.Ordinal)
               && text.Contains("/" + main, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null instead of throwing when the bytes are not well-formed XML.
    /// </summary>
    private static XDocument? Parse(byte[] xml)
    {
        try
        {
            using var stream = new MemoryStream(xml);
            // DTDs are refused and no external resolver is set, so a part cannot pull in outside
            // content while it is read.
            using var reader = XmlReader.Create(stream,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            // Only XmlException is caught. Callers treat null as "not usable" and fall back to a
            // default or skip their step.
            return null;
        }
    }
}
