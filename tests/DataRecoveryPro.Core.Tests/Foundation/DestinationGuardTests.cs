using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Tests.Foundation;

/// <summary>
/// The rule that keeps recovered files off the drive being recovered, given a source and a
/// destination. The machine's volumes are named by the test: E: is a volume on disk 2, F: one
/// on disk 3, and G: a volume Windows cannot place on any disk.
/// </summary>
public sealed class DestinationGuardTests
{
    private static readonly DestinationGuard Guard = new(
        diskNumbersForVolume: volume => volume switch
        {
            "E" => [2],
            "F" => [3],
            "R" => [1, 2],   // a volume striped over disks 1 and 2
            _ => [],
        },
        volumeOf: path => path.Contains(@"E:\") ? "E" : path.Contains(@"F:\") ? "F" : path.Contains(@"R:\") ? "R"
                        : path.Contains(@"G:\") ? "G" : null);

    [Fact]
    public void Recovering_onto_the_disk_being_read_is_refused()
    {
        var source = RecoverySource.Disk(2);

        var same = Guard.Check(@"E:\Recovered", source);
        Assert.Equal(DestinationVerdict.Blocked, same.Verdict);
        Assert.True(same.IsBlockedForFiles);
        Assert.Equal("This folder is on the drive being recovered.", same.Headline);

        var other = Guard.Check(@"F:\Recovered", source);
        Assert.Equal(DestinationVerdict.Safe, other.Verdict);
        Assert.False(other.IsBlocked);
    }

    [Fact]
    public void A_destination_sharing_any_disk_of_the_source_is_refused()
    {
        // A destination striped over disks 1 and 2 is refused while disk 2 is read.
        Assert.True(Guard.Check(@"R:\Out", RecoverySource.Disk(2)).IsBlocked);
        // Every member of an array counts, not only the first.
        var array = Guard.Check(@"E:\Out", [1, 2]);
        Assert.True(array.IsBlocked);
        Assert.Contains("disks 1, 2", array.Detail);
        Assert.False(Guard.Check(@"F:\Out", [1, 2]).IsBlocked);
    }

    [Fact]
    public void The_volume_being_read_is_refused_even_where_its_disk_is_not_known()
    {
        // G: is placed on no disk; the same volume is still the same place.
        var source = new RecoverySource { VolumeRoots = [@"G:\"] };
        Assert.Equal(DestinationVerdict.Blocked, Guard.Check(@"G:\mnt\data", source).Verdict);
    }

    [Fact]
    public void A_destination_that_cannot_be_placed_is_a_warning_and_no_destination_is_refused()
    {
        var unplaced = Guard.Check(@"G:\Out", RecoverySource.Disk(2));
        Assert.Equal(DestinationVerdict.Caution, unplaced.Verdict);

        Assert.Equal(DestinationVerdict.Blocked, Guard.Check("  ", RecoverySource.Disk(2)).Verdict);
    }
}
