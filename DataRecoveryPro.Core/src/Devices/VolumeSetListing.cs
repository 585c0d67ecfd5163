namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// The volume sets found on the disks and images searched, as scan targets, with which
/// disks and images each is made of and anything worth telling about the search.
/// </summary>
public sealed record VolumeSetListing(
    IReadOnlyList<ScanTarget> Targets,
    IReadOnlyList<VolumeSetMembership> Memberships,
    IReadOnlyList<string> Notes)
{
    /// <summary>Nothing found.</summary>
    public static VolumeSetListing Empty { get; } = new([], [], []);
}
