using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// eCryptfs files (Synology encrypted shared folders, Ubuntu encrypted homes): each file carries
/// its own key (the FEK), wrapped under the folder's passphrase-derived key (the FEKEK) in a
/// header at its start. Once a FEKEK is in the key ring, under <c>ecryptfs:</c> and the hex
/// signature the header names, a found file is listed with its real size and read decrypted,
/// extent by extent (AES-CBC, each extent's IV derived from the FEK).
/// </summary>
public static class Ecryptfs
{
    /// <summary>The compression tag that marks a file read through eCryptfs.</summary>
    internal const int ContainerTag = 1162036819;
    private const uint MarkerMask = 0x3C81_B7F5;
    private const int MinimumHeader = 8192;
    private const int Extent = 4096;
    private const byte Tag3 = 0x8C;
    private const byte Tag11 = 0xED;

    /// <summary>The key-ring id of the FEKEK with this signature (16 hex digits).</summary>
    public static string KeyRingId(string signature) => "ecryptfs:" + signature.ToLowerInvariant();

    /// <summary>
    /// The header at the start of an eCryptfs file, or null when <paramref name="head"/> does not
    /// start with one: the marker (four bytes and the same four XORed with 0x3C81B7F5) decides.
    /// </summary>
    public static EcryptfsHeader? ParseHeader(ReadOnlySpan<byte> head)
    {
        if (head.Length < 64) return null;
        uint a = BinaryPrimitives.ReadUInt32BigEndian(head[8..]);
        uint b = BinaryPrimitives.ReadUInt32BigEndian(head[12..]);
        if ((a ^ MarkerMask) != b) return null;
        long size = (long)BinaryPrimitives.ReadUInt64BigEndian(head);
        int extentSize = (int)BinaryPrimitives.ReadUInt32BigEndian(head[20..]);
        int extents = BinaryPrimitives.ReadUInt16BigEndian(head[24..]);
        if (size < 0 || extentSize is < 512 or > 65536 || extents < 1) return null;
        int dataOffset = Math.Max(MinimumHeader, extentSize * extents);

        int at = 26;
        if (head[at] != Tag3) return null;
        int length = PacketLength(head, at + 1, out int lengthBytes);
        int body = at + 1 + lengthBytes;
        // Version 4, cipher code, S2K 3, hash, 8-byte salt, iteration count, then the wrapped key.
        if (length < 13 || body + length > head.Length || head[body] != 0x04) return null;
        int cipher = head[body + 1];
        var wrapped = head.Slice(body + 13, length - 13).ToArray();

        at = body + length;
        if (at + 2 > head.Length || head[at] != Tag11) return null;
        int literal = PacketLength(head, at + 1, out lengthBytes);
        int literalBody = at + 1 + lengthBytes;
        // Format byte, file name length and name ("_CONSOLE"), a 4-byte date, then the 8-byte signature.
        if (literalBody + literal > head.Length || literal < 2) return null;
        int nameLength = head[literalBody + 1];
        int signatureAt = literalBody + 2 + nameLength + 4;
        if (signatureAt + 8 > literalBody + literal) return null;
        var signature = Convert.ToHexString(head.Slice(signatureAt, 8)).ToLowerInvariant();
        return new EcryptfsHeader(size, dataOffset, Extent, cipher, wrapped, signature);
    }

    /// <summary>Whether a found file might be an eCryptfs file: an encrypted name, or a size that only an eCryptfs file has.</summary>
    public static bool MayBe(RecoverableFile file) =>
        file.Name.StartsWith("ECRYPTFS_FNEK_ENCRYPTED.", StringComparison.Ordinal)
        || (file.SizeInBytes >= MinimumHeader && file.SizeInBytes % Extent == 0 && file.Compression is null);

    /// <summary>
    /// The file listed with its plaintext size and read through eCryptfs, when its header names a
    /// FEKEK the key ring holds and that key unwraps its FEK; null otherwise.
    /// </summary>
    public static RecoverableFile? Open(ISectorReader reader, RecoverableFile file)
    {
        if (file.Compression is not null || file.SizeInBytes < MinimumHeader) return null;
        var header = ParseHeader(FileContent.ReadHead(reader, file, MinimumHeader));
        if (header is null || FileKey(header) is not { } key) return null;
        CryptographicOperations.ZeroMemory(key);
        return file with
        {
            SizeInBytes = header.PlainSize,
            Compression = new CompressedContent { Type = ContainerTag, SourceLength = file.SizeInBytes },
            ConfidenceReasons = [.. file.ConfidenceReasons, "An eCryptfs file, decrypted with the folder's key as it is read."],
        };
    }

    /// <summary>The plaintext of a file <see cref="Open"/> listed.</summary>
    public static IEnumerable<byte[]> ReadFile(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        var raw = file with { Compression = null, SizeInBytes = file.Compression?.SourceLength ?? file.SizeInBytes };
        var content = FileContent.ReadHead(reader, raw, (int)Math.Min(raw.SizeInBytes, int.MaxValue));
        var header = ParseHeader(content) ?? throw new InvalidDataException("The eCryptfs header is unreadable.");
        var key = FileKey(header) ?? throw new CryptographicException("The folder's key for this eCryptfs file is not unlocked.");
        try
        {
            var rootIv = MD5.HashData(key);
            using var aes = Aes.Create();
            aes.Key = key;
            long remaining = header.PlainSize;
            var output = new List<byte>(chunkSize);
            for (long extent = 0; remaining > 0; extent++)
            {
                long at = header.DataOffset + extent * header.ExtentSize;
                if (at + header.ExtentSize > content.Length) break;
                // IV = MD5(root IV || the extent number written in decimal), its first 16 bytes.
                var iv = MD5.HashData([.. rootIv, .. Encoding.ASCII.GetBytes(extent.ToString(CultureInfo.InvariantCulture))]);
                var plain = aes.DecryptCbc(content.AsSpan((int)at, header.ExtentSize), iv, PaddingMode.None);
                int take = (int)Math.Min(plain.Length, remaining);
                remaining -= take;
                for (int i = 0; i < take; i++)
                {
                    output.Add(plain[i]);
                    if (output.Count == chunkSize) { yield return output.ToArray(); output.Clear(); }
                }
            }
            if (output.Count > 0) yield return output.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>The file's FEK, unwrapped with the FEKEK the key ring holds for its signature.</summary>
    private static byte[]? FileKey(EcryptfsHeader header)
    {
        if (!header.IsAes || header.WrappedKey.Length is not (16 or 24 or 32)) return null;
        if (!KeyRing.TryGet(KeyRingId(header.Signature), out _, out var fekek, out _)) return null;
        try
        {
            if (fekek.Length < header.WrappedKey.Length) return null;
            using var aes = Aes.Create();
            aes.Key = fekek[..header.WrappedKey.Length];
            return aes.DecryptEcb(header.WrappedKey, PaddingMode.None);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fekek);
        }
    }

    private static int PacketLength(ReadOnlySpan<byte> b, int at, out int bytes)
    {
        if (at >= b.Length) { bytes = 1; return -1; }
        if (b[at] < 192) { bytes = 1; return b[at]; }
        if (b[at] < 224 && at + 1 < b.Length) { bytes = 2; return ((b[at] - 192) << 8) + b[at + 1] + 192; }
        bytes = 1;
        return -1;
    }
}
