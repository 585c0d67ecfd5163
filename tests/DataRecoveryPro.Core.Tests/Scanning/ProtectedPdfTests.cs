/*
 * Builds a one-page PDF encrypted with AES-256 under revision 6 of the standard security handler
 * and checks the preview service against it. The preview must report that a password is needed,
 * refuse a wrong one, and with either the user or the owner password return a PDF that shows the
 * page text and the title with /Encrypt gone. The helpers chain together: Hash derives the
 * password values, Wrap encrypts the random file key under them for /UE and /OE, and Encrypt
 * protects the stream and the title under that file key.
 */
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Tests.Repair;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>
/// A found PDF protected by a password to open it (AES-256, revision 6): the preview asks for the
/// password, and with it shows the document's own pages.
/// </summary>
public sealed class ProtectedPdfTests
{
    /// <summary>
    /// The stream is stored only in encrypted form, so finding this exact text in a preview proves
    /// it was decrypted.
    /// </summary>
    private const string Page = "BT /F1 24 Tf 72 720 Td (Board minutes, March) Tj ET";

    [Fact]
    public void A_password_protected_pdf_previews_its_pages_only_with_its_password()
    {
        // The user and owner passwords differ, so the loop below shows that each one opens the
        // file on its own.
        var pdf = EncryptedPdf("open sesame", "owner key");
        var reader = new TestFiles.Drive(pdf);
        // The found file spans the whole buffer, from offset 0 to pdf.Length.
        var file = new RecoverableFile
        {
            Id = 1, Name = "minutes.pdf", SizeInBytes = pdf.Length, DataOffset = 0,
            Method = DiscoveryMethod.Signature, Confidence = RecoveryConfidence.Excellent,
        };
        var previews = new PreviewService();

        // Without the password its pages are not shown, and the password is asked for.
        var locked = previews.Create(reader, file);
        Assert.True(locked.OpensWithPassword);
        Assert.Null(previews.CreateWithPassword(reader, file, "wrong"));

        foreach (var password in new[] { "open sesame", "owner key" })
        {
            var opened = previews.CreateWithPassword(reader, file, password);
            Assert.NotNull(opened);
            Assert.Equal(PreviewKind.Pdf, opened.Kind);
            // Latin1 maps each byte to one char, so the string indexes used below are byte
            // offsets.
            var text = Encoding.Latin1.GetString(opened.Bytes!);
            Assert.Contains(Page, text);
            Assert.DoesNotContain("/Encrypt", text);
            // The title, a string of the information dictionary, is decrypted too.
            Assert.Contains(Convert.ToHexString(Encoding.ASCII.GetBytes("Minutes")), text);
            // Each object stands where the new cross-reference table says it does.
            var table = text[(text.LastIndexOf("\nxref\n", StringComparison.Ordinal) + 6)..].Split('\n');
            // The line after "xref" reads "0 N", and its second token is the number of entries.
            var count = int.Parse(table[0].Split(' ')[1]);
            // Entry 0 is the head of the free list, so the check starts at 1.
            for (var n = 1; n < count; n++)
            {
                // The offset is 1 + n because table[0] is the subsection line.
                var entry = table[1 + n];
                // Only in-use entries ("n") carry an offset, and free ones are skipped; an entry's
                // first 10 characters are its zero-padded byte offset.
                if (entry.Contains(" n"))
                    Assert.StartsWith($"{n} 0 obj", text[int.Parse(entry[..10])..]);
            }
        }
    }

