/*
 * Builds two password-protected Office files by hand and checks that the library opens each one
 * only with the exact password. One is an Open XML package wrapped in ECMA-376 Standard encryption
 * and opened through the preview. The other is a BIFF workbook whose records are RC4-encrypted,
 * which must decrypt back to the original bytes. Both are packed with CompoundFileBuilder, and the
 * helper methods derive the keys the reader has to match.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Encryption;

/// <summary>Opening a password-protected Office document as the preview does once the password is typed.</summary>
public sealed class OfficeDocumentTests
{
    [Fact]
    public void Previews_a_password_protected_Word_document_once_its_password_is_given()
    {
        // Disposing the archive writes its central directory, and leaveOpen keeps package usable
        // for ToArray afterwards.
        var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
                w.Write("<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write("<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
                        "<w:body><w:p><w:r><w:t>Quarterly figures, strictly confidential</w:t></w:r></w:p></w:body></w:document>");
        }
        var document = StandardEncrypted(package.ToArray(), "Geheim!2024");
        Assert.Equal(OfficeEncryptionKind.Standard, OfficeEncryption.KindOf(document));

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("report.docx", document), out var refusal);
        Assert.True(reader is not null, refusal);
        // A single extent from offset 0 covers the whole document, so the preview reads it
        // straight from the image file.
        var file = new RecoverableFile
        {
            Id = 1,
            Name = "report.docx",
            SizeInBytes = document.Length,
            DataOffset = 0,
            Extents = [new DataExtent(0, document.Length)],
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = RecoveryConfidence.Excellent,
        };

        var preview = new PreviewService();
        // This password differs only in the case of one letter, so it hashes to a different UTF-16
        // input and key, and no preview comes back.
        Assert.Null(preview.CreateWithPassword(reader, file, "geheim!2024"));
        var opened = preview.CreateWithPassword(reader, file, "Geheim!2024");
        Assert.NotNull(opened);
        Assert.Contains("Quarterly figures, strictly confidential", opened.Text);
    }

    [Fact]
    public void Decrypts_an_RC4_protected_Excel_97_workbook_and_leaves_its_clear_records_alone()
    {
        const string password = "Budget-97";
        var salt = ScratchFolder.Pattern(16, 51);
        var verifier = ScratchFolder.Pattern(16, 52);
        var trunc = Rc4Truncated(salt, password);

        var filePass = new List<byte> { 1, 0, 1, 0, 1, 0 };       // RC4, header version 1.1
        filePass.AddRange(salt);
        // The verifier and its MD5 are encrypted as one 32-byte RC4 run under block 0's key, so
        // the hash continues the keystream where the verifier stops.
        filePass.AddRange(Rc4(BlockKey(trunc, 0), [.. verifier, .. MD5.HashData(verifier)]));

        var plain = new List<byte>();
        void Record(ushort id, byte[] data)
        {
            plain.AddRange(BitConverter.GetBytes(id));
            plain.AddRange(BitConverter.GetBytes((ushort)data.Length));
            plain.AddRange(data);
        }
        Record(0x0809, new byte[16]);                                  // BOF
        Record(0x002F, filePass.ToArray());                            // FILEPASS
        Record(0x0085, [0x10, 0x20, 0x30, 0x40, 0, 0, 6, 0, .. "Sheet1"u8]); // BOUNDSHEET: offset stays clear
        Record(0x005C, ScratchFolder.Pattern(1500, 53));               // spans an RC4 block boundary
        Record(0x000A, []);                                            // EOF
        var clear = plain.ToArray();

        // Encrypted: every record's data but BOF's, FILEPASS's and BOUNDSHEET's first 4 bytes,
        // XORed with the keystream at its stream offset, one RC4 key per 1024-byte block.
        var book = (byte[])clear.Clone();
        // Worked offsets: BOF ends at 20, FILEPASS with its 54 data bytes at 78, and BOUNDSHEET at
        // 96. Record 0x005C's data therefore runs from 100 to 1599, using block 0's keystream up
        // to 1023 and block 1's from 1024.
        for (int at = 0; at + 4 <= book.Length;)
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(book.AsSpan(at));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(book.AsSpan(at + 2));
            int from = at + 4 + (id == 0x0085 ? 4 : 0);
            if (id is not (0x0809 or 0x002F))
                for (int n = from; n < at + 4 + length; n++)
                    book[n] ^= Rc4(BlockKey(trunc, (uint)(n / 1024)), new byte[1024])[n % 1024];
            at += 4 + length;
        }
        // The 1604-byte workbook is under 4096 bytes, so the builder places it in the mini stream.
        var container = CompoundFile.Open(CompoundFileBuilder.Build(("Workbook", book)));
        Assert.NotNull(container);

        Assert.Equal(LegacyOfficeProtection.Rc4, LegacyOfficeEncryption.ProtectionOf(container));
        Assert.Null(LegacyOfficeEncryption.Decrypt(container, "budget-97"));
        var streams = LegacyOfficeEncryption.Decrypt(container, password);
        Assert.NotNull(streams);
        Assert.Equal(clear, streams["Workbook"]);
    }

    private static byte[] Rc4Truncated(byte[] salt, string password)
    {
        var h = MD5.HashData(Encoding.Unicode.GetBytes(password));
        var work = new List<byte>();
        // Sixteen repetitions of the first 5 bytes of the password's MD5, each followed by the
        // 16-byte salt, make 336 bytes to hash; the first 5 bytes of that MD5 are kept.
        for (int i = 0; i < 16; i++) { work.AddRange(h.Take(5)); work.AddRange(salt); }
        return MD5.HashData(work.ToArray())[..5];
    }

    /// <summary>
    /// Each block's key is the MD5 of the 5 truncated bytes followed by the block number's four
    /// bytes.
    /// </summary>
    private static byte[] BlockKey(byte[] truncated, uint block) => MD5.HashData([.. truncated, .. BitConverter.GetBytes(block)]);

    /// <summary>
    /// Plain RC4: the key schedule runs first, then each output byte is the input XORed with the
    /// next keystream byte. Zero input therefore yields the keystream itself, as the encryption
    /// loop uses.
    /// </summary>
    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var output = new byte[data.Length];
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            output[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
        }
        return output;
    }

    /// <summary>
    /// ECMA-376 Standard encryption (MS-OFFCRYPTO 2.3.4.5): AES-128-ECB under a key from 50,000
    /// rounds of salted SHA-1, a verifier and its hash encrypted under the same key, all in a
    /// compound file with the EncryptionInfo and EncryptedPackage streams.
    /// </summary>
    private static byte[] StandardEncrypted(byte[] package, string password)
    {
        var salt = ScratchFolder.Pattern(16, 42);
        var key = StandardKey(salt, password);
        using var aes = Aes.Create();
        aes.Key = key;

        var csp = Encoding.Unicode.GetBytes("Microsoft Enhanced RSA and AES Cryptographic Provider\0");
        var header = new byte[32 + csp.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0), 0x24);      // fCryptoAPI | fAES
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 0x660E);    // AES-128
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), 0x8004);   // SHA-1
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), 0x18);
        csp.CopyTo(header, 32);

        var verifier = ScratchFolder.Pattern(16, 43);
        // The 20-byte SHA-1 is zero-padded to 32 bytes, two AES blocks, because ECB without
        // padding needs whole blocks; its stated size stays 20.
        var verifierHash = new byte[32];
        SHA1.HashData(verifier).CopyTo(verifierHash, 0);
        var info = new List<byte>();
        // EncryptionInfo holds version 4.2 and flags 0x24, then the header's size and body, then
        // salt size, salt, encrypted verifier, hash size and encrypted hash.
        info.AddRange([4, 0, 2, 0, 0x24, 0, 0, 0]);
        info.AddRange(BitConverter.GetBytes(header.Length));
        info.AddRange(header);
        info.AddRange(BitConverter.GetBytes(16));
        info.AddRange(salt);
        info.AddRange(aes.EncryptEcb(verifier, PaddingMode.None));
        info.AddRange(BitConverter.GetBytes(20));
        info.AddRange(aes.EncryptEcb(verifierHash, PaddingMode.None));

        // The package is rounded up to whole 16-byte blocks, for example 1000 bytes to 1008, and
        // its real length is written ahead of it as 8 bytes.
        var padded = new byte[(package.Length + 15) / 16 * 16];
        package.CopyTo(padded, 0);
        var encrypted = new List<byte>(BitConverter.GetBytes((long)package.Length));
        encrypted.AddRange(aes.EncryptEcb(padded, PaddingMode.None));

        return CompoundFileBuilder.Build(("EncryptionInfo", info.ToArray()), ("EncryptedPackage", encrypted.ToArray()));
    }

    private static byte[] StandardKey(byte[] salt, string password)
    {
        var h = SHA1.HashData([.. salt, .. Encoding.Unicode.GetBytes(password)]);
        // Runs 50,000 rounds, each hashing the round counter's four bytes ahead of the previous
        // hash.
        for (int i = 0; i < 50_000; i++) h = SHA1.HashData([.. BitConverter.GetBytes(i), .. h]);
        h = SHA1.HashData([.. h, 0, 0, 0, 0]);
        var x1 = Enumerable.Repeat((byte)0x36, 64).ToArray();
        var x2 = Enumerable.Repeat((byte)0x5C, 64).ToArray();
        for (int i = 0; i < h.Length; i++) { x1[i] ^= h[i]; x2[i] ^= h[i]; }
        // The final hash is XORed into 64 bytes of 0x36 and into 64 bytes of 0x5C, and each is
        // hashed. Of the 40 bytes produced, only the first 16, all from the 0x36 hash, become the
        // AES-128 key.
        return SHA1.HashData(x1).Concat(SHA1.HashData(x2)).Take(16).ToArray();
    }
}
