using System.Buffers.Binary;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// One box of an ISO-BMFF recording — an atom in the QuickTime sense, and the two are
/// literally the same thing. The type is four ASCII letters and the size counts its own
/// eight-byte header, which is the whole grammar that every camera's video shares however
/// much else it invents.<para/>
/// The tree keeps the bytes rather than interpreting them, so a box written back is the one
/// the camera wrote.
/// </summary>
internal sealed class Box
{
    /// <summary>
    /// Four ASCII letters, compared by exact string match, so case matters and a type read with the
    /// wrong length never matches.
    /// </summary>
    public required string Type { get; init; }
    public required byte[] Data { get; init; }

    /// <summary>Where the box's contents start, after its size and its type.</summary>
    public int HeaderLength { get; init; } = 8;

    /// <summary>
    /// Everything after the header; a header longer than the data throws here rather than returning
    /// an empty span.
    /// </summary>
    public ReadOnlySpan<byte> Payload => Data.AsSpan(HeaderLength);

    public List<Box> Children { get; } = [];

    /// <summary>
    /// Null when no direct child has that type; callers must check before going further down.
    /// </summary>
    public Box Child(string type) => Children.FirstOrDefault(c => c.Type == type);
    public IEnumerable<Box> All(string type) => Children.Where(c => c.Type == type);

    /// <summary>The first box of <paramref name="type"/> at any depth below this one.</summary>
    public Box Find(string type)
    {
        // Depth first in stored order, so a match deep in an earlier child wins over a shallower
        // one in a later child.
        foreach (Box child in Children)
        {
            if (child.Type == type)
                return child;

            Box found = child.Find(type);
            if (found != null)
                return found;
        }

        // Null both for no children and for no match at any depth.
        return null;
    }
}
