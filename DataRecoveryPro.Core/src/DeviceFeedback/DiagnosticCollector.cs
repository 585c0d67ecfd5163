using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Organizing.Cctv;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>
/// Reads a device the same way the failing operations did — look-only opens — and copies the
/// documented offsets that describe its layout. Nothing here writes to a source.
/// </summary>
public sealed class DiagnosticCollector
{
    /// <summary>Signatures worth listing in a report when they are present anywhere observable.</summary>
    internal static readonly KnownSignature[] Known = new KnownSignature[]
    {
        new("MBR boot signature", 510, new byte[] { 0x55, 0xAA }),
        new("NTFS boot sector", 3, System.Text.Encoding.ASCII.GetBytes("NTFS    ")),
        new("exFAT boot sector", 3, System.Text.Encoding.ASCII.GetBytes("EXFAT   ")),
        new("ReFS boot sector", 3, System.Text.Encoding.ASCII.GetBytes("ReFS")),
        new("BitLocker volume", 3, System.Text.Encoding.ASCII.GetBytes("-FVE-FS-")),
        new("FAT32 boot sector", 82, System.Text.Encoding.ASCII.GetBytes("FAT32   ")),
        new("FAT16 boot sector", 54, System.Text.Encoding.ASCII.GetBytes("FAT16   ")),
        new("FAT12 boot sector", 54, System.Text.Encoding.ASCII.GetBytes("FAT12   ")),
        new("ext2/3/4 superblock", 1080, new byte[] { 0x53, 0xEF }),
        new("XFS superblock", 0, System.Text.Encoding.ASCII.GetBytes("XFSB")),
        new("Btrfs superblock", 65600, System.Text.Encoding.ASCII.GetBytes("_BHRfS_M")),
        new("APFS container superblock", 32, System.Text.Encoding.ASCII.GetBytes("NXSB")),
        new("HFS+ volume header", 1024, System.Text.Encoding.ASCII.GetBytes("H+")),
        new("HFSX volume header", 1024, System.Text.Encoding.ASCII.GetBytes("HX")),
        new("F2FS superblock", 1024, new byte[] { 0x10, 0x20, 0xF5, 0xF2 }),
        new("Linux md RAID 1.1 superblock", 0, new byte[] { 0xFC, 0x4E, 0x2B, 0xA9 }),
        new("Linux md RAID 1.2 superblock", 4096, new byte[] { 0xFC, 0x4E, 0x2B, 0xA9 }),
        new("LVM2 physical volume label", 512, System.Text.Encoding.ASCII.GetBytes("LABELONE")),
        new("LUKS header", 0, new byte[] { 0x4C, 0x55, 0x4B, 0x53, 0xBA, 0xBE }),
        new("SNIA DDF RAID anchor", 0, new byte[] { 0xDE, 0x11, 0xDE, 0x11 }),
        new("Dahua DHFS", 0, System.Text.Encoding.ASCII.GetBytes("DHFS")),
    };

    private readonly CollectionLimits _limits;

    /// <param name="limits">Caps on how much one investigation may copy; defaults when null.</param>
    public DiagnosticCollector(CollectionLimits? limits = null)
    {
        _limits = limits ?? CollectionLimits.Default;
    }

    /// <summary>
    /// Reads the offsets that describe each disk's layout and returns an exportable result.
    /// Only ordinary sector reads are used — a failing disk is asked to do the least work,
    /// and reading more of it stops once <see cref="CollectionLimits.MaxReadErrorsPerDisk"/>
    /// reads have failed.
    /// </summary>
    /// <param name="sources">Open look-only devices, one per drive of the failing set.</param>
    /// <param name="category">The investigation category. Not every disk is CCTV; the
    /// recorder detection is opt-in through it.</param>
    /// <param name="progress">Receives the step being read.</param>
    public CollectedDiagnostics Collect(IReadOnlyList<FeedbackSource> sources, DeviceCategory category, IProgress<CollectionProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sources);

