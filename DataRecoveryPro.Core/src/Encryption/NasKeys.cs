using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Turns a NAS encryption key file or account password into passphrase
/// candidates.
///
/// The QNAP <c>random.key</c> is a textual <c>$1$</c> crypt(3) string, and a
/// TrueNAS key may be stored as base64 text.
/// </summary>
public static class NasKeys
{
    /// <summary>The fixed salt QTS crypt()s the account password with.</summary>
    public const string QnapSalt = "YCCaQNAP";

    private const int QnapShortest = 8;

    private const string Itoa64 = "./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// Every passphrase to try for a QNAP <c>random.key</c>, in the order to
    /// try them: the whole account password, then the password cut down one
    /// character at a time to no fewer than eight.
    /// </summary>
    public static IEnumerable<string> QnapPassphrases(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        yield return Md5Crypt(password, QnapSalt);
        // Candidates shrink one character at a time down to eight; a password of eight or fewer
        // yields only the full form.
        for (int length = password.Length - 1; length >= QnapShortest; length--)
        {
            yield return Md5Crypt(password[..length], QnapSalt);
        }
    }

    /// <summary>
    /// The distinct, non-empty forms of a TrueNAS <c>geli.key</c>, in preference
    /// order: the file whole, then trimmed of trailing whitespace and NULs, then
    /// decoded from base64.
    /// </summary>
    public static IEnumerable<byte[]> LuksKeyForms(byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        var seen = new List<byte[]>();
        foreach (byte[] form in Candidates(file))
        {
            // Empty forms and byte-identical repeats are skipped, so each distinct key is tried
            // once.
            if (form.Length == 0 || seen.Any(s => s.AsSpan().SequenceEqual(form))) continue;
            seen.Add(form);
            yield return form;
        }
    }

    /// <summary>
    /// Decodes a base64 or base64url rendering of a key, line breaks allowed,
    /// into its raw form, or null when the text is not base64.
    /// </summary>
    public static byte[]? FromBase64(byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Files under 8 or over 65536 bytes are not treated as base64.
        if (file.Length is < 8 or > 65536) return null;

        string text = System.Text.Encoding.ASCII.GetString(file).Trim();
        if (text.Length < 8) return null;
        foreach (char c in text)
        {
            // Any character outside the base64 and base64url alphabets, or line breaks, means the
            // text is not base64.
            if (!(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=' or '-' or '_' or '\r' or '\n'))
            {
                return null;
            }
        }
        text = text.Replace("\r", "").Replace("\n", "")
                   .Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: 22 characters become 24 with two '='.
        text = text.PadRight((text.Length + 3) / 4 * 4, '=');
        try
        {
            byte[] raw = Convert.FromBase64String(text);
            // Decodes shorter than 8 bytes are rejected as unlikely keys.
            return raw.Length >= 8 ? raw : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The <c>$1$</c> MD5 crypt(3) algorithm.</summary>
    public static string Md5Crypt(string password, string salt)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(salt);

        // The salt is accepted with or without its $1$ prefix and trailing $.
        if (salt.StartsWith("$1$", StringComparison.Ordinal)) salt = salt[3..];
        // Everything from the first $ on is cut away, leaving just the salt.
        int comma = salt.IndexOf('$');
        if (comma >= 0) salt = salt[..comma];
        // crypt(3) uses at most eight salt characters.
        if (salt.Length > 8) salt = salt[..8];

        byte[] pass = Encoding.UTF8.GetBytes(password);
        byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
        byte[] magic = "$1$"u8.ToArray();

        try
        {
            byte[] main = [.. pass, .. saltBytes, .. pass];
            byte[] final = MD5.HashData(main);

            var block = new List<byte>(pass.Length * 2 + 64);
            block.AddRange(pass); block.AddRange(magic); block.AddRange(saltBytes);
            // Appends the first digest in 16-byte chunks until the password length is covered: 20
            // bytes takes 16, then 4.
            for (int i = pass.Length; i > 0; i -= 16) block.AddRange(final.AsSpan(0, Math.Min(16, i)).ToArray());
            // Walks the bits of the password length, low bit first, adding a zero byte for a set
            // bit and the first password byte for a clear one.
            for (int i = pass.Length; i > 0; i >>= 1)
            {
                block.Add((i & 1) != 0 ? (byte)0 : pass.Length != 0 ? pass[0] : (byte)0);
            }
            byte[] digest = MD5.HashData(block.ToArray());

            // The 1000 rounds vary the mix of password, salt and digest by round number's parity
            // and its divisibility by 3 and 7.
            for (int round = 0; round < 1000; round++)
            {
                // Intermediate per-round block.
                var alt = new List<byte>(pass.Length * 2 + 32);
                if ((round & 1) != 0) alt.AddRange(pass); else alt.AddRange(digest);
                if (round % 3 != 0) alt.AddRange(saltBytes);
                if (round % 7 != 0) alt.AddRange(pass);
                if ((round & 1) != 0) alt.AddRange(digest); else alt.AddRange(pass);
                digest = MD5.HashData(alt.ToArray());
            }

            var text = new StringBuilder("$1$").Append(salt).Append('$');
            // The digest bytes are regrouped in crypt(3)'s fixed order, three bytes to four
            // characters, with the last byte alone as two.
            To64(text, digest[0] << 16 | digest[6] << 8 | digest[12], 4);
            To64(text, digest[1] << 16 | digest[7] << 8 | digest[13], 4);
            To64(text, digest[2] << 16 | digest[8] << 8 | digest[14], 4);
            To64(text, digest[3] << 16 | digest[9] << 8 | digest[15], 4);
            To64(text, digest[4] << 16 | digest[10] << 8 | digest[5], 4);
            To64(text, digest[11], 2);
            return text.ToString();
        }
        finally
        {
            // The password bytes are wiped even when hashing throws.
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    // crypt(3)'s to64(): six bits at a time, least-significant first.
    private static void To64(StringBuilder text, int value, int count)
    {
        while (count-- > 0)
        {
            // Each character carries six bits from the 64-character alphabet.
            text.Append(Itoa64[value & 0x3F]);
            value >>= 6;
        }
    }

    // Not every NAS stores the secret raw, so every form is tried and
    // verified downstream.
    internal static IEnumerable<byte[]> Candidates(byte[] file)
    {
        yield return file;

        int end = file.Length;
        while (end > 0 && file[end - 1] is 0 or 9 or 10 or 13 or 32) end--;
        yield return file[..end];

        byte[]? base64 = FromBase64(file[..end]);
        if (base64 is not null) yield return base64;
    }
}
