/*
 * Rebuilds a damaged PDF or .ai file by copying its bytes up to the scan's cut point and appending
 * what is new, then a fresh cross-reference table and trailer. Repair checks the header and
 * whether the existing table already holds, runs the object scan, and hands both to a Rebuild,
 * whose Plan must run before Write. Plan gathers the live objects, unpacks object streams, closes
 * a stream the file was cut inside, reads the trailers for root, info, ID and encryption, and
 * keeps or rebuilds the page tree, queuing every new or rewritten object. Write lays those objects
 * after the copied bytes and indexes them with a classic table, or with a cross-reference stream
 * when some objects sit inside object streams or an offset needs more than ten digits. Reasons,
 * Note and Whole read the flags and counts both steps leave behind.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Repair.Archives;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Rebuilds a PDF whose cross-reference table is gone or no longer matches the file. Its objects
/// are still there, one per definition <c>N G obj ... endobj</c>; a new table is written from them.
/// <para>
/// Objects packed inside compressed <c>/Type /ObjStm</c> streams are read as well; where such a
/// stream cannot be read, the places an old cross-reference stream gave its objects are kept.
/// </para>
/// <para>
/// A stream the file was cut inside is closed: by its declared length when that still fits, else,
/// for a Flate stream, after the deflate data that still inflates, or by storing what inflated.
/// </para>
/// <para>
/// Where the page tree no longer reaches the pages, a new one is written, and a catalog where that
/// was lost. <c>/Encrypt</c> and <c>/ID</c> are written back from the trailers they were found in.
/// </para>
/// </summary>
public sealed class PdfRepairer : IFileRepairer
{
    // Illustrator files are saved as PDF and take the same repair.
    public string Name => "PDF Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Kinds;
    private static readonly HashSet<string> Kinds = new() { "pdf", "ai" };

    // What a page inherits from its ancestors in the page tree.
    private static readonly string[] Inherited = { "Resources", "MediaBox", "CropBox", "Rotate" };

    // The most bytes of a dictionary or value that are read back to be rewritten, and how much of
    // a classic table is built up before it is written out.
    private const int MaxRewrite = 1 << 20;

    // The most inflated bytes of a cut-off stream that are stored again as its data.
    private const int MaxStored = 1 << 24;

    /// <summary>
    /// Which files qualify is left to RepairWords.Candidate, given both extensions.
    /// </summary>
    public bool Applies(RecoverableFile file) => RepairWords.Candidate(file, Kinds);

    /// <summary>
    /// Returns either nothing, meaning the file is left as found, or exactly one repaired file from
    /// RepairedFileBuilder.
    /// </summary>
    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var source = new SourceBytes(reader, file);
        if (source.Length < 16) return Array.Empty<RecoverableFile>();

        // The header may follow some leading bytes, but only within the first 1024, or the whole
        // file when shorter; its offset is where the object scan begins.
        var header = source.Find(0, "%PDF-"u8, Math.Min(source.Length, 1024));
        if (header < 0) return Array.Empty<RecoverableFile>();

        // A PDF that needs no repair is left as it is.
        if (PdfXrefCheck.IsWhole(source, cancellation)) return Array.Empty<RecoverableFile>();

        // Without a single object there is nothing to index.
        var scan = PdfObjectScan.Run(source, header, cancellation);
        if (scan.Objects.Count == 0) return Array.Empty<RecoverableFile>();

        var rebuild = new Rebuild(source, scan, cancellation);
        // Plan fails when no page tree can be kept or built, or when the tree reaches no pages and
        // does not lie in an unreadable object stream.
        if (!rebuild.Plan()) return Array.Empty<RecoverableFile>();

        var output = new RepairedFileBuilder(reader, file);
        // Write reports false when the builder goes over budget, and also when the table or the
        // cut stream's dictionary cannot be laid out; either way no file is returned.
        if (!rebuild.Write(output))
        {
            AuditLog.Warning("repair", $"'{file.Name}': the rebuilt PDF would need more new bytes than a repair may write; left as found.");
            return Array.Empty<RecoverableFile>();
        }

        var reasons = rebuild.Reasons();
        reasons.Add(RepairWords.FoundAt(file));
        AuditLog.Info("repair",
            $"'{file.Name}': PDF rebuilt — {rebuild.Live.Count:N0} objects, {rebuild.PageCount:N0} of {rebuild.ExpectedPages:N0} pages.");

        // Excellent only when Whole finds nothing lost: every expected page, all content, the cut
        // stream whole, each object stream read and the encryption entries kept.
        return new[]
        {
            output.Build(nextId, rebuild.Note,
                rebuild.Whole ? RecoveryConfidence.Excellent : RecoveryConfidence.Partial, reasons,
                null)
        };
    }

    /// <summary>
    /// Holds all state of one rebuild. Plan fills _live, _written and the trailer fragments, Write
    /// emits them, and Reasons, Note, Whole and the counts are meant to be read after both.
    /// </summary>
    private sealed class Rebuild(SourceBytes source, PdfObjectScan scan, CancellationToken cancellation)
    {
        // The objects the rebuilt file names, by number.
        private readonly Dictionary<int, PdfObject> _live = new();
        /// <summary>
        /// Read by Repair for the object count it logs.
        /// </summary>
        public IReadOnlyDictionary<int, PdfObject> Live => _live;

        // The object streams that could not be read here.
        private readonly HashSet<int> _undecoded = new();
        /// <summary>
        /// Objects to append after the copied bytes, each complete from 'N G obj' to 'endobj'.
        /// Write indexes each where it lands, so a number queued twice is indexed at its later
        /// copy, and a queued number takes over from a packed copy.
        /// </summary>
        private readonly List<(int Object, int Generation, byte[] Bytes)> _written = new();
        /// <summary>
        /// Classic trailer dictionaries and cross-reference stream dictionaries alike, each with
        /// the bytes its values are read from.
        /// </summary>
        private readonly List<(PdfDict Dict, SourceBytes Source)> _trailers = new();
        /// <summary>
        /// _next is the first number free for new objects, set by Harvest; _highest is the highest
        /// number referenced from inside unpacked object streams.
        /// </summary>
        private int _next;
        private int _highest;

        private PdfObject? _root;
        private bool _encrypted;
        /// <summary>
        /// Trailer fragments kept ready to paste: _rootText is a bare 'N G R', the others are empty
        /// or begin with a space and their key, so Write can concatenate them.
        /// </summary>
        private string _rootText = "", _info = "", _id = "", _encrypt = "";
        /// <summary>
        /// Set when the file is encrypted but its encryption dictionary or its /ID array could not
        /// be carried over.
        /// </summary>
        private bool _encryptLost, _idLost;

        /// <summary>
        /// The stream the file was cut inside, once closed: _closedCopy bytes of its data are
        /// copied from the source and _closedTail is appended; _closedWhole says no data was lost,
        /// _closedDecoded how many bytes decode, for the report.
        /// </summary>
        private PdfObjectScan.OpenStream? _closed;
        private long _closedCopy;
        private byte[] _closedTail = Array.Empty<byte>();
        private bool _closedWhole;
        private long _closedDecoded;

        private List<int> _pages = new();
        public int PageCount => _pages.Count;

        /// <summary>
        /// _treeUnknown means the catalog or its page tree is an unreadable packed object, so pages
        /// could not be counted.
        /// </summary>
        private bool _treeRebuilt, _catalogWritten, _catalogMended, _treeOrderGuessed, _treeUnknown;
        private int _danglingKids, _lostContent, _parentsKept;
        /// <summary>
        /// The top tree's /Count, or 0 when it is absent or out of range.
        /// </summary>
        private long _declared;

        // The count the page tree declares, or the pages found plus the kids that lead nowhere,
        // whichever is more.
        public long ExpectedPages =>
            Math.Max(_pages.Count, Math.Max(_declared, _pages.Count + _danglingKids));
        public bool Whole => PageCount >= ExpectedPages && _lostContent == 0
            && (_closed is null || _closedWhole) && _undecoded.Count == 0
            && !_encryptLost && !_idLost;
        /// <summary>
        /// The first that applies names the repair: a new page tree, then a new catalog, then a cut
        /// end, else just a new table.
        /// </summary>
        public string Note => _treeRebuilt ? "Page Tree Rebuilt" : _catalogWritten ? "Catalog Rebuilt" : CutShort ? "Cut-Off End Rebuilt" : "Cross-Reference Table Rebuilt";
        /// <summary>
        /// Cut short when a stream was open at the end, a half-written tail was dropped, or no
        /// %%EOF follows the cut point.
        /// </summary>
        private bool CutShort => scan.Open is not null || scan.DroppedTail || source.Find(scan.CutAt, "%%EOF"u8, long.MaxValue) < 0;

        /// <summary>
        /// Order matters: encryption is decided first because encrypted object streams are not
        /// decoded; packed objects enter _live before the cut stream is added and before Harvest
        /// looks for the catalog and the highest number; Tree needs _root and _next; content is
        /// checked once the page list is final.
        /// </summary>
        public bool Plan()
        {
            // Cross-reference streams are never carried over, as a new table replaces them; where
            // scanned objects share a number, the later one in the scan's list wins.
            foreach (var o in scan.Objects)
                if (o.Type != "XRef") _live[o.Number] = o;

            // Any trailer or cross-reference stream naming /Encrypt, or any object that looks like
            // an encryption dictionary, marks the file encrypted.
            _encrypted = scan.Trailers.Any(t => t.Has("Encrypt"))
                      || scan.Objects.Any(o => o.Dict is { } d && (o.Type == "XRef" && d.Has("Encrypt") || PdfObjectScan.IsEncryption(d)));

            OpenObjectStreams();
            CloseOpenStream();
            Harvest();

            if (!Tree()) return false;

            _lostContent = _pages.Count(n => _live.TryGetValue(n, out var o) && o.Dict is { } d && !ContentThere(d["Contents"]));
            StandInForLostContent();
            return _pages.Count > 0 || _treeUnknown;
        }

        // Every content stream a page names that is not there gets an empty stream in its place.
        private void StandInForLostContent()
        {
            var standIns = new HashSet<int>();
            foreach (var number in _pages)
            {
                // Contents may be one reference or an array; non-reference items in an array are
                // ignored.
                if (!_live.TryGetValue(number, out var page) || page.Dict?["Contents"] is not { } contents) continue;
                var refs = contents switch
                {
                    PdfRef single => new List<PdfRef> { single },
                    PdfArray array => array.Items.OfType<PdfRef>().ToList(),
                    _ => new List<PdfRef>()
                };
                foreach (var lost in refs.Where(r => !_live.ContainsKey(r.Number)
                                                     && r.Number is > 0 and < 8_388_608
                                                     && r.Generation is >= 0 and <= 65_535))
                    if (standIns.Add(lost.Number))
                        _written.Add((lost.Number, lost.Generation,
                            Ascii($"{lost.Number} {lost.Generation} obj\n<< /Length 0 >>\nstream\n\nendstream\nendobj\n")));
            }
        }

        /// <summary>
        /// Unpacks each object stream into PdfObject entries and merges them into _live; streams
        /// that yield nothing are recorded in _undecoded.
        /// </summary>
        private void OpenObjectStreams()
        {
            var inside = new List<PdfObject>();
            foreach (var stream in _live.Values.Where(o => o != null && o.Type == "ObjStm" && o.IsStream).ToList())
            {
                cancellation.ThrowIfCancellationRequested();
                var dict = stream.Dict;
                var count = dict.Integer("N") ?? -1;
                var first = dict.Integer("First") ?? -1;
                // Decoded only when /N is between 1 and 999,999, /First is not negative and the
                // file is not encrypted; otherwise data stays null.
                var data = count > 0 && count < 1_000_000 && first >= 0 && !_encrypted
                    ? PdfStreams.Decode(source, stream.DataStart, stream.DataEnd, dict, cancellation)
                    : null;
                var before = inside.Count;
                if (data is not null && first <= data.Length) ReadObjectStream(stream, data, count, first, inside);
                // A stream counts as unread when it adds no object, whether decoding failed or its
                // header held nothing usable.
                if (inside.Count == before) _undecoded.Add(stream.Number);
            }

            // What an unreadable object stream held is still placed where an old table put it.
            if (_undecoded.Count > 0)
            {
                // For unreadable streams, the type-2 rows of each cross-reference stream that
                // decodes give owner and index; they become opaque placeholders ranked just before
                // that cross-reference stream. A table that does not decode gives none.
                foreach (var xref in scan.Objects.Where(o => o != null && o.Type == "XRef" && o.IsStream))
                {
                    var table = PdfStreams.Decode(source, xref.DataStart, xref.DataEnd, xref.Dict, cancellation);
                    if (table is null) continue;
                    foreach (var (number, entry) in PdfStreams.XrefStreamEntries(xref.Dict, table))
                        if (entry.Type == 2 && entry.Field2 <= int.MaxValue && _undecoded.Contains((int)entry.Field2))
                            inside.Add(new PdfObject { Number = number, Owner = (int)entry.Field2, Index = entry.Field3, Order = xref.Order - 1, Opaque = true });
                }
            }

            // Merged in ascending Order, so among packed copies the later one wins. A packed copy
            // takes a free number, or replaces a lower-ranked copy that is not an object stream;
            // an opaque placeholder replaces only another packed copy, never an object whose bytes
            // were seen directly.
            foreach (var packed in inside.OrderBy(o => o.Order))
                if (!_live.TryGetValue(packed.Number, out var existing)
                    || existing.Type != "ObjStm" && existing.Order < packed.Order && (!packed.Opaque || existing.Owner >= 0))
                    _live[packed.Number] = packed;
        }

        /// <summary>
        /// Reads one decoded object stream: the bytes before /First hold up to /N pairs of object
        /// number and offset counted from /First. Each object's Index is its position in that list,
        /// as a type-2 table row needs.
        /// </summary>
        private void ReadObjectStream(PdfObject stream, byte[] data, long count, long first, List<PdfObject> inside)
        {
            var bytes = new SourceBytes(data);
            // This lexer is bounded at /First, so the header cannot run into the objects.
            var header = new PdfLexer(bytes, first);
            var entries = new List<(long Number, long Offset)>();
            for (long i = 0; i < count; i++)
            {
                // The header ends at the first pair that is not two integers, even if fewer than
                // /N were read.
                if (header.ReadInteger() is not { } number || header.ReadInteger() is not { } offset) break;
                entries.Add((number, offset));
            }

            for (var index = 0; index < entries.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var (number, offset) = entries[index];
                // Numbers outside 1 to 8,388,607, negative offsets and offsets past the data are
                // skipped, but still use up their index.
                if (number is < 1 or > 8_388_607 || offset < 0 || first + offset >= data.Length) continue;

                var value = new PdfLexer(bytes, data.Length) { Position = first + offset }.ReadValue();
                // A bare keyword other than true, false or null is no value, so that entry is
                // dropped.
                if (value is null || value is PdfKeyword keyword && keyword.Value is not ("true" or "false" or "null")) continue;

                _highest = Math.Max(_highest, PdfObjectScan.HighestRef(value));
                // When Keep says so, the value's bytes are copied into a source of their own and
                // read again, so its Start and End count from the copy that Rewrite and Text later
                // read. Otherwise the object keeps its number and place but no value.
                var kept = PdfObjectScan.Keep(value, false)
                    ? new SourceBytes(data.AsSpan((int)value.Start, (int)(value.End - value.Start)).ToArray())
                    : null;
                // Order follows the stream's and then the index, so packed objects rank after
                // their stream and in header order.
                inside.Add(new PdfObject
                {
                    Number = (int)number, Owner = stream.Number, Index = index, Order = stream.Order + index + 1,
                    Value = kept is null ? null : new PdfLexer(kept, kept.Length).ReadValue(), Source = kept
                });
            }
        }

        /// <summary>
        /// Closes the stream the file ends inside, so it can be written back whole or shortened.
        /// Object and cross-reference streams are not closed, and a stream that cannot be closed
        /// stays out of _live.
        /// </summary>
        private void CloseOpenStream()
        {
            if (scan.Open is not { } open) return;
            var dict = open.Dict;
            if (dict.Name("Type") is "ObjStm" or "XRef") return;

            var available = source.Length - open.DataStart;
            // A declared /Length that fits in the bytes left means all the data is there: exactly
            // that much is copied.
            if (dict.Integer("Length") is { } length && length >= 0 && length <= available)
            {
                _closedCopy = length;
                _closedWhole = true;
            }
            else
            {
                // Otherwise only unencrypted data whose first filter is Flate can be cut back;
                // anything else is not closed.
                if (_encrypted || FirstFilter(dict) is not ("FlateDecode" or "Fl")) return;

                var zlib = PdfStreams.HasZlibHeader(source, open.DataStart);
                // A two-byte zlib header is skipped so the inflater sees raw deflate data, but it
                // stays in the copied span.
                var start = open.DataStart + (zlib ? 2 : 0);
                using var decoded = new MemoryStream();
                // Inflation runs over the rest of the file with two 64 MiB limits; decoded may
                // hold less than the output reported, which is why the Adler-32 branches check its
                // length first.
                var result = Inflater.Run(source, start, source.Length, 64L << 20, decoded, 64L << 20, cancellation);
                var tail = new MemoryStream();
                // Complete: the deflate data ended inside the file, so it is copied through its
                // last input byte and counts as whole.
                if (result.Ending == Inflater.Ending.Complete)
                {
                    _closedCopy = start - open.DataStart + result.InputBytes;
                    _closedWhole = true;
                    _closedDecoded = result.Output;
                    // A zlib stream also needs its four-byte Adler-32: copied when four bytes
                    // remain after the deflate data, else computed from decoded when it holds all
                    // the output and appended.
                    if (zlib && _closedCopy + 4 <= available) _closedCopy += 4;
                    else if (zlib && decoded.Length >= result.Output)
                        Adler(tail, decoded.GetBuffer().AsSpan(0, (int)result.Output));
                }
                else if (result.Last.Output > 0)
                {
                    // Cut after the last whole block, and closed there.
                    _closedCopy = start - open.DataStart + result.Last.Bit / 8;
                    // Copying stops at the byte holding the block boundary, Bit / 8 rounding down,
                    // and CloseAt supplies the bytes that end the deflate data at that bit; the
                    // checksum covers only the output up to that block.
                    tail.Write(Inflater.CloseAt(source, start, result.Last.Bit));
                    if (zlib && decoded.Length >= result.Last.Output)
                        Adler(tail, decoded.GetBuffer().AsSpan(0, (int)result.Last.Output));
                    _closedDecoded = result.Last.Output;
                }
                else
                {
                    // No whole block: what inflated is stored again as plain stored blocks.
                    var size = decoded.Length;
                    // Nothing decoded, or more than MaxStored bytes, leaves the stream unclosed.
                    if (size <= 0 || size > MaxStored) return;
                    // None of the damaged deflate data is copied; the tail is a whole new stream.
                    _closedCopy = 0;
                    var data = decoded.GetBuffer().AsSpan(0, (int)decoded.Length);
                    // 0x78 0x01 is a valid zlib header, since 0x7801 is a multiple of 31 as its
                    // check requires.
                    if (zlib) tail.Write(new byte[] { 0x78, 0x01 });
                    Span<byte> blockHeader = stackalloc byte[4];
                    // Stored blocks hold at most 65,535 bytes. Each starts with a byte whose low
                    // bit marks the final block and whose type bits are zero, then LEN and its
                    // ones' complement NLEN, little-endian. For 100,000 bytes: 65,535 under header
                    // byte 0, then 34,465 under header byte 1.
                    for (var at = 0; at < data.Length; at += 65_535)
                    {
                        var chunk = Math.Min(65_535, data.Length - at);
                        tail.WriteByte((byte)(at + chunk == data.Length ? 1 : 0));
                        BinaryPrimitives.WriteUInt16LittleEndian(blockHeader, (ushort)chunk);
                        BinaryPrimitives.WriteUInt16LittleEndian(blockHeader[2..], (ushort)~chunk);
                        tail.Write(blockHeader);
                        tail.Write(data.Slice(at, chunk));
                    }
                    if (zlib) Adler(tail, data);
                    _closedDecoded = data.Length;
                }
                _closedTail = tail.ToArray();
            }

            // From here the stream is closed. Its entry replaces any other of that number, with
            // Order long.MaxValue so it ranks latest; Offset -1 keeps its old place out of the
            // table, as Write records where the closed copy lands, and IsStream makes Rewrite
            // refuse it.
            _closed = open;
            _live[open.Number] = new PdfObject
            {
                Number = open.Number,
                Generation = open.Generation,
                Offset = -1,
                Order = long.MaxValue,
                Value = dict.Name("Type") is "Page" or "Pages" or "Catalog" ? dict : null,
                Source = source,
                IsStream = true
            };
        }

        /// <summary>
        /// Appends the Adler-32 of the decoded bytes, big-endian, as a zlib stream ends.
        /// </summary>
        private static void Adler(Stream into, ReadOnlySpan<byte> decoded)
        {
            Span<byte> checksum = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(checksum, PdfStreams.Adler32(decoded));
            into.Write(checksum);
        }

        /// <summary>
        /// Only the first filter decodes the stored bytes, so only then do the raw bytes inflate.
        /// </summary>
        private static string? FirstFilter(PdfDict dict) => dict["Filter"] switch
        {
            PdfName name => name.Value,
            PdfArray { Items: [PdfName first, ..] } => first.Value,
            _ => null
        };

        // The trailers, in file order; the last one that names each entry wins.
        private void Harvest()
        {
            // Besides the trailer entries, this settles the catalog, the info dictionary, the
            // encryption entries and the first free number.
            _trailers.AddRange(scan.Trailers.Select(t => (t, source)));
            foreach (var xref in scan.Objects.Where(o => o.Type == "XRef"))
                _trailers.Add((xref.Dict, source));
            _trailers.Sort((a, b) => a.Dict.Start.CompareTo(b.Dict.Start));

            PdfRef? rootRef = null, infoRef = null;
            (PdfValue Value, SourceBytes Source)? id = null, encrypt = null;
            foreach (var (trailer, from) in _trailers)
            {
                if (trailer.Ref("Root") is { } root) rootRef = root;
                if (trailer.Ref("Info") is { } info) infoRef = info;
                if (trailer["ID"] is PdfArray ids) id = (ids, from);
                var encryption = trailer["Encrypt"];
                if (encryption is PdfRef or PdfDict) encrypt = (encryption, from);
            }

            // The trailer's /Root is used only when it names a live catalog or a packed object
            // whose type cannot be read; otherwise the catalog with the highest Order.
            _root = rootRef is not null && _live.TryGetValue(rootRef.Number, out var named) && (named.Type == "Catalog" || named.Opaque)
                ? named
                : _live.Values.Where(o => o.Type == "Catalog").MaxBy(o => o.Order);

            // /Info must name a live object that is not a stream; failing that, the latest object
            // IsInformation accepts. With neither, no /Info is written.
            var infoObject = infoRef is not null && _live.TryGetValue(infoRef.Number, out var found) && !found.IsStream
                ? found
                : _live.Values.Where(PdfObjectScan.IsInformation).MaxBy(o => o.Order);
            if (infoObject is not null) _info = $" /Info {infoObject.Number} {infoObject.Generation} R";

            // Encryption from a trailer is copied as it stands; a reference to an object that was
            // not found cannot be carried, so /Encrypt is dropped and _encryptLost set. Without a
            // trailer entry, the latest encryption dictionary among the objects is named.
            if (encrypt is { } trailerEncrypt)
            {
                _encrypted = true;
                if (trailerEncrypt.Value is PdfRef encryptRef && !_live.ContainsKey(encryptRef.Number)) _encryptLost = true;
                else _encrypt = " /Encrypt " + Text(trailerEncrypt.Source, trailerEncrypt.Value);
            }
            else if (_live.Values.Where(o => o.Dict is { } d && PdfObjectScan.IsEncryption(d)).MaxBy(o => o.Order) is { } encryptObject)
            {
                _encrypted = true;
                _encrypt = $" /Encrypt {encryptObject.Number} {encryptObject.Generation} R";
            }

            // /ID comes from the last trailer holding it; missing in an encrypted file, it is
            // reported lost.
            if (id is { } trailerId) _id = " /ID " + Text(trailerId.Source, trailerId.Value);
            else if (_encrypted) _idLost = true;

            // New numbers start past every number seen or promised: packed and scanned references,
            // live objects, the open stream and its references, and each trailer's references and
            // /Size - 1. A trailer /Size of 120 with objects up to 97 makes new objects start at
            // 120.
            var highest = Math.Max(_highest, scan.HighestReferenced);
            if (_live.Count > 0) highest = Math.Max(highest, _live.Keys.Max());
            if (scan.Open is { } open) highest = Math.Max(highest, Math.Max(open.Number, PdfObjectScan.HighestRef(open.Dict)));
            foreach (var (trailer, _) in _trailers)
                highest = Math.Max(highest, Math.Max(PdfObjectScan.HighestRef(trailer), (int)Math.Clamp(trailer.Integer("Size") ?? 0, 0, 8_388_608) - 1));
            _next = highest + 1;
        }

        /// <summary>
        /// Settles the page list and /Root. Returns false only when no tree reaches a page and no
        /// loose page is found.
        /// </summary>
        private bool Tree()
        {
            // A catalog, or a page tree, in an unreadable object stream cannot be inspected, so it
            // is named as it is and pages stay uncounted.
            if (_root is { Opaque: true })
            {
                _rootText = $"{_root.Number} {_root.Generation} R";
                _treeUnknown = true;
                return true;
            }

            var pagesRef = _root?.Dict?.Ref("Pages");
            // The catalog's /Pages counts only when it names a live tree node or an opaque packed
            // object.
            var top = pagesRef is not null && _live.TryGetValue(pagesRef.Number, out var named) && (named.Type == "Pages" || named.Opaque)
                ? named
                : null;
            var catalogReachesTop = top is not null;
            if (top is { Opaque: true })
            {
                _rootText = $"{_root!.Number} {_root.Generation} R";
                _treeUnknown = true;
                return true;
            }

            // Without a tree the catalog reaches, the top-level one that reaches the most pages.
            top ??= _live.Values
                .Where(o => o.Type == "Pages" && (o.Dict.Ref("Parent") is not { } parent || !_live.ContainsKey(parent.Number)))
                .MaxBy(o => Walk(o).Pages.Count);

            // Each candidate was walked once to rank it and the winner is walked again here; with
            // no tree at all, only loose pages can be collected.
            var (pages, dangling, visited) = top is not null ? Walk(top) : (new List<int>(), 0, new HashSet<int>());
            // /Count counts only from 1 to 9,999,999.
            _declared = top?.Dict?.Integer("Count") is { } count && count > 0 && count < 10_000_000 ? count : 0;
            _danglingKids = dangling;

            // The old tree stands when it reaches at least one page and no kid dangles; then at
            // most the catalog is written or pointed at it.
            if (top is not null && dangling == 0 && pages.Count > 0)
            {
                _pages = pages;
                if (_root is null)
                {
                    var catalog = _next++;
                    _written.Add((catalog, 0, Ascii($"{catalog} 0 obj\n<< /Type /Catalog /Pages {top.Number} {top.Generation} R >>\nendobj\n")));
                    _rootText = $"{catalog} 0 R";
                    _catalogWritten = true;
                }
                else
                {
                    _rootText = $"{_root.Number} {_root.Generation} R";
                    if (!catalogReachesTop) MendCatalog(top.Number, top.Generation);
                }
                return true;
            }

            // Pages the tree no longer reaches follow the ones it does, by their old parent and
            // their place in it, then by where they lie in the file.
            var lost = _live.Values
                .Where(o => o.Type == "Page" && !pages.Contains(o.Number) && BelongsToLostPart(o, visited))
                .OrderBy(o => o.Dict.Ref("Parent") is { } parent && _live.TryGetValue(parent.Number, out var parentObject) ? parentObject.Order : long.MaxValue)
                .ThenBy(KidIndex)
                .ThenBy(o => o.Order)
                .ToList();
            // Loose pages have no live parent, or a parent outside the walked tree that still
            // lists them; any such page makes the order a guess.
            _treeOrderGuessed = lost.Count > 0;
            // Reached pages come first, in tree order; Distinct keeps each number once.
            var all = pages.Concat(lost.Select(o => o.Number)).Distinct().ToList();
            if (all.Count == 0) return false;

            var tree = _next++;
            var needsMediaBox = false;
            foreach (var number in all)
            {
                var page = _live[number];
                var dict = page.Dict;
                // Each page is rewritten to name the new tree and carry what it inherited. Pages
                // packed in an encrypted file's object stream, stream pages, pages without a
                // readable dictionary and those Rewrite refuses keep their old /Parent and are
                // counted.
                var bytes = dict is not null && (page.Owner < 0 || !_encrypted) ? Reparent(page, dict, tree) : null;
                if (bytes is null) _parentsKept++;
                else
                {
                    _written.Add((page.Number, page.Generation, bytes));
                    // If any rewritten page has no /MediaBox of its own or to inherit, the new
                    // tree gets a default one for its kids to inherit.
                    if (!dict!.Has("MediaBox") && !HasInherited(page, "MediaBox")) needsMediaBox = true;
                }
            }

            var kids = string.Join(" ", all.Select(n => $"{n} {_live[n].Generation} R"));
            var mediaBox = needsMediaBox ? " /MediaBox [0 0 612 792]" : "";
            // /Count equals the number of kids, since every kid is a page.
            _written.Add((tree, 0, Ascii($"{tree} 0 obj\n<< /Type /Pages /Kids [{kids}] /Count {all.Count}{mediaBox} >>\nendobj\n")));
            _pages = all;
            _treeRebuilt = true;

            if (_root is null)
            {
                var catalog = _next++;
                _written.Add((catalog, 0, Ascii($"{catalog} 0 obj\n<< /Type /Catalog /Pages {tree} 0 R >>\nendobj\n")));
                _rootText = $"{catalog} 0 R";
                _catalogWritten = true;
            }
            else
            {
                _rootText = $"{_root.Number} {_root.Generation} R";
                MendCatalog(tree, 0);
            }
            return true;
        }

        /// <summary>
        /// Points the existing catalog at the given tree by rewriting its /Pages. A catalog packed
        /// in an encrypted file's object stream, or one Rewrite refuses, is replaced by a new
        /// minimal catalog under a fresh number that becomes /Root, without the old catalog's other
        /// entries.
        /// </summary>
        private void MendCatalog(int number, int generation)
        {
            var root = _root!;
            var bytes = root.Owner >= 0 && _encrypted ? null : Rewrite(root, root.Dict, new[] { ("Pages", $"{number} {generation} R") });
            if (bytes is not null)
            {
                _written.Add((root.Number, root.Generation, bytes));
                _catalogMended = true;
                return;
            }

            var catalog = _next++;
            _written.Add((catalog, 0, Ascii($"{catalog} 0 obj\n<< /Type /Catalog /Pages {number} {generation} R >>\nendobj\n")));
            _rootText = $"{catalog} 0 R";
            _catalogWritten = true;
        }

        /// <summary>
        /// Walks depth first from top, listing pages in kid order; visited keeps a node from being
        /// entered twice, so cycles end, seen lists each page once, and nodes past depth 64 are not
        /// entered. Kids [5 0 R, 6 0 R, 9 0 R], with 5 a page, 6 a node holding page 7 and 9
        /// missing, give pages [5, 7] and one dangling.
        /// </summary>
        private (List<int> Pages, int Dangling, HashSet<int> Visited) Walk(PdfObject top)
        {
            var pages = new List<int>();
            var seen = new HashSet<int>();
            var visited = new HashSet<int>();
            var dangling = 0;

            void Visit(PdfObject node, int depth)
            {
                cancellation.ThrowIfCancellationRequested();
                if (depth > 64 || !visited.Add(node.Number) || node.Opaque || node.Dict?["Kids"] is not PdfArray kids) return;
                foreach (var kid in kids.Items)
                {
                    // An opaque kid counts as a page, its type unknown; a kid of any type other
                    // than page or node dangles.
                    if (kid is not PdfRef kidRef || !_live.TryGetValue(kidRef.Number, out var child)) dangling++;
                    else if (child.Opaque || child.Type == "Page")
                    {
                        if (seen.Add(child.Number)) pages.Add(child.Number);
                    }
                    else if (child.Type == "Pages") Visit(child, depth + 1);
                    else dangling++;
                }
            }

            Visit(top, 0);
            return (pages, dangling, visited);
        }

        /// <summary>
        /// An unreached page belongs to the lost part when it has no live parent, or when its
        /// parent lies outside the walked tree, is readable and still lists it; a walked or opaque
        /// parent rules it out.
        /// </summary>
        private bool BelongsToLostPart(PdfObject page, HashSet<int> visited)
        {
            if (page.Dict.Ref("Parent") is not { } parentRef || !_live.TryGetValue(parentRef.Number, out var parent)) return true;
            if (visited.Contains(parentRef.Number) || parent.Opaque) return false;
            return parent.Dict?["Kids"] is PdfArray kids && kids.Items.Any(k => k is PdfRef r && r.Number == page.Number);
        }

        /// <summary>
        /// The page's place in its parent's Kids: -1 when the parent does not list it, 0 without a
        /// readable parent.
        /// </summary>
        private int KidIndex(PdfObject page) =>
            page.Dict.Ref("Parent") is { } parentRef && _live.TryGetValue(parentRef.Number, out var parent)
                && parent.Dict?["Kids"] is PdfArray kids
                ? kids.Items.FindIndex(k => k is PdfRef r && r.Number == page.Number)
                : 0;

        /// <summary>
        /// Queues the page under the new tree. Resources, MediaBox, CropBox and Rotate it does not
        /// set itself are copied from its nearest ancestor, since the new tree does not hold them;
        /// in an encrypted file nothing is copied.
        /// </summary>
        private byte[]? Reparent(PdfObject page, PdfDict dict, int parent)
        {
            var set = new List<(string Key, string Value)> { ("Parent", $"{parent} 0 R") };
            if (!_encrypted)
                foreach (var key in Inherited)
                    if (!dict.Has(key) && InheritedValue(page, key) is { } value)
                        set.Add((key, value));
            return Rewrite(page, dict, set);
        }

        private bool HasInherited(PdfObject page, string key) => !_encrypted && InheritedValue(page, key) is not null;

        /// <summary>
        /// Climbs /Parent links up to 64 levels and returns the first ancestor value for key of at
        /// most MaxRewrite bytes; a larger value is passed over, and a missing parent ends the
        /// climb with null.
        /// </summary>
        private string? InheritedValue(PdfObject page, string key)
        {
            var node = page;
            for (var depth = 0; depth < 64; depth++)
            {
                if (node.Dict?.Ref("Parent") is not { } parentRef || !_live.TryGetValue(parentRef.Number, out var parent)
                    || parent.Dict is not { } dict)
                    return null;
                if (dict[key] is { } value && value.End - value.Start <= MaxRewrite) return Text(parent.Source, value);
                node = parent;
            }
            return null;
        }

        // The object written again with the given entries replaced, or added before its closing ">>".
        private static byte[]? Rewrite(PdfObject o, PdfDict dict, IReadOnlyList<(string Key, string Value)> set)
        {
            var length = dict.End - dict.Start;
            // Null when the dictionary is 4 bytes or less, over MaxRewrite, has no source, belongs
            // to a stream, or cannot be read in full; callers then fall back or keep the old
            // object.
            if (length <= 4 || length > MaxRewrite || o.Source is null || o.IsStream) return null;

            var raw = o.Source.ReadArray(dict.Start, (int)length);
            if (raw.Length != length) return null;

            // A present entry has its value bytes replaced; a new one goes at raw.Length - 2,
            // before '>>'. For '<< /Type /Page >>', 17 bytes, adding Parent 12 0 R inserts '
            // /Parent 12 0 R ' at index 15.
            var edits = set
                .Select(e => dict[e.Key] is { } old
                    ? ((int)(old.Start - dict.Start), (int)(old.End - old.Start), e.Value)
                    : (raw.Length - 2, 0, $" /{e.Key} {e.Value} "))
                .OrderByDescending(e => e.Item1)
                .ToList();

            // Edits run from the highest position down, so those still to come are not shifted.
            var bytes = new List<byte>(raw);
            foreach (var (at, remove, text) in edits)
            {
                bytes.RemoveRange(at, remove);
                bytes.InsertRange(at, Encoding.Latin1.GetBytes(text));
            }

            // A complete indirect object; Write trims its 'endobj' again to add stream data.
            using var result = new MemoryStream();
            result.Write(Ascii($"{o.Number} {o.Generation} obj\n"));
            result.Write(bytes.ToArray());
            result.Write(Ascii("\nendobj\n"));
            return result.ToArray();
        }

        /// <summary>
        /// True when Contents is absent, or when each reference it names is live.
        /// </summary>
        private bool ContentThere(PdfValue? contents) => contents switch
        {
            PdfRef single => _live.ContainsKey(single.Number),
            PdfArray array => array.Items.All(i => i is not PdfRef r || _live.ContainsKey(r.Number)),
            _ => true
        };

        /// <summary>
        /// Emits the source up to the cut, the closed stream, the queued objects, then table and
        /// trailer.
        /// </summary>
        public bool Write(RepairedFileBuilder output)
        {
            var offsets = new Dictionary<int, (long Offset, int Generation)>();
            var inside = new Dictionary<int, (int Owner, int Index)>();
            // Objects before the cut keep their offsets, as those bytes are copied unchanged;
            // packed ones are indexed by owner and index; others get offsets only when written
            // below.
            foreach (var o in _live.Values)
                if (o.Offset >= 0 && o.Offset < scan.CutAt) offsets[o.Number] = (o.Offset, o.Generation);
                else if (o.Owner >= 0) inside[o.Number] = (o.Owner, o.Index);

            output.Copy(0, scan.CutAt);
            output.Write(Ascii(scan.CutSuffix + "\n"));

            // Its /Length becomes what is copied plus what is appended: 4,000 source bytes and an
            // 8-byte tail give 4008. The offset is taken before writing, and the 'endobj' Rewrite
            // added is cut off so the data can follow.
            if (_closed is { } cl)
            {
                // The stream the file was cut inside, its dictionary naming the length it has now.
                var copy = Rewrite(new PdfObject { Number = cl.Number, Generation = cl.Generation, Source = source },
                    cl.Dict, new[] { ("Length", (_closedCopy + _closedTail.Length).ToString(CultureInfo.InvariantCulture)) });
                if (copy is null) return false;   // an object dictionary too awkward to rewrite; left as found

                offsets[cl.Number] = (output.Length, cl.Generation);
                output.Write(copy.AsSpan(0, copy.Length - "\nendobj\n".Length));
                output.Write(Ascii("\nstream\n"));
                // _closedCopy bytes from the data start, then the tail: a checksum, closing bytes
                // or stored blocks.
                output.Copy(cl.DataStart, _closedCopy);
                output.Write(_closedTail);
                output.Write(Ascii("\nendstream\nendobj\n"));
            }

            foreach (var (n, g, bytes) in _written)
            {
                cancellation.ThrowIfCancellationRequested();
                inside.Remove(n);   // the defining copy, not the packed one
                // A later queued copy of the same number overwrites this offset.
                offsets[n] = (output.Length, g);
                output.Write(bytes);
                // The budget is checked after each object, so an oversize rebuild stops early.
                if (output.OverBudget) return false;
            }

            var after = output.Length;
            // Size runs one past the highest number indexed, by offset or by owner.
            var total = Math.Max(offsets.Keys.DefaultIfEmpty(0).Max(), inside.Keys.DefaultIfEmpty(0).Max()) + 1;
            var rooted = $" /Root {_rootText}{_info}{_id}{_encrypt}";

            // Where no object lives inside an object stream, and every offset fits ten digits, a
            // classic table does.
            if (inside.Count == 0 && after < 10_000_000_000)
            {
                // One section for numbers 0 to total - 1. Each row is exactly 20 bytes: ten-digit
                // offset, five-digit generation, type and a two-byte line end. Number 0 heads the
                // free list with generation 65,535; numbers without an offset are marked free.
                var old = new StringBuilder("xref\n0 ").Append(total).Append("\n0000000000 65535 f\r\n");
                for (var number = 1; number < total; number++)
                {
                    old.Append(offsets.TryGetValue(number, out var at)
                        ? $"{at.Offset:D10} {at.Generation:D5} n\r\n" : "0000000000 00000 f\r\n");
                    // Rows are flushed about every MaxRewrite characters, so a large table is
                    // never held whole, checking the budget each time.
                    if (old.Length > MaxRewrite)
                    {
                        output.Write(Ascii(old.ToString()));
                        old.Clear();
                        if (output.OverBudget) return false;
                    }
                }
                // startxref points at 'xref', written where the queued objects ended.
                old.Append($"trailer\n<< /Size {total}{rooted} >>\nstartxref\n{after}\n%%EOF\n");
                output.Write(Ascii(old.ToString()));
                return !output.OverBudget;
            }

            // Everything else gets a stream table, the one kind PDF has that declares its own
            // width. It covers its own number as well, which is what most writers do.
            var xref = total++;
            // The table stream takes number total and Size grows to cover it; its offset is where
            // it will be written.
            offsets[xref] = (after, 0);
            // Field 2 fits the largest offset or owner: for 70,000, >> 8 is 273 and >> 16 is 1,
            // but >> 24 is 0, so w2 is 3. Field 3 takes 2 bytes unless a generation or index
            // exceeds 65,535.
            var maxOffset = Math.Max(offsets.Values.Max(e => e.Offset), inside.Count == 0 ? 0 : inside.Values.Max(e => (long)e.Owner));
            var w2 = 1; while (w2 < 8 && (maxOffset >> (8 * w2)) != 0) w2++;
            var w3 = Math.Max(offsets.Values.Max(e => e.Generation), inside.Count == 0 ? 0 : inside.Values.Max(e => e.Index)) > 65_535 ? 4 : 2;

            // Rows of 1 + w2 + w3 bytes; over 64 MiB the table is not written. A number with
            // neither offset nor owner keeps an all-zero row, type 0, free.
            var rows = (long)total * (1 + w2 + w3);
            if (rows > 1 << 26) return false;
            var data = new byte[rows];
            for (var number = 0; number < total; number++)
            {
                var at = number * (1 + w2 + w3);
                if (number == 0) Put(data, at, w2, w3, 0, 0, 65_535);
                else if (offsets.TryGetValue(number, out var e)) Put(data, at, w2, w3, 1, e.Offset, e.Generation);
                else if (inside.TryGetValue(number, out var i)) Put(data, at, w2, w3, 2, i.Owner, i.Index);
            }

            // Stored unfiltered with /Length equal to its bytes; its dictionary carries the
            // trailer entries.
            output.Write(Ascii($"{xref} 0 obj\n<< /Type /XRef /Size {total} /W [1 {w2} {w3}]{rooted} /Length {rows} >>\nstream\n"));
            output.Write(data);
            output.Write(Ascii($"\nendstream\nendobj\nstartxref\n{after}\n%%EOF\n"));
            return !output.OverBudget;
        }

        /// <summary>
        /// One row: the type byte, then fields 2 and 3 big-endian in w2 and w3 bytes. Object 5 at
        /// offset 1,234 with w2 = 3, w3 = 2 gives 01 00 04 D2 00 00.
        /// </summary>
        private static void Put(byte[] data, int at, int w2, int w3, int type, long field2, int field3)
        {
            data[at] = (byte)type;
            for (var i = 0; i < w2; i++) data[at + 1 + i] = (byte)(field2 >> (8 * (w2 - 1 - i)));
            for (var i = 0; i < w3; i++) data[at + 1 + w2 + i] = (byte)(field3 >> (8 * (w3 - 1 - i)));
        }

        /// <summary>
        /// Each else-if chain below reports only the first case that applies.
        /// </summary>
        public List<string> Reasons()
        {
            var lines = new List<string> { $"Reconstructed: the PDF's cross-reference table, which tells a reader where each object lies, was missing or no longer matched the file; a new one was built from the {_live.Count:N0} objects found in it." };

            // An open stream that could not be closed was left out; otherwise the sentence says
            // whether the closed stream kept all its data.
            if (scan.Open is not null && _closed is null) lines.Add("The file was cut short inside a stream whose data could not be closed cleanly; that object was left out and the file now ends after the last whole object.");
            else if (_closed is not null && _closedWhole) lines.Add("The file was cut short just after the data of its last stream; that stream was closed, and all of its data is there.");
            else if (_closed is not null) lines.Add($"The file was cut short inside a stream; the stream was closed after the {_closedDecoded:N0} bytes of it that decode, so the rest of what it held is missing.");

            if (scan.DroppedTail) lines.Add("A half-written object at the end of the file was left out; the file now ends after the last whole object.");
            else if (CutShort && scan.Open is null) lines.Add("The end of the file, where its cross-reference table and trailer were, was lost; they were written again after the last whole object.");

            if (scan.OtherDocument) lines.Add("Another PDF begins in the bytes after this one; it was left out.");
            else if (scan.Foreign) lines.Add("Objects of another document follow this one's in the bytes found; they were left out.");
            if (scan.Broken > 0) lines.Add($"{scan.Broken:N0} {(scan.Broken == 1 ? "object was" : "objects were")} damaged beyond reading and left out.");

            if (_treeRebuilt)
            {
                lines.Add($"The document's page tree no longer reached its pages; a new one was built that lists the {PageCount:N0} pages found.");
                if (_treeOrderGuessed) lines.Add("Pages whose place in the tree was lost follow the others in the order they are stored in the file, which is usually but not always their order in the document.");
                if (_parentsKept > 0) lines.Add($"{_parentsKept:N0} {(_parentsKept == 1 ? "page" : "pages")} could not be written again under the new tree and still name their old parent; most readers show them all the same.");
            }
            if (_catalogWritten) lines.Add("The document's catalog, the object a reader starts from, was lost; a new one was written that points at the page tree.");
            else if (_catalogMended && !_treeRebuilt) lines.Add("The document's catalog pointed at a page tree that is gone; it was written again to point at the one that is there.");

            // Page counts are not reported when the tree could not be read.
            if (_treeUnknown) lines.Add("The page tree lies inside a compressed object stream that could not be read here, so its pages could not be counted; it was kept as it is.");
            else if (PageCount >= ExpectedPages) lines.Add($"All {PageCount:N0} {(PageCount == 1 ? "page" : "pages")} the document lists {(PageCount == 1 ? "was" : "were")} found.");
            else lines.Add($"{PageCount:N0} of the {ExpectedPages:N0} pages the document lists were found; the rest are lost.");
            if (_lostContent > 0) lines.Add($"{_lostContent:N0} {(_lostContent == 1 ? "page refers" : "pages refer")} to content that was not found; empty content stands in for what is lost, so {(_lostContent == 1 ? "it shows" : "they show")} only what is left, or nothing.");

            if (_undecoded.Count > 0)
                lines.Add($"{_undecoded.Count:N0} compressed object {(_undecoded.Count == 1 ? "stream" : "streams")} could not be read here; the objects inside are kept where an old cross-reference stream placed them, but could not be checked.");
            // Lost encryption details take precedence over the plain notice that a password is
            // needed.
            if (_encryptLost) lines.Add("The document is encrypted, and the object that says how was not found; it may not open even with its password.");
            else if (_idLost) lines.Add("The document is encrypted, and its file identifier, which its password key is made from, was lost with the trailer; it may not open even with its password.");
            else if (_encrypted) lines.Add("The document is encrypted; it still needs its password to open.");

            return lines;
        }

        /// <summary>
        /// Reads at most MaxRewrite bytes as Latin-1, one char per byte, so Ascii turns them back
        /// into the same bytes.
        /// </summary>
        private static string Text(SourceBytes from, PdfValue value) =>
            Encoding.Latin1.GetString(from.ReadArray(value.Start, (int)Math.Min(MaxRewrite, value.End - value.Start)));

        /// <summary>
        /// Latin-1 despite the name: each char below 256 becomes that single byte, so text from
        /// Text is written back unchanged.
        /// </summary>
        private static byte[] Ascii(string text) => Encoding.Latin1.GetBytes(text);
    }
}