    /// <summary>A one-page PDF encrypted with AES-256 as revision 6 of the standard security handler writes it.</summary>
    private static byte[] EncryptedPdf(string user, string owner)
    {
        // This is a fresh 32-byte file key on each run; AESV3 uses it directly for every stream
        // and string.
        var key = RandomNumberGenerator.GetBytes(32);
        // Each password gets 16 salt bytes: the first 8 are the validation salt for /U and /O, and
        // the last 8 are the key salt for /UE and /OE.
        byte[] userSalts = RandomNumberGenerator.GetBytes(16), ownerSalts = RandomNumberGenerator.GetBytes(16);
        // U is a 32-byte hash followed by the 16 salt bytes, 48 bytes in all.
        var u = (byte[])[.. Hash(Encoding.UTF8.GetBytes(user), userSalts.AsSpan(0, 8), []), .. userSalts];
        var ue = Wrap(Hash(Encoding.UTF8.GetBytes(user), userSalts.AsSpan(8, 8), []), key);
        // The owner's hashes take the full 48-byte U as the third input, where the user's take
        // nothing.
        var o = (byte[])[.. Hash(Encoding.UTF8.GetBytes(owner), ownerSalts.AsSpan(0, 8), u), .. ownerSalts];
        var oe = Wrap(Hash(Encoding.UTF8.GetBytes(owner), ownerSalts.AsSpan(8, 8), u), key);

        var content = Encrypt(key, Encoding.ASCII.GetBytes(Page));
        // Objects are numbered from 1 in array order, so the references 2 0 R, 3 0 R and 4 0 R,
        // and the trailer's 1, 5 and 6, point at the pages, the page, the contents, the catalog,
        // the info and the encryption dictionary.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{Encoding.Latin1.GetString(content)}\nendstream",
            $"<< /Title <{Convert.ToHexString(Encrypt(key, Encoding.ASCII.GetBytes("Minutes")))}> >>",
            "<< /Filter /Standard /V 5 /R 6 /Length 256 /CF << /StdCF << /CFM /AESV3 /AuthEvent /DocOpen /Length 32 >> >> "
                + $"/StmF /StdCF /StrF /StdCF /P -4 /O <{Convert.ToHexString(o)}> /U <{Convert.ToHexString(u)}> "
                + $"/OE <{Convert.ToHexString(oe)}> /UE <{Convert.ToHexString(ue)}> >>",
        };
        var s = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object header. Every char is Latin1, so the builder's
            // length equals the byte offset.
            offsets.Add(s.Length);
            s.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = s.Length;
        // The table has a single subsection from 0 holding objects.Length + 1 entries, and entry 0
        // is free with generation 65535.
        s.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, "n", a space and a newline.
        foreach (var offset in offsets) s.Append(offset.ToString("D10")).Append(" 00000 n \n");
        s.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info 5 0 R /Encrypt 6 0 R /ID [<00112233445566778899AABBCCDDEEFF><00112233445566778899AABBCCDDEEFF>] >>\n");
        s.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(s.ToString());
    }

    /// <summary>
    /// A random 16-byte IV is prefixed to the PKCS7-padded ciphertext. For example, the 7 bytes of
    /// "Minutes" become 16 + 16 = 32 bytes, or 64 hex digits.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)];
    }

    /// <summary>
    /// AES-256 in CBC mode with a zero IV and no padding. The 32-byte key is exactly two blocks, so
    /// /UE and /OE come out at 32 bytes.
    /// </summary>
    private static byte[] Wrap(byte[] intermediate, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = intermediate;
        return aes.EncryptCbc(key, new byte[16], PaddingMode.None);
    }

    /// <summary>Algorithm 2.B of ISO 32000-2.</summary>
    private static byte[] Hash(byte[] password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userKey)
    {
        // The starting K is SHA-256 over the password, the 8-byte salt and the user key, which is
        // empty for the user password.
        var k = SHA256.HashData([.. password, .. salt, .. userKey]);
        var u = userKey.ToArray();
        using var aes = Aes.Create();
        for (var round = 0; ; round++)
        {
            // K1 is 64 copies of password, K and u. The count of 64 makes its length a multiple of
            // 16, which PaddingMode.None requires.
            var unit = (byte[])[.. password, .. k, .. u];
            var k1 = Enumerable.Repeat(unit, 64).SelectMany(x => x).ToArray();
            // This uses AES-128, with the first 16 bytes of K as the key and the next 16 as the
            // IV.
            aes.Key = k[..16];
            var e = aes.EncryptCbc(k1, k.AsSpan(16, 16), PaddingMode.None);
            // The byte sum mod 3 equals the 16 bytes read as one big-endian number mod 3, because
            // 256 ≡ 1 (mod 3).
            k = (e.Take(16).Sum(b => b) % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e),
            };
            // At least 64 rounds run (0 to 63), and then the loop ends once the last byte of E is
            // at most round − 31; at round 63 that means at most 32. K can be 48 or 64 bytes long,
            // so it is cut to 32.
            if (round >= 63 && e[^1] <= round - 31) return k[..32];
        }
    }
}
