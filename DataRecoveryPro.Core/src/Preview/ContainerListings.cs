using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Repair.Archives;
using DataRecoveryPro.Core.Repair.Databases;
using DataRecoveryPro.Core.Repair.Email;

namespace DataRecoveryPro.Core.Preview;

/// <summary>Read-only contents of the containers the preview pane offers to open:
/// RAR 4/5, 7-Zip, SQLite and the Outlook stores. Every piece is a pure function of
/// the bytes it is handed — the caller supplies the I/O.</summary>
internal static class ContainerListings
{
    /// <summary>The most RAR header blocks a listing walks.</summary>
    private const int MaxRarBlocks = 200_000;

    /// <summary>
    /// This NID is the root folder. It is left out of the listing and stops each path walk.
    /// </summary>
    private const uint RootFolder = 290;
    private const int TypeFolder = 2;
    private const int TypeMessage = 4;

    internal sealed record ArchiveItem(string Name, long Size, bool Folder);

    // -- RAR ----------------------------------------------------------------------

    /// <summary>What a RAR file's headers say: the file is a sequence of typed blocks,
    /// each with its own CRC, and the listing is the file-header blocks on the way.</summary>
    internal sealed class RarListing
    {
        public List<ArchiveItem> Items { get; } = [];
        public int Total { get; set; }

        /// <summary>True when the listing could not be read without the password
        /// (RAR 5 encrypts each header separately; RAR 4 can encrypt them too).</summary>
        public bool Encrypted { get; set; }

        /// <summary>True when the walk reached the end-of-archive block (or, for RAR 4,
        /// ended exactly at the end of the file).</summary>
        public bool Complete { get; set; }

        public bool OpenedWithPassword { get; set; }

        /// <summary>4 or 5, by the signature.</summary>
        public int Version { get; set; }
    }

    /// <summary><paramref name="read"/> is called with an absolute offset; a short
    /// result means a truncated file and ends the walk. At most
    /// <paramref name="max"/> items are kept; Total counts them all.</summary>
    public static RarListing ListRar(Func<long, int, byte[]> read, long length, int max,
                                     string? password = null)
    {
        byte[] head = read(0, 8);
        if (head.Length < 7 || head[0] != 0x52 || head[1] != 0x61 || head[2] != 0x72
            || head[3] != 0x21 || head[4] != 0x1A || head[5] != 0x07)
            return null!;
        // The seventh byte picks the format: 0x00 for RAR 4, and 0x01 followed by 0x00 for RAR 5.
        if (head[6] == 0x00) return Rar4(read, length, max);
        if (head[6] == 0x01 && head.Length == 8 && head[7] == 0x00)
            return Rar5(read, length, max, password);
        return null!;
    }

    private static RarListing Rar4(Func<long, int, byte[]> read, long length, int max)
    {
        RarListing listing = new() { Version = 4 };
        long posn = 7;
        // Both the block cap and the length check stop the loop on a looping or oversized chain.
        for (int block = 0; block < MaxRarBlocks && posn + 7 <= length; block++)
        {
            byte[] header = read(posn, 7);
            if (header.Length < 7) return listing;
            int type = header[2];
            int flags = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(3));
            int headSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(5));
            if (headSize < 7) return listing;
            byte[] block0 = read(posn, headSize);
            if (block0.Length < headSize) return listing;
            // The stored CRC is the low 16 bits of a CRC-32 over the block after the CRC field.
            if ((ushort)Crc32.Compute(block0.AsSpan(2))
                != BinaryPrimitives.ReadUInt16LittleEndian(block0)) return listing;
            long dataSize = 0;
            // Flag bit 0x8000 means a 32-bit data size follows the header, so the walk can skip
            // the data.
            if ((flags & 0x8000) != 0 && headSize >= 11)
                dataSize = BinaryPrimitives.ReadUInt32LittleEndian(block0.AsSpan(7));

