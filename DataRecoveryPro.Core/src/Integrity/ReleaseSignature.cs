using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// The publisher's signature on this program's own release files, carried as a trailer appended to
/// the file: a JSON statement, its length and a magic marker. The running program can confirm that
/// what it is reading is what the publisher shipped.
///
/// <para><b>The PE header fields this module zeroes before hashing -- and why.</b> Adding an
/// Authenticode section to an executable after this signature is in place rewrites the checksum and
/// the certificate-table pointer, so a hash that covered them could never survive that step. When
/// such a section follows the trailer, those two fields are hashed as zero; every other byte up to
/// the signed size still participates, in its original position. The Authenticode section itself
/// lies beyond the signed size and is not covered by this signature.</para>
/// </summary>
public static class ReleaseSignature
{
    public const string ProductName = "DRE Pro Data Recovery";

    private static readonly byte[] Magic = "DRESIG01"u8.ToArray();
    /// <summary>
    /// The trailer's last 16 bytes: an 8-byte little-endian body length followed by the 8-byte
    /// magic.
    /// </summary>
    private const int FooterLength = 16;      // trailer length (8) + magic (8)
    /// <summary>
    /// Cap on the JSON body, so a corrupt or forged length field can never drive a large
    /// allocation.
    /// </summary>
    private const int MaxTrailer = 16 * 1024;

    /// <summary>
    /// Signs a release file by appending a trailer. An Authenticode section that ends the file is
    /// removed first and the two header fields it sets are cleared; a trailer the file already
    /// carries is replaced.
    /// </summary>
    public static SignatureTrailer Sign(string path, ECDsa key, string product,
                                        string version, string signer, DateTime? signedUtc = null)
    {
        using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var fields = PeFields.Read(f);
            if (fields != null)
            {
                // An Authenticode section that ends the file is cut off, and the header fields it
                // set are cleared.
                var tableStart = fields.TableStart;
                // Only a table that ends exactly at end of file is cut; a table elsewhere is left
                // in place.
                if (tableStart is { } ts && ts + fields.TableSize == f.Length) f.SetLength(ts);
                // Cleared even when no table was cut, so the signed bytes already hold zero where
                // verification will blank them.
                fields.ClearHeaderFields(f);
            }
        }
        // An earlier trailer is found and dropped here, so signing twice replaces the trailer
        // rather than stacking a second one.
        var signedFile = ContentLength(path);
        if (signedFile != new FileInfo(path).Length)
            using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                f.SetLength(signedFile);
        // No blanking is needed, because the two header fields were already zeroed in the file
        // itself.
        var contentHash = HashHex(path, signedFile, authenticode: null);

