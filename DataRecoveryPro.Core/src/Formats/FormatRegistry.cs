using System.Collections.ObjectModel;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Organizing;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Formats;

/// <summary>
/// The app's own data on the formats it recovers: how each one is identified, whether its structure can be
/// checked and repaired, and what to call it and how to show it.
/// <para>
/// It is derived rather than maintained. <see cref="SignatureCatalog"/> knows the signatures,
/// <see cref="FileVerifier"/> the structure, the repairers the damaged ones; the lists below say which
/// formats each viewer can open. What only this class holds is a <c>Names</c> entry for the formats whose
/// name is not their extension.
/// </para>
/// <para>
/// A type with no name of its own gets the plainest, shortest description of the signatures carrying its
/// extension, else one made from its viewer or category.
/// </para>
/// </summary>
public static class FormatRegistry
{
    // The extensions each viewer claims. An extension listed under more than one viewer goes to the first
    // viewer that claims it.
    private static readonly string[] DecodableImages = ["jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "dib",
        "tif", "tiff", "ico", "webp", "heic", "heif", "avif", "jxr", "wdp", "jxl"];
    // Images whose decoding needs a codec of its own; every other listed image is codec-free.
    private static readonly HashSet<string> ImageCodecs     = new() { "heic", "heif", "avif", "jxl", "webp" };
    // Camera RAW and Photoshop files.
    private static readonly string[] CameraRaw              = ["cr2", "cr3", "crw", "nef", "nrw", "arw", "srf", "sr2",
        "dng", "raf", "orf", "rw2", "pef", "srw", "x3f", "3fr", "iiq", "kdc", "mrw", "erf", "psd", "psb"];
    /// <summary>
    /// Office's macro-template variants such as "dotm" are listed under ZIP instead, so they get an
    /// entry listing rather than a document preview.
    /// </summary>
    private static readonly string[] Office                 = ["docx", "docm", "dotx", "xlsx", "xlsm",
        "pptx", "pptm", "ppsx", "odt", "ods", "odp"];
    private static readonly string[] LegacyOffice           = ["doc", "dot", "xls", "ppt", "pps", "pot"];
    private static readonly string[] Access                 = ["mdb", "accdb"];
    private static readonly string[] IWork                  = ["pages", "numbers", "key"];
    private static readonly string[] Email                  = ["eml", "emlx"];
    private static readonly string[] Mailbox                = ["mbox", "mbx"];
    private static readonly string[] Csv                    = ["csv", "tsv"];
    private static readonly string[] Sqlite                 = ["sqlite", "sqlite3", "sqlitedb", "db", "db3", "s3db", "sl3"];
    private static readonly string[] Rar                    = ["rar", "cbr"];
    private static readonly string[] SevenZip               = ["7z", "cb7"];
    private static readonly string[] OutlookStore           = ["pst", "ost"];
    private static readonly string[] MoreText               = ["rtf"];
    // ZIP containers, previewed by listing their entries.
    private static readonly string[] Zip = ["zip", "jar", "war", "ear", "aar", "apk", "aab",
        "xapk", "ipa", "epub", "xps", "oxps", "3mf", "kmz", "appx", "msix", "nupkg", "whl", "xpi", "cbz", "vsix", "sketch",
        "dotm", "xltx", "xltm", "xlam", "ppsm", "potx", "potm", "vsdx", "vsdm", "vstx", "vssx",
        "odg", "odf", "odc", "odm", "ott", "ots", "otp", "otg"];
    // Media: extension, MIME type, and whether playing it needs a codec.
    private static readonly (string ext, string media, bool codec)[] Media =
    [
        // Video.
        ("mp4", "video/mp4", false), ("m4v", "video/mp4", false), ("lrv", "video/mp4", false),
        ("insv", "video/mp4", true),
        ("mov", "video/quicktime", false),
        ("wmv", "video/x-ms-wmv", false), ("asf", "video/x-ms-wmv", false),
        ("3gp", "video/3gpp", false), ("3g2", "video/3gpp2", false), ("avi", "video/x-msvideo", true), ("mkv", "video/x-matroska", true),
        ("webm", "video/webm", true), ("mpg", "video/mpeg", true), ("mpeg", "video/mpeg", true),
        ("m2v", "video/mpeg", true), ("vob", "video/mpeg", true), ("mts", "video/mp2t", true),
        ("m2ts", "video/mp2t", true), ("ts", "video/mp2t", true), ("flv", "video/x-flv", true), ("f4v", "video/x-flv", true),
        ("ogv", "video/ogg", true), ("mod", "video/mpeg", true), ("tod", "video/mp2t", true),
        ("m2t", "video/mp2t", true), ("dav", "video/x-dhav", true), ("264", "video/h264", true), ("h264", "video/h264", true),
        ("265", "video/h265", true), ("h265", "video/h265", true), ("hevc", "video/h265", true),
        ("mxf", "application/mxf", true), ("rm", "application/vnd.rn-realmedia", true), ("rmvb", "application/vnd.rn-realmedia-vbr", true),
        // Audio.
        ("mp3", "audio/mpeg", false), ("wav", "audio/wav", false), ("wma", "audio/x-ms-wma", false),
        ("m4a", "audio/mp4", false), ("m4b", "audio/mp4", false), ("m4r", "audio/mp4", false), ("aac", "audio/aac", false), ("flac", "audio/flac", true),
        ("ogg", "audio/ogg", true), ("oga", "audio/ogg", true), ("opus", "audio/ogg", true),
        ("aif", "audio/aiff", true), ("aiff", "audio/aiff", true), ("amr", "audio/amr", true)
    ];
    // Known formats that no viewer claims.
    private static readonly string[] CategorisedOnly        = ["lz", "lzma", "arj", "z", "img", "dmg",
        "olm", "nsf", "edb", "ldf", "bak", "xlsb", "wps", "pub", "braw", "ac3", "dts", "ra", "tga", "pcx"];
    /// <summary>
    /// Entries here override any derived description, so they hold only types whose extension or
    /// signature text would read poorly.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["doc"]   = "Word Document",         ["docx"] = "Word Document",         ["docm"] = "Word Document",
        ["dot"]   = "Word Document",         ["dotx"] = "Word Document",
        ["xls"]   = "Excel Workbook",        ["xlsx"] = "Excel Workbook",        ["xlsm"] = "Excel Workbook",
        ["ppt"]   = "PowerPoint Presentation", ["pptx"] = "PowerPoint Presentation", ["pptm"] = "PowerPoint Presentation",
        ["pps"]   = "PowerPoint Presentation", ["ppsx"] = "PowerPoint Presentation", ["pot"] = "PowerPoint Presentation",
        ["odt"]   = "OpenDocument Text",     ["ods"]  = "OpenDocument Spreadsheet", ["odp"] = "OpenDocument Presentation",

