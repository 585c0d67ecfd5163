using System;
using System.Linq;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A volume's reach, when the layers beneath it know one nothing above could.
/// </summary>
/// <remarks>
/// Reads go to the volume unchanged. The question of which bytes are present is walked
/// down through the slices and concatenations beneath the volume, with the volume's
/// offsets turned into each layer's own, until a map answers it.
/// </remarks>
internal sealed class InheritedPartialReader : ISectorReader, IPartialCoverage
{
    private readonly ISectorReader _volume;
    private readonly IPartialCoverage _beneath;

    public InheritedPartialReader(ISectorReader volume, IPartialCoverage beneath)
    {
        _volume = volume;
        _beneath = beneath;
    }

    public int SectorSize => _volume.SectorSize;
    public long Length => _volume.Length;
    public string DevicePath => _volume.DevicePath;

    // The proportion is the acquisition's, and nothing beneath can say it better.
    public double PresentFraction => _beneath.PresentFraction;
    public string? MissingText => _beneath.MissingText;

    /// <summary>
    /// Reads pass straight through; only the coverage question is translated.
    /// </summary>
    public byte[] Read(long offset, int count) => _volume.Read(offset, count);

    /// <summary>The question re-put, with the volume's own offsets turned into the geometry's.</summary>
    /// <remarks>
    /// This walks the composition instead of forwarding, because the question's
    /// coordinates are not the source's coordinates. Only the two layers that
    /// <i>relocate</i> bytes get extra handling; a map beneath them answers, and any
    /// other layer counts the whole range as present.
    /// </remarks>
    public long PresentBytes(long offset, long length) => Trace(_volume, offset, length, 0);

    private static long Trace(ISectorReader reader, long offset, long length, int depth)
    {
        if (length <= 0) return 0;
        // Past this depth nothing is known, which every consumer already treats as whole.
        if (depth > 8) return length;

        switch (reader)
        {
            // The volume itself is not asked; only a map beneath it is.
            case IPartialCoverage map:
                return depth > 0 ? map.PresentBytes(offset, length) : length;

            // A window: the question moves by the window's start.
            case SlicedSectorReader window:
                return Trace(window.Inner, window.StartOffset + offset, length, depth + 1);

            // Each extent's source is asked in its own coordinates, over the part of
            // the question that falls inside it.
            case ConcatenatedReader concat:
                // For an extent at logical 1000 with length 500 and source offset 8000, a question
                // over 1200 to 1300 asks the source at 8200 for 100 bytes.
                long total = 0, end = offset + length;
                foreach (var e in concat.Extents)
                {
                    long from = Math.Max(offset, e.LogicalStart);
                    long to = Math.Min(end, e.LogicalStart + e.Length);
                    // Gaps between extents, and extents with no source, add nothing, so they count
                    // as missing.
                    if (to > from && e.Source is not null)
                        total += Trace(e.Source, e.SourceOffset + (from - e.LogicalStart), to - from, depth + 1);
                }
                return total;

            default:
                // No map beneath this layer: nothing is known to be missing.
                return length;
        }
    }

    /// <summary>
    /// The nearest map held beneath <paramref name="reader"/>'s composition, if any.
    /// </summary>
    /// <remarks>
    /// Looks through slices and concatenations; in a concatenation the first extent
    /// with a map beneath it wins.
    /// </remarks>
    internal static IPartialCoverage? Beneath(ISectorReader? reader, int depth = 0)
    {
        // The same depth limit as Trace, so any map found here is one Trace can also reach.
        if (reader is null || depth > 8) return null;
        switch (reader)
        {
            case IPartialCoverage map:
                return map;
            case SlicedSectorReader window:
                return Beneath(window.Inner, depth + 1);
            case ConcatenatedReader concat:
                // Maps under later extents are ignored, so fraction and text come from the first
                // one only.
                return concat.Extents.Select(e => Beneath(e.Source, depth + 1)).FirstOrDefault(p => p is not null);
            default:
                return null;
        }
    }
}
