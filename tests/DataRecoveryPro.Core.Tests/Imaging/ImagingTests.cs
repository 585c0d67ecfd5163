using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Tests.Imaging;

public sealed class ImagingTests
{
    /// <summary>
    /// The Imaging screen's run: a drive with two unreadable sectors is imaged with its map and
    /// hashes, verified, and the image opens (through the image readers) as the drive's bytes,
    /// with zeros where the drive would not read.
    /// </summary>
    [Theory]
    [InlineData(ImageFormat.Raw)]
    [InlineData(ImageFormat.Ewf)]
    [InlineData(ImageFormat.Vhdx)]
    public void An_image_reads_back_as_the_source_with_its_bad_sectors_mapped(ImageFormat format)
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(TestDisks.Pattern(3 << 20), 100, 4000);
        var layout = new ImageLayout { Format = format };
        var path = layout.PathFor(folder.Path, "disk");

        var result = new DiskImager().Create(source, source.Length, "Test drive", -1, path,
            new ImagingOptions { Layout = layout, Hashes = HashKinds.Sha256, VerifyAfter = true },
            null, CancellationToken.None);

        var expected = source.AsImaged();
        Assert.True(result.IsComplete, result.Failure);
        Assert.Equal(path, result.ImagePath);
        Assert.Equal(2, result.UnreadableRegions);
        Assert.Equal(1024, result.UnreadableBytes);
        Assert.True(result.Verified);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(expected)), result.Sha256);
        Assert.True(File.Exists(path + ".txt"));

        using var image = ImageFileReader.Open(path, out var refusal);
        Assert.True(image is not null, refusal);
        Assert.Equal(source.Length, image.Length);
        Assert.Equal(expected, image.Read(0, (int)source.Length));
        if (format == ImageFormat.Ewf)
        {
            // An E01 carries MD5 and SHA-1 of what it holds, whatever else was asked for.
            Assert.Contains(image.StoredHashes, h => h.Kind == HashKinds.Md5 && h.Hex == Convert.ToHexStringLower(MD5.HashData(expected)));
        }
        else
        {
            var map = ImageMap.Load(DiskImager.MapPathFor(path))!;
            Assert.True(map.IsComplete);
            Assert.Equal(new[] { new ImageMapRegion(100 * 512, 512, ImageMapStatus.Bad), new ImageMapRegion(4000 * 512, 512, ImageMapStatus.Bad) },
                map.With(ImageMapStatus.Bad));
        }
    }

    /// <summary>
    /// A stopped image is kept under its incomplete name with its map, and carrying it on reads
    /// only what is not in it yet and ends with the whole drive.
    /// </summary>
    [Fact]
    public void A_stopped_image_is_carried_on_from_its_map()
    {
        using var folder = new TempFolder();
        var source = new MemoryDisk(TestDisks.Pattern(6 << 20));
        var path = folder.File("disk.img");
        using var stop = new CancellationTokenSource();
        var stopping = new StoppingReader(source, stop, afterReads: 3);

        var first = new DiskImager().Create(stopping, source.Length, "Test drive", -1, path,
            new ImagingOptions(), null, stop.Token);

        Assert.True(first.Cancelled);
        Assert.Equal(DiskImager.IncompletePathFor(path), first.ImagePath);
        Assert.False(File.Exists(path));
        Assert.Equal(DiskImager.IncompletePathFor(path), DiskImager.ResumableImage(path));

        source.Reads = 0;
        var second = new DiskImager().Create(source, source.Length, "Test drive", -1, path,
            new ImagingOptions { Resume = true, VerifyAfter = true }, null, CancellationToken.None);

        Assert.True(second.IsComplete, second.Failure);
        Assert.True(second.Resumed);
        Assert.True(second.Verified);
        Assert.True(source.Reads < 6, "what was already in the image is not read again");
        Assert.Equal(source.Bytes, File.ReadAllBytes(path));
        Assert.Null(DiskImager.ResumableImage(path));
    }

    /// <summary>A resume is refused when the stopped image was taken of a drive of another size.</summary>
    [Fact]
    public void Carrying_on_an_image_of_another_drive_is_refused()
    {
        using var folder = new TempFolder();
        var path = folder.File("disk.img");
        var map = new ImageMap(1 << 20);
        map.Set(0, 4096, ImageMapStatus.Finished);
        map.Save(DiskImager.MapPathFor(path), "other");
        File.WriteAllBytes(path + DiskImager.PartialSuffix, new byte[1 << 20]);

        var source = new MemoryDisk(new byte[2 << 20]);
        Assert.Throws<Recovery.RecoveryRefusedException>(() => new DiskImager().Create(source, source.Length, "Test", -1, path,
            new ImagingOptions { Resume = true }, null, CancellationToken.None));
    }

    /// <summary>The map keeps ordered stretches without gaps, merges neighbours, and reloads as saved.</summary>
    [Fact]
    public void The_map_merges_neighbours_and_loads_back_as_saved()
    {
        using var folder = new TempFolder();
        var map = new ImageMap(10_000);
        map.Set(0, 1000, ImageMapStatus.Finished);
        map.Set(1000, 1000, ImageMapStatus.Finished);
        map.Set(5000, 10, ImageMapStatus.Bad);
        map.Set(2000, 3000, ImageMapStatus.Skipped);

        Assert.Equal(new ImageMapRegion[] { new(0, 2000, ImageMapStatus.Finished), new(2000, 3000, ImageMapStatus.Skipped),
                      new(5000, 10, ImageMapStatus.Bad), new(5010, 4990, ImageMapStatus.NotTried) }, map.Regions);

        var file = folder.File("disk.map");
        map.Save(file, "drive");
        Assert.Equal(map.Regions, ImageMap.Load(file)!.Regions);

        // A mapfile whose stretches leave a gap is not a map of one drive.
        File.WriteAllText(file, "0x0 ?\n0x0 0x10 +\n0x20 0x10 -\n");
        Assert.Null(ImageMap.Load(file));
    }

    /// <summary>Stops the run after a number of reads, as the operator's Stop does.</summary>
    private sealed class StoppingReader(ISectorReader inner, CancellationTokenSource stop, int afterReads) : ISectorReader
    {
        private int _reads;
        public int SectorSize => inner.SectorSize;
        public long Length => inner.Length;
        public string DevicePath => inner.DevicePath;
        public byte[] Read(long offset, int count)
        {
            if (++_reads >= afterReads) stop.Cancel();
            return inner.Read(offset, count);
        }
    }
}
