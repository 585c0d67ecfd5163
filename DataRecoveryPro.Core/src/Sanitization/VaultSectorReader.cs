using System;
using System.IO;
using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>The outcome of opening a vault file.</summary>
public sealed record VaultOpenResult(
    VaultSectorReader? Reader,
    VaultOpenFailure Failure,
    string Message)
{
    /// <summary>True when the vault opened and its block index and the requested key are good.</summary>
    public bool Opened => Reader is not null;
}

/// <summary>
/// The vault file read as a drive.
///
/// <para>
/// Hand the reader to the volume enumerator and the scan machinery and a vault that holds a worked
/// drive is recovered from with the identical code written for a real one. No record type, no snapshot
/// format, and no terminology change is needed anywhere. That is the whole point: a wiped drive is the
/// easiest source to recover from, because nothing was ever written over it.
/// </para>
///
/// <para>
/// The class owns one open file handle for as long as it is alive, and its consumers hold it for as long
/// as their scan runs. Read access is shared, so the operator's normal backup is unaffected.
/// </para>
///
/// <para>
/// A read that cannot be served returns fewer bytes than were asked for, exactly as a drive behind a
/// bridge that will not forward a command returns fewer bytes, and every reader already treats that as
/// absence.
/// </para>
/// </summary>
public sealed class VaultSectorReader : ISectorReader, IDisposable
{
    /// <summary>
    /// Upper bound on a header's block size, so an authentic but impossible header cannot drive a
    /// huge allocation per block.
    /// </summary>
    private const int MaxBlockSize = 67108864;
    /// <summary>
    /// Upper bound on key-derivation iterations, so a header cannot make unwrapping the key run for
    /// an unbounded time.
    /// </summary>
    private const int MaxKdfIterations = 10000000;
    /// <summary>
    /// Bytes a stored block may carry beyond the block itself; a stored length above block size
    /// plus this is refused.
    /// </summary>
    private const int BlockTagSize = 16;

    private readonly FileStream _file;
    private readonly byte[] _dataKey;
    private readonly VaultBlockEntry[] _index;
    private readonly int _blockSize;

    // One-block cache. Volume enumeration, MFT probing and pattern matching all sample the same
    // neighbourhood repeatedly; decrypting each block once keeps that cheap.
    private byte[]? _cachedBlock;

    /// <summary>The file's plaintext header: what was wiped, and when.</summary>
    public RecoveryVaultFormat.VaultHeader Header { get; }

    /// <inheritdoc />
    public int SectorSize { get; }

    /// <inheritdoc />
    public long Length { get; }

    /// <inheritdoc />
    public string DevicePath { get; }

    /// <summary>
    /// The block that <see cref="_cachedBlock"/> holds, or -1 for none. A separate field because block
    /// zero is a real block: defaulting this to zero would make it look like a hit and serve the sector
    /// at device offset zero — the partition table — for every read beyond the first block's first byte.
    /// </summary>
    private long _cachedBlockIndex = -1;

    private VaultSectorReader(
        FileStream file,
        RecoveryVaultFormat.VaultHeader header,
        byte[] dataKey,
        VaultBlockEntry[] index)
    {
        _file = file;
        Header = header;
        _dataKey = dataKey;
        _index = index;
        _blockSize = header.BlockSize;

        // The header's sector size is used only if it is a power of two from 512 to 65536;
        // anything else falls back to 512. For example, 4096 is kept and 1000 becomes 512.
        int storedSector = header.SectorSize;
        bool sectorIsPlausible = storedSector >= 512 && storedSector <= 65536
                                 && (storedSector & (storedSector - 1)) == 0;
        SectorSize = sectorIsPlausible ? storedSector : 512;

        Length = header.DeviceBytes;
        DevicePath = file.Name;
    }

    /// <summary>
    /// Opens a vault file. Never throws: every reason an operator can be shown is a distinct result.
    /// </summary>
    public static VaultOpenResult Open(string path, string? passphrase = null)
    {
        // Checked before opening, so a missing file is reported as not found rather than as
        // damaged.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new(null, VaultOpenFailure.NotFound, "No vault file was found at that path.");
        }

