using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// Examines a database file one page after another, links the pages into trees,
/// and decodes every record it can find - the intact ones and the ones the
/// engine deleted.
///
/// The walk is iterative, and the work it does is bounded.
/// </summary>
internal sealed class SqliteSalvage
{
    public required SqliteHeader Header { get; init; }
    public required SqliteImage Image { get; init; }
    /// <summary>Whether the page size was found by searching the pages rather than taken from the header.</summary>
    public bool PageSizeGuessed { get; init; }

    private PageUse[] _use = [];
    private int[] _owner = [];  // the table a page belongs to, where a tree says so
    private readonly List<long> _types = [];
    private readonly List<SqlValue> _values = [];
    private CancellationToken _cancellation;
    private int _steps;

    /// <summary>
    /// Reads the header, finds the page size and checks that the bytes are a
    /// database at all. The database is then walked at the page count its header
    /// claims, capped at what the file holds; a claim bigger than the file is a
    /// truncation. When that walk finds problems and the file holds more pages
    /// than claimed, the whole file is walked too and the walk with fewer problems
    /// is kept. When asked, what is left is salvaged.
    /// </summary>
    public static SqliteSalvage? Analyse(byte[] data, IReadOnlyList<(long Offset, int Length)> unreadable,
        bool salvage, CancellationToken cancellation)
    {
        if (data.Length < 512) return null;
        var header = SqliteHeader.Read(data);

        (int pageSize, int reserved, bool guessed) = PageSizeOf(data, header);
        // Nothing readable, and not even the promise of one: someone else's file, not a database.
        if (pageSize == 0) return null;
        if (!header.MagicOk && !LooksLikeDatabase(data, pageSize, reserved)) return null;
        long filePages = data.Length / pageSize;
        if (filePages == 0) return null;
        long claimed = header.SizeValid ? header.DatabaseSize : filePages;

        SqliteSalvage Run(long pages)
        {
            var s = new SqliteSalvage
            {
                Header = header,
                Image = new SqliteImage(data, pageSize, reserved, pages),
                PageSizeGuessed = guessed,
                _cancellation = cancellation,
            };
            s.Check(unreadable, truncated: claimed > filePages);
            return s;
        }
        var best = Run(Math.Min(claimed, filePages));

        // A header that claims fewer pages than the file holds may be stale: the
        // pages past its count can still belong to the database. The whole file is
        // walked as well, and that reading is preferred when it finds fewer problems.
        if (!best.TreesWhole && claimed < filePages)
        {
            var whole = Run(filePages);
            if (whole.Problems.Count < best.Problems.Count) best = whole;
        }
        if (salvage && !best.Whole) best.SalvageRest();
        return best;
    }

    /// <summary>
    /// The page size and reserve the pages read with. The header's values are tried
    /// first and kept when its pages read as a database. Otherwise every power of two
    /// from 512 to 65,536 is tried and the one whose sampled pages read best wins;
    /// when none does, a header with an intact mark is believed after all.
    /// </summary>
    private static (int PageSize, int Reserved, bool Guessed) PageSizeOf(byte[] data, SqliteHeader h)
    {
        int hinted = h.Reserved;
        // A page must keep at least 480 usable bytes; a reserve that leaves less is taken as
        // damage, so a size of 512 allows a reserve of at most 32.
        if (h.PageSize > 0 && h.PageSize - hinted >= 480)
        {
            var image = new SqliteImage(data, h.PageSize, hinted, data.Length / h.PageSize);
            if (image.PageCount >= 1 && Score(image, 64) > 0) return (h.PageSize, hinted, false);
        }
        // The header's reserve is only believed alongside a usable page size.
        if (h.PageSize == 0 || h.PageSize - hinted < 480) hinted = 0;

        int bestSize = 0, bestScore = 0, bestReserved = 0;
        // When the header gives a usable reserve, each size is tried with that reserve and then
        // with none. Only a strictly higher score replaces the best, so on a tie the header's
        // reserve and the smaller size are kept.
        foreach (int reserved in hinted == 0 ? new[] { 0 } : new[] { hinted, 0 })
            for (int size = 512; size <= 65_536; size *= 2)
            {
                if (data.Length < size || size - reserved < 480) continue;
                int score = Score(new SqliteImage(data, size, reserved, data.Length / size), 2000);
                if (score > bestScore) (bestSize, bestScore, bestReserved) = (size, score, reserved);
            }

        // A fresh database with no user tables has one tree on its first page, so
        // it scores nothing. When the search found nothing, the header is believed
        // after all.
        if (bestSize == 0 && h.PageSize > 0 && h.MagicOk)
            return (h.PageSize, h.PageSize - hinted >= 480 ? hinted : 0, false);
        // bestSize stays 0 when no page anywhere read as an intact tree page, and Analyse then
        // turns the file away.
        return (bestSize, bestReserved, true);
    }

    private static int Score(SqliteImage image, int samples)
    {
        int trees = 0;
        // The stride spreads the samples over the whole file. For example, 100,000 pages and 2000
        // samples give a stride of 50, so pages 1, 51, 101 and so on are read; files with fewer
        // pages than samples read every page.
        long stride = Math.Max(1, image.PageCount / samples);
        for (long page = 1; page <= image.PageCount; page += stride)
            if (image.Header(page) is { } h)
            {
                var cells = image.Cells(h, out int damaged);
                if (damaged == 0 && image.SpaceAddsUp(h, cells))
                    trees++;
            }
        return trees;
    }

    private static bool LooksLikeDatabase(byte[] data, int pageSize, int reserved)
    {
        var image = new SqliteImage(data, pageSize, reserved, data.Length / pageSize);
        // The threshold is a quarter of the pages, but never less than 2 or more than 8. For
        // example, 12 pages need 3 intact trees and 1000 pages need 8.
        return Score(image, 2000) >= Math.Max(2, Math.Min(8, image.PageCount / 4));
    }

