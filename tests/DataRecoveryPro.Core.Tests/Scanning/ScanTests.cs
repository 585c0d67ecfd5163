using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>Scanning a disk image the way the Recover page scans one: through the file system, then sector by sector.</summary>
public sealed class ScanTests
{
    /// <summary>Progress reported on the scan's own thread, so the test sees every report.</summary>
    internal sealed class Reports<T>(Action<T>? each = null) : IProgress<T>
    {
        public List<T> All { get; } = [];

        public void Report(T value)
        {
            lock (All) All.Add(value);
            each?.Invoke(value);
        }
    }

    internal static ScanOptions Options(RecoverDisk disk, int epoch = 0) => new() { TargetKey = "image:" + disk.Path, TargetTitle = "card.img", Epoch = epoch };

    [Fact]
    public void A_deep_scan_finds_the_deleted_file_and_the_picture_only_its_content_names()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        {
            var progress = new Reports<ScanProgress>();
            var result = new ScanEngine().Scan(reader, ScanMode.Deep, progress, CancellationToken.None, Options(disk, epoch: 4));

            Assert.False(result.Cancelled);
            // Every report says which run and mode made it, so the page can drop a late one from another.
            Assert.All(progress.All, p => Assert.Equal((4, ScanMode.Deep), (p.Epoch, p.Mode)));
            Assert.Equal(disk.Image.Length, result.BytesScanned);
            Assert.StartsWith("FAT", result.FileSystem);

            // The deleted note, named by its directory entry, whose first letter FAT no longer keeps.
            var notes = Assert.Single(result.Files, f => f.Method == DiscoveryMethod.FileSystemRecord
                && f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase));
            Assert.False(notes.Exists);
            Assert.Equal(disk.Notes.Length, notes.SizeInBytes);
            Assert.Equal(FileCondition.Recoverable, notes.Condition);

            // The picture no entry names, found by its content, its length read from its own chunks.
            var picture = Assert.Single(result.Files, f => f.Method == DiscoveryMethod.Signature && f.Extension == "png");
            Assert.Equal(RecoverDisk.PictureOffset, picture.DataOffset);
            Assert.Equal(disk.Picture.Length, picture.SizeInBytes);

            // A quick scan reads only the file system, so the picture is not among its finds.
            var quick = new ScanEngine().Scan(reader, ScanMode.Quick, null, CancellationToken.None, Options(disk));
            Assert.Contains(quick.Files, f => f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase));
            Assert.DoesNotContain(quick.Files, f => f.Method == DiscoveryMethod.Signature);

            Assert.NotEmpty(progress.All);
        }
    }

    [Fact]
    public void A_paused_scan_waits_and_a_cancelled_one_ends_stopped_with_what_it_had_found()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        using (var gate = new ScanPauseGate())
        using (var stop = new CancellationTokenSource())
        {
            gate.Pause();
            var options = new ScanOptions { TargetKey = "image:" + disk.Path, TargetTitle = "card.img", Pause = gate };
            // Stopped as the sweep by content begins, once the file system has been read.
            var progress = new Reports<ScanProgress>(p =>
            {
                if (p.Stage?.Contains("Deep Scan", StringComparison.Ordinal) == true)
                    stop.Cancel();
            });
            var scan = Task.Run(() => new ScanEngine().Scan(reader, ScanMode.Deep, progress, stop.Token, options));

            Assert.False(scan.Wait(TimeSpan.FromMilliseconds(500)), "The scan ran on while paused.");
            gate.Resume();
            Assert.True(scan.Wait(TimeSpan.FromSeconds(60)));

            var result = scan.Result;
            Assert.True(result.Cancelled);
            Assert.Contains(result.Files, f => f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase));
        }
    }

    [Fact]
    public async Task An_in_place_deep_scan_whose_drive_is_disconnected_ends_stopped()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        {
            var gone = false;
            var drive = new GoneDrive(reader, () => Volatile.Read(ref gone));
            var options = new ScanOptions { TargetKey = "image:" + disk.Path, TargetTitle = "card.img", RepairInPlace = true };
            // The drive goes as the sweep by content begins, while the found files wait for it.
            var progress = new Reports<ScanProgress>(p =>
            {
                if (p.Stage?.Contains("Deep Scan", StringComparison.Ordinal) == true)
                    Volatile.Write(ref gone, true);
            });
            var scan = Task.Run(() => new ScanEngine().Scan(drive, ScanMode.Deep, progress, CancellationToken.None, options));

            Assert.True(await Task.WhenAny(scan, Task.Delay(TimeSpan.FromSeconds(60))) == scan, "The scan never ended.");
            var result = await scan;
            Assert.True(result.Cancelled);
            Assert.Contains(result.Files, f => f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A drive that is disconnected once <paramref name="gone"/> says so.</summary>
    private sealed class GoneDrive(ISectorReader drive, Func<bool> gone) : ISectorReader
    {
        public int SectorSize => drive.SectorSize;
        public long Length => drive.Length;
        public string DevicePath => drive.DevicePath;

        public byte[] Read(long offset, int count) => gone()
            ? throw new DriveDisconnectedException(DevicePath, "The drive was disconnected.")
            : drive.Read(offset, count);
    }
}