        ["msg"]   = "Outlook Message",
        ["ost"]   = "Outlook Offline Mail Store",
        ["olm"]   = "Outlook For Mac Archive",
        ["nsf"]   = "Lotus Notes Database",
        ["edb"]   = "Exchange Or ESE Database",
        ["mdf"]   = "SQL Server Database (Or CD Image)",
        ["ndf"]   = "SQL Server Secondary Database",
        ["ldf"]   = "SQL Server Transaction Log",
        ["bak"]   = "Backup File",
        ["img"]   = "Raw Disk Image",
        ["dmg"]   = "Apple Disk Image",
        ["csv"]   = "Comma-Separated Values",
        ["tsv"]   = "Tab-Separated Values",
        ["264"]   = "H.264 Video Stream",
        ["265"]   = "H.265 Video Stream (HEVC)",
        ["hevc"]  = "H.265 Video Stream (HEVC)"
    };
    /// <summary>
    /// Lazy so the table is built on first use, after the catalogs it reads from are ready, and so
    /// concurrent first callers share one build under the default thread-safe mode.
    /// </summary>
    private static readonly Lazy<Dictionary<string, FormatInfo>> _byExtension = new(Build);

    /// <summary>Every recordable type, sorted, for the settings panel to group and filter.</summary>
    public static IReadOnlyList<FormatInfo> All => _all.Value;

    /// <summary>What the app knows about a type, by its extension with or without the dot; <c>null</c> if it
    /// carries nothing.</summary>
    public static FormatInfo? Of(string extension)
    {
        // Null throws; empty or dot-only input returns null instead.
        ArgumentNullException.ThrowIfNull(extension);
        var e = extension.TrimStart('.');
        // A bare "." or "" trims to empty and returns null without a lookup; only leading dots are
        // removed, so "..jpg" still finds "jpg" while "jpg." does not.
        return e.Length > 0 && _byExtension.Value.TryGetValue(e, out var format) ? format : null;
    }

    /// <summary>What kind of preview an extension gets.</summary>
    public static PreviewSupport PreviewOf(string extension) => Of(extension)?.Preview ?? PreviewSupport.HexOnly;
    /// <summary>Which viewer opens an extension; <see cref="PreviewViewer.None"/> for a type none of them claims.</summary>
    internal static PreviewViewer ViewerOf(string extension) => Of(extension)?.Viewer ?? PreviewViewer.None;
    /// <summary>The MIME type a preview is served as; the generic binary type for a type with no media of its
    /// own.</summary>
    public static string MediaTypeOf(string extension) => Of(extension)?.MediaType ?? "application/octet-stream";

    /// <summary>Whether a preview of an extension is the decoded bytes as found rather than a rendering of them.</summary>
    internal static bool IsTextKind(string extension)
    {
        // Both lookups take the extension as given, dot included; MoreText ignores case, while
        // TextKinds compares however its own set does.
        return ContentIdentifier.TextKinds.Contains(extension) || MoreText.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, PreviewViewer> BuildViewerClaims()
    {
        var viewers = new Dictionary<string, PreviewViewer>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first claim and silently ignores later ones, so the order of the Claim
        // calls below decides ownership of shared extensions.
        void Claim(PreviewViewer viewer, IEnumerable<string> extensions)
        { foreach (var e in extensions) viewers.TryAdd(e, viewer); }
        // The first viewer to claim an extension keeps it.
        Claim(PreviewViewer.Image, DecodableImages);
        // PSD and PSB sit under CameraRaw, so they preview as images and are described as "PSD
        // Image" when nothing else names them.
        Claim(PreviewViewer.CameraRaw, CameraRaw);
        Claim(PreviewViewer.Pdf, ["pdf"]);
        Claim(PreviewViewer.Office, Office);
        Claim(PreviewViewer.LegacyOffice, LegacyOffice);
        Claim(PreviewViewer.OutlookMessage, ["msg"]);
        Claim(PreviewViewer.Access, Access);
        Claim(PreviewViewer.IWork, IWork);
        Claim(PreviewViewer.Email, Email);
        Claim(PreviewViewer.Mailbox, Mailbox);
        Claim(PreviewViewer.Csv, Csv);
        Claim(PreviewViewer.Sqlite, Sqlite);
        Claim(PreviewViewer.Rar, Rar);
        Claim(PreviewViewer.SevenZip, SevenZip);
        Claim(PreviewViewer.OutlookStore, OutlookStore);
        Claim(PreviewViewer.Media, Media.Select(m => m.ext));
        // Text is claimed this late so that an extension also listed as an image, document or
        // media type keeps that richer viewer; ZIP comes last, so a container such as "docx" stays
        // with Office.
        Claim(PreviewViewer.Text, [.. ContentIdentifier.TextKinds, .. MoreText]);
        Claim(PreviewViewer.Zip, Zip);
        return viewers;
    }
    private static Dictionary<string, FormatInfo> Build()
    {
        var viewers    = BuildViewerClaims();
        var media      = Media.ToDictionary(m => m.ext, m => m, StringComparer.OrdinalIgnoreCase);
        // Several signatures may share one extension; all are kept so DescriptionOf can pick among
        // them.
        var carved     = SignatureCatalog.All.GroupBy(s => s.Extension, StringComparer.OrdinalIgnoreCase)
                                             .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var disk       = new HashSet<string>(ImageOpener.UsualExtensions, StringComparer.OrdinalIgnoreCase);
        var namedByContent = new HashSet<string>(SignatureCatalog.NamedFromContent, StringComparer.OrdinalIgnoreCase);
        var repairable = new HashSet<string>(FileRepairers.All.SelectMany(r => r.Extensions)
                                                              .Concat(MediaRepairer.Extensions), StringComparer.OrdinalIgnoreCase);
        // The table covers every extension any part of the app recognises, not just those with a
        // viewer; a type with none still gets HexOnly preview.
        var known      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        known.UnionWith(carved.Keys);
        known.UnionWith(namedByContent);
        // These sources add extensions without a carving signature, so FoundByContent is
        // recomputed per type instead of assumed.
        known.UnionWith(FileVerifier.CoveredExtensions);
        known.UnionWith(ContentIdentifier.KnownExtensions);
        known.UnionWith(viewers.Keys);
        known.UnionWith(repairable);
        known.UnionWith(CategorisedOnly);
        known.UnionWith(ImageOpener.UsualExtensions);
        // An empty extension from any source would make a record no lookup can reach, since Of
        // rejects empty input.
        known.RemoveWhere(e => e.Length == 0);

        var table = new Dictionary<string, FormatInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in known)
        {
            // Keys in every source set compare without case, so the first spelling seen wins in
            // the set; lowering here makes the stored Extension uniform, and a "JPG" and a "jpg"
            // from different sources collapse to one entry.
            var normalised = ext.ToLowerInvariant();
            var viewer     = viewers.GetValueOrDefault(normalised, PreviewViewer.None);
            var category   = RecoverableFile.CategoryOf(normalised);
            // For a non-media type m stays the default tuple, so its codec and media fields are
            // only read when the viewer is Media.
            media.TryGetValue(normalised, out var m);
            table[normalised] = new FormatInfo
            {
                Extension    = normalised,
                Description  = DescriptionOf(normalised, viewer, category, carved),
                Category     = category,
                FoundByContent = carved.ContainsKey(normalised) || namedByContent.Contains(normalised)
                                 || FileVerifier.SignatureFor(normalised) is not null,
                StructureChecked = FileVerifier.Covers(normalised),
                Repairable       = repairable.Contains(normalised),
                Preview          = SupportOf(viewer),
                OpensAsDiskImage = disk.Contains(normalised),
                Viewer           = viewer,
                NeedsCodec       = viewer == PreviewViewer.Media ? m.codec : viewer == PreviewViewer.Image && ImageCodecs.Contains(normalised),
                MediaType        = viewer == PreviewViewer.Media ? m.media : null,
                ConvertedToPlay  = viewer == PreviewViewer.Media && PreviewConverter.WindowsCannotPlay(normalised)
            };
        }
        return table;
    }
    /// <summary>
    /// IWork files preview as images; viewers not matched, including None, fall back to hex.
    /// </summary>
    internal static PreviewSupport SupportOf(PreviewViewer viewer) => viewer switch
    {
        PreviewViewer.Image or PreviewViewer.CameraRaw or PreviewViewer.IWork => PreviewSupport.Image,
        PreviewViewer.Pdf                                                     => PreviewSupport.Pdf,
        PreviewViewer.Office or PreviewViewer.LegacyOffice or PreviewViewer.OutlookMessage
            or PreviewViewer.Access or PreviewViewer.Email or PreviewViewer.Csv => PreviewSupport.Document,
        PreviewViewer.Text                                                    => PreviewSupport.Text,
        PreviewViewer.Media                                                   => PreviewSupport.Media,
        PreviewViewer.Mailbox or PreviewViewer.Sqlite or PreviewViewer.Rar or PreviewViewer.SevenZip
            or PreviewViewer.OutlookStore or PreviewViewer.Zip                => PreviewSupport.Listing,
        _                                                                     => PreviewSupport.HexOnly
    };
    // What a file of this kind is called: a name of the app's own; else the description of a signature that
    // claims the extension, preferring one without a parenthesis and then the shortest; else what the content
    // identifier or the verifier calls it; else a name made from its viewer or category.
    private static string DescriptionOf(string ext, PreviewViewer viewer, FileCategory category,
        Dictionary<string, List<FileSignature>> carved)
    {
        // An app name always beats signature text; "mdf" keeps its own name even though a
        // signature may describe it differently.
        if (Names.TryGetValue(ext, out var name))                   return name;
        // False sorts before true, so descriptions without a parenthesis come first, then the
        // shortest. With "JPEG (EXIF)" and "JPEG Image", "JPEG Image" wins; among two plain ones
        // of 10 and 12 characters the 10 wins. Ties keep catalog order, since OrderBy is stable.
        if (carved.TryGetValue(ext, out var signatures))            return signatures.OrderBy(s => s.Description.Contains('(')).ThenBy(s => s.Description.Length)
                                                                                      .First().Description;
        if (ContentIdentifier.MarkDescription(ext) is { } mark)     return mark;
        if (FileVerifier.SignatureFor(ext) is { } signature)        return signature.Description;
        var upper = ext.ToUpperInvariant();
        // Image and CameraRaw are tested before category, so a RAW file reads "NEF Image" even if
        // its category is something else; an unlisted type with no viewer and no media category
        // falls to "XYZ File".
        return viewer is PreviewViewer.Image or PreviewViewer.CameraRaw ? $"{upper} Image" :
               viewer == PreviewViewer.Text      ? $"{upper} Text File"    :
               category == FileCategory.Video    ? $"{upper} Video"        :
               category == FileCategory.Audio    ? $"{upper} Audio"        : $"{upper} File";
    }
    // Built once: the table is stable for the life of the process.
    private static readonly Lazy<IReadOnlyList<FormatInfo>> _all = new(() =>
    {
        var all = new List<FormatInfo>();
        // Ordinal order on the lower-cased extensions, so digits sort before letters: "264" and
        // "3gp" come before "7z" and "aac".
        all.AddRange(_byExtension.Value.Values.OrderBy(f => f.Extension, StringComparer.Ordinal));
        return new ReadOnlyCollection<FormatInfo>(all);
    });
}
