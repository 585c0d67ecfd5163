using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Preview;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Password protection of legacy binary (OLE2) Office documents (MS-DOC
/// §2.2.1 / §2.4.1, MS-XLS §2.3, MS-PPT §2.7.1 and [MS-OFFCRYPTO]
/// §2.3.7): the RC4 and RC4-CryptoAPI block ciphers applied per stream in
/// 512 and 1024 byte blocks keyed by block number — not the whole-stream
/// RC4 the OOXML family uses — plus the Excel XOR obfuscation. The
/// XLFormatPassword algorithm is supplied by <see cref="XorObfuscation"/>.
/// </summary>
public static class LegacyOfficeEncryption
{
    /// <summary>Word binary (MS-DOC) FIB base: wIdent 0xA5EC.</summary>
    private const ushort WordIdent = 42476;

    /// <summary>FibBase.fEncrypted: the document is encrypted.</summary>
    private const ushort FEncrypted = 0x0100;

    /// <summary>FibBase.fWhichTblStm: the table stream is 1Table.</summary>
    private const ushort FWhichTable = 0x0200;

    /// <summary>FibBase.fObfuscated: XOR pseudo-encryption (Word 95).</summary>
    private const ushort FObfuscated = 0x8000;

    /// <summary>Leading bytes of the <c>WordDocument</c> stream that stay in the clear.</summary>
    private const int FibBaseLength = 0x44;

    /// <summary>Word RC4 block size: <c>WordDocument</c>, 1Table and Data use 512-byte blocks.</summary>
    private const int WordBlock = 0x200;

    /// <summary>Excel RC4 block size: the <c>Workbook</c> stream uses 1024-byte blocks.</summary>
    private const int ExcelBlock = 0x400;

    /// <summary>BIFF8 BOF record identifier.</summary>
    private const ushort XlsBof = 0x0809;

    /// <summary>XLS protection record: FilePass.</summary>
    private const ushort XlsFilePass = 0x002F;

    /// <summary>XLS BOUNDSHEET record: starts with a 4-byte stream offset that is never encrypted.</summary>
    private const ushort XlsBoundSheet = 0x0085;

    /// <summary>PPT encryption token ([MS-PPT] §2.3.1, 0xF3D1C4DF).</summary>
    private const uint PptEncryptedToken = 0xF3D1C4DF;

    /// <summary>PPT record: UserEditAtom.</summary>
    private const ushort PptUserEditAtom = 0x0FF5;

    /// <summary>PPT record: PersistDirectoryAtom.</summary>
    private const ushort PptPersistDirectoryAtom = 0x1772;

    /// <summary>PPT record: CryptSession10Container.</summary>
    private const ushort PptCryptSession = 0x2F14;

    /// <summary>
    /// The encryption kind of a legacy OLE2 Office file — the plaintext
    /// header announces the scheme without a password, so a container that
    /// opens but cannot be decoded is always a protected document — or
    /// <see cref="LegacyOfficeProtection.None"/> for a plaintext or
    /// non-Office container.
    /// </summary>
    public static LegacyOfficeProtection ProtectionOf(CompoundFile file)
    {
        // Only malformed-input exceptions are swallowed, so a damaged container reports None
        // instead of throwing; any other exception still propagates.
        ArgumentNullException.ThrowIfNull(file);
        try
        {
            var word = file.Read("WordDocument");
            if (word is not null)
            {
                return WordProtection(file, word);
            }

            // "Book" is only a fallback when there is no "Workbook" stream; if both are present,
            // "Workbook" wins, the same order Decrypt uses.
            var workbook = file.Read("Workbook") ?? file.Read("Book");
            if (workbook is not null)
            {
                var filePass = ExcelFilePass(workbook);
                return filePass is null ? LegacyOfficeProtection.None : KindOf(filePass);
            }

            var document = file.Read("PowerPoint Document");
            if (document is not null)
            {
                var session = PowerPointSession(file, document);
                return session is null
                    ? LegacyOfficeProtection.None
                    : Rc4Key.KindOf(session.Header);
            }
        }
        catch (Exception ex) when (
            ex is ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            // Unusable container.
        }

        return LegacyOfficeProtection.None;
    }

    /// <summary>
    /// Decrypts a password-protected legacy OLE2 Office file into the
    /// plaintext replacement for every stream it carries. Covers
    /// Word 97-2003 RC4/RC4-CryptoAPI, Excel 97-2003 RC4/RC4-CryptoAPI and
    /// the XLS XOR obfuscation, and PowerPoint 97-2003 RC4/RC4-CryptoAPI.
    /// <see langword="null"/> when the password is wrong, the scheme is
    /// unsupported, or the container is not password protected.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]>? Decrypt(
        CompoundFile file, string password)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(password);
        try
        {
            // The stream probes run in a fixed order (Word, then Workbook, then Book, then
            // PowerPoint), and the first stream found decides the whole result, even if other
            // streams are present.
            var word = file.Read("WordDocument");
            if (word is not null)
            {
                return DecryptWord(file, word, password);
            }

            // Decrypt looks for "Workbook" and "Book" separately so the replacement stream keeps
            // the name it was read under.
            var workbook = file.Read("Workbook");
            if (workbook is not null)
            {
                var plain = DecryptExcel(workbook, password);
                return plain is null
                    ? null
                    : new Dictionary<string, byte[]>
                    {
                        ["Workbook"] = plain,
                    };
            }

            var book = file.Read("Book");
            if (book is not null)
            {
                var plain = DecryptExcel(book, password);
                return plain is null
                    ? null
                    : new Dictionary<string, byte[]>
                    {
                        ["Book"] = plain,
                    };
            }

            var document = file.Read("PowerPoint Document");
            if (document is not null)
            {
                var plain = DecryptPowerPoint(file, document, password);
                return plain is null
                    ? null
                    : new Dictionary<string, byte[]>
                    {
                        ["PowerPoint Document"] = plain,
                    };
            }
        }
        catch (Exception ex) when (
            ex is ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            // Unusable container.
        }

        return null;
    }

    // ------------------------------------------------------------- Word

    /// <summary>
    /// Protection scheme from the FIB flags and the active table stream's
    /// FilePass block; an encrypted document whose protection cannot be
    /// located or named still reports its kind.
    /// </summary>
    private static LegacyOfficeProtection WordProtection(CompoundFile file, byte[] word)
    {
        if (word.Length < FibBaseLength || BinaryPrimitives.ReadUInt16LittleEndian(word) != WordIdent)
        {
            return LegacyOfficeProtection.None;
        }

        var fibFlags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0xa));
        if ((fibFlags & FEncrypted) == 0)
        {
            return LegacyOfficeProtection.None;
        }

        if ((fibFlags & FObfuscated) != 0)
        {
            return LegacyOfficeProtection.Unsupported; // Word 95 XOR obfuscation
        }

        // CryptoAPI needs fUseCryptoAPI from the protection information.
        var encryptionInfoOffset = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(0xe));
        var tableStream = (fibFlags & FWhichTable) != 0 ? "1Table" : "0Table";
        // A missing table stream becomes an empty array, which forces the Unsupported branch
        // below.
        var table = file.Read(tableStream) ?? [];
        return encryptionInfoOffset > 0 && encryptionInfoOffset <= table.Length
            ? Rc4Key.KindOf(table.AsSpan(0, encryptionInfoOffset))
            : LegacyOfficeProtection.Unsupported;
    }

    private static Dictionary<string, byte[]>? DecryptWord(
        CompoundFile file, byte[] word, string password)
    {
        // Decryption depends on WordProtection having already checked that encryptionInfoOffset
        // lies within the table. Without that check, the slices below could run past the end of
        // the table.
        if (WordProtection(file, word) is not (LegacyOfficeProtection.Rc4
            or LegacyOfficeProtection.Rc4CryptoApi))
        {
            return null; // plaintext, or a scheme this build cannot open
        }

        var fibFlags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0xa));
        var tableStream = (fibFlags & FWhichTable) != 0 ? "1Table" : "0Table";
        var table = file.Read(tableStream) ?? [];
        var encryptionInfoOffset = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(0xe));
        using var key = Rc4Key.Open(table.AsSpan(0, encryptionInfoOffset), password);
        if (key is null)
        {
            return null;
        }

        // The whole stream is deciphered from offset 0 so block numbers stay aligned with stream
        // offsets; the clear FibBase bytes are then copied back over their garbled output.
        var plainWord = key.DecryptBlocks(word, WordBlock);
        word.AsSpan(0, FibBaseLength).CopyTo(plainWord); // FibBase was never encrypted
        // fEncrypted is cleared so that readers of the replacement stream treat the stream as
        // plaintext.
        BinaryPrimitives.WriteUInt16LittleEndian(
            plainWord.AsSpan(0xa), (ushort)(fibFlags & ~FEncrypted));

        var plainTable = key.DecryptBlocks(table, WordBlock);
        // Bytes before encryptionInfoOffset were never encrypted, so the bytes copied back
        // overwrite what the cipher produced there.
        table.AsSpan(0, encryptionInfoOffset).CopyTo(plainTable); // protection info in the clear

        var plain = new Dictionary<string, byte[]>
        {
            ["WordDocument"] = plainWord,
            [tableStream] = plainTable,
        };
        var data = file.Read("Data");
        if (data is not null)
        {
            // The picture store has its own independent 512-byte RC4 blocks.
            plain["Data"] = key.DecryptBlocks(data, WordBlock);
        }

        return plain;
    }

    // ------------------------------------------------------------ Excel

    /// <summary>
    /// FilePass payload located by walking the <c>Workbook</c> (BIFF8)
    /// record stream from the BOF and stopping before the first sheet, or
    /// <see langword="null"/> when the workbook has no protection record.
    /// </summary>
    private static byte[]? ExcelFilePass(byte[] book)
    {
        var offset = 0;
        // The walk stops after 64 records so the search for FILEPASS stays near the stream start.
        // A FILEPASS record that appears later is never found.
        for (var record = 0; offset + 4 <= book.Length && record < 64; record++)
        {
            var ident = BinaryPrimitives.ReadUInt16LittleEndian(book.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(book.AsSpan(offset + 2));
            /// <summary>
            /// A record header whose length overruns the stream ends the search with no protection
            /// record found.
            /// </summary>
            if (offset + 4 + length > book.Length)
            {
                return null;
            }

            /// <summary>
            /// Only a stream that starts with a BIFF8 BOF is treated as a workbook.
            /// </summary>
            if (record == 0 && ident != XlsBof)
            {
                return null;
            }

            if (ident == XlsFilePass)
            {
                return book.AsSpan(offset + 4, length).ToArray();
            }

            if (ident == 0x000a) // EOF: no shared protection record before the first sheet
            {
                return null;
            }

            offset += 4 + length;
        }

        return null;
    }

    private static LegacyOfficeProtection KindOf(byte[] filePass)
    {
        if (filePass.Length < 2)
        {
            return LegacyOfficeProtection.Unsupported;
        }

        var encryptionType = BinaryPrimitives.ReadUInt16LittleEndian(filePass);
        return encryptionType switch
        {
            0x0000 => filePass.Length >= 6
                ? LegacyOfficeProtection.Xor
                : LegacyOfficeProtection.Unsupported,
            0x0001 => Rc4Key.KindOf(filePass.AsSpan(2)),
            _ => LegacyOfficeProtection.Unsupported,
        };
    }

    private static byte[]? DecryptExcel(byte[] book, string password)
    {
        var filePass = ExcelFilePass(book);
        if (filePass is null)
        {
            return null;
        }

        switch (KindOf(filePass))
        {
            case LegacyOfficeProtection.Rc4 or LegacyOfficeProtection.Rc4CryptoApi:
                {
                    // Both RC4 variants take their header starting just after the FILEPASS
                    // encryption-type word.
                    using var key = Rc4Key.Open(filePass.AsSpan(2), password);
                    if (key is null)
                    {
                        return null;
                    }

                    // One cipher position across the sheet substreams: EXCEL
                    // encrypts them as one continuous stream, and FILEPASS is
                    // never encrypted.
                    var stream = new Rc4Key.Stream(key, ExcelBlock);
                    return TransformRecords(
                        book,
                        (data, at, length, _) =>
                        {
                            for (var n = at; n < at + length; n++)
                            {
                                // Bytes are XORed in place on the clone that TransformRecords
                                // owns, so the input array stays untouched.
                                data[n] ^= stream.At(n);
                            }
                        });
                }

            case LegacyOfficeProtection.Xor:
                {
                    var array = XorObfuscation.Open(filePass, password);
                    if (array is null)
                    {
                        return null;
                    }

                    return TransformRecords(
                        book,
                        (data, at, length, recordLength) =>
                        {
                            for (var n = at; n < at + length; n++)
                            {
                                // The XorArray index depends on both the absolute offset and the
                                // full record length. For a byte at offset 100 in a record of
                                // length 20, the index is (100 + 20) & 0xF = 8.
                                data[n] = XorObfuscation.Decrypt(data[n], array[(n + recordLength) & 0xf]);
                            }
                        });
                }

            default:
                return null;
        }
    }

    /// <summary>
    /// Copies the workbook record by record: <c>transform</c> runs over the
    /// data of every record not in <see cref="XlsPlainRecords"/> (after the
    /// 4-byte BOUNDSHEET stream offset) with its offset and record length.
    /// </summary>
    private static byte[] TransformRecords(
        byte[] book,
        Action<byte[], int, int, int> transform)
    {
        // The clone is what gets transformed, so the caller's stream is left unchanged.
        var plain = (byte[])book.Clone();
        var offset = 0;
        while (offset + 4 <= plain.Length)
        {
            var ident = BinaryPrimitives.ReadUInt16LittleEndian(plain.AsSpan(offset));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(plain.AsSpan(offset + 2));
            var data = offset + 4;
            // A truncated final record is clipped to the bytes that are present, so a short tail
            // is still transformed rather than skipped.
            if (data + length > plain.Length)
            {
                length = plain.Length - data;
            }

            if (!XlsPlainRecords.Contains(ident))
            {
                // The first 4 bytes of BOUNDSHEET, its stream offset, stay in the clear. If the
                // record is 4 bytes or shorter, nothing in it is transformed.
                var skip = ident == XlsBoundSheet ? Math.Min(4, length) : 0;
                if (length > skip)
                {
                    // The callback receives the full record length, not the shortened span,
                    // because the XOR index is computed from the full record length.
                    transform(plain, data + skip, length - skip, length);
                }
            }

            // Advancing past the clipped length makes the loop end at the stream end, even when
            // the last header claims more bytes.
            offset = data + length;
        }

        return plain;
    }

    /// <summary>Workbook records whose data is never encrypted.</summary>
    private static readonly HashSet<ushort> XlsPlainRecords =
    [
        XlsBof, XlsFilePass, 0x0194, 0x0195, 0x00E1, 0x0196, 0x0138,
    ];

    // ------------------------------------------------------- PowerPoint

    /// <summary>
    /// The PowerPoint cryptographic session — the plaintext binary header
    /// from its CryptSession10Container plus the persist directory mapping —
    /// or <see langword="null"/> when the document is not RC4-family
    /// password protected.
    /// </summary>
    private static PptSession? PowerPointSession(CompoundFile file, byte[] doc)
    {
        var currentUser = file.Read("Current User");
        // The CurrentUserAtom must be at least 0x14 bytes so the token at 0x0C and the offset at
        // 0x10 can both be read. Any other token means the file is not encrypted.
        if (currentUser is null
            || currentUser.Length < 0x14
            || BinaryPrimitives.ReadUInt32LittleEndian(currentUser.AsSpan(0x0c)) != PptEncryptedToken)
        {
            return null;
        }

        // CurrentUserAtom: offset of the live UserEditAtom at 0x10; that
        // atom carries the active persist directory and the encryption
        // CryptSession persist id.
        var userEditOffset = BinaryPrimitives.ReadInt32LittleEndian(currentUser.AsSpan(0x10));
        // The UserEditAtom needs an 8-byte record header plus at least 32 bytes of body, because
        // the session persist id is read at body offset 28.
        if (userEditOffset < 0 || userEditOffset + 8 + 32 > doc.Length
            || BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(userEditOffset + 2)) != PptUserEditAtom
            || BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(userEditOffset + 4)) < 32)
        {
            return null;
        }

        var userEdit = userEditOffset + 8;
        var persistDirOffset = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(userEdit + 12));
        var sessionId = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(userEdit + 28));
        if (persistDirOffset < 0 || persistDirOffset + 8 > doc.Length
            || BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(persistDirOffset + 2))
                != PptPersistDirectoryAtom)
        {
            return null;
        }

        // PersistPtrHolder groups: uint32 — persistIdStart in the low 20
        // bits, count in the top 12, then that many stream offsets.
        var persist = new Dictionary<int, int>();
        var groups = persistDirOffset + 8;
        var persistEnd = groups
            + BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(persistDirOffset + 4));
        // The second check catches a negative directory length as well as an int overflow in the
        // sum.
        if (persistEnd > doc.Length || persistEnd < groups)
        {
            return null;
        }

        for (var at = groups; at + 4 <= persistEnd;)
        {
            var groupInfo = BinaryPrimitives.ReadUInt32LittleEndian(doc.AsSpan(at));
            // A group word of 0x00300005 gives persistIdStart 5 and count 3, so it maps ids 5, 6
            // and 7 to the next three offsets.
            var id = (int)(groupInfo & 0xFFFFF);
            var count = (int)(groupInfo >> 20);
            at += 4;
            // A group that claims more entries than the directory holds is cut off at persistEnd.
            // When ids repeat, the later entry overwrites the earlier one.
            for (var n = 0; n < count && at + 4 <= persistEnd; n++, at += 4)
            {
                persist[id + n] = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(at));
            }
        }

        if (!persist.TryGetValue(sessionId, out var cryptSession) || cryptSession < 0
            || cryptSession + 8 > doc.Length
            || BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(cryptSession + 2)) != PptCryptSession)
        {
            return null; // document not PowerPoint-RC4 protected
        }

        var headerLength = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(cryptSession + 4));
        // The 8L widens the sum to long, so a very large header length cannot wrap around past the
        // bounds check.
        return headerLength <= 0 || cryptSession + 8L + headerLength > doc.Length
            ? null
            : new PptSession(
                doc.AsSpan(cryptSession + 8, headerLength).ToArray(), sessionId, persist);
    }

    /// <summary>
    /// Plaintext of the <c>PowerPoint Document</c> stream: every persist
    /// object but the CryptSession container is decrypted, record header
    /// included, with the block key of its persist id.
    /// </summary>
    private static byte[]? DecryptPowerPoint(CompoundFile file, byte[] doc, string password)
    {
        var session = PowerPointSession(file, doc);
        if (session is null)
        {
            return null;
        }

        using var key = Rc4Key.Open(session.Header, password);
        if (key is null)
        {
            return null;
        }

        var plain = (byte[])doc.Clone();
        foreach (var (persistId, offset) in session.Persist)
        {
            // The CryptSession container itself is stored in the clear and keeps its cloned bytes.
            if (persistId == session.SessionId || offset < 0 || offset + 8 > doc.Length)
            {
                continue;
            }

            // Each persist object is keyed by its persist id, not by its stream offset, and its
            // keystream restarts at the object's record header.
            var blockKey = key.BlockKey((uint)persistId);
            // The record length is the encrypted header's second 4 bytes.
            var keystream = Rc4Key.Keystream(blockKey, 8);
            // Only the length field of the encrypted header needs decrypting to know how far the
            // object extends, so just the first 8 keystream bytes are derived.
            var recordLength = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(offset + 4))
                ^ BinaryPrimitives.ReadInt32LittleEndian(keystream.AsSpan(4));
            if (recordLength < 0 || offset + 8L + recordLength > doc.Length)
            {
                continue; // unusable length — keep the cloned span as stored
            }

            // Keystream over the 8-byte header and the record data.
            var stream = Rc4Key.Keystream(blockKey, 8 + recordLength);
            for (var n = 0; n < stream.Length; n++)
            {
                plain[offset + n] = (byte)(doc[offset + n] ^ stream[n]);
            }

            CryptographicOperations.ZeroMemory(blockKey);
        }

        return plain;
    }

    // --------------------------------------------------------- Shared

    private sealed record PptSession(
        byte[] Header, int SessionId, Dictionary<int, int> Persist);

    /// <summary>
    /// RC4 per-block key derivation of either MS-OFFCRYPTO scheme
    /// (RC4, RC4-CryptoAPI) — MD5 under RC4, <c>H(i) = SHA1(H(0) + i)</c>
    /// (40-128 bit keys, zero padded) under CryptoAPI — plus the password
    /// verifier both carry. Keys live for one document.
    /// </summary>
    internal abstract class Rc4Key : IDisposable
    {
        /// <summary>Block key for one block: 16-byte MD5 output or key-sized SHA-1 output.</summary>
        public abstract byte[] BlockKey(uint block);

        public abstract void Dispose();

        /// <summary>Scheme an OLE2 encryption/protection header announces.</summary>
        public static LegacyOfficeProtection KindOf(ReadOnlySpan<byte> header)
        {
            // The version words need 4 bytes. Plain RC4 also needs a 48-byte salt-and-verifier
            // block after them, which makes 52 bytes, otherwise it reports Unsupported.
            if (header.Length < 4)
            {
                return LegacyOfficeProtection.Unsupported;
            }

            var versionMajor = BinaryPrimitives.ReadUInt16LittleEndian(header);
            var versionMinor = BinaryPrimitives.ReadUInt16LittleEndian(header[2..]);
            if (versionMinor == 1 && versionMajor == 1 && header.Length >= 52)
            {
                return LegacyOfficeProtection.Rc4;
            }

            // Versions 2, 3 and 4 with minor version 2 are all treated as CryptoAPI RC4.
            return versionMajor is 2 or 3 or 4 && versionMinor == 2
                ? LegacyOfficeProtection.Rc4CryptoApi
                : LegacyOfficeProtection.Unsupported;
        }

        /// <summary>
        /// Verifies <paramref name="password"/> against the scheme's verifier
        /// and derives the key on success; <see langword="null"/> on a wrong
        /// password or an unusable header.
        /// </summary>
        public static Rc4Key? Open(ReadOnlySpan<byte> header, string password)
        {
            return KindOf(header) switch
            {
                LegacyOfficeProtection.Rc4CryptoApi =>
                    CryptoApi.Open(header, password),
                LegacyOfficeProtection.Rc4 =>
                    Md5Rc4.Open(header, password),
                _ => null,
            };
        }

        /// <summary>
        /// The scheme's cipher over <paramref name="data"/> split into
        /// <paramref name="blockSize"/> chunks, one key per chunk.
        /// </summary>
        public byte[] DecryptBlocks(byte[] data, int blockSize)
        {
            var stream = new Stream(this, blockSize);
            var plain = new byte[data.Length];
            for (var n = 0; n < data.Length; n++)
            {
                // Output is a new array the same length as the input, so the input can still be
                // used to restore clear regions afterwards.
                plain[n] = (byte)(data[n] ^ stream.At(n));
            }

            return plain;
        }

        /// <summary>First <paramref name="length"/> bytes of the key's keystream.</summary>
        public static byte[] Keystream(byte[] key, int length) =>
            PdfEncryption.Rc4(key, new byte[length]);

        /// <summary>
        /// RC4 keystream over fixed-size blocks, each with its own block key:
        /// the cipher byte at offset <c>o</c> is byte <c>(o mod size)</c> of
        /// its block's keystream.
        /// </summary>
        internal sealed class Stream(Rc4Key key, int blockSize)
        {
            private long _block = -1;
            private byte[] _keystream = [];

            public byte At(long offset)
            {
                // The keystream of one block is cached, so sequential reads derive each block key
                // only once; reading out of order re-derives keys.
                var block = offset / blockSize;
                if (block != _block)
                {
                    var blockKey = key.BlockKey((uint)block);
                    _keystream = Keystream(blockKey, blockSize);
                    CryptographicOperations.ZeroMemory(blockKey);
                    _block = block;
                }

                return _keystream[offset % blockSize];
            }
        }

        /// <summary>RC4-CryptoAPI: header at 12, verifier at 12 + headerSize, SHA-1 verifier hash.</summary>
        private sealed class CryptoApi : Rc4Key
        {
            private readonly byte[] _h0;
            private readonly int _keyBytes;

            private CryptoApi(byte[] h0, int keyBytes)
            {
                _h0 = h0;
                _keyBytes = keyBytes;
            }

            public static CryptoApi? Open(ReadOnlySpan<byte> info, string password)
            {
                if (info.Length < 12)
                {
                    return null;
                }

                var headerSize = BinaryPrimitives.ReadInt32LittleEndian(info[8..]);
                // The minimum size covers the header, then the salt-size field, salt, verifier,
                // hash-size field and 20-byte hash that follow it.
                if (headerSize < 32 || 12L + headerSize + 4 + 16 + 16 + 4 + 20 > info.Length)
                {
                    return null;
                }

                var header = info.Slice(12, headerSize);
                var algId = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
                var algHash = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
                var keySize = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
                if (keySize == 0)
                {
                    keySize = 40; // MS-OFFCRYPTO §2.3.1: 0 means 40
                }

                // Only RC4 (0x6801) with a 40- to 128-bit key that is a whole number of bytes is
                // accepted.
                if (algId != 0x6801 ||
                    algHash is not (0x0000 or 0x8004) || // none or explicit SHA-1
                    keySize is < 40 or > 128 || keySize % 8 != 0)
                {
                    return null;
                }

                var verifier = info[(12 + headerSize)..];
                if (BinaryPrimitives.ReadInt32LittleEndian(verifier) != 16)
                {
                    return null;
                }

                var salt = verifier.Slice(4, 16).ToArray();
                if (BinaryPrimitives.ReadInt32LittleEndian(verifier[36..]) != 20)
                {
                    return null;
                }

                var utf16 = Encoding.Unicode.GetBytes(password);
                // H0 is SHA1(salt + UTF-16LE password). Block keys are derived from it, so it must
                // stay alive until Dispose.
                var h0 = SHA1.HashData([.. salt, .. utf16]);
                var key = new CryptoApi(h0, keySize / 8);
                CryptographicOperations.ZeroMemory(utf16);

                // The decrypted verifier's SHA-1 must equal the decrypted
                // verifier hash; this doubles as the key check.
                var block0 = key.BlockKey(0);
                var initialCiphertext = verifier.Slice(20, 16);
                var encryptedHash = verifier.Slice(40, 20);
                // The verifier and its hash are one RC4 stream under block 0, so they are
                // deciphered together rather than each from the start of the keystream.
                var initialDigest = PdfEncryption.Rc4(
                    block0, [.. initialCiphertext, .. encryptedHash]);
                if (CryptographicOperations.FixedTimeEquals(
                        SHA1.HashData(initialDigest.AsSpan(0, 16)),
                        initialDigest.AsSpan(16, 20)))
                {
                    return key;
                }

                key.Dispose();
                return null;
            }

            public override byte[] BlockKey(uint block)
            {
                var hash = SHA1.HashData([.. _h0, .. BitConverter.GetBytes(block)]);
                // A 40-bit key takes 5 hash bytes followed by 11 zero bytes, which makes 16. Other
                // sizes use exactly keySize/8 bytes.
                var key = new byte[_keyBytes == 5 ? 16 : _keyBytes]; // 40-bit keys: 16 zero-padded bytes
                hash.AsSpan(0, _keyBytes).CopyTo(key);
                CryptographicOperations.ZeroMemory(hash);
                return key;
            }

            public override void Dispose() => CryptographicOperations.ZeroMemory(_h0);
        }

        /// <summary>RC4 (standard encryption): salt at 4, verifier at 20, MD5 verifier hash.</summary>
        private sealed class Md5Rc4 : Rc4Key
        {
            /// <summary>First 5 bytes of the derived MD5 key (40-bit key).</summary>
            private readonly byte[] _truncated;

            private Md5Rc4(byte[] truncated) => _truncated = truncated;

            public static Md5Rc4? Open(ReadOnlySpan<byte> info, string password)
            {
                if (info.Length < 52)
                {
                    return null;
                }

                var salt = info.Slice(4, 16).ToArray();
                var utf16 = Encoding.Unicode.GetBytes(password);
                var intermediate = MD5.HashData(utf16);
                CryptographicOperations.ZeroMemory(utf16);

                // 16 repetitions of the first 5 password-hash bytes and the salt.
                var work = new byte[16 * 21];
                for (var pass = 0; pass < 16; pass++)
                {
                    intermediate.AsSpan(0, 5).CopyTo(work.AsSpan(pass * 21));
                    salt.CopyTo(work, pass * 21 + 5);
                }

                var digest = MD5.HashData(work);
                CryptographicOperations.ZeroMemory(intermediate);
                CryptographicOperations.ZeroMemory(work);

                // Only 5 bytes of the digest are kept, so every block key comes from a 40-bit
                // secret.
                var key = new Md5Rc4(digest[..5]);
                CryptographicOperations.ZeroMemory(digest);
                var block0 = key.BlockKey(0);
                var initialCiphertext = info.Slice(20, 16);
                var encryptedHash = info.Slice(36, 16);
                var initialDigest = PdfEncryption.Rc4(
                    block0, [.. initialCiphertext, .. encryptedHash]);
                if (CryptographicOperations.FixedTimeEquals(
                        MD5.HashData(initialDigest.AsSpan(0, 16)),
                        initialDigest.AsSpan(16, 16)))
                {
                    return key;
                }

                key.Dispose();
                return null;
            }

            public override byte[] BlockKey(uint block)
            {
                // A block key is MD5 of the 5 truncated bytes followed by the little-endian block
                // number, 9 bytes in all.
                var hash = new byte[9];
                _truncated.CopyTo(hash, 0);
                BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(5), block);
                var key = MD5.HashData(hash);
                CryptographicOperations.ZeroMemory(hash);
                return key;
            }

            public override void Dispose() => CryptographicOperations.ZeroMemory(_truncated);
        }
    }

    /// <summary>
    /// Excel 97-2003 XOR password obfuscation (MS-OFFCRYPTO 2.3.7.4). The
    /// 16-byte XorArray transforms each encrypted record in place: each byte
    /// uses the XorArray entry at (stream offset + record length) mod 16.
    /// </summary>
    internal static class XorObfuscation
    {
        /// <summary>MakeXorArray: the 16-byte XorArray, or <see langword="null"/> for a wrong password.</summary>
        public static byte[]? Open(byte[] filePass, string password)
        {
            var ansi = Ansi(password);
            // An empty password has no XOR key, since CreateKey indexes InitialCode by length
            // minus 1, so it is rejected here.
            if (ansi.Length == 0)
            {
                return null;
            }

            var keyVerifier = BinaryPrimitives.ReadUInt16LittleEndian(filePass.AsSpan(2));
            var creationVerifier = BinaryPrimitives.ReadUInt16LittleEndian(filePass.AsSpan(4));
            // A password is accepted only when both the key verifier and the creation verifier
            // match.
            return CreateKey(ansi) != keyVerifier || CreateVerifier(ansi) != creationVerifier
                ? null
                : CreateArray(ansi);
        }

        /// <summary>The record byte XORed with the XorArray byte, then rotated right by 5 bits.</summary>
        public static byte Decrypt(byte value, byte xor)
        {
            var tmp = value ^ xor;
            return (byte)((tmp >> 5) | (tmp << 3));
        }

        /// <summary>Windows-1252 password bytes, truncated to 15 bytes.</summary>
        private static byte[] Ansi(string password)
        {
            // Registering the provider is needed before code page 1252 can be used on .NET Core.
            // Registering again on later calls is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var bytes = Encoding.GetEncoding(1252).GetBytes(password);
            // Password bytes past the first 15 are dropped, so two passwords that share their
            // first 15 bytes give the same key.
            return bytes.Length <= 15 ? bytes : bytes[..15];
        }

        internal static ushort CreateKey(byte[] password)
        {
            var key = InitialCode[password.Length - 1];
            var matrix = 0x68;
            for (var n = password.Length - 1; n >= 0; n--)
            {
                // Only the low 7 bits of each byte are used. Shifting the value left moves each
                // next bit into the 0x40 test position.
                var bit = password[n];
                for (var b = 0; b < 7; b++)
                {
                    if ((bit & 0x40) != 0)
                    {
                        key ^= XorMatrix[matrix];
                    }

                    bit *= 2;
                    // The matrix index counts down from 0x68 by 7 per byte, so a 15-byte password
                    // uses entries 0x68 down to 2.
                    matrix--;
                }
            }

            return (ushort)key;
        }

        internal static ushort CreateVerifier(byte[] password)
        {
            var verifier = 0;
            var pw = new byte[1 + password.Length];
            // The length byte goes first but is processed last, because the loop walks the array
            // backwards.
            pw[0] = (byte)password.Length;
            password.AsSpan().CopyTo(pw.AsSpan(1));
            for (var n = pw.Length - 1; n >= 0; n--)
            {
                // This is a 15-bit rotate left, so the value stays within 0x7FFF before the final
                // XOR.
                verifier = ((verifier >> 14) & 0x01) | ((verifier << 1) & 0x7fff);
                verifier ^= pw[n];
            }

            return (ushort)(verifier ^ 0xce4b);
        }

        private static byte[] CreateArray(byte[] password)
        {
            var key = CreateKey(password);
            var highOrderKeyByte = (byte)(key >> 8);
            var lowOrderKeyByte = (byte)key;

            var xorArray = new byte[16];
            var i = password.Length;
            // With an odd length, the last password byte uses the low key byte, and the first pad
            // byte fills the slot just after it.
            if ((password.Length % 2) == 1)
            {
                xorArray[i] = XorRor(PadArray[0], highOrderKeyByte);
                --i;
                xorArray[i] = XorRor(password[^1], lowOrderKeyByte);
            }

            while (i > 0)
            {
                --i;
                xorArray[i] = XorRor(password[i], highOrderKeyByte);
                --i;
                xorArray[i] = XorRor(password[i], lowOrderKeyByte);
            }

            i = 15;
            // The pad fills slots 15 down to the password length. With a 4-byte password, 11 pad
            // bytes fill indexes 15 to 4.
            var j = 15 - password.Length;
            while (j > 0)
            {
                xorArray[i] = XorRor(PadArray[j], highOrderKeyByte);
                --i;
                --j;
                xorArray[i] = XorRor(PadArray[j], lowOrderKeyByte);
                --i;
                --j;
            }

            return xorArray;
        }

        private static byte XorRor(byte a, byte b)
        {
            var tmp = a ^ b;
            return (byte)((tmp >> 1) | ((tmp & 0x1) << 7));
        }

        private static readonly byte[] PadArray =
        [
            0xBB, 0xFF, 0xFF, 0xBA, 0xFF, 0xFF, 0xB9, 0x80, 0x00, 0xBE, 0x0F, 0x00, 0xBF, 0x0F, 0x00,
        ];

        private static readonly ushort[] InitialCode =
        [
            0xE1F0, 0x1D0F, 0xCC9C, 0x84C0, 0x110C, 0x0E10, 0xF1CE, 0x313E, 0x1872, 0xE139,
            0xD40F, 0x84F9, 0x280C, 0xA96A, 0x4EC3,
        ];

        private static readonly ushort[] XorMatrix =
        [
            0xAEFC, 0x4DD9, 0x9BB2, 0x2745, 0x4E8A, 0x9D14, 0x2A09, 0x7B61, 0xF6C2, 0xFDA5,
            0xEB6B, 0xC6F7, 0x9DCF, 0x2BBF, 0x4563, 0x8AC6, 0x05AD, 0x0B5A, 0x16B4, 0x2D68,
            0x5AD0, 0x0375, 0x06EA, 0x0DD4, 0x1BA8, 0x3750, 0x6EA0, 0xDD40, 0xD849, 0xA0B3,
            0x5147, 0xA28E, 0x553D, 0xAA7A, 0x44D5, 0x6F45, 0xDE8A, 0xAD35, 0x4A4B, 0x9496,
            0x390D, 0x721A, 0xEB23, 0xC667, 0x9CEF, 0x29FF, 0x53FE, 0xA7FC, 0x5FD9, 0x47D3,
            0x8FA6, 0x0F6D, 0x1EDA, 0x3DB4, 0x7B68, 0xF6D0, 0xB861, 0x60E3, 0xC1C6, 0x93AD,
            0x377B, 0x6EF6, 0xDDEC, 0x45A0, 0x8B40, 0x06A1, 0x0D42, 0x1A84, 0x3508, 0x6A10,
            0xAA51, 0x4483, 0x8906, 0x022D, 0x045A, 0x08B4, 0x1168, 0x76B4, 0xED68, 0xCAF1,
            0x85C3, 0x1BA7, 0x374E, 0x6E9C, 0x3730, 0x6E60, 0xDCC0, 0xA9A1, 0x4363, 0x86C6,
            0x1DAD, 0x3331, 0x6662, 0xCCC4, 0x89A9, 0x0373, 0x06E6, 0x0DCC, 0x1021, 0x2042,
            0x4084, 0x8108, 0x1231, 0x2462, 0x48C4,
        ];
    }
}
