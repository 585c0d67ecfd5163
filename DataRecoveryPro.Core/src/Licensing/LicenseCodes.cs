using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// The strings the customer handles. Typed, emailed, pasted, or printed — they travel over every
/// channel a support ticket travels over.
///
/// A mistyped code fails immediately and locally with a useful message, never as a signature
/// failure: a checksum catches a typo, the signature catches a code meant for another computer.
/// Ambiguous characters are gone: the alphabet has no I/L/O confusion and no U, and the lookup is
/// tolerant of case, spaces, hyphens, and the easy substitutions.
///
/// Wire format of every code: [body][crc32(body)] → base32 → grouped. The body's first byte names
/// the code.
/// </summary>
public static class LicenseCodes
{
    /// <summary>
    /// The first byte of every body is one of these tags. It is checked before anything else is
    /// read, so a code pasted into the wrong field fails with a clear message.
    /// </summary>
    private const byte MachineTag = 0x4D;        // 'M'
    private const byte KeyTag = 0x4B;            // 'K'
    private const byte DeactivationTag = 0x44;   // 'D'
    private const byte Version = 1;

    /// <summary>
    /// There are 32 symbols, so each one carries 5 bits. I, L, O and U are left out.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly byte[] KeyDomain = "DREKEY1"u8.ToArray();
    private static readonly byte[] DeactivationDomain = "DREDEACT1"u8.ToArray();

    // ---- machine code ----

    /// <summary>What the customer gives to their account to get their activation key.</summary>
    public static string EncodeMachineCode(string fingerprintHex, byte[] requestId, DateTime requestedAtUtc, string machineName)
    {
        // The body is 56 fixed bytes plus a length byte and up to 32 bytes of name. With the CRC,
        // the longest machine code is 91 bytes, or 146 characters before grouping.
        var w = new Writer();
        w.Byte(MachineTag);
        w.Byte(Version);
        w.Bytes(Fingerprint(fingerprintHex));
        w.Bytes(Exactly(requestId, 16));
        w.UInt32(UnixSeconds(requestedAtUtc));
        w.Text(machineName, max: 32);
        return Finish(w);
    }

    public static MachineCode DecodeMachineCode(string code)
    {
        var r = Open(code, MachineTag, "machine code");
        var fingerprint = Convert.ToHexString(r.Bytes(32));
        var requestId = r.Bytes(16);
        var requestedAt = FromUnix(r.UInt32());
        var machine = r.Text();
        return new MachineCode(fingerprint, requestId, requestedAt, machine);
    }

    public sealed record MachineCode(string FingerprintHex, byte[] RequestId, DateTime RequestedAtUtc, string MachineName);

    // ---- activation key ----

    /// <summary>
    /// An activation. Everything the offline side needs to know about this seat, signed.
    /// </summary>
    public sealed record ActivationGrant
    {
        /// <summary>False is a revocation.</summary>
        public bool IsActive { get; init; } = true;

        /// <summary>What the machine code was found to carry, echoed back. Binds key → request.</summary>
        public byte[] RequestIdPrefix { get; init; } = new byte[4];

        public string Plan { get; init; } = "";          // raw
        public string PlanName { get; init; } = "";      // display
        public string LicenseKey { get; init; } = "";    // for the deactivation code to echo
        public int? MaxActivations { get; init; }
        public int ActiveActivations { get; init; }
        public DateTime IssuedAtUtc { get; init; }
        /// <summary>Null = perpetual.</summary>
        public DateTime? ExpiresAtUtc { get; init; }
        /// <summary>Null = no online check-in will ever be requested.</summary>
        public DateTime? NextSyncDueUtc { get; init; }
        public string LicensedTo { get; init; } = "";
        /// <summary>16 bytes.</summary>
        public byte[] ActivationSecret { get; init; } = new byte[16];
    }

