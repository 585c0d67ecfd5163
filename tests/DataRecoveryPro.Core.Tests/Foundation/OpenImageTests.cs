using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Foundation;

/// <summary>
/// A disk image opened the way the Recover page opens one: described by
/// <see cref="ImageFileReader.Inspect"/>, listed as a disk-image <see cref="ScanTarget"/>, and
/// opened for the scan through <see cref="ScanTargets.Open"/>.
/// </summary>
public sealed class OpenImageTests : IDisposable
{
    private const int Sector = 512;
    private readonly string _folder = Directory.CreateTempSubdirectory("drp-foundation-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A disk of <paramref name="sectors"/> sectors, each filled with its own number plus one.</summary>
    private static byte[] Disk(int sectors)
    {
        var disk = new byte[sectors * Sector];
        for (var s = 0; s < sectors; s++)
            disk.AsSpan(s * Sector, Sector).Fill((byte)(s + 1));
        return disk;
    }

    private static byte[] SectorOf(int s) => Enumerable.Repeat((byte)(s + 1), Sector).ToArray();

    [Fact]
    public void An_opened_image_reads_back_the_sectors_it_holds()
    {
        var path = Path.Combine(_folder, "card.img");
        File.WriteAllBytes(path, Disk(64));

        var (format, length, refusal) = ImageFileReader.Inspect(path);
        Assert.Null(refusal);
        Assert.Equal("Raw Image", format);
        Assert.Equal(64 * Sector, length);

        var target = new ScanTarget
        {
            Kind = ScanTargetKind.ImageFile, Title = "card.img", Group = "Disk Images",
            ImagePath = path, SizeInBytes = length,
        };
        var reader = ScanTargets.Open(target, out var owned);
        using (owned)
        {
            Assert.NotNull(reader);
            Assert.Equal(64 * Sector, reader.Length);
            Assert.Equal(Sector, reader.SectorSize);
            Assert.Equal(SectorOf(5), reader.Read(5 * Sector, Sector));
            // Two sectors at once, and a read across the end cut to what is there.
            Assert.Equal(SectorOf(10).Concat(SectorOf(11)).ToArray(), reader.Read(10 * Sector, 2 * Sector));
            Assert.Equal(SectorOf(63), reader.Read(63 * Sector, 4 * Sector));
            Assert.Empty(reader.Read(64 * Sector, Sector));
        }
    }

    [Fact]
    public void A_partition_inside_an_image_reads_from_its_own_start()
    {
        var path = Path.Combine(_folder, "disk.img");
        File.WriteAllBytes(path, Disk(64));

        // As an encrypted partition found inside an image is listed: a window into the same file.
        var target = new ScanTarget
        {
            Kind = ScanTargetKind.ImageFile, Title = "disk.img · Partition 1", ImagePath = path,
            StartOffset = 8 * Sector, LengthBytes = 16 * Sector, SizeInBytes = 16 * Sector,
        };
        var reader = ScanTargets.Open(target, out var owned);
        using (owned)
        {
            Assert.NotNull(reader);
            Assert.Equal(16 * Sector, reader.Length);
            Assert.Equal(SectorOf(8), reader.Read(0, Sector));
            Assert.Equal(SectorOf(23), reader.Read(15 * Sector, Sector));
            Assert.Empty(reader.Read(16 * Sector, Sector));
        }
    }

    [Fact]
    public void The_first_piece_of_a_split_image_opens_the_whole_disk()
    {
        var disk = Disk(40);
        var first = Path.Combine(_folder, "drive.001");
        // The pieces split inside a sector, so a read has to join the two files.
        File.WriteAllBytes(first, disk[..(20 * Sector + 100)]);
        File.WriteAllBytes(Path.Combine(_folder, "drive.002"), disk[(20 * Sector + 100)..]);

        var (_, length, refusal) = ImageFileReader.Inspect(first);
        Assert.Null(refusal);
        Assert.Equal(disk.Length, length);

        var reader = ScanTargets.Open(new ScanTarget { Kind = ScanTargetKind.ImageFile, ImagePath = first }, out var owned);
        using (owned)
        {
            Assert.NotNull(reader);
            Assert.Equal(disk.Length, reader.Length);
            Assert.Equal(SectorOf(20), reader.Read(20 * Sector, Sector));
            Assert.Equal(disk[(19 * Sector)..(22 * Sector)], reader.Read(19 * Sector, 3 * Sector));
        }
    }

    [Fact]
    public void Split_images_numbered_with_padding_or_from_zero_are_found_whole()
    {
        var disk = Disk(30);
        for (var i = 0; i < 3; i++)
        {
            var piece = disk[(i * 10 * Sector)..((i + 1) * 10 * Sector)];
            File.WriteAllBytes(Path.Combine(_folder, $"drive.part0{i + 1}.img"), piece);
            File.WriteAllBytes(Path.Combine(_folder, $"cut.00{i}"), piece);
        }

        var (_, length, refusal) = ImageFileReader.Inspect(Path.Combine(_folder, "drive.part01.img"));
        Assert.Null(refusal);
        Assert.Equal(disk.Length, length);
        // A raw set counted from .000 is not taken for an EWF set, which would leave out .000.
        Assert.Equal(3, DataRecoveryPro.Core.Devices.Images.SegmentNames.SetOf(Path.Combine(_folder, "cut.001")).Count);
    }

    [Fact]
    public void An_image_that_cannot_be_opened_says_why()
    {
        var missing = Path.Combine(_folder, "gone.img");
        Assert.Null(ImageFileReader.Open(missing, out var refusal));
        Assert.False(string.IsNullOrEmpty(refusal));

        var empty = Path.Combine(_folder, "empty.img");
        File.WriteAllBytes(empty, []);
        var (_, length, why) = ImageFileReader.Inspect(empty);
        Assert.Equal(0, length);
        Assert.False(string.IsNullOrEmpty(why));

        // The scan is handed nothing rather than a reader of nothing.
        Assert.Null(ScanTargets.Open(new ScanTarget { Kind = ScanTargetKind.ImageFile, ImagePath = missing }, out var owned));
        Assert.Null(owned);
    }
}