    /// <summary>
    /// Cancellation is checked only every 256 steps, so that the token is not read on every page or
    /// overflow link.
    /// </summary>
    private void Step() { if ((++_steps & 0xFF) == 0) _cancellation.ThrowIfCancellationRequested(); }

    /// <summary>
    /// Problems are capped at 10,000 so that a file full of garbage cannot grow the list without
    /// bound. Both comparisons between walks and TreesWhole see the capped count.
    /// </summary>
    private void Problem(string text) { if (Problems.Count < 10000) Problems.Add(text); }

    /// <summary>1, 2 or 3: what the text in this file is written in; 0 while unknown.</summary>
    public int Encoding { get; private set; }
    public bool FreelistBroken { get; private set; }
    public int DamagedTreePages { get; private set; }
    public int LostCells { get; private set; }
    public int UnreadablePages { get; private set; }
    public int UnusedPages { get; private set; }
    public int OrphanPagesAssigned { get; private set; }
    public int OrphanPagesUnassigned { get; private set; }
    public bool Truncated { get; private set; }
    public bool SchemaDamaged { get; private set; }

    public bool TreesWhole => Problems.Count == 0;
    public bool Whole => TreesWhole && HeaderProblems.Count == 0;

    private void Check(IReadOnlyList<(long Offset, int Length)> unreadable, bool truncated)
    {
        long pages = Image.PageCount;
        _use = new PageUse[pages + 1];
        _owner = new int[pages + 1];
        Array.Fill(_owner, -1);
        Truncated = truncated;
        if (truncated) Problem("The file ends before the last page the database records.");

        var bad = new HashSet<long>();
        foreach ((long offset, int length) in unreadable)
            for (long p = offset / Image.PageSize + 1; p <= (offset + length - 1) / Image.PageSize + 1 && p <= pages; p++)
                bad.Add(p);
        UnreadablePages = bad.Count;

        CheckHeader();

        // The page holding the byte at offset 2^30 is the lock-byte page. It is marked first so
        // that no tree, chain or free list can claim it; with 4096-byte pages it is page 262,145.
        long lock_page = 0x4000_0000L / Image.PageSize + 1;
        if (lock_page <= pages) _use[lock_page] = PageUse.LockByte;

        // A database that keeps a page map says where its pages are, page by page.
        var largestRoot = Header.LargestRoot;
        if (largestRoot != 0)
        {
            // Each pointer-map page describes the next usable/5 pages, so the maps sit on page 2
            // and then every usable/5 + 1 pages. For example, 4096 usable bytes give 819 entries,
            // putting maps on pages 2, 822, 1642 and so on.
            long usable = Image.Usable / 5;
            for (long p = 2; p <= pages; p += usable + 1)
            {
                // A map that would land on the lock-byte page moves one page further on.
                long map = p == lock_page ? p + 1 : p;
                if (map <= pages) _use[map] = PageUse.PointerMap;
            }
        }

        // The schema has to be read before the table walks, because it supplies the root pages and
        // the definitions that decide which walk each table gets.
        ReadSchema();

        for (int t = 0; t < Tables.Count; t++)
        {
            var table = Tables[t];
            if (table.Entry is not { } entry || entry.RootPage <= 0) continue;
            int before = Problems.Count;
            // WITHOUT ROWID tables are stored as index-shaped trees, so they are walked as keyed
            // trees and their rows have no rowid.
            if (table.Definition is { WithoutRowid: true })
                WalkKeyed(entry.RootPage, t, table);
            else
                WalkTable(entry.RootPage, t, table);
            table.Problems += Problems.Count - before;
        }
        // Indexes are walked for their pages only: what they contain is what is in the tables.
        foreach (var index in Schema.Where(e => e.Type == "index" && e.RootPage > 0))
            WalkTree(index.RootPage, table: false, owner: -2, PageUse.IndexLeaf, PageUse.IndexInterior, null);

        // The free list is walked last, so a page already claimed by a tree makes the list count
        // as broken rather than being counted as free.
        WalkFreelist();
        for (long p = 1; p <= pages; p++) if (_use[p] == PageUse.Unknown) UnusedPages++;
        // When the free list is broken, pages it failed to reach would be counted as unused, so
        // they are not reported as a separate problem.
        if (UnusedPages > 0 && !FreelistBroken)
            Problem($"{UnusedPages:N0} pages are used by nothing the database records.");
    }

    private void CheckHeader()
    {
        var h = Header;
        if (!h.MagicOk) HeaderProblems.Add("the header's \"SQLite format 3\" mark is damaged");
        if (h.PageSize != Image.PageSize)
            HeaderProblems.Add($"the page size it records is wrong ({Image.PageSize:N0} bytes, found from the pages)");
        if (h.Reserved != Image.PageSize - Image.Usable)
            HeaderProblems.Add("its reserved-space field is wrong");
        if (h.MaxFraction != 64 || h.MinFraction != 32 || h.LeafFraction != 32)
            HeaderProblems.Add("its payload fractions are damaged");
        if (h.WriteVersion is not (1 or 2) || h.ReadVersion is not (1 or 2))
            HeaderProblems.Add("its file-format version bytes are damaged");
        if (h.SizeValid && h.DatabaseSize != Image.PageCount)
            HeaderProblems.Add($"the page count it records ({h.DatabaseSize:N0}) is not the file's ({Image.PageCount:N0})");
        if (h.SchemaFormat is < 1 or > 4) HeaderProblems.Add("its schema-format number is damaged");
        if (h.TextEncoding is < 1 or > 3) HeaderProblems.Add("its text-encoding field is damaged");
        // Header bytes 72 to 91 are expected to be zero.
        for (int i = 72; i < 92; i++) if (Image.Data[i] != 0) { HeaderProblems.Add("its reserved bytes are not zero"); break; }

        // Encoding stays 0 when the header field is damaged. It can then be set later from the
        // first schema row that decodes, or by GuessEncoding.
        Encoding = h.TextEncoding is >= 1 and <= 3 ? (int)h.TextEncoding : 0;
    }