    /// <param name="requestId">The id the machine code carried. The signature covers it.</param>
    public static string EncodeActivationKey(ActivationGrant grant, string fingerprintHex, byte[] requestId, ECDsa signer)
    {
        var body = KeyBody(grant);
        // The signature covers the body plus the fingerprint and the full 16-byte request id.
        // Neither of those travels inside the key, so the opening side must supply the same two
        // values or verification fails.
        var signature = signer.SignData(SignedKeyBytes(body, fingerprintHex, requestId), HashAlgorithmName.SHA256);

        var w = new Writer();
        w.Bytes(body);
        // The signature is appended after the body with no length prefix. The opening side depends
        // on its fixed width.
        w.Bytes(signature);   // 64 bytes, fixed width
        return Finish(w);
    }

    /// <summary>
    /// Open an activation key and check it belongs here. <see cref="LicenseFailure.SignatureInvalid"/>
    /// means "this is not your key" — still recognised as a key, wrong for this machine.
    /// </summary>
    public static ActivationGrant OpenActivationKey(
        string code, string fingerprintHex, byte[] requestId, ECDsa? verifier = null)
    {
        var whole = Unwrap(code, "activation key");
        // The minimum length is the tag, the version and a 64-byte signature.
        if (whole.Length < 2 + 64 || whole[0] != KeyTag)
            throw new LicenseCryptoException(
                "This is not an activation key. Paste the key your account gave for this computer's machine code.",
                LicenseFailure.InvalidResponseFile);
        if (whole[1] != Version)
            throw new LicenseCryptoException(
                "This activation key was made for a different version of DRE Pro. Update the application and try again.",
                LicenseFailure.InvalidResponseFile);

        // The last 64 bytes are always taken as the signature, so the signer must produce exactly
        // 64 bytes. A signature of another length would shift the split and every key would fail
        // verification.
        var body = whole[..^64];
        var signature = whole[^64..];

        // Only a key built here is disposed. A verifier passed in by the caller is left to the
        // caller.
        using var built = verifier is null ? LicenseCrypto.ServerPublicKey() : null;
        var key = verifier ?? built!;
        var signing = SignedKeyBytes(body, fingerprintHex, requestId);
        if (!key.VerifyData(signing, signature, HashAlgorithmName.SHA256))
            throw new LicenseCryptoException(
                "This activation key does not belong to this computer and its machine code. " +
                "Make sure the machine code pasted into your account was this computer's latest one, " +
                "and paste the key it gave back exactly.",
                LicenseFailure.SignatureInvalid);

        // Reading starts after the tag and version and must follow KeyBody's field order exactly.
        // Any change to one side has to be mirrored in the other.
        var r = new Reader(body, 2);
        var isActive = r.Byte() == 1;
        var prefix = r.Bytes(4);
        var plan = r.Text();
        var planName = r.Text();
        var licenseKey = r.Text();
        var max = r.UInt16();
        var active = r.UInt16();
        var issued = FromUnix(r.UInt32());
        var expires = r.UInt32();
        var nextSync = r.UInt32();
        var licensedTo = r.Text();
        var secret = r.Bytes(16);

        return new ActivationGrant
        {
            IsActive = isActive,
            RequestIdPrefix = prefix,
            Plan = plan,
            PlanName = planName,
            LicenseKey = licenseKey,
            MaxActivations = max == 0xFFFF ? null : max,
            ActiveActivations = active,
            IssuedAtUtc = issued,
            ExpiresAtUtc = expires == 0 ? null : FromUnix(expires),
            NextSyncDueUtc = nextSync == 0 ? null : FromUnix(nextSync),
            LicensedTo = licensedTo,
            ActivationSecret = secret
        };
    }

    /// <summary>The request id prefix embedded in an activation key, without verifying it.</summary>
    public static byte[] PeekRequestPrefix(string code)
    {
        var whole = Unwrap(code, "activation key");
        if (whole.Length < 3 + 4 || whole[0] != KeyTag)
            throw new LicenseCryptoException("This is not an activation key.", LicenseFailure.InvalidResponseFile);
        // Bytes 0 and 1 are the tag and version and byte 2 is the active flag, so the 4-byte
        // prefix always sits at offsets 3 to 6.
        return whole[3..(3 + 4)];
    }