        var trailer = new SignatureTrailer
        {
            Product = product,
            Version = version,
            Signer = signer,
            SignedUtc = (signedUtc ?? DateTime.UtcNow).ToUniversalTime(),
            Size = signedFile,
            Sha256 = contentHash
        };
        // Signature is still empty when Message runs above; Message leaves it out, so signing and
        // verifying build the same text.
        trailer = trailer with
        {
            Signature = Convert.ToBase64String(key.SignData(
                Message(trailer), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        };

        var body = JsonSerializer.SerializeToUtf8Bytes(trailer);
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
        stream.Write(body);
        // BitConverter uses host byte order, which must match the ToInt64 read in ReadTrailer.
        stream.Write(BitConverter.GetBytes((long)body.Length));
        stream.Write(Magic);

        return trailer;
    }

    /// <summary>
    /// <see cref="Verify"/>, and then that the trailer names this product and the version a caller
    /// expected to be offered. This re-checks <b>file integrity</b> only -- that the release file is
    /// the file the publisher signed, for this product and version.
    /// </summary>
    public static SignatureCheck VerifyRelease(string path, ECDsa publicKey, string expectedVersion)
    {
        var baseline = Verify(path, publicKey);
        // Only a fully valid signature is checked further; any other result is returned unchanged.
        if (baseline.State != SignatureState.Valid || baseline.Trailer is not { } signed) return baseline;

        // A genuine release signature for the WRONG product must not read as "verified".
        if (!string.Equals(signed.Product, ProductName, StringComparison.Ordinal))
            return new SignatureCheck(SignatureState.Tampered, signed,
                $"The download was signed for '{signed.Product}', not {ProductName}.");

        // A version mismatch is semver-normalised, so a trailer of 1.0 never looks different from a
        // version of 1.0.0.0.
        if (Version.TryParse(signed.Version, out var signedV) &&
            Version.TryParse(expectedVersion, out var expectedV)
                ? Normalised(signedV!) != Normalised(expectedV!)
                : !string.Equals(signed.Version, expectedVersion, StringComparison.OrdinalIgnoreCase))
            return new SignatureCheck(SignatureState.Tampered, signed,
                $"The download is signed as version {signed.Version}, but version {expectedVersion} was offered.");

        return baseline;
    }

    /// <summary>
    /// Missing build or revision parts read as -1; clamping to 0 makes 1.0 compare equal to
    /// 1.0.0.0.
    /// </summary>
    private static Version Normalised(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Full verification: the trailer, then that the file is still the size it was signed at and that
    /// its content -- with the two header fields an Authenticode section changes hidden when one
    /// follows, see <see cref="PeFields"/> -- still hashes to what it recorded, and only then that the
    /// recorded statement is signed by the given key. In that order, so a changed or extended file is
    /// reported as changed rather than as a bad signature.
    /// </summary>
    public static SignatureCheck Verify(string path, ECDsa publicKey)
    {
        if (!File.Exists(path))
            return new SignatureCheck(SignatureState.Unsigned, null, "The program file could not be found.");

        SignatureTrailer? trailer;
        long signedFile;
        PeFields? fields;
        try { (trailer, signedFile, fields) = ReadTrailer(path); }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
        {
            // A malformed trailer counts as tampered, not unsigned, because the magic marker was
            // present.
            return new SignatureCheck(SignatureState.Tampered, null, "The signature block is damaged.");
        }

        if (trailer == null)
            return new SignatureCheck(SignatureState.Unsigned, null, "This copy carries no DRE Pro signature.");

        // Checked before hashing, so a truncated or extended file is reported without a full pass.
        if (trailer.Size != signedFile)
            return new SignatureCheck(SignatureState.Tampered, trailer,
                "The program file is not the size it was signed at.");

        // Fields is non-null only when an Authenticode table follows the trailer; only then are
        // the header fields blanked.
        var actualHash = HashHex(path, signedFile, fields);
        if (!string.Equals(actualHash, trailer.Sha256, StringComparison.OrdinalIgnoreCase))
            return new SignatureCheck(SignatureState.Tampered, trailer,
                "The program file has been changed since it was signed.");

        byte[] signature;
        try { signature = Convert.FromBase64String(trailer.Signature); }
        catch (FormatException) { return new SignatureCheck(SignatureState.Tampered, trailer, "The signature is not readable."); }

        // Runs last, so a changed file is reported as changed and not as a bad signature.
        if (!publicKey.VerifyData(Message(trailer), signature, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return new SignatureCheck(SignatureState.Tampered, trailer,
                "The signature was not made with the publisher's key.");

        return new SignatureCheck(SignatureState.Valid, trailer, $"Signed by {trailer.Signer} on {trailer.SignedUtc:yyyy-MM-dd}.");
    }

    // The statement that is actually signed. Content is not in it directly -- it is in Size and
    // Sha256, which are.
    private static byte[] Message(SignatureTrailer t) => Encoding.UTF8.GetBytes(
        $"DRE-RELEASE-SIGNATURE-v1\n{t.Product}\n{t.Version}\n{t.Signer}\n" +
        $"{t.SignedUtc:O}\n{t.Size}\n{t.Sha256.ToLowerInvariant()}");

    /// <summary>
    /// Where a file's own content ends: the start of the trailer body, or the own-content end if
    /// there is no trailer.
    /// </summary>
    private static long ContentLength(string path) => ReadTrailer(path).SignedFile;

    private static (SignatureTrailer? Trailer, long SignedFile, PeFields? Fields) ReadTrailer(string path)
    {
        // FileShare.ReadWrite lets the check run while another process has the file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
        var fileLength = stream.Length;

        // Where the file's OWN bytes end. An Authenticode section added after signing ends the file
        // at its certificate table; the trailer then ends at the table's start, give or take a few
        // bytes of zero padding, and the header fields that section set are hashed as zero.
        var selfEnd = fileLength;
        PeFields? authenticode = null;

        var fields = PeFields.Read(stream);
        if (fields?.TableStart is { } tableStart && tableStart + fields.TableSize == fileLength)
            for (var strip = 0; strip < 8 && tableStart - strip >= FooterLength; strip++)
            {
                if (strip > 0 && ByteAt(stream, tableStart - strip) != 0) break;
                if (HasMagicEndingAt(stream, tableStart - strip)) { authenticode = fields; selfEnd = tableStart - strip; break; }
            }

        // No magic means unsigned: the reported end is the own-content end and nothing is blanked.
        if (!HasMagicEndingAt(stream, selfEnd)) return (null, selfEnd, null);

        var footer = new byte[FooterLength];
        stream.Seek(selfEnd - 16, SeekOrigin.Begin);
        stream.ReadExactly(footer);
        var trailerLength = BitConverter.ToInt64(footer, 0);
        // Also rejects a length that would place the body before the start of the file.
        if (trailerLength is <= 0 or > MaxTrailer || trailerLength > selfEnd - FooterLength)
            throw new InvalidDataException("The signature's length is out of range.");

        var body = new byte[trailerLength];
        var bodyStart = selfEnd - FooterLength - trailerLength;
        stream.Seek(bodyStart, SeekOrigin.Begin);
        stream.ReadExactly(body);

        // Deserialize can return null for a JSON literal null, which then reads as unsigned.
        return (JsonSerializer.Deserialize<SignatureTrailer>(body), bodyStart, authenticode);
    }

    private static bool HasMagicEndingAt(FileStream stream, long end)
    {
        // A file shorter than a whole footer can never carry a trailer.
        if (end < FooterLength) return false;
        var magic = new byte[Magic.Length];
        stream.Seek(end - Magic.Length, SeekOrigin.Begin);
        stream.ReadExactly(magic);
        return magic.AsSpan().SequenceEqual(Magic);
    }

    private static int ByteAt(FileStream stream, long offset)
    {
        stream.Seek(offset, SeekOrigin.Begin);
        return stream.ReadByte();
    }

    /// <summary>
    /// SHA-256 of the first <paramref name="length"/> bytes of the file, with the two header fields'
    /// bytes treated as zero when <paramref name="authenticode"/> is given (see <see cref="PeFields"/>).
    /// A streamed pass over the file; one buffer, no full-file load.
    /// </summary>
    private static string HashHex(string path, long length, PeFields? authenticode)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        long position = 0;
        while (position < length)
        {
            // The cast is safe because the Math.Min result never exceeds the buffer length.
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - position));
            // A short file stops the loop early; the wrong hash then shows the mismatch.
            if (read <= 0) break;
            // Blank is given the block's file offset so it can zero a field that spans two reads.
            authenticode?.Blank(buffer.AsSpan(0, read), position);
            hash.AppendData(buffer, 0, read);
            position += read;
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Where the PE checksum and the certificate-table directory entry sit in the file, and where the
    /// certificate table lies when it falls within the file. Read from the DOS header's
    /// <c>e_lfanew</c> and the optional header's data directories; a file that is not understood as
    /// PE32 or PE32+ reads as <c>null</c>.
    /// </summary>
    private sealed record PeFields(
        long ChecksumAt, long SecurityAt, long? TableStart, long TableSize)
    {
        public static PeFields? Read(FileStream stream)
        {
            var fileLength = stream.Length;
            if (fileLength < 64) return null;
            var dos = new byte[64];
            stream.Seek(0, SeekOrigin.Begin);
            stream.ReadExactly(dos);
            if (dos[0] != 'M' || dos[1] != 'Z') return null;
            var lfanew = BitConverter.ToUInt32(dos, 0x3C);
            // "PE\0\0" + 20-byte COFF header + a 240-byte PE32+ optional header: the whole window
            // has to fit.
            if (lfanew is <= 0 or > 65536 || lfanew + 4 + 20 + 240 > fileLength) return null;
            var nt = new byte[4 + 20 + 240];
            stream.Seek(lfanew, SeekOrigin.Begin);
            stream.ReadExactly(nt);
            if (nt[0] != 'P' || nt[1] != 'E' || nt[2] != 0 || nt[3] != 0) return null;

            // The optional-header magic sits right after the 4-byte signature and the 20-byte COFF
            // header.
            var optional = BitConverter.ToUInt16(nt, 4 + 20);
            var numberOfRvaAndSizes = optional switch
            {
                0x010B => 96,   // PE32
                0x020B => 112,  // PE32+ (64-bit)
                _ => -1
            };
            if (numberOfRvaAndSizes < 0) return null;
            // Security (certificate) is data-directory index 4 -- the only one this reads. A count
            // of fewer than 5 data directories has no such entry and is treated as not understood.
            if (BitConverter.ToUInt32(nt, 4 + 20 + numberOfRvaAndSizes - 4) < 5) return null;
            // Each directory entry is 8 bytes, so index 4 starts 32 bytes in. Its table start is a
            // file offset, not an RVA.
            var securityDirEntry = (4 + 20 + numberOfRvaAndSizes) + 4 * 8;
            var tableStart = BitConverter.ToUInt32(nt, securityDirEntry);
            var tableSize = BitConverter.ToUInt32(nt, securityDirEntry + 4);
            // A table reaching past the end of the file is ignored, but the header field offsets
            // are still returned.
            var authenticodeSectionAt = tableStart > 0 && tableSize > 0
                && (long)tableStart + tableSize <= fileLength;
            // The checksum is 64 bytes into the optional header, the same for PE32 and PE32+.
            var checksumAt = lfanew + 4 + 20 + 64;
            var securityAt = (long)lfanew + securityDirEntry;
            return new PeFields(checksumAt, securityAt,
                authenticodeSectionAt ? tableStart : null,
                authenticodeSectionAt ? tableSize : 0);
        }

        // Zeroes the checksum and the certificate-table directory entry in the file itself.
        public void ClearHeaderFields(FileStream stream)
        {
            stream.Seek(ChecksumAt, SeekOrigin.Begin);
            stream.Write(new byte[4]);
            stream.Seek(SecurityAt, SeekOrigin.Begin);
            stream.Write(new byte[8]);
        }

        // Zeroes the two fields' bytes where they fall within a block read at the given offset.
        public void Blank(Span<byte> block, long offset)
        {
            Zero(block, offset, ChecksumAt, 4);
            Zero(block, offset, SecurityAt, 8);
        }

        private static void Zero(Span<byte> block, long offset, long at, int count)
        {
            // Overlap of [at, at+count) with the block; for example a field at 126 and a block at
            // 0 with length 128 clears bytes 126 and 127.
            var start = Math.Max(at, offset);
            var end = Math.Min(at + count, offset + block.Length);
            if (start < end) block.Slice((int)(start - offset), (int)(end - start)).Clear();
        }
    }
}
