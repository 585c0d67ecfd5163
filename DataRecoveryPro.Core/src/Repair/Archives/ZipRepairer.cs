using System.Security;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Documents;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// Repairs a ZIP archive (and the whole ZIP container family) whose structures were
/// damaged.
///
/// ZIP is self-describing — every entry carries its own header, and compressed data
/// has a certain end — so the archive records above it can be rebuilt from the
/// entries themselves. Each entry is checked against its CRC, and a clean directory
/// is rebuilt over the entries that hold.
///
/// This covers .ZIP, the Java archives (.JAR, .WAR, .EAR, .AAR), the phone and app
/// packages (.APK, .AAB, .IPA, .XAPK, .APPX, .MSIX, .NUPKG, .WHL, .XPI), .XPS and
/// .OXPS, .3MF, .KMZ, .CBZ, .SKETCH and .FIG.
///
/// EPUB is the same container under a rule: its words mend by XML, its required
/// parts are put back, and it opens again as a document.
/// </summary>
public sealed class ZipRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions =
    [
        "zip", "jar", "war", "ear", "aar",
        "apk", "aab", "ipa", "xapk",
        "epub", "xps", "oxps", "3mf", "kmz",
        "appx", "msix", "nupkg", "whl", "xpi",
        "cbz", "sketch", "fig"
    ];

    public string Name => "ZIP Archive Repair";

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public int Order => 100;

    public bool Applies(RecoverableFile file) => RepairWords.Candidate(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader,
        RecoverableFile file,
        Func<int> nextId,
        CancellationToken cancellation)
    {
        // Only EPUB has a rule; every other extension is rebuilt by its ZIP structure alone.
        var rules = file.Extension == "epub" ? new EpubRules() : null;
        return ZipPackageRepair.Run(reader, file, nextId, cancellation, rules,
            file.Extension == "epub" ? "e-book" : "archive");
    }

    /// <summary>EPUB's requirements on top of the shared package repair.</summary>
    private sealed class EpubRules : PackageRules
    {
        /// <summary>
        /// Element names a mended EPUB part is cut back to, so each ends after a whole paragraph or
        /// item.
        /// </summary>
        private static readonly HashSet<string> Paragraphs =
        [
            "p", "*:p", "div", "*:div", "item", "itemref", "navPoint", "*:navPoint"
        ];

        public override string Note => "E-Book Rebuilt";

        public override bool Fix(PackageContext package)
        {
            // Pages, the package file and the navigation are mended by XML, each
            // kept to its last whole paragraph or item.
            var mended = package.MendXmlParts(
                name => name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".opf", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".ncx", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    ? Paragraphs : null);

            // The mimetype entry must come first and be stored, which is why it is written with
            // first and store.
            if (package.Plan.FirstOrDefault()?.Name != "mimetype")
            {
                package.Put("mimetype", ZipPackageRepair.Utf8("application/epub+zip"),
                    first: true, store: true);
                package.Notes.Add("Its 'mimetype' entry, which an e-book reader looks for first, was lost; it was written again.");
                mended = true;
            }
            if (!package.Has("META-INF/container.xml"))
            {
                // The first package file in plan order is the one pointed at when several are
                // present.
                var opf = package.Plan.Select(e => e.Name)
                    .FirstOrDefault(n => n.EndsWith(".opf", StringComparison.OrdinalIgnoreCase));
                if (opf is not null)
                {
                    package.Put("META-INF/container.xml", ZipPackageRepair.Utf8(
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\""
                        + SecurityElement.Escape(opf)
                        + "\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>"));
                    package.Notes.Add($"Its 'META-INF/container.xml', which tells a reader where the book starts, was lost; it was written again, pointing at '{opf}'.");
                    mended = true;
                }
                else
                {
                    // Without the package file there is nothing to point at.
                    package.Partial = true;
                    package.Notes.Add("Its package file (.opf), which lists the book's pages, is lost; the pages are kept, but a reader may not open it as a book.");
                }
            }
            return mended;
        }
    }
}
