using System.Buffers.Binary;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// One readable entry of an `$I30` index.
/// </summary>
/// <remarks>
/// An entry carries the name of the file as well as the file record and sequence
/// number it points to.
/// </remarks>
internal sealed record NtfsIndexEntry(uint FileRecord, ushort FileSequence, NtfsFileName Name, bool Stale);