        FileStream? file = null;
        try
        {
            // Shared read access lets other readers open the file while the vault is held. Random
            // access suits block reads that jump between offsets.
            file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.RandomAccess);

            // The header occupies the first 512 bytes. A shorter file cannot hold one.
            byte[] head = new byte[512];
            if (file.Read(head, 0, head.Length) != head.Length)
            {
                // Every early return disposes the stream itself, because only a successful open
                // hands the handle to a reader.
                file.Dispose();
                return new(null, VaultOpenFailure.NotAVault, "That file is too short to be a Recovery Vault.");
            }

            RecoveryVaultFormat.VaultHeader? header = RecoveryVaultFormat.TryReadHeader(head);
            if (header is null)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.NotAVault, "That file is not a Data Sanitization Pro Recovery Vault.");
            }

            // Authenticity is checked before any header number is used, so sizes and offsets below
            // come from a verified header.
            if (!header.Authentic)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.Tampered,
                    "The vault header does not verify. It has been altered, or the file is damaged. " +
                    "Nothing it claims about the drive it came from can be relied on.");
            }

            // Later format versions are refused rather than read with this version's layout.
            if (header.FormatVersion > 1)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.NotAVault,
                    $"This vault was written in format version {header.FormatVersion}, which this version of " +
                    "Data Recovery Pro does not understand. Update the application.");
            }

            // The header is authentic, so these numbers were written by this application. A header that
            // still describes no possible vault is refused rather than trusted for an allocation.
            if (header.BlockSize <= 0 || header.BlockSize > MaxBlockSize
                || header.DeviceBytes < 0
                || header.KdfIterations > MaxKdfIterations)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.Damaged,
                    "The vault header describes a block size, device size or key strength no vault is written with. " +
                    "It cannot be opened safely.");
            }

            // A null key covers both a wrong passphrase and a key that cannot be unwrapped; the
            // message depends on whether the header requires a passphrase.
            byte[]? dataKey = RecoveryVaultFormat.TryUnwrapDataKey(header, passphrase);
            if (dataKey is null)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.WrongPassphrase,
                    header.RequiresPassphrase
                        ? "That passphrase does not open this vault."
                        : "The vault key could not be unwrapped. The header has been altered.");
            }

            // The index must lie wholly inside the file. A zero offset or length means the index
            // was never written.
            if (header.IndexOffset <= 0 || header.IndexLength <= 0
                || header.IndexOffset + header.IndexLength > file.Length)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.Damaged,
                    "The vault is incomplete: its index is missing or runs past the end of the file. " +
                    "The copy was interrupted before it finished.");
            }

            byte[] sealedIndex = new byte[header.IndexLength];
            file.Position = header.IndexOffset;
            // A single read is enough to compare with the expected length here; a short count is
            // reported as damage.
            int indexRead = file.Read(sealedIndex, 0, sealedIndex.Length);
            if (indexRead != sealedIndex.Length)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.Damaged, "The vault index could not be read in full.");
            }

            VaultBlockEntry[] index;
            try
            {
                // Decryption or decoding failures are caught here so they become a distinct
                // damaged result, not the generic catch below.
                index = RecoveryVaultFormat.DecodeIndex(dataKey, sealedIndex, header.BlockCount);
            }
            catch (Exception ex)
            {
                file.Dispose();
                return new(null, VaultOpenFailure.Damaged, "The vault index did not decrypt: " + PlainError.For(ex));
            }

            AuditLog.Info("vault", $"Opened vault {header.VaultId:D}: {header.DeviceBytes:N0} bytes in " +
                                   $"{header.BlockCount:N0} blocks, taken {header.CreatedAtUtc:u}.");

            // On success the stream and data key pass to the reader, which disposes the stream and
            // zeroes the key.
            return new(new VaultSectorReader(file, header, dataKey, index),
                       VaultOpenFailure.None, string.Empty);
        }
        catch (Exception ex)
        {
            // The stream may still be null if the constructor threw, so disposal is conditional.
            file?.Dispose();
            AuditLog.Warning("vault", "Vault at " + path + " would not open: " + ex.Message);
            return new(null, VaultOpenFailure.Damaged, "The vault could not be opened: " + PlainError.For(ex));
        }
    }

    /// <inheritdoc />
    public byte[] Read(long offset, int count)
    {
        // Reads at or past the end, or with no count, return an empty array rather than throwing.
        if (offset < 0 || count <= 0 || offset >= Length)
        {
            return Array.Empty<byte>();
        }
        // Clamped to the device length. For example, Length 1000, offset 900 and count 512 give
        // 100 bytes.
        int wanted = (int)Math.Min(count, Length - offset);
        byte[] result = new byte[wanted];

        int produced = 0;
        while (produced < wanted)
        {
            long absolute = offset + produced;
            // For example, with 65536-byte blocks, offset 70000 is block 1 at byte 4464, and at
            // most 61072 bytes come from that block.
            long blockIndex = absolute / _blockSize;
            int inBlock = (int)(absolute % _blockSize);
            int take = Math.Min(_blockSize - inBlock, wanted - produced);

            byte[]? block = BlockAt(blockIndex);
            if (block is null)
            {
                // A block that cannot be served ends the read here, exactly as an opaque drive ends it.
                // Zero-filling would fabricate sectors the vault never contained.
                return produced == 0 ? Array.Empty<byte>() : result[..produced];
            }

            Buffer.BlockCopy(block, inBlock, result, produced, take);
            produced += take;
        }
        return result;
    }

    private byte[]? BlockAt(long blockIndex)
    {
        // An index outside the block table cannot be served; the caller treats null as the end of
        // the read.
        if (blockIndex < 0L || blockIndex >= _index.Length)
        {
            return null;
        }
        // Both fields are checked because the index starts at -1 and the block stays null until
        // the first decode.
        if (_cachedBlockIndex == blockIndex && _cachedBlock is not null)
        {
            return _cachedBlock;
        }

        VaultBlockEntry entry = _index[blockIndex];
        try
        {
            byte[] stored;

            // Zero blocks have no stored bytes. DecodeBlock receives an empty span and the block
            // kind, and builds the block from those.
            if (entry.Kind == VaultBlockKind.Absent)
            {
                // Nothing was written at this address on the source, and nothing is in the file to read.
                stored = Array.Empty<byte>();
            }
            else
            {
                // The stored length and offset are bounded by the block size and the file length
                // before allocating or seeking. A corrupt entry then yields null instead of a
                // large allocation or a read past the end.
                if (entry.StoredLength <= 0 || entry.StoredLength > _blockSize + BlockTagSize
                    || entry.FileOffset <= 0 || entry.StoredLength > _file.Length - entry.FileOffset)
                {
                    return null;
                }

                stored = new byte[entry.StoredLength];
                _file.Position = entry.FileOffset;
                int read = 0;
                // FileStream may return fewer bytes than asked, so the read loops; a zero return
                // means the file ended early.
                while (read < stored.Length)
                {
                    int chunk = _file.Read(stored, read, stored.Length - read);
                    if (chunk <= 0)
                    {
                        return null;
                    }
                    read += chunk;
                }
            }

            // The block index is passed to decoding as well as the data.
            byte[] block = RecoveryVaultFormat.DecodeBlock(_dataKey, blockIndex, entry.Kind,
                stored.AsSpan(), _blockSize);

            // The cache is updated only after a successful decode, so a failed block never
            // replaces a good cached one.
            _cachedBlock = block;
            _cachedBlockIndex = blockIndex;
            return block;
        }
        catch (Exception ex)
        {
            // Either an integrity failure (altered, moved or swapped block) or an I/O failure. Both mean
            // the same thing to the person recovering: this part of the drive is not in the vault and
            // cannot be restored, not that the vault is unusable.
            AuditLog.Warning("vault", $"Vault block {blockIndex} did not decrypt: {ex.Message}");
            return null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The key buffer is zeroed before the handle is closed. The reader must not be used after
        // disposal.
        CryptographicOperations.ZeroMemory(_dataKey);
        _cachedBlock = null;
        _file.Dispose();
    }
}
