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
        Assert.Null(preview.CreateWithPassword(reader, file, "geheim!2024"));
        var opened = preview.CreateWithPassword(reader, file, "Geheim!2024");
        Assert.NotNull(opened);
        Assert.Contains("Quarterly figures, strictly confidential", opened.Text);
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
        var verifierHash = new byte[32];
        SHA1.HashData(verifier).CopyTo(verifierHash, 0);
        var info = new List<byte>();
        info.AddRange([4, 0, 2, 0, 0x24, 0, 0, 0]);
        info.AddRange(BitConverter.GetBytes(header.Length));
        info.AddRange(header);
        info.AddRange(BitConverter.GetBytes(16));
        info.AddRange(salt);
        info.AddRange(aes.EncryptEcb(verifier, PaddingMode.None));
        info.AddRange(BitConverter.GetBytes(20));
        info.AddRange(aes.EncryptEcb(verifierHash, PaddingMode.None));

        var padded = new byte[(package.Length + 15) / 16 * 16];
        package.CopyTo(padded, 0);
        var encrypted = new List<byte>(BitConverter.GetBytes((long)package.Length));
        encrypted.AddRange(aes.EncryptEcb(padded, PaddingMode.None));

        return CompoundFileBuilder.Build(("EncryptionInfo", info.ToArray()), ("EncryptedPackage", encrypted.ToArray()));
    }

    private static byte[] StandardKey(byte[] salt, string password)
    {
        var h = SHA1.HashData([.. salt, .. Encoding.Unicode.GetBytes(password)]);
        for (int i = 0; i < 50_000; i++) h = SHA1.HashData([.. BitConverter.GetBytes(i), .. h]);
        h = SHA1.HashData([.. h, 0, 0, 0, 0]);
        var x1 = Enumerable.Repeat((byte)0x36, 64).ToArray();
        var x2 = Enumerable.Repeat((byte)0x5C, 64).ToArray();
        for (int i = 0; i < h.Length; i++) { x1[i] ^= h[i]; x2[i] ^= h[i]; }
        return SHA1.HashData(x1).Concat(SHA1.HashData(x2)).Take(16).ToArray();
    }
}
