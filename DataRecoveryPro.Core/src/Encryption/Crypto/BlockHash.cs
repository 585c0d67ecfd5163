using System;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// The parts of a block-based hash that BLAKE2b and BLAKE2s share: the
/// buffering of partial blocks, the length counter and Clone.
/// </summary>
internal abstract class BlockHash : IIncrementalHash
{
    private readonly byte[] _buffer;

    /// <summary>
    /// Whether the block that fills the buffer exactly should be held back
    /// until the hash knows it is not the last one. BLAKE2 needs that, because
    /// its finalisation flag goes into the compression of the last block and a
    /// message that ends on a block boundary has to be compressed under it,
    /// not under the previous block's.
    /// </summary>
    private readonly bool _keepLastBlock;

    private int _buffered;
    private ulong _length;

    protected BlockHash(int blockSize, bool keepLastBlock = false)
    {
        _buffer = new byte[blockSize];
        _keepLastBlock = keepLastBlock;
    }

    public abstract int OutputSize { get; }

    /// <summary>Length of the input appended so far.</summary>
    protected ulong Length => _length;

    public void Append(ReadOnlySpan<byte> data)
    {
        // Total length is counted here for the input; the subclasses keep their own counters too.
        _length += (uint)data.Length;

        int blockSize = _buffer.Length;

        while (!data.IsEmpty)
        {
            // A full buffer is compressed only once more data arrives, so with keepLastBlock the
            // final block stays pending for FinishCore.
            if (_buffered == blockSize)
            {
                Compress(_buffer);
                _buffered = 0;
            }

            // Direct compression requires more than one full block left, so the last block of the
            // input is always buffered.
            if (_buffered == 0 && data.Length > blockSize)
            {
                // Whole blocks straight off the input, no buffering.
                Compress(data[..blockSize]);
                data = data[blockSize..];
                continue;
            }

            int take = Math.Min(blockSize - _buffered, data.Length);
            data[..take].CopyTo(_buffer.AsSpan(_buffered));
            _buffered += take;
            data = data[take..];
        }

        // Without keepLastBlock a full buffer can be compressed right away, since finalisation
        // does not need it.
        if (!_keepLastBlock && _buffered == blockSize)
        {
            Compress(_buffer);
            _buffered = 0;
        }
    }

    protected abstract void Compress(ReadOnlySpan<byte> block);

    public void FinishInto(Span<byte> output)
    {
        if (output.Length < OutputSize)
            throw new ArgumentException("The output is shorter than the digest.", nameof(output));

        // A longer output buffer is allowed; only its first OutputSize bytes are written.
        FinishCore(_buffer.AsSpan(0, _buffered), output[..OutputSize]);
    }

    protected abstract void FinishCore(ReadOnlySpan<byte> pending, Span<byte> output);

    public byte[] Finish()
    {
        var hash = new byte[OutputSize];
        FinishInto(hash);
        return hash;
    }

    public void CopyFrom(BlockHash source)
    {
        if (source.GetType() != GetType() || source._buffer.Length != _buffer.Length)
            throw new ArgumentException("The source is a different hash.", nameof(source));

        // Only the filled part of the buffer is copied; bytes beyond it are never read.
        source._buffer.AsSpan(0, source._buffered).CopyTo(_buffer);
        _buffered = source._buffered;
        _length = source._length;

        CopyStateFrom(source);
    }

    protected abstract void CopyStateFrom(BlockHash source);

    protected abstract BlockHash CreateEmpty();

    public BlockHash Clone()
    {
        var copy = CreateEmpty();
        copy.CopyFrom(this);
        return copy;
    }
}