    private static byte[] KeyBody(ActivationGrant g)
    {
        var w = new Writer();
        w.Byte(KeyTag);
        w.Byte(Version);
        w.Byte(g.IsActive ? (byte)1 : (byte)0);
        w.Bytes(Exactly(g.RequestIdPrefix, 4));
        w.Text(g.Plan, max: 24);
        w.Text(g.PlanName, max: 40);
        w.Text(g.LicenseKey, max: 64);
        // 0xFFFF is reserved to mean "no limit", so finite limits are capped at 0xFFFE. A limit of
        // 70000, for example, is written as 65534.
        w.UInt16((ushort)(g.MaxActivations is { } m ? Math.Min(m, 0xFFFE) : 0xFFFF));
        w.UInt16((ushort)Math.Clamp(g.ActiveActivations, 0, 0xFFFF));
        w.UInt32(UnixSeconds(g.IssuedAtUtc));
        // 0 stands for "none" here and for the next-sync field, and the opening side maps 0 back
        // to null.
        w.UInt32(g.ExpiresAtUtc is { } e ? UnixSeconds(e) : 0);
        w.UInt32(g.NextSyncDueUtc is { } n ? UnixSeconds(n) : 0);
        w.Text(g.LicensedTo, max: 48);
        w.Bytes(Exactly(g.ActivationSecret, 16));
        return w.ToArray();
    }

    /// <summary>What the signature covers: the key, bound to the machine it was made for and to
    /// which machine code it answers. A signature cannot be lifted onto another machine or request.</summary>
    private static byte[] SignedKeyBytes(byte[] body, string fingerprintHex, byte[] requestId)
    {
        var buffer = new List<byte>();
        buffer.AddRange(KeyDomain);
        buffer.AddRange(body);
        buffer.AddRange(Fingerprint(fingerprintHex));
        buffer.AddRange(Exactly(requestId, 16));
        return buffer.ToArray();
    }

    // ---- deactivation code ----

    /// <summary>
    /// Released back to the seat allowance. The nonce is random, so two deactivations made at the
    /// same moment do not collide.
    /// </summary>
    public static string EncodeDeactivationCode(
        string fingerprintHex, string licenseKey, DateTime deactivatedAtUtc, byte[] activationSecret, byte[]? nonce = null)
    {
        var w = new Writer();
        w.Byte(DeactivationTag);
        w.Byte(Version);
        w.Bytes(Fingerprint(fingerprintHex));
        w.Text(licenseKey, max: 64);
        // When no nonce is given, 8 random bytes are used. A nonce of the wrong length is padded
        // or cut to 8 bytes.
        w.Bytes(Exactly(nonce ?? RandomNumberGenerator.GetBytes(8), 8));
        w.UInt32(UnixSeconds(deactivatedAtUtc));
        var keyed = Exactly(activationSecret, 16);
        // The proof is computed over everything written so far, before the proof itself is
        // appended. OpenDeactivationCode recomputes it over all but the last 16 bytes, so those
        // are the same bytes. Only the first 16 bytes of the HMAC are kept.
        var proof = HMACSHA256.HashData(keyed, DeactivationDomain.Concat(w.ToArray()).ToArray());
        w.Bytes(proof.AsSpan(0, 16).ToArray());
        return Finish(w);
    }

    public sealed record Deactivation(string FingerprintHex, string LicenseKey, DateTime DeactivatedAtUtc, byte[] Nonce);

