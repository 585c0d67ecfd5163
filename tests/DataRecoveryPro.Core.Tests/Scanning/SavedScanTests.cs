/*
 * Runs a deep scan of a test disk image while each checkpoint goes into a store, then lists and
 * opens the saved scan. It checks that the scan is verified and that its files match the live
 * result, including the picture found by content. It then resumes from that checkpoint twice: on a
 * same-size image with other contents, and on an image half as long. Each attempt is expected to
 * be refused with its own reason.
 */
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>A scan saved as it runs, opened again the way "Open a saved scan" opens one, and resumed.</summary>
public sealed class SavedScanTests
{
    [Fact]
    public void A_saved_scan_opens_with_its_files_and_is_refused_on_another_drive_with_the_reason()
    {
        using var disk = new RecoverDisk();
        var store = new ScanCheckpointStore(disk.Subfolder("scans"));
        ScanResult result;
        var reader = disk.Open(out var owned);
        using (owned)
        {
            // Each checkpoint the engine hands to OnCheckpoint is saved straight into the store,
            // so a saved scan exists by the time Scan returns.
            var options = new ScanOptions
            {
                TargetKey = "image:" + disk.Path, TargetTitle = "card.img",
                OnCheckpoint = checkpoint => store.Save(checkpoint),
            };
            result = new ScanEngine().Scan(reader, ScanMode.Deep, new ScanTests.Reports<ScanProgress>(), CancellationToken.None, options);
        }
        Assert.NotNull(result.CheckpointId);

        var summary = Assert.Single(store.Summaries());
        Assert.Equal("card.img", summary.TargetTitle);
        var opened = store.Open(summary.Path);
        Assert.Equal(SavedScanCondition.Verified, opened.Condition);
        var saved = ScanReport.ResultOf(opened.Checkpoint!);
        // Order sorts the (name, offset, size) tuples on both sides, so the comparison ignores the
        // order in which each result lists its files.
        Assert.Equal(result.Files.Select(f => (f.Name, f.DataOffset, f.SizeInBytes)).Order(),
            saved.Files.Select(f => (f.Name, f.DataOffset, f.SizeInBytes)).Order());
        Assert.Contains(saved.Files, f => f.Extension == "png" && f.DataOffset == RecoverDisk.PictureOffset);

        // The same saved scan resumed on another card of the same size: its contents differ.
        using (var other = new RecoverDisk(fill: 7))
        {
            var otherReader = other.Open(out var otherOwned);
            using (otherOwned)
            {
                var refused = Assert.Throws<ResumeRefusedException>(() => new ScanEngine().Scan(otherReader, ScanMode.Deep, null,
                    CancellationToken.None, new ScanOptions { ResumeFrom = opened.Checkpoint }));
                Assert.Equal(ResumeRefusal.ImageChanged, refused.Reason);
                Assert.Contains("not the one the saved scan was taken from", refused.Message);
            }

            // And on a drive of another size.
            var shorter = Path.Combine(other.Folder, "short.img");
            // The range copies the first half of the image's bytes, so this file's length differs
            // from the saved one and the refusal is for size, not contents.
            File.WriteAllBytes(shorter, disk.Image[..(disk.Image.Length / 2)]);
            using var half = DataRecoveryPro.Core.Devices.ImageFileReader.Open(shorter)!;
            var bySize = Assert.Throws<ResumeRefusedException>(() => new ScanEngine().Scan(half, ScanMode.Deep, null,
                CancellationToken.None, new ScanOptions { ResumeFrom = opened.Checkpoint }));
            Assert.Equal(ResumeRefusal.DifferentSize, bySize.Reason);
            // SavedLength is expected to carry the length recorded in the checkpoint, here the
            // full original image length.
            Assert.Equal(disk.Image.Length, bySize.SavedLength);
        }
    }
}