        CollectedDiagnostics result = new CollectedDiagnostics();

        /*
         * The steps are counted up front — each disk's reading plus the RAID and recorder steps
         * — so the progress the caller draws is a fraction of the whole investigation
         * instead of jumping as each disk completes.
         */
        int steps = sources.Count + 2;
        int step = 0;
        var fileSystems = new List<(string fileSystem, bool readable)>();
        var strained = new HashSet<int>();
        foreach (FeedbackSource source in sources)
        {
            cancellation.ThrowIfCancellationRequested();
            Report(progress, "Reading the layout of drive " + (source.Index + 1), step, steps);
            bool stoppedBefore = result.StoppedOnReadErrors;
            result.StoppedOnReadErrors = false;
            CollectDisk(source, category, result, fileSystems, cancellation);
            if (result.StoppedOnReadErrors)
            {
                strained.Add(source.Index);
            }

            result.StoppedOnReadErrors |= stoppedBefore;
            ++step;
        }

        /* Array metadata is looked for whenever several drives were given or the category
         * names an array. */
        if (sources.Count > 1 || category is DeviceCategory.Raid or DeviceCategory.Nas)
        {
            cancellation.ThrowIfCancellationRequested();
            Report(progress, "Looking for RAID and volume-set metadata", step, steps);
            CollectRaid(sources, result, cancellation);
        }

        // The step count moves on even when the RAID search is skipped, so the recorder progress
        // stays at the same fraction either way.
        ++step;
        if (category == DeviceCategory.CctvDvr && _limits.AnalyseRecorder)
        {
            foreach (FeedbackSource source in sources)
            {
                cancellation.ThrowIfCancellationRequested();
                if (strained.Contains(source.Index))
                {
                    continue;
                }

                Report(progress, "Looking for recorder structures on drive " + (source.Index + 1), step, steps);
                CollectRecorder(source, result, cancellation);
            }
        }

