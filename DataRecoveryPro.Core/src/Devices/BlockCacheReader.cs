namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Decorates any <see cref="ISectorReader"/> so the same patch of the device is not read off the
/// drive twice. On a severely failing disk this is the difference between a patient assault and
/// flogging a bad spot to death.
/// </summary>
/// <remarks>
/// The reads are synchronous and the caller checks for cancellation between requests, so
/// cancelling a hunt through a hard sector is gated on a whole block coming back from the device:
/// at worst 4 MiB instead of one sector, but not indefinite, and no thread is ever killed.
/// The cache is fixed at 32 × 4 MiB rather than sized to the machine.
/// </remarks>
public sealed class BlockCacheReader : DataRecoveryPro.Core.Devices.ISectorReader, IDisposable
{
    private readonly object _gate = new();
    private ISectorReader _inner;

    /// <summary>Granularity of every read the cache asks the device for.</summary>
    public const int BlockSize = 4 * 1024 * 1024;

    /// <summary>Blocks kept before the least recently used one is dropped: 32 × 4 MiB = 128 MiB.</summary>
    public const int Capacity = 32;

    private readonly Dictionary<long, LinkedListNode<(long Index, byte[] Data)>> _kept = new();
    private readonly LinkedList<(long Index, byte[] Data)> _recent = new();
    private readonly HashSet<long> _unreadable = new();

    // The block after the one being asked for, being read now. An operator paging through a disk
    // asks for consecutive blocks, and character searches read consecutively too, so the next
    // block is read while the current one is being looked at.
    private Nullable<(long Index, Task<byte[]> Read)> _ahead;

    // Index of the block fetched last. Reading ahead only starts after consecutive blocks were
    // asked for, not after a random jump across the disk.
    private long _lastFetched = -2;

    /// <summary>Wraps <paramref name="inner"/>; the caller decides its lifetime, this does not.</summary>
    public BlockCacheReader(DataRecoveryPro.Core.Devices.ISectorReader inner)
    {
        _inner = inner;
    }

    /// <summary>The wrapped reader.</summary>
    public DataRecoveryPro.Core.Devices.ISectorReader Inner => _inner;
    /// <inheritdoc />
    public int SectorSize => _inner.SectorSize;
    /// <inheritdoc />
    public long Length => _inner.Length;
    /// <inheritdoc />
    public string DevicePath => _inner.DevicePath;

    /// <inheritdoc />
    public byte[] Read(long offset, int count)
    {
        // Bad arguments and reads starting past the end return empty, the same as an unreadable
        // area.
        if (offset < 0 || count <= 0 || Length > 0 && offset >= Length)
        {
            return Array.Empty<byte>();
        }

        lock (_gate)
        {
            var result = new byte[count];
            var copied = 0;
            while (copied < count)
            {
                var position = offset + copied;
                var index = position / BlockSize;
                // Block may move entries in the LRU list and start a read ahead, which is why the
                // whole loop runs under the lock.
                var block = Block(index);
                if (block is null)
                {
                    // The cache could not help, and the caller asked for a range rather than one
                    // sector: one genuine read is cheaper than stepping through every sector of it.
                    return _inner.Read(offset, count);
                }

                var inside = (int)(position - index * BlockSize);
                if (inside >= block.Length)
                {
                    break;
                }

                var take = Math.Min(count - copied, block.Length - inside);
                Buffer.BlockCopy(block, inside, result, copied, take);
                copied += take;
                // A block shorter than BlockSize is the device's last one, or a partial read, so
                // nothing follows it and the copy stops short.
                if (block.Length < BlockSize)
                {
                    break;
                }
            }

            // The result is trimmed when the device ended within the range, so the caller sees a
            // short read rather than trailing zeros.
            return copied == count ? result : result[..copied];
        }
    }

