namespace DataRecoveryPro.Core.Integrity;

using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// Several algorithms fed from one pass over the data.
/// </summary>
/// <remarks>
/// The files this is for run to tens of gigabytes, and reading one goes at the
/// speed of the disk it is on. Three algorithms each reading the file cost
/// three times that, and they have nothing to disagree about since every one of
/// them is a function of the same bytes.
/// </remarks>
public sealed class MultiHash : IDisposable
{
    private readonly (HashKinds Kind, IncrementalHash Hash)[] _hashes;

    public MultiHash(HashKinds kinds)
    {
        IReadOnlyList<HashKinds> each = HashKind.Each(kinds);

        if (each.Count == 0) {
            throw new ArgumentException("At least one hash algorithm is needed.", nameof(kinds));
        }

        _hashes = each
            .Select(k => (k, IncrementalHash.CreateHash(HashKind.Algorithm(k))))
            .ToArray();

        Kinds = kinds & HashKinds.All;
    }

    /// <summary>The algorithms being computed, as asked for.</summary>
    public HashKinds Kinds { get; }

    /// <summary>
    /// Feeds a run of bytes into every algorithm.
    /// </summary>
    public void Append(byte[] buffer, int offset, int count)
    {
        if (count <= 0) {
            return;
        }

        // Small buffers cost more to fan out than to hash in turn, and a source
        // being read a sector at a time would otherwise pay for a thread pool
        // task per sector.
        if (_hashes.Length == 1 || count < 256 * 1024) {
            foreach ((_, IncrementalHash hash) in _hashes) {
                hash.AppendData(buffer, offset, count);
            }

            return;
        }

        Parallel.ForEach(_hashes, h => h.Hash.AppendData(buffer, offset, count));
    }

    /// <summary>Feeds a whole array in.</summary>
    public void Append(byte[] buffer) => Append(buffer, 0, buffer.Length);

    /// <summary>
    /// Finishes every algorithm and returns one digest per algorithm.
    /// </summary>
    public IReadOnlyList<HashValue> Finish()
    {
        var values = new List<HashValue>();

        values.AddRange(_hashes.Select(h => new HashValue(h.Kind, Convert.ToHexStringLower(h.Hash.GetHashAndReset()))));

        return values.AsReadOnly();
    }

    /// <summary>Releases the algorithm objects.</summary>
    public void Dispose()
    {
        foreach ((_, IncrementalHash hash) in _hashes) {
            hash.Dispose();
        }
    }
}
