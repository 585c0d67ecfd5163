using System.Buffers.Binary;
using DataRecoveryPro.Core.Scanning;
namespace DataRecoveryPro.Core.Repair.Documents;
sealed class CompoundEntry
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required int Type { get; init; }
    public uint Left { get; init; }
    public uint Right { get; init; }
    public uint Child { get; init; }
    public uint Start { get; init; }
    public long Size { get; init; }
    public required byte[] Raw { get; init; }

    /// <summary>
    /// -1 until a parent entry is found for it.
    /// </summary>
    public int Parent { get; set; } = -1;
    public bool Mini { get; set; }

    /// <summary>Whether the position of its data is known.</summary>
    public bool Located { get; set; }

    /// <summary>
    /// The position was fitted for size alone — <c>matched by size only</c>.
    /// </summary>
    public bool Assumed { get; set; }

    /// <summary>
    /// Everything the entry says has been read back and nothing was cut.
    /// </summary>
    public bool Verified { get; set; }

    /// <summary>
    /// Bytes cut off, counted rather than just noted.
    /// </summary>
    public long Cut { get; set; }

    /// <summary>
    /// Bytes in the middle that could not be read.
    /// </summary>
    public long Unreadable { get; set; }
    public List<long> Sectors { get; set; } = [];

    /// <summary>
    /// Types 1 and 5 both hold other entries; 5 is the root.
    /// </summary>
    public bool IsStorage => Type is 1 or 5;
    public bool IsStream => Type == 2;
    /// <summary>
    /// Whole needs a known position with nothing cut and nothing unreadable; Verified and Assumed
    /// do not enter into it.
    /// </summary>
    public bool Whole => Located && Cut == 0 && Unreadable == 0;
}