        /*
         * Matched definitions are listed so a report shows which bundled definition
         * identified the disk.
         */
        ++step;
        try
        {
            foreach (FeedbackSource source in sources)
            {
                foreach (string id in CompatDefinitionStore.Shared.Match(source.Reader))
                {
                    if (!result.KnownByDefinitions.Contains(id))
                    {
                        result.KnownByDefinitions.Add(id);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Notes.Add("The compatibility definitions could not be checked.");
        }

        /* The recognised file system seen most often across the drives is the one reported. */
        var recognised = fileSystems.Where(f => f.fileSystem != VolumeIdentity.Unrecognised.FileSystem).ToList();
        result.DetectedFileSystem = recognised.Count > 0
            ? recognised.GroupBy(f => f.fileSystem).OrderByDescending(g => g.Count()).First().Key
            : VolumeIdentity.Unrecognised.FileSystem;

        // No identities at all, which can only happen with no sources, gives an unresolved level.
        // Found RAID metadata lifts a set with no readable volume to a partial match.
        result.Support = fileSystems.Count == 0
            ? SupportLevel.Unknown
            : fileSystems.All(f => f.readable)
                ? SupportLevel.Supported
                : fileSystems.Any(f => f.readable) || result.RaidDetected != null
                    ? SupportLevel.PartiallySupported
                    : SupportLevel.NotSupported;
        progress?.Report(new CollectionProgress("Done", 100));
        return result;
    }

    private void CollectDisk(FeedbackSource source, DeviceCategory category, CollectedDiagnostics result, List<(string fileSystem, bool readable)> fileSystems, CancellationToken cancellation)
    {
        ISectorReader reader = source.Reader;
        int sector = reader.SectorSize > 0 ? reader.SectorSize : 512;
        int errors = 0;

        /* The first 8 KiB: MBR and GPT header. */
        Read(0, 8192, "Disk start: MBR and GPT header");

        PartitionTable.Result layout;
        try { layout = PartitionTable.Read(reader); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            layout = new PartitionTable.Result(PartitionScheme.None, Array.Empty<PartitionEntry>(), ex.Message);
            result.Errors.Add("Drive " + (source.Index + 1) + ": the partition table could not be read: " + ex.Message);
        }
        if (layout.Note is { Length: > 0 })
        {
            result.Notes.Add("Drive " + (source.Index + 1) + ": " + layout.Note);
        }

        if (layout.Scheme == PartitionScheme.Gpt)
        {
            Read(2 * sector, 16384, "GPT partition entries");
        }

        /* The end of the disk: backup GPT and RAID trailer metadata. Aligned down so a
         * non-512 tail still reads whole. The mdadm 0.90 superblock sits 64 KiB below the
         * last 64 KiB boundary, so it is read there too (skipped if it coincides with the
         * end-of-disk read). */
        long endReadStart = Math.Max(0, reader.Length - 8192);
        // Rounding down to whole sectors keeps the read aligned. With 4096-byte sectors and a
        // length of 1,000,000, the start 991808 becomes 991232.
        endReadStart = endReadStart / sector * sector;
        // On a disk of 16 KiB or less this read would overlap the first 8 KiB already copied, so
        // it is skipped.
        if (endReadStart > 8192)
        {
            Read(endReadStart, 8192, "Disk end: backup GPT, RAID metadata", regionStart: endReadStart);
        }

        // This rounds the length minus 64 KiB down to a 64 KiB boundary. A 1,000,000-byte disk
        // gives 65536 × 14 = 917504. On a disk smaller than 64 KiB the result is zero or negative,
        // and the > 8192 check below skips it.
        long md0Superblock = 65536L * ((reader.Length - 65536) / 65536);
        if (md0Superblock > 8192 && md0Superblock != endReadStart)
        {
            Read(md0Superblock, 4096, "Disk end -64 KiB: md RAID 0.90 area", regionStart: md0Superblock);
        }

        result.Disks.Add(new FeedbackDisk(source.Index, reader.Length, sector, layout.Scheme.ToString().ToUpperInvariant()));

        // Entries with no length or a start outside the disk are dropped before the partition cap,
        // so they do not take up slots.
        IEnumerable<PartitionEntry> runnable = layout.Partitions.Where(p => p.LengthBytes > 0 && p.StartOffset >= 0 && p.StartOffset < reader.Length);
        List<PartitionEntry> partitions = runnable.Take(_limits.MaxPartitionsPerDisk).ToList();

        foreach (PartitionEntry partition in partitions)
        {
            Read(partition.StartOffset, 8192, "Partition " + (partition.Index + 1) + " start: boot sector or superblock", regionStart: partition.StartOffset);
            Read(partition.StartOffset + 64 * 1024, 4096, "Partition " + (partition.Index + 1) + " +64 KiB", regionStart: partition.StartOffset);

            /* Identifies the volume by its own signature. */
            var id = Identify(new SliceReader(reader, partition.StartOffset, partition.LengthBytes), result, source.Index);
            if (!id.Readable)
            {
                /* A volume the signature did not match is also read 1 MiB in, so the report
                 * shows what could still exist there. */
                Read(partition.StartOffset + 1024 * 1024, 4096, "Partition " + (partition.Index + 1) + " +1 MiB", regionStart: partition.StartOffset);
            }

            fileSystems.Add((id.FileSystem, id.Readable));
            result.Partitions.Add(new FeedbackPartition(source.Index, partition.Index, partition.StartOffset, partition.LengthBytes, partition.TypeName, id.FileSystem, id.Readable, id.IsEncrypted));
        }

        /* No usable partition: the whole disk is identified, and when that fails fixed
         * offsets are probed so a filesystem's superblock elsewhere in the image still shows. */
        if (partitions.Count == 0)
        {
            // This read comes before Identify, so the sample at +64 KiB is copied even when
            // identification fails.
            Read(64 * 1024, 4096, "Disk +64 KiB");
            {
                var id = Identify(reader, result, source.Index);
                fileSystems.Add((id.FileSystem, id.Readable));
                result.Partitions.Add(new FeedbackPartition(source.Index, 0, 0, reader.Length, "Whole disk", id.FileSystem, id.Readable, id.IsEncrypted));
            }

            // The last entry is the whole-disk identity added just above, because no partition
            // added any entries for this disk.
            if (!fileSystems[fileSystems.Count - 1].readable)
            {
                foreach (long probe in new long[] { 1L, 2, 4, 8, 16, 32, 64, 128, 256 })
                {
                    Read(probe * 1024 * 1024, 4096, "Unknown layout probe at " + probe + " MiB", regionStart: probe * 1024 * 1024);
                }
            }
        }

        /* The cluster/block size comes from the boot sector or superblock the reads above
         * already captured — no second read of the same bytes. */
        if (result.ClusterSize == 0)
        {
            List<FeedbackSample> diskSamples = result.Samples.Where(s => s.DiskIndex == source.Index).ToList();
            // When there are no partitions, the whole disk is treated as the volume, so the sample
            // at offset 0 is the boot sector.
            long firstPartitionStart = partitions.FirstOrDefault()?.StartOffset ?? 0;
            result.ClusterSize = ClusterSizeOf(diskSamples, firstPartitionStart);
        }

        /*
         * Copies one region of the disk, bounded by the investigation's limits, a documented
         * signature scan over it and redaction of its identifiers. A region that cannot be
         * read is noted and counted because unreadable sectors are a diagnostic result; after
         * too many of them the investigation stops asking the device to do more work.
         */
        byte[]? Read(long offset, int length, string label, long regionStart = 0)
        {
            // Once the error cap is reached, every later read on this disk returns null without
            // touching the device. This includes partition reads and probes, and Identify still
            // runs.
            if (errors >= _limits.MaxReadErrorsPerDisk)
            {
                return null;
            }

            cancellation.ThrowIfCancellationRequested();
            if (offset < 0 || offset >= reader.Length)
            {
                return null;
            }

            // Each read is capped by the per-sample limit and by the bytes left on the disk. The
            // cast is safe because the result is never more than the int length passed in.
            length = (int)Math.Min(Math.Min(length, _limits.MaxSampleSize), reader.Length - offset);
            int byteRemaining = _limits.MaxSampleBytes - result.SampleBytes;
            if (byteRemaining < sector)
            {
                return null;
            }

            // The shared byte budget is handed out in whole sectors. With 3000 bytes left and
            // 512-byte sectors, at most 2560 bytes are read.
            length = Math.Min(length, byteRemaining / sector * sector);
            if (length <= 0)
            {
                return null;
            }

            byte[] data;
            string? failure = null;
            try
            {
                data = reader.Read(offset, length);
                // Some readers return an empty array for bad sectors instead of throwing, so an
                // empty result counts as a read error too.
                if (data.Length == 0)
                {
                    failure = "nothing came back (unreadable sectors)";
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                data = Array.Empty<byte>();
                failure = ex.Message;
            }

            if (failure is not null)
            {
                ++errors;
                result.Errors.Add("Drive " + (source.Index + 1) + ": could not read " + length + " bytes at " + offset + ": " + failure);
                if (errors >= _limits.MaxReadErrorsPerDisk)
                {
                    result.StoppedOnReadErrors = true;
                    result.Errors.Add("Drive " + (source.Index + 1) + ": stopped after " + errors + " read errors so a failing drive is not strained. Image it before more work.");
                }

                return null;
            }

            // Signature offsets and redaction both work relative to the region. A partition read
            // has to pass its partition start as regionStart, or the boot-sector signatures would
            // be searched for at absolute disk offsets.
            long relative = offset - regionStart;
            ScanMarkers(data, relative, regionStart, source.Index, result);

            /* Identifiers redacted before the bytes leave this function, so everything
             * downstream sees only the blanked copy; the note is added once, when the first
             * identifier was actually blanked. */
            if (SampleRedactor.Redact(data, offset - regionStart) > 0 && !result.Notes.Contains("Identifiers inside the samples (disk signatures, volume serial numbers and UUIDs, labels and mount paths) were blanked before sending."))
            {
                result.Notes.Add("Identifiers inside the samples (disk signatures, volume serial numbers and UUIDs, labels and mount paths) were blanked before sending.");
            }

            result.Samples.Add(new FeedbackSample(source.Index, offset, label, data));
            return data;
        }
    }

    private static DataRecoveryPro.Core.FileSystems.VolumeIdentity Identify(ISectorReader reader, CollectedDiagnostics result, int disk)
    {
        try
        {
            return DataRecoveryPro.Core.FileSystems.VolumeProbe.Identify(reader);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Errors.Add("Drive " + (disk + 1) + ": identifying a volume failed: " + ex.Message);
            return DataRecoveryPro.Core.FileSystems.VolumeIdentity.Unrecognised;
        }
    }

    private void CollectRaid(IReadOnlyList<FeedbackSource> sources, CollectedDiagnostics result, CancellationToken cancellation)
    {
        try
        {
            var recognised = DataRecoveryPro.Core.Devices.Volumes.VirtualVolumeDiscovery.Discover(sources.Select(s => new DataRecoveryPro.Core.Devices.Volumes.VolumeSource(s.Reader, "disk" + s.Index)).ToList(), cancellation);
            var volumes = recognised.Volumes.Select(v => new Dictionary<string, object?>
            {
                ["technology"] = v.Technology.ToString(),
                ["layout"] = v.Layout.ToString(),
                ["title"] = v.Title,
                ["detail"] = v.Detail,
                ["sizeBytes"] = v.SizeInBytes,
                ["membersFound"] = v.MembersFound,
                ["membersNeeded"] = v.MembersNeeded,
                ["degraded"] = v.IsDegraded,
                ["members"] = v.Members.Select(m => new Dictionary<string, object?>
                {
                    ["disk"] = m.SourceName,
                    ["offset"] = m.Offset,
                    ["length"] = m.Length,
                    ["role"] = m.Role,
                    ["description"] = m.Description,
                }).ToList(),
            }).ToList();
            if (volumes.Count > 0)
            {
                result.RaidDetected = new Dictionary<string, object?>
                {
                    ["volumes"] = volumes,
                    ["notes"] = recognised.Notes.Take(20).ToList(),
                };
                result.Notes.Add("RAID or volume-set metadata found: "
                    + string.Join(", ", recognised.Volumes.Select(v => v.Title)) + ".");
            }
            else
            {
                result.Notes.Add("No RAID or volume-set metadata was found on these drives; the layout may be a controller's own or need manual settings.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Errors.Add("RAID metadata could not be read: " + ex.Message);
        }
    }

    private void CollectRecorder(FeedbackSource source, CollectedDiagnostics result, CancellationToken cancellation)
    {
        ISectorReader reader = source.Reader;
        try
        {
            CctvDiskAnalysis analysis = CctvDiskAnalyzer.Analyze(reader, null, cancellation);
            // The recorder result is shared across drives. The first drive creates it and each
            // later drive adds its own hits and a "disk<N>Samples" entry.
            Dictionary<string, object?> cctv = result.CctvDetected ??= new Dictionary<string, object?>
            {
                ["recorderSignatures"] = new List<Dictionary<string, object?>>(),
                ["streams"] = new List<Dictionary<string, object?>>(),
            };

            var signatures = (List<Dictionary<string, object?>>)cctv["recorderSignatures"]!;
            // At most 32 signatures are kept per drive. Each marker's hex holds no more than the
            // first 32 characters of the text.
            foreach (var hit in analysis.RecorderSignatures.Take(32))
            {
                signatures.Add(new Dictionary<string, object?> { ["disk"] = source.Index, ["text"] = hit.Text, ["recorder"] = hit.Recorder.ToString(), ["offset"] = hit.Offset });
                result.Markers.Add(new FeedbackMarker(source.Index, hit.Offset, Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(hit.Text.Length > 32 ? hit.Text.Substring(0, 32) : hit.Text)), "Recorder signature (" + hit.Recorder + ")"));
            }

            var streams = (List<Dictionary<string, object?>>)cctv["streams"]!;
            foreach (CctvStreamCount stream in analysis.Streams)
            {
                streams.Add(new Dictionary<string, object?> { ["disk"] = source.Index, ["format"] = stream.Format, ["samples"] = stream.Samples });
            }

            cctv["disk" + source.Index + "Samples"] = new Dictionary<string, object?>
            {
                ["taken"] = analysis.SamplesTaken,
                ["unreadable"] = analysis.SamplesUnreadable,
            };

            /* Example reads from the places the recorder keeps its structure — the same
             * offsets the analysis sampled — counted against the same byte budget. */
            foreach (var structure in analysis.StructureSamples)
            {
                int remaining = _limits.MaxSampleBytes - result.SampleBytes;
                // Recorder samples are not rounded to sectors. The last one can take any remaining
                // budget of 512 bytes or more, and this only works if SampleBytes counts what is
                // added here.
                if (remaining < 512)
                {
                    break;
                }

                // An offset that the layout reads already copied for this drive is not copied a
                // second time.
                if (result.Samples.Any(s => s.DiskIndex == source.Index && s.Offset == structure.Offset))
                {
                    continue;
                }

                byte[] taken = structure.Bytes.AsSpan(0, Math.Min(Math.Min(structure.Bytes.Length, _limits.MaxSampleSize), remaining)).ToArray();
                SampleRedactor.Redact(taken, structure.Offset);
                result.Samples.Add(new FeedbackSample(source.Index, structure.Offset, "Recorder: " + structure.What, taken));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Errors.Add("Drive " + (source.Index + 1) + ": the recorder analysis failed: " + ex.Message);
        }
    }

    private static void Report(IProgress<CollectionProgress>? progress, string what, int step, int steps)
    {
        // Progress is capped at 99 so that only the final "Done" report shows 100.
        var done = Math.Min(99, step * 100 / steps);
        progress?.Report(new CollectionProgress(what, done));
    }

    internal static void ScanMarkers(byte[] data, long relative, long regionStart, int disk, CollectedDiagnostics result)
    {
        bool named = false;
        foreach (KnownSignature sig in Known)
        {
            // A signature's offset is relative to the region start, while the data begins
            // `relative` bytes into that region. For a read at partition +64 KiB, relative is
            // 65536, so only signatures at offsets 65536 and above can fall inside it, such as
            // Btrfs at 65600.
            long offsetInData = sig.Offset - relative;
            if (offsetInData >= 0 && offsetInData + sig.Bytes.Length <= data.Length
                && data.AsSpan((int)offsetInData, sig.Bytes.Length).SequenceEqual(sig.Bytes))
            {
                named = true;
                long absolute = regionStart + sig.Offset;
                if (!result.Markers.Any(m => m.DiskIndex == disk && m.Offset == absolute && m.Name == sig.Name))
                {
                    result.Markers.Add(new FeedbackMarker(disk, absolute, Convert.ToHexString(sig.Bytes), sig.Name));
                }
            }
        }

        // Unrecognised headers are listed only for a read that begins at its region start, holds a
        // full sector and matched no known signature. Samples at later offsets never add to that
        // list.
        if (named || relative != 0 || data.Length < 512)
        {
            return;
        }

        /* A first sector that no known signature explains is listed with the printable
         * runs in it. Blank space is skipped. */
        if (data.AsSpan(0, 512).IndexOfAnyExcept((byte)0) < 0)
        {
            return;
        }

        string runs = string.Join(" | ", AsciiRuns(data.AsSpan(0, 512), min: 4).Take(3));
        long where = regionStart;
        if (!result.UnknownMarkers.Any(m => m.DiskIndex == disk && m.Offset == where))
        {
            result.UnknownMarkers.Add(new FeedbackMarker(disk, where, Convert.ToHexString(data, 0, Math.Min(16, data.Length)), "Unrecognised header", runs.Length > 180 ? runs.Substring(0, 180) : runs));
        }
    }

    internal static IEnumerable<string> AsciiRuns(ReadOnlySpan<byte> data, int min)
    {
        List<string> runs = new List<string>();
        int start = -1;
        // The loop runs one step past the end so that a printable run reaching the last byte is
        // still closed and kept.
        for (int i = 0; i <= data.Length; ++i)
        {
            bool printable = i < data.Length && data[i] >= 32 && data[i] < 127;
            if (printable && start < 0)
            {
                start = i;
            }
            else if (!printable && start >= 0)
            {
                // Runs shorter than min are dropped before trimming, so a kept run can end up
                // shorter than min once its spaces are cut.
                if (i - start >= min)
                {
                    runs.Add(System.Text.Encoding.ASCII.GetString(data.Slice(start, i - start)).Trim());
                }

                start = -1;
            }
        }

        return runs;
    }

    internal static int ClusterSizeOf(IReadOnlyList<FeedbackSample> samples, long partitionStart)
    {
        // Only a sample that begins exactly at the partition and holds at least 2048 bytes can be
        // used, because the ext check reads up to byte 1081. A shorter or capped sample leaves the
        // cluster size at 0.
        FeedbackSample? boot = samples.FirstOrDefault(s => s.Offset == partitionStart && s.Data.Length >= 2048);
        if (boot is null)
        {
            return 0;
        }

        byte[] d = boot.Data;
        // The FAT check at 54 also matches FAT12 and FAT16, which share the BPB layout at 11 and
        // 13 with NTFS and FAT32.
        if (d.AsSpan(3, 4).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("NTFS")) || d.AsSpan(82, 5).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("FAT32")) || d.AsSpan(54, 3).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("FAT")))
        {
            int bytesPerSector = BitConverter.ToUInt16(d, 11);
            int sectorsPerCluster = d[13];
            if (d.AsSpan(3, 4).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("NTFS")) && sectorsPerCluster > 128)
            {
                // NTFS stores a sectors-per-cluster byte above 128 as a negative power of two:
                // 0xF4 (244) gives 1 << 12, so with 512-byte sectors that is a 2 MiB cluster.
                sectorsPerCluster = 1 << (256 - sectorsPerCluster);
            }

            // A sector size outside 512 to 4096 or a zero cluster count means the boot sector is
            // not believable, so 0 is returned and no size is reported.
            return bytesPerSector >= 512 && bytesPerSector <= 4096 && sectorsPerCluster > 0 ? bytesPerSector * sectorsPerCluster : 0;
        }

        if (d.AsSpan(3, 5).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("EXFAT")))
        {
            // exFAT keeps bytes-per-sector and sectors-per-cluster as shifts at 108 and 109; 9 and
            // 3 give 512 × 8 = 4096. Shifts past 12 and 25 are treated as damage and give 0.
            return d[108] > 12 || d[109] > 25 ? 0 : (1 << d[108]) * (1 << d[109]);
        }

        if (d[1080] == 0x53 && d[1081] == 0xEF)
        {
            // The ext superblock starts at 1024, so 1048 is its log block size; 0 means 1024-byte
            // blocks and 2 means 4096. Values above 6 give 0.
            uint log = BitConverter.ToUInt32(d, 1048);
            return log <= 6 ? 1024 << (int)log : 0;
        }

        return 0;
    }

    internal sealed record KnownSignature(string Name, long Offset, byte[] Bytes);
}