    /// <summary>
    /// Opened by whoever can look up the activation secret for the licence key and fingerprint the
    /// code names; the proof inside is checked against that secret.
    /// </summary>
    public static Deactivation OpenDeactivationCode(string code, Func<string, string, byte[]> secretFor)
    {
        var whole = Unwrap(code, "deactivation code");
        if (whole.Length < 2 + 16 || whole[0] != DeactivationTag)
            throw new LicenseCryptoException("This is not a deactivation code.", LicenseFailure.InvalidResponseFile);

        var r = new Reader(whole, 2);
        var fingerprint = Convert.ToHexString(r.Bytes(32));
        var licenseKey = r.Text();
        var nonce = r.Bytes(8);
        var at = FromUnix(r.UInt32());
        var proof = r.Bytes(16);

        // The secret is looked up before the proof is checked. The fingerprint passed in is
        // uppercase hex without hyphens, because Convert.ToHexString produces that form.
        var keyed = secretFor(licenseKey, fingerprint);
        // The domain prefix must match the one used when encoding, or every proof fails.
        var proof2 = HMACSHA256.HashData(keyed, DeactivationDomain.Concat(whole[..^16]).ToArray());
        // The comparison takes fixed time, so how long a mismatch takes does not reveal how many
        // leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(proof2.AsSpan(0, 16), proof))
            throw new LicenseCryptoException(
                "This deactivation code was not made by the activation it names.",
                LicenseFailure.SignatureInvalid);

        return new Deactivation(fingerprint, licenseKey, at, nonce);
    }

    // ---- shared framing ----

    private static string Finish(Writer w)
    {
        var body = w.ToArray();
        var crc = Crc32(body);
        var withCrc = new byte[body.Length + 4];
        body.CopyTo(withCrc, 0);
        BinaryPrimitives.WriteUInt32BigEndian(withCrc.AsSpan(body.Length), crc);
        return Group(ToBase32(withCrc));
    }

    private static byte[] Unwrap(string code, string what)
    {
        byte[] whole;
        try { whole = FromBase32(code); }
        catch (FormatException)
        {
            throw new LicenseCryptoException(
                $"This {what} contains a character that cannot be in one. Copy and paste it again, all of it.",
                LicenseFailure.InvalidResponseFile);
        }

        // The minimum length is the tag, the version and a 4-byte CRC. Anything shorter cannot
        // carry a body worth checking.
        if (whole.Length < 2 + 4)
            throw new LicenseCryptoException(
                $"This {what} is too short. Copy and paste it again, all of it.",
                LicenseFailure.InvalidResponseFile);

        var body = whole[..^4];
        // The CRC is stored big-endian in the last 4 bytes, matching Finish.
        var stated = BinaryPrimitives.ReadUInt32BigEndian(whole.AsSpan(whole.Length - 4));
        if (Crc32(body) != stated)
            throw new LicenseCryptoException(
                $"This {what} has been mistyped or cut short. Copy and paste it again, all of it.",
                LicenseFailure.InvalidResponseFile);

        return body;
    }

    private static Reader Open(string code, byte tag, string what)
    {
        var body = Unwrap(code, what);
        if (body[0] != tag)
            throw new LicenseCryptoException($"This is not a {what}.", LicenseFailure.InvalidResponseFile);
        if (body[1] != Version)
            throw new LicenseCryptoException($"This {what} was made by a different version of DRE Pro.", LicenseFailure.InvalidResponseFile);
        return new Reader(body, 2);
    }

    internal static string ToBase32(byte[] data)
    {
        // Each character holds 5 bits, rounded up. A 91-byte payload gives 728 bits, which is 146
        // characters.
        var builder = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                builder.Append(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        // A final partial group is padded with zero bits on the right. The decoder discards these.
        if (bits > 0)
            builder.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return builder.ToString();
    }

    /// <summary>Case, spaces, hyphens, and the easy substitutions are accepted. Anything that is not
    /// plausibly this alphabet or a digit throws.</summary>
    internal static byte[] FromBase32(string text)
    {
        var outBytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var raw in text)
        {
            // Separators and line breaks are skipped, so a grouped, wrapped or re-spaced code
            // decodes the same.
            if (raw is ' ' or '\t' or '-' or '\r' or '\n') continue;
            var c = char.ToUpperInvariant(raw) switch
            {
                'I' or 'L' => '1', 'O' => '0', var u => u
            };
            var value = Alphabet.IndexOf(c);
            if (value < 0) throw new FormatException($"'{raw}' is not a code character.");

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8) { outBytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
            // Only the unconsumed bits are kept, so the buffer stays under 13 bits and never
            // overflows. Leftover padding bits at the end are dropped. For example, 16 characters
            // (80 bits) give back exactly 10 bytes.
            buffer &= (1 << bits) - 1;
        }
        return outBytes.ToArray();
    }

