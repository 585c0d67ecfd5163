/*
 * Rebuilds damaged OpenDocument packages and supplies a small PNG image built at run time.
 * OpenDocumentRepairer maps each ODF extension to its media type and hands the file to
 * ZipPackageRepair.Run, passing a Rules object that holds that media type. Rules.Fix runs against
 * the PackageContext in a fixed order. It mends the XML parts and flags a missing content.xml. It
 * then makes sure a stored 'mimetype' entry comes first, and finally rewrites the manifest from
 * the planned parts when needed. The manifest builder reads the same 'mimetype' entry, so its root
 * media type matches what Fix kept or wrote.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Archives;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Documents
{
    /// <summary>
    /// The image is built once, when the type is first used, and the same array is returned on
    /// every read.
    /// </summary>
    internal static class Placeholder
    {
        // A one-pixel transparent PNG, with every chunk checksummed.
        public static byte[] Png { get; } = MakePng();

        private static byte[] MakePng()
        {
            using var png = new MemoryStream();
            // Writes one PNG chunk: a 4-byte big-endian length, the type and data, then a CRC-32
            // over the type and data only, as PNG requires.
            void Chunk(string type, byte[] data)
            {
                Span<byte> length = stackalloc byte[4];
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
                png.Write(length);
                byte[] framed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
                png.Write(framed);
                // Reuses the length buffer to hold the checksum.
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, Crc32.Compute(framed));
                png.Write(length);
            }
            // The fixed PNG file signature.
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            // Header for a 1×1 image with 8 bits per sample, colour type 6 (RGBA), and default
            // compression, filter and interlace.
            Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0]);
            using var image = new MemoryStream();
            // leaveOpen is true so that 'image' is still readable afterwards. Disposing the zlib
            // stream at the end of this block flushes the compressed data before ToArray. The
            // single row is filter byte 0 followed by one pixel whose alpha is 0.
            using (var zlib = new System.IO.Compression.ZLibStream(image, System.IO.Compression.CompressionLevel.Optimal, true))
                zlib.Write([0, 255, 255, 255, 0]);
            Chunk("IDAT", image.ToArray());
            Chunk("IEND", []);
            return png.ToArray();
        }
    }

    /// <summary>
    /// ODF (odt/ods/odp/odg/…): a ZIP with <c>mimetype</c> stored first and a
    /// <c>META-INF/manifest.xml</c> that names every part.
    /// </summary>
    public sealed class OpenDocumentRepairer : IFileRepairer
    {
        /// <summary>
        /// Keys are lowercase extensions with no dot. The default comparer is case-sensitive, so
        /// Repair's lookup needs file.Extension to match a key exactly, e.g. "odt".
        /// </summary>
        internal static readonly Dictionary<string, string> MediaTypes = new()
        {
            ["odt"] = "application/vnd.oasis.opendocument.text",
            ["ott"] = "application/vnd.oasis.opendocument.text-template",
            ["ods"] = "application/vnd.oasis.opendocument.spreadsheet",
            ["ots"] = "application/vnd.oasis.opendocument.spreadsheet-template",
            ["odp"] = "application/vnd.oasis.opendocument.presentation",
            ["otp"] = "application/vnd.oasis.opendocument.presentation-template",
            ["odg"] = "application/vnd.oasis.opendocument.graphics",
            ["otg"] = "application/vnd.oasis.opendocument.graphics-template",
            ["odf"] = "application/vnd.oasis.opendocument.formula",
            ["odc"] = "application/vnd.oasis.opendocument.chart",
            ["odm"] = "application/vnd.oasis.opendocument.text-master",
        };

        /// <summary>
        /// The same keys as a set, exposed through IFileRepairer.Extensions and used by Applies.
        /// </summary>
        private static readonly HashSet<string> Extensions = new(MediaTypes.Keys);

        public string Name => "OpenDocument Repair";
        IReadOnlySet<string> IFileRepairer.Extensions => Extensions;
        public int Order => 50;

        public bool Applies(RecoverableFile file) => RepairWords.Candidate(file, Extensions);

        /// <summary>
        /// The media type for the extension goes into Rules and serves as the fallback wherever a
        /// usable 'mimetype' entry cannot be read.
        /// </summary>
        public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation) =>
            ZipPackageRepair.Run(reader, file, nextId, cancellation, new Rules(MediaTypes[file.Extension]), "OpenDocument file");

        private sealed class Rules(string mediaType) : PackageRules
        {
            public override string Note => "Document Rebuilt";

            public override bool Fix(PackageContext package)
            {
                // The selector maps each part name to a set of element names or to null.
                // content.xml gets ContentGrain, other .xml parts get the empty set Any, and the
                // manifest gets null like any non-XML part.
                bool changed = package.MendXmlParts(name => name switch
                {
                    "content.xml" => ContentGrain,
                    "META-INF/manifest.xml" => null,
                    _ when name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) => Any,
                    _ => null,
                });
                if (!package.Has("content.xml"))
                {
                    package.Partial = true;
                    package.Notes.Add("Its content part ('content.xml'), which holds the text itself, is lost; the styles, pictures and settings that survive are kept.");
                }

                // The entry counts as in place only if it is first in the plan and stored
                // uncompressed. For an entry still taken from the source (Content null), that
                // means ZIP method 0; for new content, it means the Store flag.
                bool first = package.Plan.FirstOrDefault() is { Name: "mimetype" } m &&
                    (m.Content is null ? m.Source?.Method == 0 : m.Store);
                if (!first)
                {
                    var read = package.Read("mimetype");
                    // A recovered value is kept if it is 1 to 255 bytes long and starts with
                    // "application/". Otherwise the extension's media type is written.
                    byte[] type = read is { Length: > 0 and < 256 } && System.Text.Encoding.ASCII.GetString(read).StartsWith("application/", StringComparison.Ordinal)
                        ? read : System.Text.Encoding.ASCII.GetBytes(mediaType);
                    package.Put("mimetype", type, store: true, first: true);
                    package.Notes.Add("Its 'mimetype' entry, which has to come first for the file to be recognised, was lost or out of place; it was written again.");
                    changed = true;
                }

                // The manifest is rewritten when it is absent from the package, or when the scan
                // lists it in state Unchecked or Verified.
                bool queuedFresh = package.Scan.Entries.Any(e => e.Name == "META-INF/manifest.xml" && e.State is ZipEntryState.Unchecked or ZipEntryState.Verified);
                if (!package.Has("META-INF/manifest.xml") || queuedFresh)
                {
                    package.Put("META-INF/manifest.xml", Manifest(package), store: false, first: false);
                    package.Notes.Add("Its manifest ('META-INF/manifest.xml'), which lists the parts, was lost; it was written again from the parts that are there.");
                    changed = true;
                }
                return changed;
            }

            private byte[] Manifest(PackageContext package)
            {
                var read = package.Read("mimetype");
                // The value is trimmed, so a trailing newline in the entry does not end up in the
                // attribute. No "application/" check is made here.
                string media = read is { Length: > 0 and < 256 } ? System.Text.Encoding.ASCII.GetString(read).Trim() : mediaType;
                var xml = new System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">\n");
                xml.Append($" <manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"{System.Security.SecurityElement.Escape(media)}\"/>\n");
                // One file-entry is written per planned part, in plan order. Names and the media
                // type are XML-escaped because they come from the damaged file.
                foreach (string name in package.Plan.Select(e => e.Name))
                {
                    // Directory entries (trailing '/'), the 'mimetype' entry and the manifest
                    // itself are not listed.
                    if (name == "mimetype" || name == "META-INF/manifest.xml" || name.EndsWith('/')) continue;
                    xml.Append($" <manifest:file-entry manifest:full-path=\"{System.Security.SecurityElement.Escape(name)}\" manifest:media-type=\"{TypeOf(name)}\"/>\n");
                }
                xml.Append("</manifest:manifest>\n");
                return ZipPackageRepair.Utf8(xml.ToString());
            }

            /// <summary>
            /// Matching ignores case, e.g. "Pictures/A.PNG" gives "image/png". Unknown extensions,
            /// and names without one, give an empty media type.
            /// </summary>
            private static string TypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".xml" => "text/xml",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".svg" => "image/svg+xml",
                ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff",
                ".wmf" => "image/x-wmf",
                ".emf" => "image/x-emf",
                ".rdf" => "application/rdf+xml",
                _ => "",
            };

            /// <summary>
            /// Element names used when mending content.xml: paragraphs, headings, lists, sections,
            /// table rows and tables, drawing pages and frames, and annotations.
            /// </summary>
            private static readonly HashSet<string> ContentGrain = ["text:p", "text:h", "text:list", "text:section", "table:table-row", "table:table", "draw:page", "draw:frame", "office:annotation"];
            private static readonly HashSet<string> Any = [];
        }
    }
}
