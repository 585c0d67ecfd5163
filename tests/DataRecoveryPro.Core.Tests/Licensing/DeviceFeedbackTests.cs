using System.Text;
using System.Text.Json.Nodes;
using DataRecoveryPro.Core.DeviceFeedback;
using DataRecoveryPro.Stubs.LicenseServer;

namespace DataRecoveryPro.Core.Tests.Licensing;

/// <summary>
/// The Device Feedback screen's job: collect a drive's layout, blank the identifiers in the
/// copied sectors, pack the report and send it to the feedback receiver's stand-in on this machine.
/// </summary>
public sealed class DeviceFeedbackTests : IDisposable
{
    private const int Mib = 1024 * 1024;
    private readonly ScratchFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A 4 MiB drive: an MBR with a disk signature and one FAT32 partition at 1 MiB whose boot
    /// sector carries a volume serial number and a label.
    /// </summary>
    private static byte[] Drive()
    {
        var disk = new byte[4 * Mib];
        BitConverter.GetBytes(0xDEADBEEFu).CopyTo(disk, 440);
        var entry = disk.AsSpan(446, 16);
        entry[4] = 0x0C;                                        // FAT32 (LBA)
        BitConverter.GetBytes(2048u).CopyTo(entry[8..]);        // starts at 1 MiB
        BitConverter.GetBytes(4096u).CopyTo(entry[12..]);       // 2 MiB long
        disk[510] = 0x55; disk[511] = 0xAA;

        var boot = disk.AsSpan(Mib, 512);
        boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(boot[3..]);
        BitConverter.GetBytes((ushort)512).CopyTo(boot[11..]);
        boot[13] = 8;                                           // 4 KiB clusters
        BitConverter.GetBytes((ushort)32).CopyTo(boot[14..]);   // reserved sectors
        boot[16] = 2;                                           // FATs
        BitConverter.GetBytes(4096u).CopyTo(boot[32..]);        // total sectors
        BitConverter.GetBytes(8u).CopyTo(boot[36..]);           // sectors per FAT
        BitConverter.GetBytes(2u).CopyTo(boot[44..]);           // root cluster
        boot[66] = 0x29;
        BitConverter.GetBytes(0x1234ABCDu).CopyTo(boot[67..]);  // volume serial number
        Encoding.ASCII.GetBytes("HOLIDAY2024").CopyTo(boot[71..]);
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot[82..]);
        boot[510] = 0x55; boot[511] = 0xAA;
        return disk;
    }

    [Fact]
    public async Task A_drives_diagnostics_are_collected_redacted_packed_and_sent()
    {
        var disk = Drive();
        var sources = new[] { new FeedbackSource(new BytesDrive(disk), 0, "USB stick") };
        var steps = new List<CollectionProgress>();

        var found = new DiagnosticCollector(new CollectionLimits { MaxSampleBytes = 256 * 1024 })
            .Collect(sources, DeviceCategory.Windows, new SynchronousProgress<CollectionProgress>(steps.Add));

        Assert.Equal(100, steps[^1].Percent);
        var drive = Assert.Single(found.Disks);
        Assert.Equal("MBR", drive.PartitionStyle);
        Assert.Equal(4L * Mib, drive.CapacityBytes);
        Assert.Contains(found.Partitions, p => p.Start == Mib && p.Length == 2 * Mib);
        Assert.Equal(4096, found.ClusterSize);
        Assert.Contains(found.Markers, m => m.Name == "MBR boot signature" && m.Offset == 510);
        Assert.Contains(found.Markers, m => m.Name == "FAT32 boot sector" && m.Offset == Mib + 82);

        // The copies carry no identifiers; the drive itself is untouched.
        var first = Assert.Single(found.Samples, s => s.Offset == 0);
        Assert.Equal(new byte[4], first.Data[440..444]);
        var bootSample = Assert.Single(found.Samples, s => s.Offset == Mib);
        Assert.Equal(new byte[4 + 11], bootSample.Data[67..82]);
        Assert.Equal(0xDEADBEEFu, BitConverter.ToUInt32(disk, 440));
        Assert.Contains(SampleRedactor.Note, found.Notes);

        var form = new FeedbackForm { Category = DeviceCategory.Windows, ScanMode = FeedbackScanMode.Deep, Notes = "  Files missing after a power cut  " };
        var package = FeedbackPackage.Build(form, found, "1.2.3", "Test OS");
        var json = JsonNode.Parse(package.Bytes)!;
        Assert.Equal(FeedbackPackage.Format, json["format"]!.ToString());
        Assert.Equal("windows", json["device"]!["category"]!.ToString());
        Assert.Equal("deep", json["device"]!["scanMode"]!.ToString());
        Assert.Equal("Files missing after a power cut", json["device"]!["notes"]!.ToString());
        Assert.Null(json["raid"]);
        var packedFirst = json["samples"]!.AsArray().First(s => s!["offset"]!.GetValue<long>() == 0)!;
        Assert.Equal(first.Data, Convert.FromBase64String(packedFirst["data"]!.ToString()));
        Assert.Contains("bytes: ", package.PreviewJson);

        using var server = new DeviceFeedbackServerStandIn();
        FeedbackClient.OutboxFolder = _folder.Combine("outbox");

        // Without a licence key nothing is sent.
        var unlicensed = new FeedbackClient(server.BaseUrl, licenceKey: "", machineId: "MACHINE-1");
        var refused = await Assert.ThrowsAsync<FeedbackException>(() => unlicensed.SubmitAsync(package));
        Assert.False(refused.CanRetry);
        Assert.Empty(server.Requests);

        // A key that the receiver cannot verify is refused there; the refusal is shown and the
        // package waits in the outbox.
        var client = new FeedbackClient(server.BaseUrl, licenceKey: "NOT-A-LICENCE", machineId: "MACHINE-1");
        var denied = await Assert.ThrowsAsync<FeedbackException>(() => client.SubmitAsync(package));
        Assert.Contains("NOT-A-LICENCE is not active", denied.Message);
        var start = Assert.Single(server.Requests).Json!;
        Assert.Equal(package.Sha256, start["sha256"]!.ToString());
        Assert.Equal(package.Bytes.Length, start["totalSize"]!.GetValue<int>());
        Assert.Single(FeedbackClient.PendingInOutbox());
    }

    [Fact]
    public void Redaction_blanks_identifiers_by_structure_and_counts_only_real_ones()
    {
        // A GPT drive's first 2 KiB: protective MBR, header and one partition entry.
        var gpt = new byte[2048];
        gpt[440] = 1; gpt[441] = 2;
        gpt[510] = 0x55; gpt[511] = 0xAA;
        "EFI PART"u8.CopyTo(gpt.AsSpan(512));
        gpt.AsSpan(568, 16).Fill(0x11);                 // disk GUID
        gpt.AsSpan(1024, 16).Fill(0x22);                // partition type (not identifying)
        gpt.AsSpan(1040, 16).Fill(0x33);                // unique partition GUID
        Encoding.Unicode.GetBytes("Photos").CopyTo(gpt, 1080);

        Assert.Equal(4, SampleRedactor.Redact(gpt, 0));
        Assert.True(gpt.AsSpan(440, 4).IndexOfAnyExcept((byte)0) < 0);
        Assert.True(gpt.AsSpan(568, 16).IndexOfAnyExcept((byte)0) < 0);
        Assert.True(gpt.AsSpan(1040, 16).IndexOfAnyExcept((byte)0) < 0);
        Assert.True(gpt.AsSpan(1080, 72).IndexOfAnyExcept((byte)0) < 0);
        Assert.Equal(0x22, gpt[1024]);
        // Already blank: nothing more is counted.
        Assert.Equal(0, SampleRedactor.Redact(gpt, 0));

        // An NTFS boot sector also ends in 55 AA, but offset 440 there is boot code, not a disk
        // signature; only its serial number goes.
        var ntfs = new byte[512];
        "NTFS    "u8.CopyTo(ntfs.AsSpan(3));
        ntfs[440] = 0x77;
        ntfs.AsSpan(72, 8).Fill(0x44);
        ntfs[510] = 0x55; ntfs[511] = 0xAA;
        Assert.Equal(1, SampleRedactor.Redact(ntfs, 0));
        Assert.Equal(0x77, ntfs[440]);
        Assert.True(ntfs.AsSpan(72, 8).IndexOfAnyExcept((byte)0) < 0);

        // A sample from further in does not hold the structures, so nothing in it is touched.
        var later = new byte[512];
        later.AsSpan(56).Fill(0x55);
        Assert.Equal(0, SampleRedactor.Redact(later, 4096 + 1));
    }
}