    private static string Group(string text)
    {
        var builder = new StringBuilder(text.Length + text.Length / 5);
        for (int i = 0; i < text.Length; i++)
        {
            // A hyphen goes after every 5 characters. Decoding ignores hyphens, so grouping never
            // affects the bytes.
            if (i > 0 && i % 5 == 0) builder.Append('-');
            builder.Append(text[i]);
        }
        return builder.ToString();
    }

    /// <summary>CRC-32 (the everyday one). Catches transcription errors; says nothing about tampering.</summary>
    internal static uint Crc32(ReadOnlySpan<byte> data)
    {
        // This is the standard reflected CRC-32, with initial value 0xFFFFFFFF and a final
        // inversion. The bytes of "123456789" give 0xCBF43926.
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    private static byte[] Fingerprint(string hex)
    {
        // Hyphens and surrounding whitespace are tolerated. Anything other than 64 hex digits ends
        // up rejected, either by the hex parse or by the length check.
        var bytes = Convert.FromHexString(hex.Replace("-", "").Trim());
        if (bytes.Length != 32)
            throw new ArgumentException("A hardware fingerprint is 32 bytes.", nameof(hex));
        return bytes;
    }

    private static byte[] Exactly(byte[] data, int length)
    {
        // When the length already matches, the same array is returned. Otherwise a copy is made,
        // padded with zeros or cut to the requested length.
        if (data.Length == length) return data;
        var fixedSize = new byte[length];
        data.AsSpan(0, Math.Min(length, data.Length)).CopyTo(fixedSize);
        return fixedSize;
    }

    /// <summary>
    /// Times before 1970 become 0, and times past the uint range become uint.MaxValue. A DateTime
    /// of unspecified or local kind is relabelled as UTC, not converted.
    /// </summary>
    private static uint UnixSeconds(DateTime utc) =>
        (uint)Math.Clamp(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds(), 0, uint.MaxValue);

    private static DateTime FromUnix(uint seconds) =>
        DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

    // ---- writer / reader ----

    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();

        public void Byte(byte b) => _stream.WriteByte(b);
        public void Bytes(ReadOnlySpan<byte> b) => _stream.Write(b);
        public void UInt16(ushort v)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(b, v);
            _stream.Write(b);
        }
        public void UInt32(uint v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, v);
            _stream.Write(b);
        }
        public void Text(string text, int max)
        {
            var utf8 = Encoding.UTF8.GetBytes(text ?? "");
            // The length prefix is one byte, so no text field can exceed 255 bytes whatever max
            // says.
            var length = Math.Min(utf8.Length, Math.Min(max, 255));
            // Never cut a character in half: a trimmed name beats a corrupted one.
            while (length > 0 && length < utf8.Length && (utf8[length] & 0xC0) == 0x80) length--;
            _stream.WriteByte((byte)length);
            _stream.Write(utf8, 0, length);
        }
        public byte[] ToArray() => _stream.ToArray();
    }

    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _at;
        public Reader(byte[] data, int at) { _data = data; _at = at; }

        private void Need(int n)
        {
            // A read that would run past the end throws a "code incomplete" error, so an index
            // error is never raised instead.
            if (_at + n > _data.Length)
                throw new LicenseCryptoException("This code is incomplete. Copy and paste it again, all of it.", LicenseFailure.InvalidResponseFile);
        }
        public byte Byte() { Need(1); return _data[_at++]; }
        public byte[] Bytes(int n) { Need(n); var d = _data[_at..(_at + n)]; _at += n; return d; }
        public ushort UInt16() { Need(2); var v = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(_at)); _at += 2; return v; }
        public uint UInt32() { Need(4); var v = BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(_at)); _at += 4; return v; }
        public string Text()
        {
            var n = Byte();
            return Encoding.UTF8.GetString(Bytes(n));
        }
    }
}