    // ------------------------------------------------------------ the schema

    private void ReadSchema()
    {
        var entries = new List<SchemaEntry>();

        // Page 1 is marked as schema even when its header does not read, so that no later scan of
        // pages 2 and up claims it and the free-list checks do not count it as unused.
        if (Image.PageCount >= 1 && Image.Header(1) == null) _use[1] = PageUse.Schema;

        var root = Image.Header(1);
        if (root is { IsTable: true })
        {
            int before = Problems.Count;
            WalkTree(1, table: true, owner: -3, PageUse.Schema, PageUse.Schema, (page, cell, payload, partial) =>
            {
                if (!partial && SqliteFormat.DecodeRecord(payload, _values, false, out _)
                    && SchemaRow(_values) is { } e)
                    entries.Add(e);
                else LostCells++;
            });
            if (Problems.Count > before) SchemaDamaged = true;
        }
        else
        {
            SchemaDamaged = true;
            Problem("Page 1, which holds the list of tables, is damaged.");
            DamagedTreePages++;
            // The intact cells still speak for themselves: five text/text/text/int/something
            // values is a row of the table. The page past its header is swept.
            foreach (var row in CarveIntact(1, 108, Image.Usable,
                n => n == 5))
                if (SchemaRow(row.Values) is { } e) entries.Add(e);
        }

        // When the schema is damaged, its rows may still sit on pages nothing else
        // claims: a leaf page whose every cell decodes to a schema row is taken as
        // part of the schema.
        if (SchemaDamaged)
        {
            // Only leaf pages (type 13) that nothing has claimed are tried. A single cell that is
            // not a schema row rejects the whole page.
            for (long p = 2; p <= Image.PageCount; p++)
            {
                Step();
                if (_use[p] != PageUse.Unknown) continue;
                var h = Image.Header(p);
                if (h is not { Type: 13 } || Image.Cells(h, out _) is not { Count: > 0 } cells) continue;

                var rows = new List<SchemaEntry>();
                foreach (var cell in cells)
                {
                    var payload = Payload(p, cell, false, out bool damaged);
                    if (damaged || !SqliteFormat.DecodeRecord(payload, _values, false, out _)
                        || SchemaRow(_values) is not { } e) { rows.Clear(); break; }
                    rows.Add(e);
                }
                if (rows.Count == 0) continue;
                _use[p] = PageUse.Schema;
                foreach (var e in rows)
                    if (entries.All(x => x.Name != e.Name)) { entries.Add(e); SchemaFromLostPages.Add(e); }
            }
        }

        var seenRoots = new HashSet<long>();
        foreach (var e in entries)
        {
            // The first definition of a name wins, whether it came through the root or off a lost page.
            if (Schema.Any(s => s.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase))) continue;
            // Two entries cannot share a root page: the first one keeps it.
            if (e.RootPage > 0 && !seenRoots.Add(e.RootPage)) continue;
            Schema.Add(e);
        }

