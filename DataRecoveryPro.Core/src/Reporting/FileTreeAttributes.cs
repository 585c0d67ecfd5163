/*
 * Attribute bits for file tree entries, combinable with bitwise OR; None is zero.
 */
namespace DataRecoveryPro.Core.Reporting;

[Flags]
public enum FileTreeAttributes : uint
{
    None = 0,
    ReadOnly = 1 << 0,
    Hidden = 1 << 1,
    System = 1 << 2,
    Archive = 1 << 5,
    Temporary = 1 << 8,
    Sparse = 1 << 9,
    ReparsePoint = 1 << 10,
    Compressed = 1 << 11,
    Offline = 1 << 12,
    NotIndexed = 1 << 13,
    Encrypted = 1 << 14,
    /// <summary>
    /// 1u is needed because 1 &lt;&lt; 31 is a negative int.
    /// </summary>
    AlternateStreams = 1u << 31,
}
