/*
 * Turns an AES-256 encrypted PDF into a plain one that a preview can draw. Decrypt checks the
 * security handler and reads OE and UE. FileKey then tests the password against the user entry and
 * then the owner entry, and unwraps the 32-byte file key. Rewrite walks every "N G obj … endobj"
 * span of the text. It drops the encryption dictionary and cross-reference streams, decrypts
 * strings and stream data with Aes256, and unpacks object streams through OpenObjectStream. It
 * then prints the objects in ascending order with a fresh xref table and trailer.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Encryption;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Unlocks a PDF of revision 5 or 6 of the standard security handler (AES-256) for the preview:
/// the file key is unwrapped with the password, and the document is written out again with
/// every string and stream decrypted, object streams opened out, a fresh cross-reference table
/// and no encryption dictionary. Nothing is stored; the copy is only drawn.
/// </summary>
public static partial class PdfDecryptor
{
    /// <summary>
    /// The lookbehind keeps a match from starting inside a longer number, so "312 0 obj" yields 312
    /// and never 12.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])(\d+)\s+(\d+)\s+obj\b")]
    private static partial Regex ObjectStart();

    /// <summary>
    /// The document decrypted, or <see langword="null"/> when it is not an AES-256 document,
    /// the password opens it as neither user nor owner, or its objects cannot be rewritten.
    /// </summary>
    public static byte[]? Decrypt(byte[] pdf, string password)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(password);
        var handler = PdfEncryption.Read(pdf);
        // U and O must hold 48 bytes each: a 32-byte hash, an 8-byte validation salt and an 8-byte
        // key salt, which FileKey slices at 0, 32 and 40.
        if (handler is null || handler.R < 5 || handler.U.Length < 48 || handler.O.Length < 48)
            return null;
        // Latin-1 maps each byte to one char and back, so string offsets equal byte offsets and
        // binary stream data survives the round trip unchanged.
        var text = Encoding.Latin1.GetString(pdf);
        var dictionary = PdfEncryption.EncryptDictionary(text, out var encryptObject);
        if (dictionary is null || encryptObject < 0)
            return null;
        var oe = PdfEncryption.StringValue(dictionary, "OE");
        var ue = PdfEncryption.StringValue(dictionary, "UE");
        // OE and UE each carry a 32-byte wrapped key, and FileKey decrypts exactly their first 32
        // bytes.
        if (oe is not { Length: >= 32 } || ue is not { Length: >= 32 })
            return null;

        var key = FileKey(handler, oe, ue, password);
        if (key is null)
            return null;
        try
        {
            // Only the exception types listed below turn into a null result. Any other exception
            // from rewriting propagates to the caller.
            return Rewrite(text, key, encryptObject, handler.EncryptMetadata);
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException or ArgumentException or IndexOutOfRangeException)
        {
            Diagnostics.AuditLog.Debug("preview", "An AES-256 PDF could not be decrypted for the preview: " + ex.Message);
            return null;
        }
    }

    /// <summary>Algorithm 2.A: the file key, unwrapped from UE with the user password or from OE with the owner password.</summary>
    private static byte[]? FileKey(PdfEncryption.Handler h, byte[] oe, byte[] ue, string password)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        // Only the first 127 bytes of the UTF-8 password take part in the hash.
        if (bytes.Length > 127) bytes = bytes[..127];
        byte[] intermediate, wrapped;
        // The user password is tried first. The hash of password and validation salt is compared
        // in fixed time with the first 32 bytes of U.
        if (CryptographicOperations.FixedTimeEquals(PdfEncryption.Hash(h.R, bytes, h.U.AsSpan(32, 8), []), h.U.AsSpan(0, 32)))
        {
            intermediate = PdfEncryption.Hash(h.R, bytes, h.U.AsSpan(40, 8), []);
            wrapped = ue;
        }
        else if (CryptographicOperations.FixedTimeEquals(PdfEncryption.Hash(h.R, bytes, h.O.AsSpan(32, 8), h.U.AsSpan(0, 48)), h.O.AsSpan(0, 32)))
        {
            intermediate = PdfEncryption.Hash(h.R, bytes, h.O.AsSpan(40, 8), h.U.AsSpan(0, 48));
            wrapped = oe;
        }
        else
        {
            return null;
        }
        using var aes = Aes.Create();
        aes.Key = intermediate;
        // The IV is zero and there is no padding, so 32 wrapped bytes give a 32-byte AES-256 key.
        return aes.DecryptCbc(wrapped.AsSpan(0, 32), new byte[16], PaddingMode.None);
    }

    /// <summary>The document written again from its objects, decrypted, with a classic cross-reference table.</summary>
    private static byte[] Rewrite(string text, byte[] key, int encryptObject, bool encryptMetadata)
    {
        // A sorted dictionary makes the objects come out in ascending number order. A later
        // top-level object with the same number replaces an earlier one.
        var objects = new SortedDictionary<int, string>();
        var starts = ObjectStart().Matches(text);
        foreach (Match start in starts)
        {
            var number = int.Parse(start.Groups[1].Value, CultureInfo.InvariantCulture);
            var bodyStart = start.Index + start.Length;
            var end = text.IndexOf("endobj", bodyStart, StringComparison.Ordinal);
            if (end < 0)
                continue;
            var body = text[bodyStart..end];
            // The keyword is found before the encryption object is skipped. The skip below drops
            // that dictionary entirely, so the output carries no /Encrypt.
            var streamAt = StreamKeyword(body);
            if (number == encryptObject)
                continue;
            if (streamAt < 0)
            {
                objects[number] = DecryptStrings(body, key);
                continue;
            }

            var head = body[..streamAt];
            var dataStart = streamAt + "stream".Length;
            // The end-of-line after "stream" (CRLF or LF) is not part of the data.
            if (dataStart < body.Length && body[dataStart] == '\r') dataStart++;
            if (dataStart < body.Length && body[dataStart] == '\n') dataStart++;
            var dataEnd = body.LastIndexOf("endstream", StringComparison.Ordinal);
            if (dataEnd < dataStart)
                throw new InvalidDataException("A stream has no end.");
            // Only a direct /Length is trusted; the lookahead rejects an indirect one such as
            // "/Length 12 0 R". If the declared length fits before "endstream", it wins. Otherwise
            // trailing CR and LF bytes are trimmed.
            if (Regex.Match(head, @"/Length\s+(\d+)(?!\s+\d+\s+R)") is { Success: true } length
                && int.Parse(length.Groups[1].Value, CultureInfo.InvariantCulture) is var declared && dataStart + declared <= dataEnd)
                dataEnd = dataStart + declared;
            else
                while (dataEnd > dataStart && body[dataEnd - 1] is '\r' or '\n') dataEnd--;
            var data = Encoding.Latin1.GetBytes(body[dataStart..dataEnd]);

            // Cross-reference streams are dropped because Rewrite writes its own table.
            if (Regex.IsMatch(head, @"/Type\s*/XRef\b"))
                continue;
            // When EncryptMetadata is false, a metadata stream is stored in the clear and is
            // passed through undecrypted.
            var plain = !encryptMetadata && Regex.IsMatch(head, @"/Type\s*/Metadata\b") ? data : Aes256(key, data);
            if (Regex.IsMatch(head, @"/Type\s*/ObjStm\b"))
            {
                // Inner objects come from a stream that was decrypted as a whole, so their strings
                // are not decrypted again. TryAdd keeps any object already gathered under that
                // number.
                foreach (var (inner, innerBody) in OpenObjectStream(head, plain))
                    objects.TryAdd(inner, innerBody);
                continue;
            }
            // Any filters stay in place, so the data is only decrypted, not decompressed. /Length,
            // direct or indirect, is replaced with the decrypted byte count.
            var newHead = Regex.Replace(DecryptStrings(head, key), @"/Length\s+\d+(\s+\d+\s+R)?", "/Length " + plain.Length.ToString(CultureInfo.InvariantCulture));
            objects[number] = newHead + "stream\n" + Encoding.Latin1.GetString(plain) + "\nendstream\n";
        }
        if (objects.Count == 0)
            throw new InvalidDataException("The document holds no objects.");

        // The trailer keeps the root, the information dictionary and the ID, whichever kind of cross-reference named them.
        string Last(string pattern) => Regex.Matches(text, pattern).LastOrDefault()?.Value ?? "";
        // The last match is taken because incremental updates append later trailers after earlier
        // ones.
        var root = Last(@"/Root\s+\d+\s+\d+\s+R");
        if (root.Length == 0)
            throw new InvalidDataException("The document names no root.");
        var info = Last(@"/Info\s+\d+\s+\d+\s+R");
        var id = Last(@"/ID\s*\[[^\]]*\]");

        var output = new StringBuilder();
        // The second line of bytes above 127 marks the file as binary for readers.
        output.Append("%PDF-1.7\n%\u00E2\u00E3\u00CF\u00D3\n");
        var size = objects.Keys.Max() + 1;
        var offsets = new long[size];
        foreach (var (number, body) in objects)
        {
            // The builder's length is the byte offset, since every char becomes one Latin-1 byte.
            offsets[number] = output.Length;
            // Every object is written with generation 0.
            output.Append(number.ToString(CultureInfo.InvariantCulture)).Append(" 0 obj").Append(body);
            if (!body.EndsWith('\n')) output.Append('\n');
            output.Append("endobj\n");
        }
        var xref = output.Length;
        output.Append("xref\n0 ").Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Each xref entry is exactly 20 bytes, counting the trailing space and newline. Object 0
        // heads the free list with generation 65535.
        output.Append("0000000000 65535 f \n");
        for (var n = 1; n < size; n++)
            output.Append(objects.ContainsKey(n) ? offsets[n].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n" : "0000000000 65535 f \n");
        output.Append("trailer\n<< /Size ").Append(size.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(root).Append(' ')
            .Append(info).Append(' ').Append(id).Append(" >>\nstartxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(output.ToString());
    }

    /// <summary>Where the "stream" keyword that follows a dictionary is, or -1.</summary>
    private static int StreamKeyword(string body)
    {
        var depth = 0;
        for (var i = 0; i + 1 < body.Length; i++)
        {
            var c = body[i];
            // Parentheses are skipped to the end of their string, so "stream" or ">>" inside a
            // literal is never matched.
            if (c == '(') { i = PdfEncryption.LiteralEnd(body, i); continue; }
            if (c == '<' && body[i + 1] == '<') { depth++; i++; continue; }
            if (c == '>' && body[i + 1] == '>') { depth--; i++; continue; }
            // Only a "stream" at depth zero counts, which means one that comes after the object's
            // dictionary has closed.
            if (depth == 0 && c == 's' && string.CompareOrdinal(body, i, "stream", 0, 6) == 0)
                return i;
        }
        return -1;
    }

    /// <summary>The objects an object stream holds: its pairs of numbers and offsets, then the objects after /First.</summary>
    private static IEnumerable<(int Number, string Body)> OpenObjectStream(string head, byte[] data)
    {
        // Only FlateDecode, alone or as a one-element array, is inflated. Any other filter makes
        // the whole rewrite fail.
        if (Regex.IsMatch(head, @"/Filter\s*/FlateDecode\b") || Regex.IsMatch(head, @"/Filter\s*\[\s*/FlateDecode\s*\]"))
        {
            using var inflate = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            inflate.CopyTo(plain);
            data = plain.ToArray();
        }
        else if (Regex.IsMatch(head, @"/Filter\b"))
        {
            throw new InvalidDataException("An object stream is compressed in a way this preview does not read.");
        }
        var count = int.Parse(Regex.Match(head, @"/N\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        var first = int.Parse(Regex.Match(head, @"/First\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        var text = Encoding.Latin1.GetString(data);
        // The header before /First is a list of number and offset pairs. The offsets are relative
        // to /First.
        var numbers = text[..first].Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var list = new List<(int, string)>();
        for (var k = 0; k < count && 2 * k + 1 < numbers.Length; k++)
        {
            var at = first + numbers[2 * k + 1];
            // Each object ends where the next one begins, and the last runs to the end. For
            // example, header "10 0 11 25" with /First 12 puts object 10 at 12 to 37 and object 11
            // from 37 to the end.
            var end = 2 * k + 3 < numbers.Length ? first + numbers[2 * k + 3] : text.Length;
            // The newlines around the body let " 0 obj" and "endobj" sit on their own lines when
            // printed.
            list.Add((numbers[2 * k], "\n" + text[at..end].Trim() + "\n"));
        }
        return list;
    }

    /// <summary>Every literal and hex string of the text, decrypted and written as a hex string.</summary>
    private static string DecryptStrings(string text, byte[] key)
    {
        var output = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '(')
            {
                var end = PdfEncryption.LiteralEnd(text, i);
                // A literal is unescaped before decryption, and the plaintext is written back as a
                // hex string, so no escaping is needed.
                output.Append(Hex(Aes256(key, PdfEncryption.Unescape(text[(i + 1)..Math.Min(end, text.Length)]))));
                i = end;
            }
            else if (c == '<' && i + 1 < text.Length && text[i + 1] != '<')
            {
                var end = text.IndexOf('>', i);
                if (end < 0) { output.Append(text, i, text.Length - i); break; }
                var hex = Regex.Replace(text[(i + 1)..end], @"\s", "");
                // An odd digit count is padded with a final 0, as PDF reads a missing last hex
                // digit.
                if (hex.Length % 2 == 1) hex += "0";
                output.Append(Hex(Aes256(key, Convert.FromHexString(hex))));
                i = end;
            }
            else if (c == '<')
            {
                // The "<<" that opens a dictionary is copied as is, so it is never taken for a hex
                // string.
                output.Append("<<");
                i++;
            }
            else
            {
                output.Append(c);
            }
        }
        return output.ToString();
    }

    private static string Hex(byte[] bytes) => "<" + Convert.ToHexString(bytes) + ">";

    /// <summary>AES-256-CBC with the 16-byte IV in front, as AESV3 writes every string and stream; empty stays empty.</summary>
    private static byte[] Aes256(byte[] key, byte[] data)
    {
        // Data must hold the 16-byte IV plus at least one full block. Anything shorter or
        // misaligned decrypts to empty, except that empty input is returned as it is.
        if (data.Length < 32 || data.Length % 16 != 0)
            return data.Length == 0 ? data : [];
        using var aes = Aes.Create();
        aes.Key = key;
        // PKCS#7 padding is stripped, so the result is shorter than the ciphertext minus its IV.
        return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
    }
}
