using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices;

/// <summary>Finds a partial-capable reader under a volume, wherever the pipeline put it.</summary>
/// <remarks>
/// Which layer holds the <see cref="IPartialCoverage"/> for a given acquisition depends
/// on how it was drawn off, so this walks outward through the layers that pass a read
/// through unchanged. A slice moves offsets by its start; any other layer ends the walk.
/// </remarks>
public static class PartialCoverage
{
    /// <summary>The reader's chunk map, however many unchanged layers are above it.</summary>
    public static IPartialCoverage? Of(ISectorReader? reader)
    {
        // Sums the start offsets of every slice passed. For example, a slice at 1,048,576 over one
        // at 512 gives 1,049,088.
        long shift = 0;
        // The depth cap of 16 ends a cyclic or overly deep chain with no map.
        for (int depth = 0; reader is not null && depth < 16; depth++)
        {
            // A map reached without crossing a slice needs no wrapper.
            if (reader is IPartialCoverage map)
                return shift == 0 ? map : new Shifted(map, shift);

            switch (reader)
            {
                case SkippingSectorReader skip:
                    reader = skip.Inner;
                    break;
                case MonitoredSectorReader monitored:
                    reader = monitored.Inner;
                    break;
                case SerializedSectorReader serialized:
                    reader = serialized.Inner;
                    break;
                case BlockCacheReader cache:
                    reader = cache.Inner;
                    break;
                case OverlaySectorReader overlay:
                    reader = overlay.Inner;
                    break;
                case SlicedSectorReader slice:
                    // The slice reads its inner reader from its start offset on.
                    shift += slice.StartOffset;
                    reader = slice.Inner;
                    break;
                // Any other layer may move or alter bytes in ways that cannot be translated, so no
                // map is reported.
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>A source map, read at a caller-supplied base offset.</summary>
    /// <remarks>The map describes the source's bytes; this adds the base the source is
    /// itself read at, so the two agree about where a region is.</remarks>
    private sealed class Shifted : IPartialCoverage
    {
        private readonly IPartialCoverage _inner;
        private readonly long _base;

        public Shifted(IPartialCoverage inner, long offset)
        {
            _inner = inner;
            _base = offset;
        }

        /// <summary>
        /// Only the offset moves; a length is the same in both coordinates. Fraction and text
        /// describe the whole source and pass through.
        /// </summary>
        public long PresentBytes(long at, long length) => _inner.PresentBytes(at + _base, length);
        public double PresentFraction => _inner.PresentFraction;
        public string? MissingText => _inner.MissingText;
    }
}
