namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// One piece of a disk or image that belongs to a volume set: where it lies, and which
/// set it is part of.
/// </summary>
/// <param name="DiskNumber">The disk the piece is on; -1 where it is in an image.</param>
/// <param name="ImagePath">The image the piece is in; empty where it is on a disk.</param>
/// <param name="Offset">Where the piece starts on its disk or image.</param>
/// <param name="Length">The length of the piece.</param>
/// <param name="VolumeKey">The key of the volume set.</param>
/// <param name="VolumeTitle">The title the volume set is listed under.</param>
/// <param name="Role">What the piece is in the set, e.g. "Member 2 of 4".</param>
public sealed record VolumeSetMembership(
    int DiskNumber,
    string ImagePath,
    long Offset,
    long Length,
    string VolumeKey,
    string VolumeTitle,
    string Role)
{
    /// <summary>The membership in words, as a member's row shows it: "Member 2 of 4 of Pool".</summary>
    public string Describe => Role.Length > 0 ? $"{Role} of {VolumeTitle}" : $"Member of {VolumeTitle}";
}
