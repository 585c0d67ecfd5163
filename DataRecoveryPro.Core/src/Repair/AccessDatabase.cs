using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Reads a Microsoft Access database (.mdb/.accdb, Jet 3 and Jet 4 page layouts) for its tables' rows, live and deleted,
/// and says what it could not read. The point is to recover the rows, not to fix the database.
/// </summary>
internal sealed class AccessDatabase
{
    /// <summary>
    /// This bounds the table list on a file whose catalog or pages name many definitions.
    /// </summary>
    private const int MaxTables = 4096;
    private const int MaxLongValue = 16 * 1024 * 1024;

    private readonly byte[] _data;
    private readonly HashSet<int> _bad;

    static AccessDatabase()
    {
        // Without this provider, Encoding.GetEncoding on .NET cannot return Windows code pages
        // such as 1252, and the lookups below would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Why a file is not an Access database this engine can read.
    /// </summary>
    public enum Refusal
    {
        None,
        NotAccess,
        /// <summary>
        /// Its definition page is encoded, and no key this engine knows turns it back into a definition.
        /// </summary>
        Encrypted,
    }

    public AccessFormat Format { get; }
    public int PageCount { get; }
    public Encoding Ansi { get; }

    /// <summary>
    /// The header page (page 0): which format the file is, which code page its text is in, and its page key.
    /// </summary>
    public AccessFormat.Header Header { get; }

    public bool HeaderDamaged => !Header.Valid;

    /// <summary>
    /// Whether the file's pages were encoded (its definition page was not readable until decoded with the file's page key).
    /// </summary>
    public bool WasEncoded { get; private set; }

    /// <summary>
    /// Whether the catalog (MSysObjects) was read — the only list of a file's tables this format
    /// has. Without it every table gets a generated name.
    /// </summary>
    public bool CatalogRead { get; private set; }

    public List<string> Problems { get; } = new();

    public List<Table> Tables { get; } = new();

    private AccessDatabase(byte[] data, AccessFormat format, AccessFormat.Header header, HashSet<int> bad)
    {
        _data = data;
        _bad = bad;
        Format = format;
        Header = header;
        // A partial page at the end is not counted. For example, 13,000 bytes in 4096-byte pages
        // is 3 pages, and the 712 bytes left over are reported in Read.
        PageCount = (int)Math.Min(int.MaxValue, (long)data.Length / format.PageSize);
        // A code page of zero or one outside 1–65535 falls back to 1252, and so does one the
        // runtime cannot supply.
        var codePage = header.CodePage > 0 && header.CodePage < 65536 ? header.CodePage : 1252;
        Encoding ansi;
        try
        {
            ansi = Encoding.GetEncoding(codePage);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            ansi = Encoding.GetEncoding(1252);
        }
        Ansi = ansi;
    }

    /// <summary>Opens the database's pages. <paramref name="unreadable"/> lists what the drive would not hand over, as (offset, length).</summary>
    public static AccessDatabase? Open(byte[] data, IEnumerable<(long Offset, int Length)> unreadable, out Refusal refusal,
        CancellationToken cancellation)
    {
        refusal = Refusal.None;
        var header = AccessFormat.ReadHeader(data);
        var format = header.Format;
        if (format is null)
        {
            // No readable header: tell the layouts apart by where a definition page starts.
            if (data.Length >= 3 * 4096 && AccessFormat.Jet4Format.IsDefinitionStart(data.AsSpan(2 * 4096, 4096)))
                format = AccessFormat.Jet4Format;
            else if (data.Length >= 3 * 2048 && AccessFormat.Jet3Format.IsDefinitionStart(data.AsSpan(2 * 2048, 2048)))
                format = AccessFormat.Jet3Format;
            else { refusal = Refusal.NotAccess; return null; }
        }
        // Pages 0 to 2 must exist, because page 2 is where the catalog definition is read.
        if (data.Length < 3L * format.PageSize) { refusal = Refusal.NotAccess; return null; }

        var bad = new HashSet<int>();
        // Byte ranges become page numbers, and a zero-length region still marks the page it falls
        // in. For example, offset 5000 and length 4000 on 4096-byte pages marks pages 1 and 2.
        foreach (var region in unreadable)
            for (var page = region.Offset / format.PageSize;
                 page <= (region.Offset + Math.Max(1, region.Length) - 1) / format.PageSize && page < int.MaxValue;
                 page++)
                bad.Add((int)page);

        var encoded = false;
        // A header with a page key whose page 2 is not a definition has encoded pages: decode them, or refuse when no key works.
        if (header.Valid && header.EncodingKey != 0
            && !format.IsDefinitionStart(data.AsSpan(2 * format.PageSize, format.PageSize)))
        {
            // An ACE header is refused without trying any key.
            if (header.Ace || !Decode(data, format, header.EncodingKey, cancellation))
            { refusal = Refusal.Encrypted; return null; }
            encoded = true;
        }

        var database = new AccessDatabase(data, format, header, bad) { WasEncoded = encoded };
        database.Read(cancellation);
        return database;
    }

    /// <summary>
    /// Decodes page 1 and everything after it with the header's key, or with that key combined with the fixed key,
    /// keeping whichever one puts a definition back at page 2. Returns false if neither does.
    /// </summary>
    private static bool Decode(byte[] data, AccessFormat format, uint headerKey, CancellationToken cancellation)
    {
        var size = format.PageSize;
        // Candidate keys are tried in order, header key first; only one that restores a definition
        // at page 2 is applied, and it is applied to the caller's array in place.
        foreach (var key in new[] { headerKey, headerKey ^ 0xE15E01B9u })
        {
            // The trial runs on a copy of page 2, so a wrong key leaves the file's bytes untouched
            // for the next candidate.
            var page = data.AsSpan(2 * size, size).ToArray();
            DecodePage(page, key, 2);
            if (!format.IsDefinitionStart(page)) continue;
            var pages = data.Length / size;
            // Page 0 stays as it is. Page 2 is decoded again here from its original bytes, because
            // only the copy was decoded during the trial.
            for (var number = 1; number < pages; number++)
            {
                // Cancellation is checked once every 4096 pages.
                if ((number & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
                DecodePage(data.AsSpan(number * size, size), key, number);
            }
            return true;
        }
        return false;
    }

    private static void DecodePage(Span<byte> page, uint key, int number)
    {
        Span<byte> seed = stackalloc byte[4];
        // Each page is keyed with its own number folded into the key.
        BinaryPrimitives.WriteUInt32LittleEndian(seed, key ^ (uint)number);
        AccessFormat.Rc4(seed, page);
    }

    public ReadOnlyMemory<byte>? Page(int number) =>
        number >= 0 && number < PageCount && !_bad.Contains(number)
            ? (ReadOnlyMemory<byte>?)_data.AsMemory(number * Format.PageSize, Format.PageSize)
            : null;

    private void Read(CancellationToken cancellation)
    {
        if (HeaderDamaged)
            Problems.Add("its header page (page 0) is damaged");
        if (_bad.Count > 0)
            Problems.Add($"{_bad.Count:N0} of its pages could not be read off the drive");
        if (_data.LongLength % Format.PageSize != 0)
            Problems.Add("it ends part of the way through a page");

        // Who owns what: every data page names the definition page of the table it belongs to.
        var pages = new Dictionary<int, List<int>>();        // owner -> pages, in file order
        var definitions = new List<int>();                   // pages a definition starts on
        var continuations = new HashSet<int>();              // definition pages that continue another one
        // Page 0 is the header and owns nothing.
        for (var number = 1; number < PageCount; number++)
        {
            if ((number & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
            if (Page(number) is { } page)
            {
                var owner = Format.OwnerOf(page.Span);
                // An owner inside the file marks a data page; anything else is looked at as a
                // possible definition page.
                if (owner > 0 && owner < PageCount)
                {
                    if (!pages.TryGetValue(owner, out var owned))
                        pages[owner] = owned = new List<int>();
                    owned.Add(number);
                }
                else if (AccessFormat.IsPageType(page.Span, 2))
                {
                    // Offset 4 of a definition page names the next page of the same definition.
                    // Pages named this way are continuations, so they are never treated as the
                    // start of a table.
                    var next = BinaryPrimitives.ReadInt32LittleEndian(page.Span.Slice(4));
                    if (next > 0)
                        continuations.Add(next);
                    if (Format.IsDefinitionStart(page.Span))
                        definitions.Add(number);
                }
            }
        }

        var names = new Dictionary<int, string>();           // table page -> user name, from the catalog
        if (Format.ParseDefinition(Page, 2, Ansi) is { } catalogTable)
        {
            var table = new Table { Name = "MSysObjects", Definition = catalogTable, InCatalog = true };
            // The catalog is itself the table whose definition is on page 2.
            ReadRows(table, pages.GetValueOrDefault(2) ?? new List<int>(), cancellation);
            var id = Index(catalogTable, "Id");
            var name = Index(catalogTable, "Name");
            var type = Index(catalogTable, "Type");
            var flags = Index(catalogTable, "Flags");
            if (id >= 0 && name >= 0 && type >= 0)
            {
                CatalogRead = true;
                foreach (var row in table.Rows)
                    // Type & 0x7F == 1 is a table; flags 0x80000002 mark it deleted or otherwise not a user table.
                    if (int.TryParse(row[type], out var kind) && (kind & 0x7F) == 1
                        && long.TryParse(row[id], out var objectId) && !string.IsNullOrEmpty(row[name]))
                    {
                        var rowFlags = flags >= 0 && long.TryParse(row[flags], out var parsedFlags) ? parsedFlags : 0L;
                        // Flagged rows and system names are left out, so they fall through to the
                        // uncatalogued pass below.
                        if ((rowFlags & 0x80000002L) != 0
                            || row[name].StartsWith("MSys", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // The low 24 bits of Id are the definition page, so Id 0x01000010 is page
                        // 16. Pages 2 and below are skipped so the catalog is not listed as a user
                        // table. TryAdd keeps the first name seen for a page.
                        var page = (int)(objectId & 0xFFFFFF);
                        if (page > 2) names.TryAdd(page, row[name]);
                    }
                if (table.Damaged)
                    Problems.Add("part of its catalog of tables (MSysObjects) is damaged");
            }
        }
        if (!CatalogRead)
            Problems.Add("its catalog of tables (MSysObjects) could not be read; tables are named by the page they start on");

        // The tables, by the name the catalog knows them as.
        foreach (var (page, name) in names.OrderBy(e => e.Key))
        {
            if (Tables.Count >= MaxTables) break;
            cancellation.ThrowIfCancellationRequested();
            var table = Format.ParseDefinition(Page, page, Ansi);
            if (table is null)
            {
                Problems.Add($"the definition of table '{name}' (page {page:N0}) is damaged, so its rows cannot be read");
                continue;
            }
            var recovered = new Table { Name = name, Definition = table, InCatalog = true };
            ReadRows(recovered, pages.GetValueOrDefault(page) ?? new List<int>(), cancellation);
            Tables.Add(recovered);
        }
        // Definitions the catalog does not list, named by the page they start on.
        foreach (var pair in definitions)
        {
            if (Tables.Count >= MaxTables) break;
            // Definitions already read, continuations, and definitions that own no data page are
            // skipped.
            if (pair == 2 || names.ContainsKey(pair) || continuations.Contains(pair) || !pages.ContainsKey(pair)) continue;
            cancellation.ThrowIfCancellationRequested();
            if (Format.ParseDefinition(Page, pair, Ansi) is not { } table || table.System) continue;
            var recovered = new Table { Name = $"Table_{pair}", Definition = table, InCatalog = false };
            ReadRows(recovered, pages[pair], cancellation);
            // An uncatalogued definition with no rows at all is dropped rather than listed as an
            // empty table.
            if (recovered.Rows.Count + recovered.DeletedRows.Count != 0)
            {
                Tables.Add(recovered);
                if (CatalogRead)
                    Problems.Add($"a table the catalog does not list was found at page {pair:N0}");
            }
        }

        foreach (var damaged in Tables.Where(t => t.Damaged))
            Problems.Add($"table '{damaged.Name}' is damaged");
    }

    private static int Index(AccessFormat.TableDefinition table, string name)
    {
        for (var i = 0; i < table.Columns.Count; i++)
            if (string.Equals(table.Columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// The pages a table's usage map says it owns, or null if the map cannot be read.
    /// </summary>
    private HashSet<int>? UsageMap(int pointer)
    {
        // The pointer is turned back into bytes so RowPointer can split it into page and row.
        var (page, row) = AccessFormat.RowPointer(BitConverter.GetBytes(pointer));
        if (RowBytes(page, row) is not { Length: >= 5 } map) return null;
        var rows = new HashSet<int>();
        if (map[0] == 0)                                     // a bitmap: the first page, then one bit per page from there
        {
            // For example, from = 100 with map[5] = 0b101 names pages 100 and 102.
            var from = BinaryPrimitives.ReadInt32LittleEndian(map.AsSpan(1));
            if (from < 0) return null;
            for (var bit = 0; bit < (map.Length - 5) * 8; bit++)
                if ((map[5 + bit / 8] & (1 << (bit % 8))) != 0)
                    rows.Add(from + bit);
            return rows;
        }
        if (map[0] == 1)                                     // page numbers of bitmap pages, zero = skipped
        {
            // Each bitmap page holds bits after a 4-byte header. With 4096-byte pages that is
            // 32,736 pages, so entry i covers pages from i × 32,736.
            var capacity = (Format.PageSize - 4) * 8;
            for (var i = 0; i < (map.Length - 1) / 4; i++)
            {
                var ownedPage = BinaryPrimitives.ReadInt32LittleEndian(map.AsSpan(1 + i * 4));
                if (ownedPage == 0) continue;
                // One unreadable bitmap page makes the whole map unknown. The caller then counts
                // no lost pages and treats every page as in the map.
                if (Page(ownedPage) is not { } mapPage) return null;
                for (var bit = 0; bit < capacity; bit++)
                    if ((mapPage.Span[4 + bit / 8] & (1 << (bit % 8))) != 0)
                        rows.Add(i * capacity + bit);
            }
            return rows;
        }
        return null;
    }

    private byte[]? RowBytes(int page, int row)
    {
        // A definition page holds no rows.
        if (Page(page) is not { } pageData || AccessFormat.IsPageType(pageData.Span, 2)) return null;
        foreach (var slot in Format.Slots(pageData.Span))
            if (slot.Index == row)
                return pageData.Span.Slice(slot.Start, slot.Length).ToArray();
        return null;
    }

    /// <summary>
    /// The live rows, and the ones the file marks deleted, on the pages that name this table.
    /// </summary>
    private void ReadRows(Table table, List<int> pages, CancellationToken cancellation)
    {
        var definition = table.Definition;
        // Pages the usage map names that no walked page confirms are lost.
        var usageRows = UsageMap(definition.UsageMap);
        // A page counts as lost only when it is in the usage map but no walked page names this
        // table as its owner.
        var walked = pages.ToHashSet();
        if (usageRows is not null)
            table.LostPages += usageRows.Count(page => page > 0 && !walked.Contains(page));

        // Rows some overflow row on these pages points at: they are read through that row, not on their own.
        var continued = new HashSet<(int Page, int Row)>();
        // All overflow targets are collected before any row is read, so a target is skipped
        // whether its page comes before or after the pointer's page.
        foreach (var ownedPage in pages)
        {
            if (Page(ownedPage) is not { } pageData) continue;
            foreach (var slot in Format.Slots(pageData.Span))
                if (slot.Overflow && !slot.Deleted && slot.Length >= 4)
                    continued.Add(AccessFormat.RowPointer(pageData.Span.Slice(slot.Start, 4)));
        }

        foreach (var ownedPage in pages)
        {
            cancellation.ThrowIfCancellationRequested();
            if (Page(ownedPage) is not { } pageData) continue;
            var inMap = usageRows is null || usageRows.Contains(ownedPage);
            var header = BinaryPrimitives.ReadUInt16LittleEndian(pageData.Span.Slice(Format.RowCountOffset));
            var slots = Format.Slots(pageData.Span);
            if (inMap && header > 0 && slots.Count == 0) { table.LostPages++; continue; }   // a row count that decodes to nothing — count it as a lost page
            foreach (var slot in slots)
            {
                if (continued.Contains((ownedPage, slot.Index))) continue;
                var bytes = pageData.Span.Slice(slot.Start, slot.Length).ToArray();
                // Rows on pages outside the usage map are kept, but as deleted rows.
                var deleted = slot.Deleted || slot.Overflow || !inMap;
                if (slot.Overflow && !slot.Deleted && inMap)
                {
                    // An overflow row: the row itself lives where its pointer says, on one of this table's pages.
                    var (overflowPage, overflowRow) = AccessFormat.RowPointer(bytes.AsSpan());
                    // A pointer is followed only into a page this table owns.
                    var first = walked.Contains(overflowPage) ? RowBytes(overflowPage, overflowRow) : null;
                    // Values lost inside a row joined this way are not added to LostValues.
                    var joined = first is null ? null : Decode(first, table, out _);
                    if (joined is null)
                        table.LostRows++;
                    else
                        table.Rows.Add(joined);
                    continue;
                }
                var frame = Decode(bytes, table, out var lost);
                if (frame is null)
                {
                    if (!deleted) table.LostRows++;          // a deleted slot nothing could be made of is not a row anyone had
                    continue;
                }
                if (deleted) table.DeletedRows.Add(frame);
                else { table.Rows.Add(frame); table.LostValues += lost; }
            }
        }
    }

    /// <summary>Row bytes in, one frame out: null if the row's own lengths say it is not one of this table's rows.</summary>
    private string[]? Decode(byte[] row, Table table, out int lost)
    {
        lost = 0;
        if (Format.Crack(row, table.Definition) is not { } cracked) return null;
        var frame = new string[cracked.Length];
        for (var i = 0; i < cracked.Length; i++)             // every column gets its own cell, whatever the definition says about it
        {
            frame[i] = Format.Value(row, table.Definition.Columns[i], cracked[i], Ansi, LongValue, out var isLost);
            if (isLost) lost++;
        }
        return frame;
    }

    private byte[]? LongValue(ReadOnlySpan<byte> field, out bool partial)
    {
        partial = false;
        var word = BinaryPrimitives.ReadUInt32LittleEndian(field);
        // The low 30 bits are the length and the top two bits choose the storage. For example,
        // 0x80000005 is 5 bytes stored inline.
        var length = (int)(word & 0x3FFFFFFF);
        // A damaged length word cannot make this allocate more than MaxLongValue.
        if (length > MaxLongValue) return null;
        if ((word & 0x80000000) != 0)                        // an inline value, after the 12-byte field header
        {
            var inline = field.Slice(12);
            if (inline.Length < length) partial = true;
            return inline[..Math.Min(length, inline.Length)].ToArray();
        }
        var pointer = BinaryPrimitives.ReadInt32LittleEndian(field[4..]);
        if ((word & 0x40000000) != 0)                        // one chunk, in the row the pointer names
        {
            var (page, row) = AccessFormat.RowPointer(BitConverter.GetBytes(pointer));
            if (RowBytes(page, row) is not { } chunk) return null;
            if (chunk.Length < length) partial = true;
            return chunk[..Math.Min(length, chunk.Length)];
        }
        // A word with both top bits set is not a layout this reader follows.
        if ((word & 0xC0000000) != 0) return null;
        using var stream = new MemoryStream();               // a run of chunks, 4 bytes of next pointer in front
        var seen = new HashSet<int>();
        while (stream.Length < length)
        {
            if (pointer == 0 || !seen.Add(pointer) || seen.Count > 100000) break;   // end, loop, or too long a run
            var (page, row) = AccessFormat.RowPointer(BitConverter.GetBytes(pointer));
            if (RowBytes(page, row) is not { Length: >= 4 } chunk) break;
            pointer = BinaryPrimitives.ReadInt32LittleEndian(chunk);
            // Only as many bytes as the length still needs are taken, so the last chunk never runs
            // past it.
            stream.Write(chunk, 4, (int)Math.Min(chunk.Length - 4, length - stream.Length));
        }
        // An empty result means no chunk could be read at all, which is different from a short
        // value.
        if (stream.Length == 0) return null;
        if (stream.Length < length) partial = true;
        return stream.ToArray();
    }

    public sealed class Table
    {
        public required string Name { get; init; }
        public required AccessFormat.TableDefinition Definition { get; init; }
        public bool InCatalog { get; init; }
        public List<string[]> Rows { get; } = new();
        public List<string[]> DeletedRows { get; } = new();
        public int LostPages { get; set; }
        public int LostRows { get; set; }
        public int LostValues { get; set; }
        /// <summary>
        /// A table is damaged if anything was lost, if its definition chain broke, or if it yielded
        /// fewer live rows than its definition's count.
        /// </summary>
        public bool Damaged =>
            LostPages > 0 || LostRows > 0 || LostValues > 0 || Definition.ChainBroken
            || Definition.RowCount > Rows.Count;             // a count the file's own rows do not reach is a count the answer is short of
    }
}
