using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Foundation;

/// <summary>
/// Reading a failing drive through <see cref="SkippingSectorReader"/>, as the scan does when it
/// is given a bad-sector map: bad sectors read as zeros and are recorded, good ones are kept.
/// </summary>
public sealed class BadAreaReadingTests
{
    private const int Sector = 512;

    /// <summary>A 64-sector drive whose sectors 10 to 12 cannot be read; a read touching them fails whole.</summary>
    private sealed class FailingDrive : ISectorReader
    {
        public int Reads;
        public int SectorSize => Sector;
        public long Length => 64 * Sector;
        public string DevicePath => "failing";

        public byte[] Read(long offset, int count)
        {
            Reads++;
            var end = Math.Min(Length, offset + count);
            if (offset < 13 * Sector && end > 10 * Sector) return [];
            var data = new byte[end - offset];
            for (var i = 0; i < data.Length; i++) data[i] = (byte)((offset + i) / Sector + 1);
            return data;
        }
    }

    [Fact]
    public void Bad_sectors_are_mapped_and_read_as_zeros_while_the_rest_is_kept()
    {
        var drive = new FailingDrive();
        var map = new BadSectorMap { SectorSize = Sector };
        var reader = new SkippingSectorReader(drive, map, skipBadAreas: false);

        var data = reader.Read(8 * Sector, 8 * Sector);

        Assert.Equal(8 * Sector, data.Length);
        Assert.All(data.AsSpan(0, 2 * Sector).ToArray(), b => Assert.True(b is 9 or 10));
        Assert.All(data.AsSpan(2 * Sector, 3 * Sector).ToArray(), b => Assert.Equal(0, b));
        Assert.All(data.AsSpan(5 * Sector, 3 * Sector).ToArray(), b => Assert.True(b is 14 or 15 or 16));
        Assert.Equal(new long[] { 10 * Sector, 13 * Sector }, Assert.Single(map.Ranges));

        // Mapped sectors are not read again.
        var before = drive.Reads;
        Assert.All(reader.Read(10 * Sector, 3 * Sector), b => Assert.Equal(0, b));
        Assert.Equal(before, drive.Reads);
    }

    [Fact]
    public void A_skipped_area_is_mapped_from_its_far_end_and_its_good_stretches_returned()
    {
        var drive = new FailingDrive();
        var map = new BadSectorMap { SectorSize = Sector };
        var reader = new SkippingSectorReader(drive, map, skipBadAreas: true);

        // The failed read sets the rest of the drive aside instead of retrying every sector.
        Assert.Equal(4 * Sector, reader.Read(10 * Sector, 4 * Sector).Length);
        Assert.Equal((10L * Sector, 64L * Sector), Assert.Single(reader.Skipped));
        Assert.All(reader.Read(40 * Sector, Sector), b => Assert.Equal(0, b));

        var good = reader.MapSkippedRegions(_ => { }, CancellationToken.None).ToList();

        Assert.Equal((13L * Sector, 64L * Sector), Assert.Single(good));
        Assert.Equal(new long[] { 10 * Sector, 13 * Sector }, Assert.Single(map.Ranges));
        Assert.Empty(reader.Skipped);
    }
}