        // The CREATE text is how the columns are known: a virtual table, or a table
        // without one, gets no definition, and its pages are still walked.
        foreach (var e in Schema.Where(e => e.Type == "table"))
        {
            // A table with no CREATE text, or a virtual table, gets a null definition. It still
            // gets an entry when it has a root page, so its tree is walked; OwnerOf and
            // CarveDeleted then skip it.
            var def = e.Sql is null || SqliteSchema.IsVirtual(e.Sql) ? null : SqliteSchema.ParseTable(e.Sql);
            if (e.RootPage > 0)
                Tables.Add(new SalvagedTable { Name = e.Name, Entry = e, Definition = def });
        }
    }

    private SchemaEntry? SchemaRow(IReadOnlyList<SqlValue> v)
    {
        if (v.Count != 5 || v[0].Kind != SqlKind.Text || v[1].Kind != SqlKind.Text
            || v[2].Kind != SqlKind.Text) return null;
        if (v[3].Kind is not (SqlKind.Null or SqlKind.Integer)
            || v[4].Kind is not (SqlKind.Null or SqlKind.Text)) return null;

        if (Encoding == 0)
        {
            // With the encoding unknown, it is taken from whichever of the three decodings turns
            // the type column into a known kind. Once set, it stays fixed for every later row.
            foreach (int e in new[] { 1, 2, 3 })
            {
                string type = SqliteFormat.TextEncoding(e).GetString(v[0].Bytes);
                if (type is "table" or "index" or "view" or "trigger") { Encoding = e; break; }
            }
            if (Encoding == 0) return null;
        }
        var encoding = SqliteFormat.TextEncoding(Encoding);
        string kind = encoding.GetString(v[0].Bytes);
        if (kind is not ("table" or "index" or "view" or "trigger")) return null;

        string? sql = v[4].Kind == SqlKind.Text ? encoding.GetString(v[4].Bytes) : null;
        if (sql != null && !sql.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)) return null;
        long rootPage = v[3].Kind == SqlKind.Integer ? v[3].Integer : 0;
        // A root page outside the file counts as no root page, so the table is listed but never
        // walked.
        if (rootPage < 0 || rootPage > Image.PageCount) rootPage = 0;

        return new SchemaEntry(kind, encoding.GetString(v[1].Bytes), encoding.GetString(v[2].Bytes),
            rootPage, sql);
    }

    // ------------------------------------------------------------- the walk

    private void WalkTable(long root, int owner, SalvagedTable table)
    {
        WalkTree(root, table: true, owner, PageUse.TableLeaf, PageUse.TableInterior, (page, cell, payload, partial) =>
        {
            if (!SqliteFormat.DecodeRecord(payload, _values, partial, out int damaged))
            {
                LostCells++;
                Problem($"A row on page {page} of table '{table.Name}' could not be read.");
                return;
            }
            bool broken = partial || damaged > 0;
            if (broken) table.PartialRows++;
            // A row whose overflow chain broke, or whose record came out short, counts as partial.
            table.Rows.TryAdd(cell.Rowid, new SalvagedRow(cell.Rowid, _values.ToArray(), broken, page));
        });
    }

    private void WalkKeyed(long root, int owner, SalvagedTable table)
    {
        WalkTree(root, table: false, owner, PageUse.IndexLeaf, PageUse.IndexInterior, (page, cell, payload, partial) =>
        {
            if (!SqliteFormat.DecodeRecord(payload, _values, partial, out int damaged))
            {
                LostCells++;
                return;
            }
            if (partial || damaged > 0) table.PartialRows++;
            // Keyed rows have no rowid, and long.MinValue stands for "none" throughout Place.
            table.KeyedRows.Add(new SalvagedRow(long.MinValue, _values.ToArray(), partial || damaged > 0, page));
        });
    }

    /// <summary>
    /// Walks a tree of either kind iteratively, marking every page it reaches. A
    /// page out of range, reached twice, or more than 40 levels down is reported
    /// and not followed.
    /// </summary>
    /// <param name="onCell">
    /// Called with each cell's page, the cell, its payload, and whether a broken
    /// overflow chain cut it short. Null when only the pages are wanted.
    /// </param>
    private void WalkTree(long root, bool table, int owner, PageUse leafUse, PageUse interiorUse,
        Action<long, BTreeCell, byte[], bool>? onCell)
    {
        var stack = new Stack<(long Page, int Depth, long Low, long High)>();
        // The bounds start unlimited. Each child then gets the rowid range between its
        // neighbouring separator keys, which the ordering checks below use.
        stack.Push((root, 0, long.MinValue, long.MaxValue));

        while (stack.Count > 0)
        {
            Step();
            var (number, depth, low, high) = stack.Pop();

            if (!Image.InRange(number)) { Problem($"A tree points to page {number}, past the end of the database."); continue; }
            // Any page already claimed, whether by this tree or by another one, is reported and
            // not followed. This also stops cycles.
            if (_use[number] != PageUse.Unknown) { Problem($"Page {number} is reached twice."); continue; }
            if (depth > 40) { Problem($"The tree through page {number} is too deep to be real."); continue; }

            // A tree's kind has to match: a table tree must not lead to index pages, or the
            // reverse.
            if (Image.Header(number) is not BTreePage h || h.IsTable != table)
            {
                DamagedTreePages++;
                Problem($"Page {number} should be part of a tree and is not.");
                continue;
            }
            // The page is claimed before its cells are checked, so a damaged page still counts as
            // used and still belongs to its owner.
            _use[number] = h.IsLeaf ? leafUse : interiorUse;
            _owner[number] = owner;

            var cells = Image.Cells(h, out int bad);
            if (bad > 0 || !Image.SpaceAddsUp(h, cells))
            {
                DamagedTreePages++;
                LostCells += bad;
                Problem($"The cells of page {number} do not fit together.");
            }

            if (!h.IsLeaf)
            {
                // Every child's key range is known only once its neighbours are read,
                // so the children are stacked in reverse order and given their bounds
                // as they were found.
                var children = new List<(long Page, long Low, long High)>(cells.Count + 1);
                long bound = low;
                foreach (var cell in cells)
                {
                    if (table)
                    {
                        // A rowid must be greater than the previous key and at most the upper
                        // bound of the range. long.MinValue as the lower bound means there is no
                        // lower bound yet.
                        if (cell.Rowid is var k && (k <= bound && bound != long.MinValue || k > high))
                            Problem($"The keys of page {number} are out of order.");
                        children.Add((cell.LeftChild, bound, cell.Rowid));
                        bound = cell.Rowid;
                    }
                    else
                    {
                        children.Add((cell.LeftChild, long.MinValue, long.MaxValue));
                        // An index's interior cells carry entries too: their payloads are
                        // read so that their overflow pages are marked.
                        if (onCell != null)
                        {
                            var payload = Payload(number, cell, true, out bool broken);
                            onCell(number, cell, payload, broken);
                        }
                        else Payload(number, cell, true, out _);
                    }
                }
                // The right child takes the keys above the last separator, up to the parent's own
                // upper bound.
                children.Add((h.RightChild, bound, high));
                // The children are pushed in reverse, so the leftmost one is popped first and the
                // tree is read in key order.
                for (int i = children.Count - 1; i >= 0; i--)
                    stack.Push((children[i].Page, depth + 1, children[i].Low, children[i].High));
            }
            else
            {
                long last = low;
                foreach (var cell in cells)
                {
                    if (table)
                    {
                        if (cell.Rowid is var k && (k <= last && last != long.MinValue || k > high))
                            Problem($"The rows of page {number} are out of order.");
                        last = cell.Rowid;
                    }
                    var payload = Payload(number, cell, true, out bool broken);
                    onCell?.Invoke(number, cell, payload, broken);
                }
            }
        }
    }

    /// <summary>
    /// A cell's payload, following its overflow chain. When the chain breaks, the
    /// part read so far is returned and the cell marked as broken rather than
    /// dropped.
    /// </summary>
    private byte[] Payload(long pageNumber, BTreeCell cell, bool mark, out bool broken)
    {
        broken = false;
        var page = Image.Page(pageNumber);
        // A payload that fits entirely on the page has no overflow chain.
        if (cell.Payload == cell.Local) return page.Slice(cell.LocalStart, cell.Local).ToArray();

        var whole = new byte[cell.Payload];
        page.Slice(cell.LocalStart, cell.Local).CopyTo(whole);
        long at = cell.Local;
        uint next = cell.Overflow;
        // A salvage read claims no pages. Its own seen set is what stops a chain from looping.
        var seen = mark ? null : new HashSet<long>();

        while (at < cell.Payload)
        {
            Step();
            // During a walk an overflow page must be unclaimed; during a salvage it may
            // be unclaimed or free, and each page is taken only once.
            bool fit = Image.InRange(next) && next != 1
                       && (mark ? _use[(int)next] == PageUse.Unknown
                                : _use[(int)next] is PageUse.Unknown or PageUse.FreeLeaf && seen!.Add(next));
            if (!fit)
            {
                broken = true;
                if (mark) Problem($"The overflow chain of a row on page {pageNumber} is broken.");
                break;
            }

            if (mark) { _use[(int)next] = PageUse.Overflow; _owner[(int)next] = _owner[pageNumber]; }

            var chunk = Image.Page(next);
            // Each overflow page holds a 4-byte pointer to the next page, followed by up to usable
            // minus 4 bytes of payload. The last page takes only what remains.
            int take = (int)Math.Min(Image.Usable - 4, cell.Payload - at);
            chunk.Slice(4, take).CopyTo(whole.AsSpan((int)at));
            at += take;
            next = BinaryPrimitives.ReadUInt32BigEndian(chunk);
        }
        // A broken chain returns only the bytes that were actually read, and not the zero-filled
        // tail.
        return broken ? whole[..(int)at] : whole;
    }

    private void WalkFreelist()
    {
        long left = Header.FreelistTrunk;
        long free = 0;
        int guard = 0;
        // A trunk page holds a 4-byte next pointer and a 4-byte count, so the number of leaf slots
        // is usable/4 - 2. For example, 4096 bytes give 1022 slots.
        int leavesPerTrunk = Image.Usable / 4 - 2;
        while (left != 0)
        {
            Step();
            // The guard counts trunk pages, so a loop of trunks cannot run for more steps than
            // there are pages.
            if (++guard > Image.PageCount || !Image.InRange(left) || _use[left] != PageUse.Unknown)
            {
                FreelistBroken = true; break;
            }
            _use[left] = PageUse.FreeTrunk;
            FreePages.Add(left);
            free++;

            var trunk = Image.Page(left);
            uint count = BinaryPrimitives.ReadUInt32BigEndian(trunk[4..]);
            if (count > leavesPerTrunk)
            {
                FreelistBroken = true; break;
            }
            for (int i = 0; i < count; i++)
            {
                uint leaf = BinaryPrimitives.ReadUInt32BigEndian(trunk[(8 + 4 * i)..]);
                // A bad leaf pointer marks the list as broken, but the remaining leaves on the
                // trunk are still read.
                if (!Image.InRange(leaf) || _use[leaf] != PageUse.Unknown) { FreelistBroken = true; continue; }
                _use[leaf] = PageUse.FreeLeaf;
                FreePages.Add(leaf);
                free++;
            }
            left = BinaryPrimitives.ReadUInt32BigEndian(trunk);
        }
        if (FreelistBroken) HeaderProblems.Add("its list of free pages is broken");
        else if (free != Header.FreelistCount)
            HeaderProblems.Add($"the free-page count it records ({Header.FreelistCount:N0}) is not the list's ({free:N0})");
    }

    // -------------------------------------------------------------- salvage

    private void SalvageRest()
    {
        if (Encoding == 0) Encoding = GuessEncoding();

        var lost = new Dictionary<(int Columns, bool Deleted), SalvagedTable>();

        // Page 1 is skipped because it is always the schema root.
        for (long p = 2; p <= Image.PageCount; p++)
        {
            Step();
            var use = _use[p];
            if (use is PageUse.Unknown or PageUse.FreeTrunk or PageUse.FreeLeaf)
            {
                // Rows found on a page of the free list are deleted ones.
                bool freePage = use != PageUse.Unknown;

                if (use == PageUse.FreeTrunk)
                {
                    // A trunk's next pointer, count and leaf pointers are skipped; a
                    // damaged count is capped so the carve still starts on the page.
                    uint ps = BinaryPrimitives.ReadUInt32BigEndian(Image.Page(p)[4..]);
                    // The count is capped before it is multiplied, so the carve never starts past
                    // the usable end of the page. For example, a count of 10 starts the carve at
                    // byte 48.
                    int psStart = (int)Math.Min(Image.Usable, 8 + 4L * Math.Min(ps, (uint)Image.Usable));
                    foreach (var row in CarveIntact(p, psStart, Image.Usable, n => n >= 2))
                        Place(row, -1, deleted: true, lost);
                    continue;
                }

                var h = Image.Header(p);
                if (h is not { Type: 13 }) continue;

                var cells = Image.Cells(h, out _);
                var keptRows = new List<SalvagedRow>();
                foreach (var cell in cells)
                {
                    var payload = Payload(p, cell, false, out bool broken);
                    if (SqliteFormat.DecodeRecord(payload, _values, broken, out int damaged) && _values.Count > 0)
                        keptRows.Add(new SalvagedRow(cell.Rowid, _values.ToArray(), broken || damaged > 0, p));
                }
                if (keptRows.Count == 0) continue;

                // Rows that fit one table's schema give the page to that table.
                int owner = OwnerOf(keptRows);
                if (owner >= 0)
                {
                    Tables[owner].OrphanPages++;
                    if (!freePage) OrphanPagesAssigned++;
                    _owner[p] = owner;
                    foreach (var r in keptRows) Place(r, owner, freePage, lost);
                }
                else
                {
                    if (!freePage) OrphanPagesUnassigned++;
                    foreach (var r in keptRows) Place(r, -1, freePage, lost);
                }
                // A salvaged page is re-marked as a table leaf. This is what lets the second pass
                // carve it for deleted rows when a table owns it.
                _use[p] = PageUse.TableLeaf;

                // A page no table claims is carved for deleted rows here; a claimed
                // one is carved with the table's other leaves below.
                if (owner < 0) CarveDeleted(h, owner, lost);
            }
        }

        // Every leaf a rowid table owns is carved for the rows deleted from it.
        for (long p = 2; p <= Image.PageCount; p++)
        {
            Step();
            // Every leaf owned by a table is included here, both the pages reached by the walk and
            // the orphan pages assigned above.
            if (_owner[p] < 0 || _use[p] != PageUse.TableLeaf) continue;
            // The definition must be present and not WITHOUT ROWID, because carving expects rowid
            // cells.
            if (Tables[_owner[p]].Definition is { WithoutRowid: false } &&
                Image.Header(p) is { Type: 13 } h) CarveDeleted(h, _owner[p], lost);
        }
        Tables.AddRange(lost.Values.OrderBy(t => t.Name, StringComparer.Ordinal));
    }

    private void Place(SalvagedRow row, int owner, bool deleted,
        Dictionary<(int, bool), SalvagedTable> lost)
    {
        // A row with no owner is tried on its own against every table, with the stricter threshold
        // for a single row.
        if (owner < 0) owner = OwnerOf([row], true);
        if (owner < 0)
        {
            // A row that fits no table goes to a lost-and-found table for its column
            // count, with its page and rowid in front of its values.
            if (!lost.TryGetValue((row.Values.Length, deleted), out var made))
                lost[(row.Values.Length, deleted)] = made = new()
                {
                    Name = $"lost_and_found_{row.Values.Length}_columns" + (deleted ? "_deleted" : ""),
                    LostAndFound = true,
                };
            // Each lost table is capped at 5,000,000 rows, and Seen drops rows whose values
            // repeat.
            if (made.KeyedRows.Count >= 5_000_000 || !made.Seen.Add(row.Values)) return;
            var v = new SqlValue[row.Values.Length + 2];
            v[0] = SqlValue.Int(row.Page);
            v[1] = row.Rowid == long.MinValue ? SqlValue.NullValue : SqlValue.Int(row.Rowid);
            row.Values.CopyTo(v, 2);
            made.KeyedRows.Add(row with { Values = v });
            return;
        }
        var table = Tables[owner];

        // IndexLiveRows is called before Live is used below, on every call.
        table.IndexLiveRows();
        if (!deleted && row.Rowid != long.MinValue)
        {
            if (!table.Rows.TryGetValue(row.Rowid, out var present))
            {
                // A live row on a page the tree did not reach is added to the table.
                table.Rows[row.Rowid] = row;
                table.Live.Add(row.Values);
                if (row.Partial) table.PartialRows++;
                return;
            }
            // A live copy of a row that is already present is dropped. A copy with different
            // values under the same rowid falls through and is kept with the deleted rows.
            if (SameValues(present.Values, row.Values)) return;
            // a deleted cell that happens to repeat a live rowid is still worth keeping
        }
        // Deleted rows that match a live row exactly are dropped, and each table keeps at most
        // 1,000,000 deleted rows.
        if (table.Live.Contains(row.Values) || table.Deleted.Count >= 1_000_000 || !table.Seen.Add(row.Values)) return;
        table.Deleted.Add(row);
    }

    internal static bool SameValues(SqlValue[] a, SqlValue[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (!a[i].SameAs(b[i])) return false;
        return true;
    }

    /// <summary>
    /// Which table rows belong to, read off their values against each rowid table's
    /// columns: a row with more columns than a table stores cannot be one of its rows.
    /// Only a table that fits well enough and stands out from the next best is named.
    /// </summary>
    private int OwnerOf(List<SalvagedRow> rows, bool deletedRow = false)
    {
        int bestIndex = -1;
        double best = double.NegativeInfinity, second = double.NegativeInfinity;
        for (int t = 0; t < Tables.Count; t++)
        {
            var def = Tables[t].Definition;
            if (def is null || def.WithoutRowid) continue;
            var columns = def.StoredColumns;
            int alias = AliasIndex(def);
            double score = 0;
            foreach (var row in rows)
            {
                // The rowid alias is stored as NULL in the record, so a row whose value in that
                // position is NULL scores well, and one with a value there is penalised.
                if (row.Values.Length > columns.Count) { score = double.NegativeInfinity; break; }
                // Records with fewer values than there are columns are allowed, because columns
                // added later are missing from older rows. A single row pays a higher penalty for
                // this.
                if (row.Values.Length < columns.Count) score -= deletedRow ? 2 : 0.5;
                for (int i = 0; i < row.Values.Length; i++)
                {
                    var v = row.Values[i];
                    score += i == alias ? (v.Kind == SqlKind.Null ? 1 : -3) : Fit(columns[i].Affinity, v.Kind);
                }
            }
            if (double.IsNegativeInfinity(score)) continue;
            score /= rows.Count;

            // A table whose walk found problems is more likely to have lost pages, so it
            // is favoured slightly.
            if (Tables[t].Problems > 0) score += 0.25;

            if (score > best) { second = best; best = score; bestIndex = t; }
            else if (score > second) second = score;
        }
        // A single row must fit more closely than a page of rows.
        var floor = deletedRow ? 0.6 : 0.3;

        // The average fit per row is divided by the column count, and the best table must lead the
        // next best by at least 0.5. For example, a best of 3.2 over 4 columns gives 0.8, which
        // passes the page floor of 0.3 if the second best is 2.7 or lower.
        return bestIndex < 0 || best / Math.Max(1, ColumnsOf(bestIndex)) < floor || best - second < 0.5
            ? -1 : bestIndex;
    }

    private int ColumnsOf(int table) => Math.Max(1, Tables[table].Definition?.StoredCount ?? 1);

    private static double Fit(SqlAffinity affinity, SqlKind kind) => (affinity, kind) switch
    {
        (_, SqlKind.Null) => .5,
        (SqlAffinity.Integer, SqlKind.Integer) => 1,
        (SqlAffinity.Integer, SqlKind.Real) => .5,
        (SqlAffinity.Integer, SqlKind.Text) => -1,
        (SqlAffinity.Integer, SqlKind.Blob) => -.5,
        (SqlAffinity.Text, SqlKind.Text) => 1,
        (SqlAffinity.Text, SqlKind.Blob) => 0,
        (SqlAffinity.Text, _) => -2,
        (SqlAffinity.Real, SqlKind.Integer or SqlKind.Real) => 1,
        (SqlAffinity.Real, SqlKind.Text) => -1,
        (SqlAffinity.Numeric, SqlKind.Integer or SqlKind.Real) => 1,
        (SqlAffinity.Numeric, SqlKind.Text) => 0,
        _ => .25,
    };

    /// <summary>Where a table's rowid alias is among its stored columns, or -1.</summary>
    public static int AliasIndex(SqlTableDefinition d)
    {
        int stored = 0;
        foreach (var c in d.Columns)
        {
            if (!c.Stored) continue;
            if (c.RowidAlias) return stored;
            stored++;
        }
        return -1;
    }

    /// <summary>
    /// Carves the rows deleted from a leaf page out of the unallocated space between
    /// its cell pointers and its content, and out of its free blocks. Where the
    /// owning table is known, only records of its column count are taken.
    /// </summary>
    private void CarveDeleted(BTreePage h, int owner, Dictionary<(int, bool), SalvagedTable> lost)
    {
        var d = owner >= 0 ? Tables[owner].Definition : null;
        int columns = d?.StoredCount ?? -1;
        // Without a known table, any record of two or more columns is accepted.
        Func<int, bool> fits = columns > 0 ? n => n == columns : n => n >= 2;

        // The unallocated gap runs from the end of the cell-pointer array up to the start of the
        // cell content area.
        int gapStart = h.PointersAt + 2 * h.CellCount;
        foreach (var row in CarveIntact(h.Number, gapStart, h.ContentStart, fits))
            Place(row, owner, deleted: true, lost);

        // A free block's first four bytes were overwritten when it was freed, so the
        // cell is first rebuilt against the table's definition; small blocks that
        // rebuild are not carved again.
        foreach (var (offset, size) in Image.Freeblocks(h))
        {
            bool recovered = false;
            if (d != null)
            {
                if (Headless(h.Number, offset, size, d) is { } r)
                { Place(r, owner, deleted: true, lost); recovered = true; }
            }
            // A free block larger than 64 bytes can still hold further records after the rebuilt
            // one, so it is carved as well.
            if (recovered && size <= 64) continue;
            foreach (var row in CarveIntact(h.Number, offset + 4, offset + size, fits))
                Place(row, owner, deleted: true, lost);
        }
    }

    /// <summary>
    /// The cells that can be read at any position in a stretch of a page: a payload
    /// length, a rowid, and a record whose header accounts exactly for its length,
    /// with a column count the caller accepts and values that look real. The bytes
    /// of a record taken are not read again.
    /// </summary>
    private IEnumerable<SalvagedRow> CarveIntact(long pageNumber, int from, int to, Func<int, bool> columnsFit)
    {
        var rows = new List<SalvagedRow>();
        if (from < 0 || to > Image.Usable || from >= to) return rows;

        var page = Image.Page(pageNumber).ToArray();
        // A payload is limited to what can fit on a single page after the smallest cell overhead,
        // so oversized lengths are rejected early.
        int maxPayload = Image.Usable - 35;

        // Every byte offset is tried as a possible start, because deleted records can start at any
        // position.
        for (int at = from; at + 3 < to; at++)
        {
            if (!SqliteFormat.ReadVarint(page, at, to, out long size, out int n)) continue;
            if (size < 3 || size > maxPayload) continue;
            if (!SqliteFormat.ReadVarint(page, at + n, to, out long rowid, out int m) || rowid < 1) continue;

            int body = at + n + m;
            if (body + size > to) continue;
            var payload = page.AsSpan(body, (int)size);
            if (!SqliteFormat.ReadRecordHeader(payload, _types, out int hdr, out long bodyLength, 2000))
                continue;
            // The header has to account for the bytes that follow it exactly.
            if (hdr + bodyLength != size || !columnsFit(_types.Count)) continue;
            // A record of nothing but NULLs says nothing and is skipped.
            if (_types.All(t => t == 0)) continue;
            if (!SqliteFormat.DecodeRecord(payload, _values, partial: false, out _)) continue;
            if (!Plausible(_values)) continue;   // unrelated runs of bytes, and the bytes left after them

            rows.Add(new SalvagedRow(rowid, _values.ToArray(), false, pageNumber));
            // The loop's own at++ then moves to the first byte after the record.
            at = body + (int)size - 1;   // the record's bytes belong to it now
        }
        return rows;
    }

    /// <summary>
    /// A free block's record rebuilt against the table's definition: the serial
    /// types are read from after the block's overwritten first four bytes. Either
    /// every column's type survived, or the first one was lost and is inferred from
    /// the bytes left over. The result is taken only when its values fit the columns.
    /// </summary>
    private SalvagedRow? Headless(long pageNumber, int offset, int size, SqlTableDefinition d)
    {
        int columns = d.StoredCount;
        if (columns < 2 || size < 8) return null;
        var page = Image.Page(pageNumber);
        int end = offset + size;
        var stored = d.StoredColumns;

        // The first attempt assumes the payload length and rowid took 3 overwritten bytes and the
        // header length byte survived. The second attempt assumes only 2 bytes went to them, so
        // the overwrite took the header length and the first column's serial type as well.
        foreach (int lost in new[] { 3, 2 })
        {
            var types = new List<long>();
            int at = offset + 4;
            int want = lost == 3 ? columns : columns - 1;
            bool ok = true;
            for (int c = 0; c < want && ok; c++)
            {
                if (!SqliteFormat.ReadVarint(page, at, end, out long t, out int n)
                    || SqliteFormat.SerialSize(t) < 0) { ok = false; break; }
                types.Add(t);
                at += n;
            }
            if (!ok) continue;
            long bodyLength = types.Sum(SqliteFormat.SerialSize);
            int start = at;
            if (lost == 2)
            {
                // The first column's type is the one that fits the bytes left over.
                long missing = end - start - bodyLength;
                // The leftover byte count is mapped back to a serial type. Counts 0 to 4 map to
                // themselves, 6 maps to type 5, and 8 maps to type 6 or type 7 for a REAL column.
                // Any other count is read as text or blob of that length; for example, 10 leftover
                // bytes give text type 33. Counts above 57 are not taken as a lost first column.
                if (missing < 0 || missing > 57) continue;
                long kept = missing switch
                {
                    0 => 0, 1 => 1, 2 => 2, 3 => 3, 4 => 4, 6 => 5,
                    8 => stored[0].Affinity == SqlAffinity.Real ? 7 : 6,
                    _ => stored[0].Affinity == SqlAffinity.Blob ? 12 + 2 * missing : 13 + 2 * missing,
                };
                // Five or seven bytes can only be a string, so a first column that is not TEXT or
                // BLOB rejects this reading.
                if (missing is 5 or 7 && stored[0].Affinity is not (SqlAffinity.Blob or SqlAffinity.Text))
                    continue;
                types.Insert(0, kept);
            }
            else if (start + bodyLength > end || end - (start + bodyLength) > 3) continue;

            var values = new SqlValue[columns];
            int pos = start;
            for (int c = 0; c < columns; c++)
            {
                long n = SqliteFormat.SerialSize(types[c]);
                if (pos + n > end) { ok = false; break; }
                values[c] = SqliteFormat.Decode(page.Slice(pos, (int)n), types[c]);
                pos += (int)n;
            }
            if (!ok || values.All(v => v.Kind == SqlKind.Null) || !Plausible(values)) continue;

            // Values that decode are not yet a row: they must also fit the columns they
            // claim to be for.
            double fit = 0;
            int alias = AliasIndex(d);
            for (int i = 0; i < columns; i++)
                fit += i == alias ? (values[i].Kind == SqlKind.Null ? 1 : -5) : Fit(stored[i].Affinity, values[i].Kind);
            // The rebuilt row has to average at least 0.6 per column. The alias penalty here is
            // -5, stricter than the -3 in OwnerOf.
            if (fit / columns < .6) continue;

            return new SalvagedRow(long.MinValue, values, true, pageNumber);
        }
        return null;
    }

    /// <summary>
    /// The test that sits between a decoded record and taking it for a row: every
    /// text value must look like text in the database's encoding.
    /// </summary>
    private bool Plausible(IReadOnlyList<SqlValue> values)
    {
        foreach (var v in values)
            if (v.Kind == SqlKind.Text && !SqliteFormat.LooksLikeText(v.Bytes, Encoding == 0 ? 1 : Encoding))
                return false;
        return true;
    }

    /// <summary>
    /// The text encoding, guessed from the intact rows' text values by which half
    /// of their 16-bit units the zero bytes are in.
    /// </summary>
    private int GuessEncoding()
    {
        int utf16le = 0, utf16be = 0, utf8 = 0, seen = 0;
        for (long p = 1; p <= Image.PageCount && seen + utf16le + utf16be < 200; p++)
        {
            var h = Image.Header(p);
            if (h is not { Type: 13 }) continue;
            foreach (var cell in Image.Cells(h, out _))
            {
                if (cell.Payload != cell.Local) continue;
                if (!SqliteFormat.DecodeRecord(Image.Page(p).Slice(cell.LocalStart, cell.Local), _values, false, out _)) continue;
                foreach (var v in _values.Where(v => v.Kind == SqlKind.Text && v.Bytes.Length >= 4))
                {
                    var b = v.Bytes;
                    int evenZero = 0, oddZero = 0;
                    for (int i = 0; i + 1 < b.Length; i += 2) { if (b[i] == 0) evenZero++; if (b[i + 1] == 0) oddZero++; }
                    // Text has to be mostly zeros in one byte position to count as UTF-16. For
                    // example, 10 bytes with 5 zeros at odd positions count as little-endian
                    // UTF-16.
                    if (oddZero * 2 > b.Length / 2) utf16le++;
                    else if (evenZero * 2 > b.Length / 2) utf16be++;
                    else utf8++;
                }
            }
        }
        // Ties go to UTF-8: each UTF-16 variant has to strictly outnumber UTF-8, and little-endian
        // wins a tie with big-endian.
        return utf16le > utf8 && utf16le >= utf16be ? 2 : utf16be > utf8 ? 3 : 1;
    }

    /// <summary>Pages that belong to nothing the database records, or to its free list.</summary>
    public List<long> PagesForFreelist()
    {
        var result = new List<long>();
        // Page 1 is never offered, because it must stay the schema root.
        for (long p = 2; p <= Image.PageCount; p++)
            if (_use[p] is PageUse.Unknown or PageUse.FreeTrunk or PageUse.FreeLeaf) result.Add(p);
        return result;
    }

    /// <summary>
    /// Pages outside the walked range read as unknown instead of throwing.
    /// </summary>
    public PageUse UseOf(long page) => page < 1 || page >= _use.Length ? PageUse.Unknown : _use[page];

    public Encoding Text => SqliteFormat.TextEncoding(Encoding == 0 ? 1 : Encoding);

    public List<string> Problems { get; } = [];
    public List<string> HeaderProblems { get; } = [];
    public List<long> FreePages { get; } = [];
    public List<SchemaEntry> Schema { get; } = [];
    public List<SalvagedTable> Tables { get; } = [];
    /// <summary>
    /// Table definitions found on pages the schema's own tree did not reach.
    /// </summary>
    public List<SchemaEntry> SchemaFromLostPages { get; } = [];
}
