using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// The PDF standard security handler (ISO 32000-2, section 7.6.4): reads a document's
/// encryption dictionary and checks a password against it, revisions 2 to 6, without
/// decrypting anything.
/// </summary>
public static class PdfEncryption
{
    /// <summary>The 32 padding bytes that a password shorter than 32 bytes is completed with (revisions 2 to 4).</summary>
    private static readonly byte[] Padding =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];

    /// <summary>The values of a standard encryption dictionary and the document's first ID.</summary>
    public sealed record Handler(string Filter, int V, int R, int Length, byte[] O, byte[] U, int P, byte[] Id,
        bool EncryptMetadata);

    /// <summary>RC4 of <paramref name="data"/> under <paramref name="key"/>: the same call encrypts and decrypts.</summary>
    public static byte[] Rc4(byte[] key, byte[] data)
    {
        // The key schedule starts from the identity permutation and mixes the key in repeatedly.
        // The key must not be empty, because i % key.Length throws on a zero length.
        var s = new byte[256];
        for (int i = 0; i < 256; i++) s[i] = (byte)i;
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var output = new byte[data.Length];
        // Each output byte is the input byte XORed with the next keystream byte, so the output
        // always has the length of data.
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xFF;
            j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            output[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
        }
        return output;
    }

    /// <summary>How the document is protected.</summary>
    public static PdfProtection ProtectionOf(byte[] pdf)
    {
        // A cheap byte scan comes first, so an unencrypted file skips the Latin-1 decode and the
        // regex work.
        if (!HasEncrypt(pdf)) return PdfProtection.None;
        var handler = Read(pdf);
        if (handler is null) return PdfProtection.Unsupported;
        // The empty password is tried as user or owner password. If it opens the file, reading
        // needs no password and only the permissions are limited.
        return OpensWith(handler, "") ? PdfProtection.OwnerPasswordOnly : PdfProtection.PasswordToOpen;
    }

    /// <summary>Whether <paramref name="password"/> is the document's user or owner password.</summary>
    public static bool OpensWith(byte[] pdf, string password) =>
        Read(pdf) is { } handler && OpensWith(handler, password);

    /// <summary>The document's standard encryption dictionary, or null when it has none this handler reads.</summary>
    public static Handler? Read(byte[] pdf)
    {
        // Latin-1 maps each byte to one char of the same value, so string indexes equal byte
        // offsets and binary bytes survive the decode.
        var text = Encoding.Latin1.GetString(pdf);
        var dictionary = EncryptDictionary(text, out _);
        if (dictionary is null) return null;

        // Only the Standard filter is read. Any other filter gives null, which ProtectionOf
        // reports as Unsupported.
        var filter = Regex.Match(dictionary, @"/Filter\s*/(\w+)").Groups[1].Value;
        if (filter != "Standard") return null;
        var o = StringValue(dictionary, "O");
        var u = StringValue(dictionary, "U");
        if (o is null || u is null) return null;
        // Absent entries take defaults: R 2, V 0, Length 40 bits, P 0.
        int r = Number(dictionary, "R") ?? 2;
        int v = Number(dictionary, "V") ?? 0;
        int length = Number(dictionary, "Length") ?? 40;
        int p = Number(dictionary, "P") ?? 0;
        // The last /ID match in the file is used, and only the first string of its array.
        // Whitespace inside the hex is removed before decoding; with no /ID the ID is empty.
        var idMatch = Regex.Matches(text, @"/ID\s*\[\s*<([0-9A-Fa-f\s]*)>").LastOrDefault();
        byte[] id = idMatch is null ? [] : Convert.FromHexString(Regex.Replace(idMatch.Groups[1].Value, @"\s", ""));
        // Metadata counts as encrypted unless the dictionary says false explicitly.
        bool metadata = !Regex.IsMatch(dictionary, @"/EncryptMetadata\s+false");
        return new Handler(filter, v, r, length, o, u, p, id, metadata);
    }

    /// <summary>
    /// The encryption dictionary of <paramref name="text"/>, and in <paramref name="number"/> the
    /// object that holds it (-1 where it is written inline); null where there is none.
    /// </summary>
    internal static string? EncryptDictionary(string text, out int number)
    {
        number = -1;
        // The trailer (or cross-reference stream) names the dictionary: /Encrypt n g R.
        var reference = Regex.Matches(text, @"/Encrypt\s+(\d+)\s+(\d+)\s+R").LastOrDefault();
        if (reference is not null)
        {
            number = int.Parse(reference.Groups[1].Value, CultureInfo.InvariantCulture);
            // The lookbehind stops "12 0 obj" from matching inside "112 0 obj". The match ends
            // with "<<", so -2 starts the dictionary there.
            var obj = Regex.Match(text, $@"(?<![0-9]){reference.Groups[1].Value}\s+{reference.Groups[2].Value}\s+obj\s*<<");
            return obj.Success ? Dictionary(text, obj.Index + obj.Length - 2) : null;
        }
        // With no indirect reference, the dictionary after the last /Encrypt is taken.
        var inline = text.LastIndexOf("/Encrypt", StringComparison.Ordinal);
        return inline >= 0 && text.IndexOf("<<", inline, StringComparison.Ordinal) is var open and >= 0
            ? Dictionary(text, open) : null;
    }

    private static bool HasEncrypt(byte[] pdf) => pdf.AsSpan().IndexOf("/Encrypt"u8) >= 0;

    private static bool OpensWith(Handler h, string password)
    {
        // Revisions 5 and 6 take the password as UTF-8, cut to 127 bytes. U and O must hold a
        // 32-byte hash followed by an 8-byte validation salt, hence at least 48 bytes each.
        if (h.R >= 5)
        {
            var bytes = Encoding.UTF8.GetBytes(password);
            if (bytes.Length > 127) bytes = bytes[..127];
            if (h.U.Length < 48 || h.O.Length < 48) return false;
            var user = Hash(h.R, bytes, h.U.AsSpan(32, 8), []);
            if (CryptographicOperations.FixedTimeEquals(user, h.U.AsSpan(0, 32))) return true;
            // The owner hash also covers all 48 bytes of U, so it depends on the user entry.
            var owner = Hash(h.R, bytes, h.O.AsSpan(32, 8), h.U.AsSpan(0, 48));
            return CryptographicOperations.FixedTimeEquals(owner, h.O.AsSpan(0, 32));
        }

        var latin = Encoding.Latin1.GetBytes(password);
        if (UserMatches(h, latin)) return true;
        // As the owner password: it unwraps O into the user password (algorithm 7).
        var ownerKey = MD5.HashData(Padded(latin));
        // Key length in bytes: 5 for revision 2, otherwise Length / 8. For example, 128 bits gives
        // 16.
        int n = h.R == 2 ? 5 : h.Length / 8;
        if (h.R >= 3) for (int i = 0; i < 50; i++) ownerKey = MD5.HashData(ownerKey.AsSpan(0, n));
        ownerKey = ownerKey[..n];
        byte[] userPassword = h.O;
        // Revision 2 undoes a single RC4 pass. Later revisions undo 20 passes in reverse, with the
        // key XORed with 19 down to 0.
        if (h.R == 2) userPassword = Rc4(ownerKey, userPassword);
        else
            for (int i = 19; i >= 0; i--)
                userPassword = Rc4(ownerKey.Select(b => (byte)(b ^ i)).ToArray(), userPassword);
        // The unwrapped O is a user password, so the owner password holds only if that result
        // passes the user check.
        return UserMatches(h, userPassword);
    }

    /// <summary>Algorithms 2, 4 and 5: the file key from a user password, and the U value it must give.</summary>
    private static bool UserMatches(Handler h, byte[] password)
    {
        // n must be 5 to 16 bytes (40 to 128 bits). Outside that range the result is false rather
        // than slicing past the 16-byte MD5.
        int n = h.R == 2 ? 5 : h.Length / 8;
        if (n is < 5 or > 16) return false;
        var input = new List<byte>(Padded(password));
        input.AddRange(h.O.Take(32));
        // P's four bytes in the host's byte order. For example, -4 gives FC FF FF FF on a
        // little-endian host.
        input.AddRange(BitConverter.GetBytes(h.P));
        input.AddRange(h.Id);
        // Only revision 4 and later, with metadata left unencrypted, append four 0xFF bytes.
        if (h.R >= 4 && !h.EncryptMetadata) input.AddRange([0xFF, 0xFF, 0xFF, 0xFF]);
        var key = MD5.HashData(input.ToArray());
        if (h.R >= 3) for (int i = 0; i < 50; i++) key = MD5.HashData(key.AsSpan(0, n));
        key = key[..n];

        // Revision 2: U must equal the padding encrypted under the key, all 32 bytes compared.
        if (h.R == 2)
            return h.U.Length >= 32 && Rc4(key, Padding).AsSpan().SequenceEqual(h.U.AsSpan(0, 32));

        // Revision 3 and later: MD5 of padding and ID goes through 20 RC4 passes (key XORed with 0
        // to 19). Only the first 16 bytes of U are compared.
        var check = MD5.HashData([.. Padding, .. h.Id]);
        check = Rc4(key, check);
        for (int i = 1; i <= 19; i++) check = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), check);
        return h.U.Length >= 16 && check.AsSpan(0, 16).SequenceEqual(h.U.AsSpan(0, 16));
    }

    /// <summary>
    /// A password longer than 32 bytes is cut to 32. A shorter one is filled from the start of
    /// Padding; for example, 5 bytes plus the first 27 padding bytes.
    /// </summary>
    private static byte[] Padded(byte[] password)
    {
        var padded = new byte[32];
        int take = Math.Min(32, password.Length);
        password.AsSpan(0, take).CopyTo(padded);
        Padding.AsSpan(0, 32 - take).CopyTo(padded.AsSpan(take));
        return padded;
    }

    /// <summary>Revision 5's SHA-256, or revision 6's hardened hash (algorithm 2.B).</summary>
    internal static byte[] Hash(int revision, byte[] password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userKey)
    {
        // Revision 5 is this single SHA-256 of password, salt and (for the owner) the 48 bytes of
        // U.
        var k = SHA256.HashData([.. password, .. salt, .. userKey]);
        if (revision == 5) return k;

        byte[] u = userKey.ToArray();
        using var aes = Aes.Create();
        for (int round = 0; ; round++)
        {
            // K1 is 64 copies of password, K and U. Its length is a multiple of 64, hence of the
            // 16-byte AES block, so CBC runs without padding.
            var k1 = new byte[64 * (password.Length + k.Length + u.Length)];
            var unit = (byte[])[.. password, .. k, .. u];
            for (int i = 0; i < 64; i++) unit.CopyTo(k1, i * unit.Length);
            // AES-128 key is K's first 16 bytes, IV its next 16. Each of the three hashes gives at
            // least 32 bytes.
            aes.Key = k[..16];
            var e = aes.EncryptCbc(k1, k.AsSpan(16, 16), PaddingMode.None);
            int sum = 0;
            // Summing the first 16 bytes mod 3 equals that 128-bit number mod 3, since 256 leaves
            // remainder 1 mod 3.
            for (int i = 0; i < 16; i++) sum += e[i];
            k = (sum % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e),
            };
            // Round is counted from 0, so this is round 64 or later with E's last byte at most the
            // 1-based round minus 32. For example, round 63 stops if the last byte is 32 or less.
            if (round >= 63 && e[^1] <= round - 31) break;
        }
        // SHA-384 and SHA-512 results are cut to 32 bytes.
        return k[..32];
    }

    /// <summary>The dictionary that opens at <paramref name="open"/>, nested dictionaries included.</summary>
    internal static string? Dictionary(string text, int open)
    {
        // Counts << and >> nesting. Literal strings are skipped so brackets inside them do not
        // count. Unbalanced text gives null.
        int depth = 0;
        for (int i = open; i + 1 < text.Length; i++)
        {
            if (text[i] == '<' && text[i + 1] == '<') { depth++; i++; }
            else if (text[i] == '>' && text[i + 1] == '>')
            {
                depth--; i++;
                if (depth == 0) return text[open..(i + 1)];
            }
            else if (text[i] == '(') i = LiteralEnd(text, i);
        }
        return null;
    }

    private static int? Number(string dictionary, string key)
    {
        // Integers only, first occurrence. \s+ after the key keeps /P from matching /Perms.
        var m = Regex.Match(dictionary, $@"/{key}\s+(-?\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>A string value, written as hex &lt;...&gt; or as a literal (...) with its escapes.</summary>
    internal static byte[]? StringValue(string dictionary, string key)
    {
        // The value must follow the key directly, so /U does not match /UE.
        var m = Regex.Match(dictionary, $@"/{key}\s*([<(])");
        if (!m.Success) return null;
        int start = m.Groups[1].Index;
        if (dictionary[start] == '<')
        {
            int end = dictionary.IndexOf('>', start);
            if (end < 0) return null;
            var hex = Regex.Replace(dictionary[(start + 1)..end], @"\s", "");
            // An odd digit count gets a final 0, as PDF reads a missing last hex digit.
            if (hex.Length % 2 == 1) hex += "0";
            return Convert.FromHexString(hex);
        }

        int close = LiteralEnd(dictionary, start);
        // LiteralEnd returns the length when the literal never closes; that gives null.
        return close < dictionary.Length ? Unescape(dictionary[(start + 1)..close]) : null;
    }

    /// <summary>The bytes of a literal string's body, its escapes resolved.</summary>
    internal static byte[] Unescape(string body)
    {
        var bytes = new List<byte>(body.Length);
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (c != '\\') { bytes.Add((byte)c); continue; }
            // A lone backslash at the end is dropped.
            if (++i >= body.Length) break;
            c = body[i];
            switch (c)
            {
                case 'n': bytes.Add((byte)'\n'); break;
                case 'r': bytes.Add((byte)'\r'); break;
                case 't': bytes.Add((byte)'\t'); break;
                case 'b': bytes.Add((byte)'\b'); break;
                case 'f': bytes.Add((byte)'\f'); break;
                // A backslash before an end of line is a continuation: nothing is added, and CR LF
                // is consumed as one.
                case '\r': if (i + 1 < body.Length && body[i + 1] == '\n') i++; break;
                case '\n': break;
                // Up to three octal digits. A value over 255 wraps in the byte cast; for example,
                // \777 is 511 and gives 0xFF. The i-- leaves i on the last digit for the loop's
                // i++.
                case >= '0' and <= '7':
                {
                    int value = 0, digits = 0;
                    while (digits < 3 && i < body.Length && body[i] is >= '0' and <= '7')
                    {
                        value = value * 8 + (body[i] - '0');
                        i++; digits++;
                    }
                    i--;
                    bytes.Add((byte)value);
                    break;
                }
                // Unknown escapes keep the character itself; for example, \( gives (.
                default: bytes.Add((byte)c); break;
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Index of the ) closing the ( at open, counting nested parentheses and skipping escaped
    /// characters. It returns text.Length when unclosed.
    /// </summary>
    internal static int LiteralEnd(string text, int open)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0) return i;
        }
        return text.Length;
    }
}