            switch (type)
            {
                case 0x73: // main header — MHD_PASSWORD
                    // The main-header password flag means the headers after it are encrypted. This
                    // path has no way to decrypt them.
                    if ((flags & 0x0080) != 0) { listing.Encrypted = true; return listing; }
                    break;
                case 0x74: // file header
                    if (headSize >= 32)
                    {
                        long packed = BinaryPrimitives.ReadUInt32LittleEndian(block0.AsSpan(7));
                        long unpacked = BinaryPrimitives.ReadUInt32LittleEndian(block0.AsSpan(11));
                        int nameLen = BinaryPrimitives.ReadUInt16LittleEndian(block0.AsSpan(26));
                        int at = 32;
                        if ((flags & 0x0100) != 0 && headSize >= 40)
                        {
                            // Flag bit 0x0100 means high 32-bit halves follow, so sizes of 4 GiB
                            // and more can be stored.
                            packed |= (long)BinaryPrimitives.ReadUInt32LittleEndian(block0.AsSpan(32)) << 32;
                            unpacked |= (long)BinaryPrimitives.ReadUInt32LittleEndian(block0.AsSpan(36)) << 32;
                            at = 40;
                        }
                        dataSize = packed;
                        if (at + nameLen > block0.Length) return listing;
                        string name = Rar4Name(block0.AsSpan(at, nameLen), (flags & 0x0200) != 0);
                        listing.Total++;
                        if (listing.Items.Count < max)
                            listing.Items.Add(new(name.Replace('\\', '/'),
                                                  unpacked, (flags & 0xE0) == 0xE0));
                    }
                    break;
                case 0x7B: // end of archive
                    listing.Complete = true;
                    return listing;
            }
            // File headers set dataSize from the packed size, which may be the 64-bit value. Other
            // blocks use the 32-bit size from flag 0x8000.
            posn += headSize + dataSize;
        }
        // Running out of blocks without an end block counts as complete only when the last block
        // ended exactly at the file length.
        listing.Complete = posn == length;
        return listing;
    }

    /// <summary>A RAR 4 file name. Without the Unicode flag (or without a NUL) it is
    /// read up to the NUL as UTF-8; otherwise a NUL separates the legacy
    /// one-byte-per-character copy from an encoded UTF-16 form (a bit stream of
    /// literals, raw characters and 2..129-length runs copied from the legacy name,
    /// with the high bits from the byte right after the NUL). An empty encoded part
    /// gives the legacy copy as Latin-1.</summary>
    internal static string Rar4Name(ReadOnlySpan<byte> raw, bool unicode)
    {
        int nul = raw.IndexOf((byte)0);
        if (!unicode || nul < 0) return Encoding.UTF8.GetString(nul < 0 ? raw : raw[..nul]);
        ReadOnlySpan<byte> seed = raw[..nul], coded = raw[(nul + 1)..];
        var sb = new StringBuilder();
        if (coded.Length == 0) return Encoding.Latin1.GetString(seed);

        // The first encoded byte supplies the high byte for the type-1 and corrected-copy
        // characters.
        int posn = 0, high = coded[posn++];
        int flags = 0, flagBits = 0;
        // The 1024-character cap bounds the output for a stream that never ends.
        while (posn < coded.Length && sb.Length < 1024)
        {
            // Each flag byte carries four 2-bit opcodes, read from the top two bits down.
            if (flagBits == 0) { flags = coded[posn++]; flagBits = 8; }
            switch (flags >> 6)
            {
                case 0: // literal
                    if (posn < coded.Length) sb.Append((char)coded[posn++]);
                    break;
                case 1: // literal with the high byte attached
                    if (posn < coded.Length) sb.Append((char)(coded[posn++] + (high << 8)));
                    break;
                case 2: // a raw UTF-16 character
                    if (posn + 1 >= coded.Length) { posn = coded.Length; break; }
                    sb.Append((char)(coded[posn] | (coded[posn + 1] << 8)));
                    posn += 2;
                    break;
                default: // 3: a copy out of the legacy name
                    if (posn >= coded.Length) break;
                    int b = coded[posn++];
                    if ((b & 0x80) != 0)
                    {
                        if (posn >= coded.Length) break;
                        int correction = coded[posn++];
                        // A copy of length (b & 0x7F) + 2 takes legacy bytes at the current output
                        // position and adds the correction modulo 256. For example, b = 0x81
                        // copies 3 characters.
                        for (int length = (b & 0x7F) + 2; length > 0 && sb.Length < seed.Length;
                             length--)
                            sb.Append((char)(((seed[sb.Length] + correction) & 0xFF) + (high << 8)));
                    }
                    else
                    {
                        for (int length = b + 2; length > 0 && sb.Length < seed.Length; length--)
                            sb.Append((char)seed[sb.Length]);
                    }
                    break;
            }
            flags = (flags << 2) & 0xFF;
            flagBits -= 2;
        }
        return sb.ToString();
    }

    private static RarListing Rar5(Func<long, int, byte[]> read, long length, int max, string? password)
    {
        RarListing listing = new() { Version = 5 };
        byte[]? key = null;
        try
        {
            Rar5Walk(read, length, max, password, listing, ref key);
            return listing;
        }
        finally
        {
            // Zero the derived key whichever way the walk ends.
            if (key != null) CryptographicOperations.ZeroMemory(key);
        }
    }

    private static void Rar5Walk(Func<long, int, byte[]> read, long length, int max,
                                 string? password, RarListing listing, ref byte[]? key)
    {
        // RAR 5 blocks start after the 8-byte signature.
        long posn = 8;
        for (int block = 0; block < MaxRarBlocks && posn + 6 <= length; block++)
        {
            byte[] head; int sizeLen; long blockSize;
            // Until the encryption block is met, headers are read in the clear. After that, every
            // header is decrypted with the derived key.
            if (key == null)
            {
                head = read(posn, 7);
                if (head.Length < 5) break;
                int p = 4;
                // The header size vint starts after the 4-byte CRC. Its length in bytes (sizeLen)
                // is needed to place the fields that follow it.
                if (!RarVint(head, ref p, out blockSize) || blockSize <= 0
                    || blockSize > 2 * 1024 * 1024) break; // bigger than any header can be
                sizeLen = p - 4;
                head = read(posn, (int)(4 + sizeLen + blockSize));
                if (head.Length < 4 + sizeLen + blockSize) break;
                // From here blockSize counts the CRC and the size vint too, so posn advances over
                // the whole header.
                blockSize = 4 + sizeLen + blockSize;
            }
            else if (Rar5Encrypted(read, posn, key, out sizeLen, out blockSize) is { } h)
                head = h;
            else break;
            if (Crc32.Compute(head.AsSpan(4))
                != BinaryPrimitives.ReadUInt32LittleEndian(head)) break;

            int q = 4 + sizeLen;
            if (!RarVint(head, ref q, out long type) || !RarVint(head, ref q, out long flags)) break;
            // Flag bit 0x0001 means an extra-area size follows. It is read only to step past it.
            if ((flags & 0x0001) != 0 && !RarVint(head, ref q, out _)) break;
            long pack = 0;
            // Flag bit 0x0002 means a data area follows the header. Its length is added to posn to
            // skip the packed data.
            if ((flags & 0x0002) != 0 && (!RarVint(head, ref q, out pack) || pack < 0)) break;

            switch (type)
            {
                case 2: // file header
                    if (!RarVint(head, ref q, out long fileFlags)
                        || !RarVint(head, ref q, out long unpacked)
                        || !RarVint(head, ref q, out _)) return;
                    // These fixed 4-byte fields are present only when their file flags are set.
                    // They have to be skipped for the name to be found.
                    if ((fileFlags & 0x0002) != 0) q += 4; // mtime
                    if ((fileFlags & 0x0004) != 0) q += 4; // crc32
                    if (!RarVint(head, ref q, out _) || !RarVint(head, ref q, out _)
                        || !RarVint(head, ref q, out long nameLen)) return;
                    if (nameLen < 0 || q + nameLen > head.Length) return;
                    string name = Encoding.UTF8.GetString(head, q, (int)nameLen);
                    listing.Total++;
                    if (listing.Items.Count < max)
                        listing.Items.Add(new(name, (fileFlags & 0x0008) != 0 ? -1 : unpacked,
                                              (fileFlags & 0x0001) != 0));
                    break;
                case 4: // encryption block: from here every header is sealed
                    if (key == null)
                    {
                        listing.Encrypted = true;
                        // Encrypted stays true when there is no password or the password is
                        // rejected. Returning here leaves the listing empty apart from that mark.
                        if (password is null || Rar5Key(head, q, password) is not { } derived)
                            return;
                        key = derived;
                        listing.Encrypted = false;
                        listing.OpenedWithPassword = true;
                    }
                    break;
                case 5:
                    listing.Complete = true;
                    return;
            }
            // The pack length is added to the on-disk length of the header. For an encrypted
            // header that length includes the IV and padding.
            posn += blockSize + pack;
        }
    }

    /// <summary>The PBKDF2 key RAR 5 archives encrypt every header with. The
    /// password is a UTF-8 byte string. Where the flags announce it, the 12-byte
    /// check value after the salt is compared: PBKDF2 with 32 more rounds, folded to
    /// 8 bytes by XOR, must equal the stored value whenever that value's own SHA-256
    /// matches the 4 bytes after it; otherwise the password is rejected.</summary>
    private static byte[]? Rar5Key(byte[] block, int q, string password)
    {
        if (!RarVint(block, ref q, out long cipher) || cipher != 0   // block cipher
            || !RarVint(block, ref q, out long cryptFlags)) return null;
        if (q + 1 + 16 > block.Length) return null;
        int power = block[q++];
        // A cap on the round exponent bounds how long a single file can keep PBKDF2 running.
        if (power > MaxSevenZipKeyPower) return null;
        byte[] salt = block.AsSpan(q, 16).ToArray();
        q += 16;
        byte[] raw = Encoding.UTF8.GetBytes(password);
        try
        {
            if ((cryptFlags & 0x01) != 0 && q + 12 <= block.Length)
            {
                // The check value comes from the same salt with 32 more rounds than the key.
                // Comparing it rejects a wrong password before any header is decrypted.
                byte[] k1 = Rfc2898DeriveBytes.Pbkdf2(raw, salt, (1 << power) + 32,
                                                      HashAlgorithmName.SHA256, 32);
                byte[] check = new byte[8];
                // The 32 derived bytes are XOR-folded into 8. Byte i lands in check[i % 8], so
                // each check byte is the XOR of four key bytes.
                for (int i = 0; i < k1.Length; i++) check[i % 8] ^= k1[i];
                // The stored check is used only when its own SHA-256 prefix matches. A check value
                // that is itself corrupt is therefore ignored rather than taken to mean a wrong
                // password.
                if (SHA256.HashData(block.AsSpan(q, 8)).AsSpan(0, 4)
                        .SequenceEqual(block.AsSpan(q + 8, 4))
                    && !check.AsSpan().SequenceEqual(block.AsSpan(q, 8)))
                    return null;
            }
            // This is the real header key, derived with exactly 2^power rounds.
            return Rfc2898DeriveBytes.Pbkdf2(raw, salt, 1 << power,
                                             HashAlgorithmName.SHA256, 32);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>The block is in the clear only up to the encryption header; from
    /// there each one is a 16-byte IV and the block zero-padded to whole AES blocks.
    /// <paramref name="consumed"/> says how far the on-disk block reaches, padding
    /// included.</summary>
    private static byte[]? Rar5Encrypted(Func<long, int, byte[]> read, long pos, byte[] key,
                                         out int sizeLength, out long consumed)
    {
        sizeLength = 0; consumed = 0;
        byte[] iv = read(pos, 16);
        byte[] first = read(pos + 16, 16);
        if (iv.Length < 16 || first.Length < 16) return null;
        using Aes aes = Aes.Create();
        aes.Key = key;
        // Only the first AES block is decrypted at first, to learn the vint size before the rest
        // of the block is read. With CBC and the same IV, decrypting the whole block later gives
        // the same leading bytes again.
        byte[] head = aes.DecryptCbc(first, iv, PaddingMode.None);
        int p = 4;
        if (!RarVint(head, ref p, out long inner) || inner <= 0 || inner > 2 * 1024 * 1024)
            return null;
        sizeLength = p - 4;
        long blockSize = 4 + sizeLength + inner;
        // The block is rounded up to whole AES blocks. For example, blockSize 37 becomes 48, and
        // the block then takes 16 + 48 = 64 bytes on disk.
        int whole = (int)((blockSize + 15) & ~15L);
        byte[] block = read(pos + 16, whole);
        if (block.Length < whole) return null;
        byte[] plain = aes.DecryptCbc(block, iv, PaddingMode.None);
        consumed = 16 + whole;
        // The zero padding is cut off, so the CRC and field parsing see exactly blockSize bytes.
        return plain[..(int)blockSize];
    }

    private static bool RarVint(byte[] data, ref int at, out long value)
    {
        value = 0;
        for (int shift = 0; shift < 64 && at < data.Length; shift += 7)
        {
            byte b = data[at++];
            value |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }

    // -- SQLite ---------------------------------------------------------------------

    internal sealed record TableRows(string Name, long Rows);

    internal sealed record SqliteListing(int PageSize, long Pages,
                                         IReadOnlyList<TableRows> Tables,
                                         IReadOnlyList<string> Views,
                                         int Indexes, bool Whole);

    /// <summary>The listing is the salvage parse's view of the file: the tables
    /// outside lost-and-found with their recovered row counts, the views and the
    /// number of indexes.</summary>
    public static SqliteListing? ListSqlite(byte[] data, CancellationToken cancellation)
    {
        // SQLite files are rejected unless they are at least 512 bytes long and begin with the
        // 16-byte magic.
        if (data.Length < 512 || !data.AsSpan(0, 16).SequenceEqual(SqliteFormat.Magic)) return null;
        SqliteSalvage salvage = SqliteSalvage.Analyse(data, [], false, cancellation);
        if (salvage == null) return null;
        var tables = salvage.Tables.Where(t => !t.LostAndFound)
                            .Select(t => new TableRows(t.Name, t.Rows.Count + t.KeyedRows.Count))
                            .ToList();
        var views = salvage.Schema.Where(e => e.Type == "view").Select(e => e.Name).ToList();
        return new(salvage.Image.PageSize, salvage.Image.PageCount, tables, views,
                   salvage.Schema.Count(e => e.Type == "index"), salvage.Whole);
    }

    // -- PST ---------------------------------------------------------------------

    internal sealed record MailFolder(string Path, int Messages);

    internal sealed record PstListing(PstFormat Format, PstCrypt Crypt, bool HeaderOk,
                                      IReadOnlyList<MailFolder> Folders, bool IndexesWhole);

    /// <summary>Thrown when the reads of a PST listing go past their byte budget.</summary>
    private sealed class BudgetExceeded : Exception;

    /// <summary>A folder's message count is the number of message nodes filed under
    /// it; folders are listed by their path below the root, sorted case-insensitively.
    /// Reads beyond <paramref name="budget"/> bytes end the walk, leaving the header's
    /// findings only.</summary>
    public static PstListing? ListPst(Func<long, int, byte[]> read, long length, long budget)
    {
        long used = 0;
        PstSource source = new((offset, count) =>
        {
            // Every read counts against the budget, including reads made inside PstFile.
            used += count;
            if (used > budget) throw new BudgetExceeded();
            return read(offset, count);
        }, length);

        PstHeader header;
        try { header = PstHeader.Parse(source.Read(0, 564)); }
        catch (BudgetExceeded) { return null; }
        if (!header.MagicOk) return null;
        // These two formats get header findings only; their node tree is not walked.
        if (header.Format is PstFormat.Ansi or PstFormat.Unicode4K)
            return new(header.Format, header.Crypt, header.CrcOk, null!, false);

        try
        {
            PstFile file = PstFile.Open(source);
            // Message counts are grouped by parent NID, so each folder's count is the number of
            // messages filed directly under it.
            var counts = file.Nodes.Values.Where(n => n.Type == TypeMessage)
                               .GroupBy(n => n.NidParent)
                               .ToDictionary(g => g.Key, g => g.Count());
            Dictionary<uint, string> names = new();
            var folders = file.Nodes.Values
                              .Where(n => n.Type == TypeFolder && n.Nid != RootFolder)
                              .Select(Folder)
                              .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
            return new(file.Format, file.Crypt, header.CrcOk, folders,
                       file.NbtClean && file.BbtClean);

            string Name(PstNode folder)
            {
                if (names.TryGetValue(folder.Nid, out string name)) return name;
                // A blank or truncated property returns null from Read: keep the
                // placeholder rather than storing a null name.
                PstProperties props = PstProperties.Read(
                    PstHeap.Open(file.ReadDataBlocks(folder.BidData, out _)), _ => null);
                string s = props?.String(0x3001, 1252);
                // Names are cached by NID, so folders that share ancestors do not read them again.
                return names[folder.Nid] = s is { Length: > 0 } ? s : $"Folder {folder.Nid:X}";
            }

            string PathOf(PstNode folder)
            {
                var parts = new List<string>();
                var seen = new HashSet<uint>();
                PstNode here = folder;
                // The path stops at the root, at 32 levels, at a repeated NID (a cycle), or at a
                // parent that is not a folder.
                while (parts.Count < 32 && seen.Add(here.Nid) && here.Nid != RootFolder)
                {
                    parts.Add(Name(here));
                    if (!file.Nodes.TryGetValue(here.NidParent, out PstNode up) || up.Type != TypeFolder) break;
                    here = up;
                }
                parts.Reverse();
                return string.Join('\\', parts);
            }

            MailFolder Folder(PstNode folder) => new(PathOf(folder), counts.GetValueOrDefault(folder.Nid));
        }
        catch (BudgetExceeded) { return new(header.Format, header.Crypt, header.CrcOk, null!, false); }
    }

    // -- 7-Zip -----------------------------------------------------------------

    internal sealed class SevenZipListing
    {
        public List<ArchiveItem> Items { get; } = [];
        public int Total { get; set; }
        public string Methods { get; set; } = "";
        public bool Encrypted { get; set; }
        public bool OpenedWithPassword { get; set; }

        /// <summary>True when the files' data streams go through the AES coder,
        /// whether or not the header does.</summary>
        public bool ContentEncrypted { get; set; }
        public bool Complete { get; set; }
    }

    /// <summary>The largest header, or encoded-header stream, the listing reads.</summary>
    private const int MaxSevenZipHeader = 64 * 1024 * 1024;

    /// <summary>The widest key-derivation count a viewer will spend: 2^24 rounds.
    /// Anything above is treated as a hostile file.</summary>
    private const int MaxSevenZipKeyPower = 24;

    /// <summary>An encoded header is decoded (with the password where it is
    /// encrypted) up to four times; a damaged or unreadable header still leaves a
    /// listing that marks the file as 7-Zip.</summary>
    public static SevenZipListing ListSevenZip(Func<long, int, byte[]> read, long length, int max,
                                               string? password = null)
    {
        byte[] head = read(0, 32);
        if (head.Length < 32 || !head.AsSpan(0, 6).SequenceEqual(SevenZipMagic)) return null!;
        SevenZipListing listing = new();
        // The start-header CRC covers the next-header offset, size and CRC.
        if (Crc32.Compute(head.AsSpan(12, 20)) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8)))
            return listing; // damaged start header: signature matched, still previewable
        ulong offset = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(12));
        ulong size = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(20));
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(28));
        // A zero-length next header means an empty archive, which counts as complete.
        if (size == 0) { listing.Complete = true; return listing; }
        // The offset and size are checked before any cast, so a huge ulong cannot wrap into a
        // small read.
        if (size > MaxSevenZipHeader || offset > (ulong)Math.Max(0, length - 32)
            || (long)(32 + offset + size) > length) return listing;
        byte[] header = read(32 + (long)offset, (int)size);
        if (header.Length != (int)size || Crc32.Compute(header) != crc) return listing;
        try
        {
            SevenZipReader r = new(header);
            int id = r.Byte();
            // An encoded header: a streams block locating the *real* header inside
            // the archive. Listing decodes that block only.
            for (int decodes = 0; id == SevenZipId.EncodedHeader && decodes < 4; decodes++)
            {
                SevenZipStreams section = ReadStreamsInfo(ref r);
                byte[] inner = DecodeFirstFolder(read, length, section, listing, password);
                if (inner == null) return listing; // still previewable above
                r = new(inner);
                id = r.Byte();
            }
            if (id != SevenZipId.Header) return listing;
            ReadHeader(ref r, listing, max);
            listing.Complete = true;
            // A block-level encryption (the header is in the clear, the streams are not)
            // was only admitted with a password that matched: say so rather than imply
            // the listing was ever readable in the clear.
            if (listing.Encrypted) { listing.Encrypted = false; listing.OpenedWithPassword = true; }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException
                                      or IndexOutOfRangeException or OverflowException)
        {
            // Partial items from an interrupted folder loop are unpopulated — drop
            // them when the header was encrypted.
            if (listing.Encrypted) { listing.Items.Clear(); listing.Total = 0;
                                     listing.Methods = ""; listing.ContentEncrypted = false; }
            // otherwise the start header alone is still previewable
        }
        return listing;
    }

    /// <summary>
    /// The streams block of an encoded 7-Zip header — a PackInfo + CodersInfo +
    /// SubStreamsInfo section locating and describing the folder that holds the
    /// real header. Only what decoding that folder needs is kept: its pack
    /// placement, its folders and the main stream's per-folder unpack sizes.
    /// </summary>
    private static SevenZipStreams ReadStreamsInfo(ref SevenZipReader r)
    {
        SevenZipStreams info = new();
        long id = r.Number();
        if (id == SevenZipId.PackInfo)
        {
            info.PackPos = r.Size();
            info.PackSizes = new long[r.Count(r.Remaining)];
            id = r.Number();
            if (id == SevenZipId.Size)
            {
                for (int i = 0; i < info.PackSizes.Length; i++) info.PackSizes[i] = r.Size();
                id = r.Number();
            }
            for (; id != SevenZipId.End; id = r.Number())
            {
                if (id == SevenZipId.Crc) ReadDigests(ref r, info.PackSizes.Length);
                else r.Skip(r.Size());
            }
            id = r.Number();
        }
        if (id == SevenZipId.UnpackInfo)
        {
            if (r.Number() != SevenZipId.Folder) throw new InvalidDataException("7z: the folder list is missing.");
            int folders = r.Count(r.Remaining);
            if (r.Byte() != 0) throw new InvalidDataException("7z: an external folder list is not supported.");
            for (int i = 0; i < folders; i++) info.Folders.Add(ReadFolder(ref r));
            if (r.Number() != SevenZipId.CodersUnpackSize) throw new InvalidDataException("7z: the unpacked sizes are missing.");
            foreach (SevenZipFolder folder in info.Folders)
            {
                long[] sizes = new long[folder.Coders.Sum(c => c.OutStreams)];
                for (int i = 0; i < sizes.Length; i++) sizes[i] = r.Size();
                folder.UnpackSizes = sizes;
            }
            while ((id = r.Number()) != SevenZipId.End)
            {
                if (id == SevenZipId.Crc)
                {
                    uint?[] crcs = ReadDigests(ref r, info.Folders.Count);
                    for (int i = 0; i < info.Folders.Count; i++) info.Folders[i].Crc = crcs[i];
                }
                else r.Skip(r.Size());
            }
            id = r.Number();
        }
        // Folders of a single packed stream, unless the sub-streams info says more below.
        int[] perFolder = [.. info.Folders.Select(_ => 1)];
        if (id == SevenZipId.SubStreamsInfo)
        {
            id = r.Number();
            if (id == SevenZipId.NumUnpackStream)
            {
                // The count of streams in each folder may be 0. The limit + 1 allows a count
                // slightly past the remaining byte count.
                for (int i = 0; i < perFolder.Length; i++) perFolder[i] = r.Count(r.Remaining + 1);
                id = r.Number();
            }
            bool sized = id == SevenZipId.Size;
            for (int folder = 0; folder < perFolder.Length; folder++)
            {
                if (perFolder[folder] == 0) continue;
                long folderSize = info.Folders[folder].UnpackSize;
                long sum = 0;
                // Every file in a folder except the last has its size stored. The last one gets
                // what is left of the folder size.
                for (int file = 1; file < perFolder[folder]; file++)
                {
                    if (!sized) throw new InvalidDataException("7z: the file sizes are missing.");
                    long each = r.Size();
                    info.FileSizes.Add(each);
                    sum += each;
                }
                // If the stored sizes add up to more than the folder, the last size would be
                // negative, so the section is rejected.
                if (sum > folderSize) throw new InvalidDataException("7z: the file sizes add up to more than the folder.");
                info.FileSizes.Add(folderSize - sum);
            }
            if (sized) id = r.Number();
            while (id != SevenZipId.End)
            {
                r.Skip(id == SevenZipId.Crc ? DigestLength(ref r, perFolder, info.Folders) : r.Size());
                id = r.Number();
            }
            id = r.Number();
        }
        else foreach (SevenZipFolder folder in info.Folders) info.FileSizes.Add(folder.UnpackSize);
        if (id != SevenZipId.End) throw new InvalidDataException("7z: the streams section does not end where it should.");
        return info;
    }

    /// <summary>How many bytes the digest block ahead of <paramref name="r"/> spans.</summary>
    private static long DigestLength(ref SevenZipReader r, int[] perFolder, List<SevenZipFolder> folders)
    {
        int count = 0;
        for (int i = 0; i < perFolder.Length; i++)
        {
            // Folders that hold a single stream and already have a CRC at folder level get no
            // entry in this digest block.
            if (!(perFolder[i] == 1 && folders[i].Crc.HasValue)) count += perFolder[i];
        }
        int start = r.Position;
        bool[] digested = ReadDefined(ref r, count);
        // The digest block length is measured without being kept: the defined bits plus 4 bytes
        // for each defined CRC. The position is then restored so the caller can Skip it.
        long length = r.Position - start + 4L * digested.Count(b => b);
        r.Position = start;
        return length;
    }

    private static SevenZipFolder ReadFolder(ref SevenZipReader r)
    {
        int coders = r.Count(64);
        var folder = new List<SevenZipCoder>(coders);
        for (int i = 0; i < coders; i++)
        {
            int flags = r.Byte();
            if ((flags & 0x80) != 0) throw new InvalidDataException("7z: alternative coders are not supported.");
            byte[] id = r.Bytes(flags & 0x0F);
            int inStreams = 1, outStreams = 1;
            if ((flags & 0x10) != 0) { inStreams = r.Count(64); outStreams = r.Count(64); }
            byte[] props = (flags & 0x20) != 0 ? r.Bytes(r.Count(r.Remaining)) : [];
            folder.Add(new(id, props, inStreams, outStreams));
        }
        int totalIn = folder.Sum(c => c.InStreams), totalOut = folder.Sum(c => c.OutStreams);
        if (totalOut == 0) throw new InvalidDataException("7z: a folder has no output.");
        var binds = new List<(int In, int Out)>();
        // Each output except the last is bound to an input, so the number of bind pairs is
        // totalOut - 1.
        for (int i = 0; i < totalOut - 1; i++) binds.Add((r.Count(totalIn), r.Count(totalOut)));
        // Inputs not fed by a bind pair are packed streams, read from the archive.
        int packed = totalIn - binds.Count;
        if (packed < 1) throw new InvalidDataException("7z: a folder has no packed stream.");
        var packedStreams = new List<int>();
        if (packed == 1)
        {
            for (int i = 0; i < totalIn; i++)
            {
                // With only one packed stream, it is the first input that no bind pair feeds, so
                // it is not stored explicitly.
                if (!binds.Exists(b => b.In == i)) { packedStreams.Add(i); break; }
            }
        }
        else for (int i = 0; i < packed; i++) packedStreams.Add(r.Count(totalIn));
        return new(folder, binds, packedStreams);
    }

    private static uint?[] ReadDigests(ref SevenZipReader r, int count)
    {
        bool[] defined = ReadDefined(ref r, count);
        var crcs = new uint?[count];
        for (int i = 0; i < count; i++) if (defined[i]) crcs[i] = r.UInt32();
        return crcs;
    }

    /// <summary>
    /// A leading non-zero byte means all items are defined. Otherwise a bit vector follows.
    /// </summary>
    private static bool[] ReadDefined(ref SevenZipReader r, int count)
        => r.Byte() != 0 ? [.. Enumerable.Repeat(true, count)] : ReadBits(ref r, count);

    private static bool[] ReadBits(ref SevenZipReader r, int count)
    {
        var bits = new bool[count];
        int mask = 0;
        for (int i = 0; i < count; i++)
        {
            if (i % 8 == 0) mask = r.Byte();
            // Bits are packed most significant first.
            bits[i] = (mask & (0x80 >> i % 8)) != 0;
        }
        return bits;
    }

    /// <summary>
    /// Decodes the first folder of an encoded header. Only simple chains are walked:
    /// one coder (Copy, LZMA or LZMA2), optionally behind the AES-256 + SHA-256
    /// coder. The folder's checksum, where it has one, must match before a byte of
    /// it is trusted; anything short of that is absence.
    /// </summary>
    private static byte[]? DecodeFirstFolder(Func<long, int, byte[]> read, long length,
                                              SevenZipStreams streams, SevenZipListing listing,
                                              string? password)
    {
        if (streams.Folders.Count == 0 || streams.PackSizes.Length == 0) return null;
        SevenZipFolder folder = streams.Folders[0];
        int aesIndex = folder.Coders.FindIndex(c => AesCoder.AsSpan().SequenceEqual(c.Id));
        if (aesIndex >= 0)
        {
            listing.Encrypted = true;
            if (password == null) return null;
        }
        // Only one plain coder, or AES feeding one coder, is decoded here. Anything else returns
        // null and leaves just the marker listing.
        if (folder.Coders.Count is < 1 or > 2
            || (folder.Coders.Count == 2 && aesIndex < 0)
            || folder.Coders.Exists(c => c.InStreams != 1 || c.OutStreams != 1)) return null;
        int throughAes = folder.Coders.Count == 2 ? 1 - aesIndex : -1;
        if (throughAes >= 0 && (folder.BindPairs.Count != 1
            || folder.BindPairs[0].In != throughAes || folder.BindPairs[0].Out != aesIndex
            || folder.PackedStreams[0] != aesIndex)) return null;        // an unmodelled chain
        int cIndex = aesIndex < 0 ? 0 : throughAes;
        long packPos = 32 + streams.PackPos;
        long packSize = streams.PackSizes[0];
        long size = folder.UnpackSize;
        if (streams.PackPos < 0 || packSize <= 0 || packSize > MaxSevenZipHeader || size <= 0
            || size > MaxSevenZipHeader || packPos + packSize > length) return null;
        byte[] packed = read(packPos, (int)packSize);
        if (packed.Length != packSize) return null;
        if (aesIndex >= 0
            && SevenZipDecrypt(folder.Coders[aesIndex].Properties, packed,
                               folder.UnpackSizes[aesIndex], password) is { } decrypted)
            packed = decrypted;
        else if (aesIndex >= 0) return null;
        byte[] output = new byte[size];
        byte[] codec = cIndex < 0 ? CopyCoder : folder.Coders[cIndex].Id;
        Span<byte> source = packed;
        int produced;
        if (codec.AsSpan().SequenceEqual(CopyCoder))
        {
            if (source.Length < output.Length) return null;
            source[..output.Length].CopyTo(output);
            produced = output.Length;
        }
        else if (codec.AsSpan().SequenceEqual(LzmaCoder))
            produced = Devices.Images.Lzma.DecodeRaw(folder.Coders[cIndex].Properties, source, output);
        else if (codec.AsSpan().SequenceEqual(Lzma2Coder))
            produced = Devices.Images.Lzma.DecodeLzma2(source, output);
        else return null;
        if (produced != output.Length) return null;
        // A folder with a CRC must match it. A folder without a CRC is accepted once the decoded
        // length is right.
        return folder.Crc is not { } crc || Crc32.Compute(output) == crc ? output : null;
    }

    /// <summary>
    /// AES-256 + SHA-256 decryption of a packed stream. The round count of the key
    /// derivation comes out of the properties and must not exceed
    /// 2^MaxSevenZipKeyPower; the count 63 takes salt and password as the key as
    /// they stand.
    /// </summary>
    private static byte[]? SevenZipDecrypt(byte[] props, byte[] packed, long size, string? password)
    {
        if (props.Length < 1 || size < 0 || size > packed.Length) return null;
        int b0 = props[0], power = b0 & 0x3F;
        int saltLength = 0, ivLength = 0, pos = 1;
        if ((b0 & 0xC0) != 0)
        {
            if (props.Length < 2) return null;
            int b1 = props[1];
            // The top bits of b0 each add 1 to the salt and IV lengths given by the nibbles of b1.
            // For example, b0 = 0xC0 and b1 = 0x0F give salt 1 and IV 16.
            saltLength = ((b0 >> 7) & 1) + (b1 >> 4);
            ivLength = ((b0 >> 6) & 1) + (b1 & 0x0F);
            pos = 2;
        }
        if (pos + saltLength + ivLength > props.Length || ivLength > 16
            || (power != 0x3F && power > MaxSevenZipKeyPower)) return null;
        byte[] salt = props.AsSpan(pos, saltLength).ToArray();
        byte[] iv = new byte[16];
        props.AsSpan(pos + saltLength, ivLength).CopyTo(iv);
        byte[] unicode = Encoding.Unicode.GetBytes(password!);
        byte[] key = new byte[32];
        try
        {
            // Power 63 means no hashing: salt followed by the UTF-16 password fills the key,
            // zero-padded to 32 bytes.
            if (power == 0x3F)
            {
                byte[] concat = [.. salt, .. unicode];
                concat.AsSpan(0, Math.Min(32, concat.Length)).CopyTo(key);
                CryptographicOperations.ZeroMemory(concat);
            }
            else
            {
                // N rounds of SHA-256 over salt+password+counter without
                // materialising the stream: the data is hashed in bounded batches.
                int stride = salt.Length + unicode.Length + 8;
                long rounds = 1L << power;
                // Each batch holds about 1 MiB of repeated salt, password and counter, but at
                // least one record.
                int batch = (int)Math.Min(rounds, Math.Max(1, (1 << 20) / stride));
                byte[] data = new byte[batch * stride];
                for (int i = 0; i < batch; i++)
                {
                    salt.CopyTo(data, i * stride);
                    unicode.CopyTo(data, i * stride + salt.Length);
                }
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                for (long done = 0; done < rounds;)
                {
                    int n = (int)Math.Min(batch, rounds - done);
                    for (int i = 0; i < n; i++)
                        BinaryPrimitives.WriteInt64LittleEndian(
                            data.AsSpan(i * stride + salt.Length + unicode.Length, 8), done + i);
                    hash.AppendData(data, 0, n * stride);
                    done += n;
                }
                CryptographicOperations.ZeroMemory(data);
                hash.GetHashAndReset(key);
            }
            // CBC needs whole 16-byte blocks, so trailing bytes beyond the last full block are
            // dropped.
            int whole = packed.Length / 16 * 16;
            if (whole < size) return null;      // a real stream is always block-padded
            using Aes aes = Aes.Create();
            aes.Key = key;
            byte[] raw = aes.DecryptCbc(packed.AsSpan(0, whole), iv, PaddingMode.None);
            return raw.Length == size ? raw : raw[..(int)size];
        }
        finally { CryptographicOperations.ZeroMemory(unicode); CryptographicOperations.ZeroMemory(key); }
    }

    private static void ReadHeader(ref SevenZipReader r, SevenZipListing listing, int max)
    {
        long id = r.Number();
        if (id == SevenZipId.ArchiveProperties)
        {
            while (r.Number() != SevenZipId.End) r.Skip(r.Size());
            id = r.Number();
        }
        if (id == SevenZipId.AdditionalStreamsInfo)
        {
            ReadStreamsInfo(ref r); // resources region, irrelevant to the listing
            id = r.Number();
        }
        SevenZipStreams section = new();
        if (id == SevenZipId.MainStreamsInfo)
        {
            section = ReadStreamsInfo(ref r);
            listing.Methods = MethodsOf(section.Folders);
            listing.ContentEncrypted = section.Folders.Exists(f =>
                f.Coders.Exists(c => AesCoder.AsSpan().SequenceEqual(c.Id)));
            id = r.Number();
        }
        if (id == SevenZipId.FilesInfo)
        {
            ReadFiles(ref r, section, listing, max);
            id = r.Number();
        }
        if (id != SevenZipId.End) throw new InvalidDataException("7z: the header does not end where it should.");
    }

    private static void ReadFiles(ref SevenZipReader r, SevenZipStreams main,
                                  SevenZipListing listing, int max)
    {
        // The file count is capped at eight per remaining header byte, so a forged count cannot
        // allocate bool arrays far larger than the header.
        int count = r.Count(r.Remaining * 8);
        var empty = new bool[count];
        var emptyFile = Array.Empty<bool>();
        var directory = new bool[count];
        List<string> names = [];
        while (true)
        {
            long id = r.Number();
            if (id == SevenZipId.End) break;
            long propSize = r.Size();
            if (propSize > r.Remaining) throw new InvalidDataException("7z: a file property runs past the header.");
            int propEnd = r.Position + (int)propSize;
            switch (id)
            {
                case SevenZipId.EmptyStream: empty = ReadBits(ref r, count); break;
                // EmptyFile bits cover only the entries marked as empty streams, in order.
                case SevenZipId.EmptyFile: emptyFile = ReadBits(ref r, empty.Count(e => e)); break;
                case SevenZipId.Name:
                    if (r.Byte() != 0) throw new InvalidDataException("7z: external names are not supported.");
                    names = Utf16Names(r.Span(propEnd - r.Position));
                    break;
                case SevenZipId.WinAttributes:
                    bool[] defined = ReadDefined(ref r, count);
                    if (r.Byte() != 0) throw new InvalidDataException("7z: external attributes are not supported.");
                    for (int i = 0; i < count; i++)
                        if (defined[i]) directory[i] = (r.UInt32() & 0x10) != 0;
                    break;
            }
            // Jumping to propEnd skips properties that are not parsed, and whatever is left of the
            // parsed ones.
            r.Position = propEnd;
        }
        listing.Total = count;
        int file = 0, anti = 0;
        for (int i = 0; i < count; i++)
        {
            bool folder = directory[i];
            long size = 0;
            if (empty[i])
            {
                bool antifile = anti < emptyFile.Length && emptyFile[anti];
                anti++;
                // An empty stream is a folder unless EmptyFile marks it as an empty file.
                folder |= !antifile;
            }
            else
            {
                // Only non-empty entries use up a stream size. A missing size is listed as -1.
                size = file < main.FileSizes.Count ? main.FileSizes[file] : -1;
                file++;
            }
            if (listing.Items.Count < max)
                listing.Items.Add(new(i < names.Count ? names[i] : $"(unnamed {i + 1})", size, folder));
        }
    }

    private static List<string> Utf16Names(ReadOnlySpan<byte> raw)
    {
        var names = new List<string>();
        int start = 0;
        for (int i = 0; i + 1 < raw.Length; i += 2)
            if (raw[i] == 0 && raw[i + 1] == 0)
            {
                // Names end in a UTF-16 NUL. Trailing bytes after the last NUL are dropped.
                names.Add(Encoding.Unicode.GetString(raw.Slice(start, i - start)).Replace('\\', '/'));
                start = i + 2;
            }
        return names;
    }

    private static string MethodsOf(List<SevenZipFolder> folders)
    {
        List<string> names = [];
        foreach (SevenZipCoder coder in folders.SelectMany(f => f.Coders))
        {
            string name = Convert.ToHexString(coder.Id) switch
            {
                "00" => "Copy",
                "030101" => "LZMA",
                "21" => "LZMA2",
                "030401" => "PPMd",
                "040108" => "Deflate",
                "040109" => "Deflate64",
                "040202" => "BZip2",
                "06F10701" => "AES-256",
                "03030103" => "BCJ",
                "0303011B" => "BCJ2",
                "03" => "Delta",
                _ => null!,
            };
            // Unknown coder IDs are left out, and each method is listed once.
            if (name != null && !names.Contains(name)) names.Add(name);
        }
        return string.Join(", ", names);
    }

    private sealed record SevenZipCoder(byte[] Id, byte[] Properties, int InStreams, int OutStreams);

    private sealed record SevenZipFolder(List<SevenZipCoder> Coders,
        List<(int In, int Out)> BindPairs, List<int> PackedStreams)
    {
        public long[] UnpackSizes { get; set; } = [];

        /// <summary>The folder's CRC-32, where the archive records one.</summary>
        public uint? Crc { get; set; }

        /// <summary>The size of the last output stream that no other coder consumes.</summary>
        public long UnpackSize
        {
            get
            {
                // The unpack size is that of the last output not consumed by a bind pair, which is
                // the folder's final output.
                for (int i = UnpackSizes.Length - 1; i >= 0; i--)
                    if (!BindPairs.Exists(b => b.Out == i)) return UnpackSizes[i];
                return 0;
            }
        }
    }

    /// <summary>The streams block of a 7-Zip header, kept to the parts that place an
    /// encoded header inside the archive: its packed span, the coder chains, and the
    /// folder's unpacked sizes.</summary>
    private sealed class SevenZipStreams
    {
        public long PackPos;
        public long[] PackSizes = [];
        public List<SevenZipFolder> Folders = [];
        public List<long> FileSizes = [];
    }

    private static readonly byte[] SevenZipMagic = [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C];
    private static readonly byte[] CopyCoder = [0x00];
    private static readonly byte[] LzmaCoder = [0x03, 0x01, 0x01];
    private static readonly byte[] Lzma2Coder = [0x21];
    private static readonly byte[] AesCoder = [0x06, 0xF1, 0x07, 0x01];

    private static class SevenZipId
    {
        public const int End = 0x00, Header = 0x01, ArchiveProperties = 0x02,
                         AdditionalStreamsInfo = 0x03, MainStreamsInfo = 0x04,
                         FilesInfo = 0x05, PackInfo = 0x06, UnpackInfo = 0x07,
                         SubStreamsInfo = 0x08, Size = 0x09, Crc = 0x0A, Folder = 0x0B,
                         CodersUnpackSize = 0x0C, NumUnpackStream = 0x0D, EmptyStream = 0x0E,
                         EmptyFile = 0x0F, Name = 0x11, WinAttributes = 0x15,
                         EncodedHeader = 0x17;
    }

    private ref struct SevenZipReader
    {
        private readonly ReadOnlySpan<byte> data;

        public SevenZipReader(ReadOnlySpan<byte> data) => this.data = data;

        public int Position;
        public readonly int Remaining => data.Length - Position;
        public int Byte()
        {
            if (Position >= data.Length) throw new InvalidDataException("7z: the header ends early.");
            return data[Position++];
        }
        public byte[] Bytes(int count) => Span(count).ToArray();
        public ReadOnlySpan<byte> Span(int count)
        {
            if (count < 0 || count > Remaining) throw new InvalidDataException("7z: the header ends early.");
            var s = data.Slice(Position, count);
            Position += count;
            return s;
        }
        public void Skip(long count)
        {
            if (count < 0 || count > Remaining) throw new InvalidDataException("7z: the header ends early.");
            Position += (int)count;
        }
        public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Span(4));
        public long Number()
        {
            // A 7-Zip number: each leading 1 bit of the first byte adds one more little-endian
            // byte, and the bits below the first 0 supply the top part. For example, 0x81 0x2C
            // gives 0x12C, since the low bits of 0x81 (here 0x01) sit above the extra byte.
            int first = Byte();
            ulong value = 0;
            int mask = 0x80;
            for (int i = 0; i < 8; i++)
            {
                if ((first & mask) == 0) { value |= (ulong)(first & (mask - 1)) << (8 * i); break; }
                value |= (ulong)Byte() << (8 * i);
                mask >>= 1;
            }
            // The cap keeps every result well inside a long, so sums and offsets built from these
            // values cannot wrap to negative.
            if (value > long.MaxValue / 2) throw new InvalidDataException("7z: a number is out of range.");
            return (long)value;
        }
        public long Size() => Number();
        public int Count(long limit)
        {
            long value = Number();
            // A count is checked against what the remaining header could still hold, so a forged
            // count cannot allocate arrays far larger than the header.
            if (value > Math.Min(limit, int.MaxValue)) throw new InvalidDataException("7z: a count is out of range.");
            return (int)value;
        }
    }
}
