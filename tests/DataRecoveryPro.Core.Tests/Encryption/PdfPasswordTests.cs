/*
 * Checks that PdfEncryption tells apart a PDF that needs a password, one with only an owner
 * password and an unencrypted one, and that it accepts the right user and owner passwords. Pdf
 * builds a minimal revision 3 document by deriving the O and U entries with MD5 and the RC4
 * routine under test, then writing them into an /Encrypt dictionary referenced from the trailer.
 * Pad and Xor supply the 32-byte padded passwords and the per-pass RC4 keys that those derivations
 * use.
 */
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Encryption;

namespace DataRecoveryPro.Core.Tests.Encryption;

/// <summary>The PDF standard security handler's password check, as the preview asks it.</summary>
public sealed class PdfPasswordTests
{
    private static readonly byte[] Padding = Convert.FromHexString(
        "28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

    [Fact]
    public void Tells_a_PDF_that_needs_a_password_and_accepts_its_user_and_owner_passwords()
    {
        var locked = Pdf(user: "reader", owner: "author");
        Assert.Equal(PdfProtection.PasswordToOpen, PdfEncryption.ProtectionOf(locked));
        Assert.True(PdfEncryption.OpensWith(locked, "reader"));
        Assert.True(PdfEncryption.OpensWith(locked, "author"));
        // Differs from the user password only in case, so the password check must be
        // case-sensitive to refuse it.
        Assert.False(PdfEncryption.OpensWith(locked, "Reader"));

        // An empty user password lets the document open without one, leaving only the owner
        // password set.
        Assert.Equal(PdfProtection.OwnerPasswordOnly, PdfEncryption.ProtectionOf(Pdf(user: "", owner: "author")));
        Assert.Equal(PdfProtection.None, PdfEncryption.ProtectionOf(Encoding.Latin1.GetBytes("%PDF-1.4\ntrailer << /Root 1 0 R >>\n%%EOF")));
    }

    /// <summary>A revision 3, 128-bit RC4 document: O by algorithm 3, U by algorithm 5 of ISO 32000.</summary>
    private static byte[] Pdf(string user, string owner)
    {
        const int p = -3904;
        var id = Convert.FromHexString("8A4C2B91D05F4E3A9C7D1B2E3F405162");

        var ownerKey = MD5.HashData(Pad(owner));
        for (int i = 0; i < 50; i++) ownerKey = MD5.HashData(ownerKey);
        var o = PdfEncryption.Rc4(ownerKey, Pad(user));
        // Passes 1 to 19 each re-encrypt with every key byte XORed by the pass number.
        for (int i = 1; i <= 19; i++) o = PdfEncryption.Rc4(Xor(ownerKey, i), o);

        // P is added as its 4 little-endian bytes, so -3904 contributes C0 F0 FF FF.
        var key = MD5.HashData([.. Pad(user), .. o, .. BitConverter.GetBytes(p), .. id]);
        for (int i = 0; i < 50; i++) key = MD5.HashData(key);
        var u = PdfEncryption.Rc4(key, MD5.HashData([.. Padding, .. id]));
        for (int i = 1; i <= 19; i++) u = PdfEncryption.Rc4(Xor(key, i), u);
        // Pads the 16-byte U out to the 32 bytes the entry holds, using zeros.
        u = [.. u, .. new byte[16]];

        return Encoding.Latin1.GetBytes(
            "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n" +
            "2 0 obj << /Type /Pages /Kids [] /Count 0 >> endobj\n" +
            $"3 0 obj << /Filter /Standard /V 2 /R 3 /Length 128 /P {p} /O <{Convert.ToHexString(o)}> /U <{Convert.ToHexString(u)}> >> endobj\n" +
            $"trailer << /Root 1 0 R /Encrypt 3 0 R /ID [<{Convert.ToHexString(id)}><{Convert.ToHexString(id)}>] >>\n%%EOF\n");
    }

    private static byte[] Pad(string password)
    {
        var bytes = Encoding.Latin1.GetBytes(password);
        // Cuts the password to 32 bytes and fills the rest from Padding's start, so "reader" takes
        // 6 bytes plus 26 padding bytes and an empty password becomes all of Padding.
        return [.. bytes.Take(32), .. Padding.Take(32 - Math.Min(32, bytes.Length))];
    }

    private static byte[] Xor(byte[] key, int value) => key.Select(b => (byte)(b ^ value)).ToArray();
}