    /// <summary>
    /// Returns the requested range only if every byte of it is already in the cache, and
    /// <c>null</c> otherwise — it never goes to the device. Lets a viewer repaint from the cache
    /// at once and keep the slow device-backed read off the critical path.
    /// </summary>
    public byte[]? TryReadCached(long offset, int count)
    {
        if (offset < 0 || count <= 0 || Length > 0 && offset >= Length)
        {
            return null;
        }

        lock (_gate)
        {
            var result = new byte[count];
            var copied = 0;
            while (copied < count)
            {
                var position = offset + copied;
                var index = position / BlockSize;
                // Unlike Read, this only checks _kept: the LRU order is not touched and no device
                // read is started.
                if (!_kept.TryGetValue(index, out var entry))
                {
                    return null;
                }

                var block = entry.Value.Data;
                var inside = (int)(position - index * BlockSize);
                if (inside >= block.Length)
                {
                    // The rest of the requested range lies past the end of a short final block.
                    break;
                }

                var take = Math.Min(count - copied, block.Length - inside);
                Buffer.BlockCopy(block, inside, result, copied, take);
                copied += take;
                if (block.Length < BlockSize)
                {
                    break;
                }
            }

            return copied == count ? result : result[..copied];
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            try
            {
                // Waits for any read ahead still running so that it does not touch the inner
                // reader after disposal.
                _ahead?.Read.Wait();
            }
            catch (AggregateException)
            {
                // A failed read ahead is of no interest once the cache is disposed.
            }

            _ahead = null;
        }
    }

    private byte[]? Block(long index)
    {
        if (_kept.TryGetValue(index, out var entry))
        {
            _recent.Remove(entry);
            _recent.AddFirst(entry);
            return entry.Value.Data;
        }

        // Unreadable blocks are remembered too, so a hunt that walks over them does not read them
        // again on every step.
        if (_unreadable.Contains(index))
        {
            return null;
        }

        var block = Fetch(index);
        // Read ahead needs two blocks in a row; the initial -2 means the very first fetch, even of
        // block 0, never counts.
        var consecutive = index == _lastFetched + 1;
        _lastFetched = index;
        if (block.Length == 0)
        {
            // Once a block fails it is never read again through this cache; the caller's Read then
            // falls back to the inner reader.
            _unreadable.Add(index);
            return null;
        }

        Keep(index, block);

        // Only one read ahead runs at a time, and never past the end, after a short block, or for
        // a block already known.
        if (consecutive && block.Length == BlockSize && (Length <= 0 || (index + 1) * BlockSize < Length)
            && _ahead is null && !_kept.ContainsKey(index + 1) && !_unreadable.Contains(index + 1))
        {
            // Start reading the next block in the background.
            var next = (index + 1) * BlockSize;
            _ahead = (index + 1, Task.Run(() => _inner.Read(next, BlockSize)));
        }

        return block;
    }

    private byte[] Fetch(long index)
    {
        // If this is the block a read ahead was started for, wait for that read rather than going
        // to the device a second time. A finished read ahead for another block is kept as well.
        if (_ahead is var (wanted, read))
        {
            _ahead = null;
            byte[] data;
            try
            {
                // Blocks under _gate until the background read ends, so a slow read ahead delays
                // every caller.
                data = read.Result;
            }
            catch (AggregateException)
            {
                // A real failure is answered authoritatively by the read below; only a success is
                // worth keeping from a read ahead.
                data = Array.Empty<byte>();
            }

            if (wanted == index)
            {
                return data;
            }

            if (data.Length > 0)
            {
                // A finished read ahead for another block is cached rather than thrown away, since
                // the device work is already done.
                Keep(wanted, data);
            }
        }

        return _inner.Read(index * BlockSize, BlockSize);
    }

    private void Keep(long index, byte[] data)
    {
        _kept[index] = _recent.AddFirst((index, data));
        // Each insert evicts at most one entry, so the cache never grows past Capacity + 1 at any
        // point.
        if (_kept.Count > Capacity)
        {
            var last = _recent.Last!;
            _recent.RemoveLast();
            _kept.Remove(last.Value.Index);
        }
    }
}

/// <summary>
/// A reader that serves what is already in a <see cref="BlockCacheReader"/> and only reads the
/// device when the requested range is not fully cached.
/// </summary>
public sealed class CacheFirstReader(BlockCacheReader cache, DataRecoveryPro.Core.Devices.ISectorReader drive) : DataRecoveryPro.Core.Devices.ISectorReader
{
    /// <inheritdoc />
    public int SectorSize => drive.SectorSize;
    /// <inheritdoc />
    public long Length => drive.Length;
    /// <inheritdoc />
    public string DevicePath => drive.DevicePath;

    /// <inheritdoc />
    public byte[] Read(long offset, int count)
        => cache.TryReadCached(offset, count) ?? drive.Read(offset, count);
}
