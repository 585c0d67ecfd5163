using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;

namespace DataRecoveryPro.Core.Tests.Devices;

/// <summary>
/// Member images whose metadata the test lays out byte by byte after each format's on-disk
/// description (published, or for Storage Spaces the fields its reader reads), opened as the RAID
/// And Volume Sets list opens them (<see cref="VirtualVolumeHost.Open"/>, or the scan targets built
/// on it): the set must be found and read back the original bytes.
/// </summary>
public sealed class VolumeSetTests
{
    private static VirtualVolume OneVolume(VirtualVolumeHost host, VolumeTechnology technology, string? name = null)
        => Assert.Single(host.Volumes, v => v.Technology == technology && (name is null || v.Name == name));

    // ------------------------------------------------------------------ LVM2

    /// <summary>
    /// Two physical volumes of one group, a whole disk and a partition: a striped volume across
    /// both, a volume spanning both in reverse order, and an LVM raid1 volume. Only the second PV
    /// holds metadata (the first was made with no metadata copies), and its text wraps round the
    /// end of the metadata ring.
    /// </summary>
    [Fact]
    public void Lvm2_group_over_two_pvs_assembles_its_striped_spanned_and_raid1_volumes()
    {
        using var temp = new TempFolder();
        const int extent = 8192, peStart = 65536, mdaStart = 4096, mdaSize = 61440;
        var striped = TempFolder.Pattern(4 * extent, 21);
        var spanned = TempFolder.Pattern(5 * extent, 22);
        var pv = new[] { new byte[peStart + 8 * extent], new byte[peStart + 8 * extent] };
        // striped: 4 KiB chunks alternate pv0, pv1 over extents 0-1 of each.
        for (int c = 0; c < striped.Length / 4096; c++)
            striped.AsSpan(c * 4096, 4096).CopyTo(pv[c % 2].AsSpan(peStart + c / 2 * 4096));
        // spanned: extents 0-2 on pv1 from its extent 2, extents 3-4 on pv0 from its extent 2.
        spanned.AsSpan(0, 3 * extent).CopyTo(pv[1].AsSpan(peStart + 2 * extent));
        spanned.AsSpan(3 * extent).CopyTo(pv[0].AsSpan(peStart + 2 * extent));
        // mirrored: LVM's own raid1, an image on each PV at extent 6, its metadata sub-volume at 5.
        var mirrored = TempFolder.Pattern(extent, 23);
        foreach (var p in pv)
        {
            mirrored.CopyTo(p, peStart + 6 * extent);
            TempFolder.Pattern(extent, 24).CopyTo(p, peStart + 5 * extent);
        }

        string[] uuids = ["Aaaaaa1111bbbb2222cccc3333dddd44", "Eeeeee5555ffff6666gggg7777hhhh88"];
        // A hidden sub-volume of one extent, as LVM lists a raid1 volume's images and metadata.
        static string SubVolume(string name, string pvName, int at) => $$"""

            {{name}} {
            id = "Subsub-1111-2222-3333-4444-5555-{{at}}{{name.Length:00000}}"
            status = ["READ", "WRITE"]
            flags = []
            segment_count = 1

            segment1 {
            start_extent = 0
            extent_count = 1
            type = "striped"
            stripe_count = 1

            stripes = [
            "{{pvName}}", {{at}}
            ]
            }
            }
            """;
        static string Dashed(string u) => $"{u[..6]}-{u[6..10]}-{u[10..14]}-{u[14..18]}-{u[18..22]}-{u[22..26]}-{u[26..]}";
        var text = Encoding.ASCII.GetBytes($$"""
            vg0 {
            id = "Vgvgvg-1111-2222-3333-4444-5555-666666"
            seqno = 3
            format = "lvm2"
            status = ["RESIZEABLE", "READ", "WRITE"]
            flags = []
            extent_size = 16
            max_lv = 0
            max_pv = 0
            metadata_copies = 0

            physical_volumes {

            pv0 {
            id = "{{Dashed(uuids[0])}}"
            device = "/dev/sdb"
            status = ["ALLOCATABLE"]
            flags = []
            dev_size = 256
            pe_start = 128
            pe_count = 8
            }

            pv1 {
            id = "{{Dashed(uuids[1])}}"
            device = "/dev/sdc"
            status = ["ALLOCATABLE"]
            flags = []
            dev_size = 256
            pe_start = 128
            pe_count = 8
            }
            }

            logical_volumes {

            striped {
            id = "Lvlvlv-1111-2222-3333-4444-5555-000001"
            status = ["READ", "WRITE", "VISIBLE"]
            flags = []
            segment_count = 1

            segment1 {
            start_extent = 0
            extent_count = 4
            type = "striped"
            stripe_count = 2
            stripe_size = 8

            stripes = [
            "pv0", 0,
            "pv1", 0
            ]
            }
            }

            spanned {
            id = "Lvlvlv-1111-2222-3333-4444-5555-000002"
            status = ["READ", "WRITE", "VISIBLE"]
            flags = []
            segment_count = 2

            segment1 {
            start_extent = 0
            extent_count = 3
            type = "striped"
            stripe_count = 1

            stripes = [
            "pv1", 2
            ]
            }
            segment2 {
            start_extent = 3
            extent_count = 2
            type = "striped"
            stripe_count = 1

            stripes = [
            "pv0", 2
            ]
            }
            }

            mirrored {
            id = "Lvlvlv-1111-2222-3333-4444-5555-000003"
            status = ["READ", "WRITE", "VISIBLE"]
            flags = []
            segment_count = 1

            segment1 {
            start_extent = 0
            extent_count = 1
            type = "raid1"
            device_count = 2
            region_size = 1024

            raids = [
            "mirrored_rmeta_0", "mirrored_rimage_0",
            "mirrored_rmeta_1", "mirrored_rimage_1"
            ]
            }
            }
            {{SubVolume("mirrored_rmeta_0", "pv0", 5)}}
            {{SubVolume("mirrored_rimage_0", "pv0", 6)}}
            {{SubVolume("mirrored_rmeta_1", "pv1", 5)}}
            {{SubVolume("mirrored_rimage_1", "pv1", 6)}}
            }
            }
            # Generated by LVM2
            contents = "Text Format Volume"
            version = 1
            description = ""
            creation_host = "test"
            creation_time = 1700000000

            """);

        // Only pv1 holds metadata, and its text wraps: 300 bytes at the ring's end, the rest
        // straight after the area's 512-byte header.
        LvmLabel(pv[0], uuids[0], peStart, 0, 0);
        LvmLabel(pv[1], uuids[1], peStart, mdaStart, mdaSize);
        LvmMetadata(pv[1], mdaStart, mdaSize, text, wrap: 300);

        // pv0 is a whole disk; pv1 fills the one partition of an MBR disk (type 0x8E) that starts
        // 64 KiB in.
        var disk1 = new byte[65536 + pv[1].Length];
        pv[1].CopyTo(disk1, 65536);
        disk1[446 + 4] = 0x8E;
        BinaryPrimitives.WriteUInt32LittleEndian(disk1.AsSpan(446 + 8), 128);
        BinaryPrimitives.WriteUInt32LittleEndian(disk1.AsSpan(446 + 12), (uint)(pv[1].Length / 512));
        disk1[510] = 0x55; disk1[511] = 0xAA;
        var paths = new[] { temp.Write("pv0.img", pv[0]), temp.Write("disk1.img", disk1) };
        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);

        var s = OneVolume(host, VolumeTechnology.LinuxLvm, "vg0/striped");
        var l = OneVolume(host, VolumeTechnology.LinuxLvm, "vg0/spanned");
        Assert.Equal(VolumeLayout.Striped, s.Layout);
        Assert.Equal(VolumeLayout.Linear, l.Layout);
        // A checksum the reader computes wrongly would be reported against the metadata.
        Assert.DoesNotContain(s.ConfidenceReasons, r => r.Contains("checksum"));
        Assert.Equal(2, s.MembersFound);
        Assert.Equal(striped.Length, s.SizeInBytes);
        Assert.Equal(striped, s.Reader!.Read(0, striped.Length));
        Assert.Equal(spanned.Length, l.SizeInBytes);
        Assert.Equal(spanned, l.Reader!.Read(0, spanned.Length));
        // The raid1 volume reads its images, never its metadata sub-volumes, which stay hidden.
        var m = OneVolume(host, VolumeTechnology.LinuxLvm, "vg0/mirrored");
        Assert.Equal(VolumeLayout.Mirrored, m.Layout);
        Assert.Equal(mirrored, m.Reader!.Read(0, mirrored.Length));
        Assert.DoesNotContain(host.Volumes, v => v.Name.Contains("_rimage_") || v.Name.Contains("_rmeta_"));

        // Auto Build RAID on the same images leaves the group to its own metadata and says to
        // open the images under RAID And Volume Sets, rather than guessing a layout.
        var readers = paths.Select(p => ImageFileReader.Open(p)!).ToList();
        try
        {
            var result = RaidAutoBuilder.Run(readers.Select((r, i) =>
                new RaidMemberInput(r, new RaidMemberSource($"pv{i}", ImagePath: paths[i], Length: r.Length))).ToList());
            Assert.True(result.Accepted && result.FromMetadata);
            Assert.Equal(RaidScanAdvice.OpenMembersIndividually, result.Advice);
            Assert.Null(result.Definition);
            Assert.Contains(result.MetadataVolumes, v => v.Name == "vg0/striped" && v.CanAssemble);
        }
        finally
        {
            foreach (var r in readers) r.Dispose();
        }
    }

    /// <summary>
    /// LVM on Linux md: a RAID-1 of two members (md 1.2 superblocks, data 8 KiB in) whose array
    /// is an LVM physical volume with one linear volume. The md array is put together first and
    /// searched again, so the volume is found on it. Listed and reopened as the scan targets do
    /// it: the volume's members are both images, though they share a file name, and an image
    /// path that does not exist is named in the notes.
    /// </summary>
    [Fact]
    public void Lvm2_volume_on_an_md_mirror_is_found_inside_the_assembled_array()
    {
        using var temp = new TempFolder();
        const int extent = 8192, peStart = 32768, mdaStart = 4096, mdaSize = 28672, dataAt = 8192;
        var root = TempFolder.Pattern(4 * extent, 25);
        var array = new byte[peStart + 4 * extent];
        root.CopyTo(array, peStart);
        const string uuid = "Mdpv000011112222333344445555aaaa";
        LvmLabel(array, uuid, peStart, mdaStart, mdaSize);
        LvmMetadata(array, mdaStart, mdaSize, Encoding.ASCII.GetBytes($$"""
            vg1 {
            id = "Vg1vg1-1111-2222-3333-4444-5555-666666"
            seqno = 1
            format = "lvm2"
            status = ["RESIZEABLE", "READ", "WRITE"]
            extent_size = 16

            physical_volumes {

            pv0 {
            id = "{{uuid[..6]}}-{{uuid[6..10]}}-{{uuid[10..14]}}-{{uuid[14..18]}}-{{uuid[18..22]}}-{{uuid[22..26]}}-{{uuid[26..]}}"
            device = "/dev/md0"
            dev_size = {{array.Length / 512}}
            pe_start = {{peStart / 512}}
            pe_count = 4
            }
            }

            logical_volumes {

            root {
            id = "Rootlv-1111-2222-3333-4444-5555-666666"
            status = ["READ", "WRITE", "VISIBLE"]
            segment_count = 1

            segment1 {
            start_extent = 0
            extent_count = 4
            type = "striped"
            stripe_count = 1
            stripes = [
            "pv0", 0
            ]
            }
            }
            }
            }
            contents = "Text Format Volume"
            version = 1

            """));

        var paths = new List<string>();
        for (int role = 0; role < 2; role++)
        {
            var member = new byte[dataAt + array.Length];
            array.CopyTo(member, dataAt);
            // An md version-1 superblock 4 KiB in: level 1, two devices, this one's role.
            var sb = member.AsSpan(4096, 4096);
            BinaryPrimitives.WriteUInt32LittleEndian(sb, 0xA92B4EFC);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[4..], 1);
            "MD-SET-UUID-0001"u8.CopyTo(sb[16..]);
            "host:0"u8.CopyTo(sb[32..]);
            BinaryPrimitives.WriteInt32LittleEndian(sb[72..], 1);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[80..], (ulong)array.Length / 512);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[92..], 2);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[128..], dataAt / 512);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[136..], (ulong)array.Length / 512);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[144..], 8);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[160..], (uint)role);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[200..], 5);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[220..], 2);
            BinaryPrimitives.WriteUInt16LittleEndian(sb[256..], 0);
            BinaryPrimitives.WriteUInt16LittleEndian(sb[258..], 1);
            // md's checksum: the 32-bit words of the first 256 + 2 × max_dev bytes, the field
            // itself as zero, summed in 64 bits and folded.
            ulong sum = 0;
            for (int i = 0; i < 256 + 2 * 2; i += 4) sum += BinaryPrimitives.ReadUInt32LittleEndian(sb[i..]);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[216..], (uint)((sum & 0xFFFFFFFF) + (sum >> 32)));
            // Both images have the same file name, in folders of their own.
            Directory.CreateDirectory(temp.File($"disk{role}"));
            paths.Add(temp.Write(Path.Combine($"disk{role}", "member.img"), member));
        }

        // As the RAID And Volume Sets list shows it, and as a scan of the volume opens it again;
        // an image that is not there is named in the notes and the rest still searched.
        var listing = ScanTargets.EnumerateVolumeSets(Array.Empty<PhysicalDisk>(), [.. paths, temp.File("gone.img")]);
        Assert.Contains(listing.Notes, n => n.StartsWith("gone.img could not be opened"));
        var md = Assert.Single(listing.Targets, t => t.VolumeSet!.Technology == VolumeTechnology.LinuxMdRaid);
        var lv = Assert.Single(listing.Targets, t => t.VolumeSet!.Name == "vg1/root");
        Assert.Equal([lv.Title], md.VolumeSet!.Holds);
        // The volume's members are the md member images, traced through the array it lies on,
        // each told apart though their names are the same.
        Assert.Equal(paths.Order(), lv.MemberImagePaths.Order());
        var reader = ScanTargets.Open(lv, out var owned);
        try
        {
            Assert.NotNull(reader);
            Assert.Equal(root, reader.Read(0, root.Length));
        }
        finally
        {
            owned?.Dispose();
        }
    }

    // ------------------------------------------------------------------ Intel RST (IMSM)

    /// <summary>
    /// A three-member RST array of two volumes with the middle member gone: a RAID-5
    /// (left-asymmetric, as RST writes it) and a RAID-0 after it on the same disks. The metadata
    /// block is 704 bytes, so it spans the anchor two sectors before the end and the sector before
    /// that. Images carry no drive serial, so members are told apart by their sizes, which differ.
    /// Both the volume list and Auto Build RAID must read the RAID-5 back.
    /// </summary>
    [Fact]
    public void Intel_rst_matrix_array_rebuilds_its_raid5_and_opens_its_raid0_partially()
    {
        using var temp = new TempFolder();
        const int members = 3, chunk = 4096, perMember = 8 * chunk;
        var original = TempFolder.Pattern(perMember * (members - 1), 31);
        var data = Raid5(original, members, chunk, s => members - 1 - s % members, symmetric: false);

        // A second volume on the same disks after the first (a "matrix" array): RAID-0 from
        // block 64, four strips per member.
        var striped = TempFolder.Pattern(4 * chunk * members, 32);
        data = [.. data.Select(d => (byte[])[.. d, .. new byte[4 * chunk]])];
        for (int c = 0; c < striped.Length / chunk; c++)
            striped.AsSpan(c * chunk, chunk).CopyTo(data[c % members].AsSpan(perMember + c / members * chunk));

        var sizes = Enumerable.Range(0, members).Select(i => 98304 + i * 4096).ToArray();
        var mpb = new byte[1024];
        "Intel Raid ISM Cfg Sig. 1.3.00"u8.CopyTo(mpb);
        const int devSize = 80 + 32 + 48 + members * 4, mpbSize = 216 + members * 48 + 2 * devSize;
        BinaryPrimitives.WriteUInt32LittleEndian(mpb.AsSpan(36), mpbSize);
        BinaryPrimitives.WriteUInt32LittleEndian(mpb.AsSpan(40), 0x1234ABCD);   // family
        BinaryPrimitives.WriteUInt32LittleEndian(mpb.AsSpan(44), 7);            // generation
        mpb[56] = members;                                                        // num_disks
        mpb[57] = 2;                                                              // num_raid_devs
        for (int i = 0; i < members; i++)
        {
            var disk = mpb.AsSpan(216 + i * 48, 48);
            Encoding.ASCII.GetBytes($"WD-SERIAL000{i}").CopyTo(disk);
            BinaryPrimitives.WriteUInt32LittleEndian(disk[16..], (uint)(sizes[i] / 512));
            BinaryPrimitives.WriteUInt32LittleEndian(disk[24..], 0x0A);         // configured, usable
        }
        Dev(mpb.AsSpan(216 + members * 48), "Volume0", original.Length, lba0: 0, perMember, level: 5);
        Dev(mpb.AsSpan(216 + members * 48 + devSize), "Volume1", striped.Length, lba0: perMember / 512, 4 * chunk, level: 0);
        uint sum = 0;
        for (int i = 0; i < mpbSize; i += 4) sum += BinaryPrimitives.ReadUInt32LittleEndian(mpb.AsSpan(i));
        BinaryPrimitives.WriteUInt32LittleEndian(mpb.AsSpan(32), sum);

        var paths = new List<string>();
        foreach (int i in new[] { 0, 2 })
        {
            var image = new byte[sizes[i]];
            data[i].CopyTo(image, 0);
            // The anchor sector two sectors from the end, the rest of the block in the one before.
            mpb.AsSpan(0, 512).CopyTo(image.AsSpan(sizes[i] - 1024));
            mpb.AsSpan(512, 512).CopyTo(image.AsSpan(sizes[i] - 1536));
            paths.Add(temp.Write($"rst{i}.img", image));
        }

        using (var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths))
        {
            var volume = OneVolume(host, VolumeTechnology.IntelRst, "Volume0");
            Assert.True(volume.IsDegraded);
            Assert.DoesNotContain(volume.ConfidenceReasons, r => r.Contains("checksum"));
            Assert.Equal(original.Length, volume.Reader!.Length);
            Assert.Equal(original, volume.Reader.Read(0, original.Length));
            // The striped volume after it is found from its own record. A RAID-0 with a member gone
            // has nothing to rebuild it from: it opens partially, the strips of the members found
            // as they are and the rest as zeros, and says so rather than promising a rebuild.
            var second = OneVolume(host, VolumeTechnology.IntelRst, "Volume1");
            Assert.Equal(VolumeLayout.Striped, second.Layout);
            Assert.Equal(2, second.MembersFound);
            Assert.True(second.IsPartial);
            Assert.Equal(2.0 / 3, second.PresentFraction, 3);
            Assert.DoesNotContain("parity", second.Note);
            var expected = (byte[])striped.Clone();
            for (int c = 1; c < striped.Length / chunk; c += members) Array.Clear(expected, c * chunk, chunk);
            Assert.Equal(expected, second.Reader!.Read(0, striped.Length));
        }

        var readers = paths.Select(p => ImageFileReader.Open(p)!).ToList();
        try
        {
            var result = RaidAutoBuilder.Run(readers.Select((r, i) =>
                new RaidMemberInput(r, new RaidMemberSource($"rst{i}", ImagePath: paths[i], Length: r.Length))).ToList());
            Assert.Equal("Intel RST", result.MetadataKind);
            var definition = result.Definition!;
            Assert.Equal(RaidLevel.Raid5, definition.Level);
            Assert.Null(definition.Members[1]);
            // As the RAID builder opens the definition it was handed.
            var slots = ScanTargets.OpenRaidMembers(definition, out var opened);
            try
            {
                Assert.Equal(original, definition.Build(slots!).Read(0, original.Length));
            }
            finally
            {
                foreach (var handle in opened) handle.Dispose();
            }
        }
        finally
        {
            foreach (var r in readers) r.Dispose();
        }

        // An IMSM_DEV: the name, the size in blocks, then the volume state, whose map at 32 gives
        // where the volume starts on each member, its blocks per member, strip, state, level,
        // member count and the members' order.
        static void Dev(Span<byte> dev, string name, int bytes, int lba0, int perMemberBytes, byte level)
        {
            Encoding.ASCII.GetBytes(name).CopyTo(dev);
            BinaryPrimitives.WriteUInt32LittleEndian(dev[16..], (uint)(bytes / 512));
            var map = dev[(80 + 32)..];
            BinaryPrimitives.WriteUInt32LittleEndian(map, (uint)lba0);
            BinaryPrimitives.WriteUInt32LittleEndian(map[4..], (uint)(perMemberBytes / 512));
            BinaryPrimitives.WriteUInt32LittleEndian(map[8..], (uint)(perMemberBytes / chunk));
            BinaryPrimitives.WriteUInt16LittleEndian(map[12..], chunk / 512);
            map[14] = 2;                                                         // degraded
            map[15] = level;
            map[16] = members;
            map[17] = 1;
            map[18] = 1;
            for (int i = 0; i < members; i++) BinaryPrimitives.WriteUInt32LittleEndian(map[(48 + i * 4)..], (uint)i);
        }
    }

    // ------------------------------------------------------------------ DDF

    /// <summary>
    /// SNIA DDF metadata of two virtual disks: a RAID-5 of three members with RAID level qualifier
    /// 0 (parity on the first member and moving right, data restarting at the first), and a
    /// mirror on two of them after it. Each member ends in the anchor header, which points at the
    /// primary header; the sections are read relative to that header.
    /// The third member's primary header has lost its magic, so its secondary header must be used.
    /// </summary>
    [Fact]
    public void Ddf_virtual_disks_are_read_from_their_headers_and_configuration_records()
    {
        using var temp = new TempFolder();
        const int members = 3, chunk = 4096, perMember = 8 * chunk, blocks = 176;
        var original = TempFolder.Pattern(perMember * (members - 1), 41);
        var data = Raid5(original, members, chunk, s => s % members, symmetric: false);
        // A second virtual disk, a mirror on the first and third members, from block 64.
        var mirrored = TempFolder.Pattern(16 * 512, 42);
        var vdGuids = new[] { Encoding.ASCII.GetBytes("VDGUID-TEST-0123456789AB"), Encoding.ASCII.GetBytes("VDGUID-TEST-MIRROR-00001") };
        uint[] refs = [0x1001, 0x2002, 0x3003];

        var paths = new List<string>();
        for (int i = 0; i < members; i++)
        {
            var image = new byte[blocks * 512];
            data[i].CopyTo(image, 0);
            if (i != 1) mirrored.CopyTo(image, 64 * 512);
            // Headers at block 128 (primary) and 144 (secondary), each followed by its own
            // sections: data section +1, virtual disk records +2, and from +3 one configuration
            // record of two blocks for each virtual disk the member is part of.
            foreach (var (lba, type) in new[] { (128L, (byte)1), (144L, (byte)2) })
            {
                var h = Header(type, 128, 144);
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(208), 2);   // virtual disk records
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(212), 1);
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(216), 3);   // configuration records
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(220), 4);
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(224), 1);   // this disk's data
                BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(228), 1);
                Seal(h);
                if (i == 2 && type == 1) h[0] ^= 0xFF;                // the primary header is unreadable
                h.CopyTo(image, lba * 512);

                var own = image.AsSpan((int)(lba + 1) * 512, 512);
                BinaryPrimitives.WriteUInt32BigEndian(own, 0x33333333);
                BinaryPrimitives.WriteUInt32BigEndian(own[32..], refs[i]);

                var vd = image.AsSpan((int)(lba + 2) * 512, 512);
                BinaryPrimitives.WriteUInt32BigEndian(vd, 0xDDDDDDDD);
                BinaryPrimitives.WriteUInt16BigEndian(vd[8..], 2);
                BinaryPrimitives.WriteUInt16BigEndian(vd[10..], 15);
                vdGuids[0].CopyTo(vd[64..]);
                "Array01"u8.CopyTo(vd[(64 + 48)..]);
                vdGuids[1].CopyTo(vd[128..]);
                "Mirror01"u8.CopyTo(vd[(128 + 48)..]);

                // The RAID-5: rotating parity 0 with data restart (RLQ 0), 512 << 3 = 4 KiB chunks.
                Config(image.AsSpan((int)(lba + 3) * 512, 1024), vdGuids[0], 5, 0, 3, perMember / 512,
                    original.Length / 512, [(refs[0], 0), (refs[1], 0), (refs[2], 0)]);
                if (i != 1)
                    Config(image.AsSpan((int)(lba + 5) * 512, 1024), vdGuids[1], 1, 0, 7, 16, 16,
                        [(refs[0], 64), (refs[2], 64)]);
            }
            // The anchor in the last block: type 0, pointing at both headers.
            var anchor = Header(0, 128, 144);
            Seal(anchor);
            anchor.CopyTo(image, (blocks - 1) * 512);
            paths.Add(temp.Write($"ddf{i}.img", image));
        }

        using (var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths))
        {
            var mirror = OneVolume(host, VolumeTechnology.HardwareRaid, "Mirror01");
            Assert.Equal(VolumeLayout.Mirrored, mirror.Layout);
            Assert.Equal(2, mirror.MembersFound);
            Assert.Equal(mirrored, mirror.Reader!.Read(0, mirrored.Length));
            var volume = OneVolume(host, VolumeTechnology.HardwareRaid, "Array01");
            Assert.Equal(VolumeLayout.Raid5, volume.Layout);
            Assert.Equal(members, volume.MembersFound);
            Assert.DoesNotContain(volume.ConfidenceReasons, r => r.Contains("checksum"));
            Assert.Equal(original.Length, volume.Reader!.Length);
            Assert.Equal(original, volume.Reader.Read(0, original.Length));
        }

        // Auto Build RAID, handed the members in another order, takes the order from the metadata.
        var readers = new[] { 2, 0, 1 }.Select(i => (Reader: ImageFileReader.Open(paths[i])!, Index: i)).ToList();
        try
        {
            var result = RaidAutoBuilder.Run(readers.Select(r =>
                new RaidMemberInput(r.Reader, new RaidMemberSource($"ddf{r.Index}", ImagePath: paths[r.Index], Length: r.Reader.Length))).ToList());
            Assert.Equal("DDF", result.MetadataKind);
            var definition = result.Definition!;
            Assert.Equal(RaidParityRotation.RightAsymmetric, definition.Rotation);
            Assert.Equal(["ddf0", "ddf1", "ddf2"], definition.Members.Select(m => m!.Name));
            var opened = ScanTargets.OpenRaidMembers(definition, out var handles);
            try
            {
                Assert.Equal(original, definition.Build(opened!).Read(0, original.Length));
            }
            finally
            {
                foreach (var handle in handles) handle.Dispose();
            }
        }
        finally
        {
            foreach (var r in readers) r.Reader.Dispose();
        }

        // A virtual disk's configuration record: its GUID, sequence, element count, chunk shift,
        // primary level and qualifier, one secondary element, blocks per member and in all, then
        // the members' references and, after room for 16 of them, where each member's part starts.
        static void Config(Span<byte> cfg, byte[] guid, byte level, byte qualifier, byte chunkShift,
            long blocksPerMember, long blocks, (uint Ref, long Start)[] elements)
        {
            BinaryPrimitives.WriteUInt32BigEndian(cfg, 0xEEEEEEEE);
            guid.CopyTo(cfg[8..]);
            BinaryPrimitives.WriteUInt32BigEndian(cfg[36..], 4);
            BinaryPrimitives.WriteUInt16BigEndian(cfg[64..], (ushort)elements.Length);
            cfg[66] = chunkShift;
            cfg[67] = level;
            cfg[68] = qualifier;
            cfg[69] = 1;
            BinaryPrimitives.WriteUInt64BigEndian(cfg[72..], (ulong)blocksPerMember);
            BinaryPrimitives.WriteUInt64BigEndian(cfg[80..], (ulong)blocks);
            for (int m = 0; m < elements.Length; m++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(cfg[(512 + 4 * m)..], elements[m].Ref);
                BinaryPrimitives.WriteUInt64BigEndian(cfg[(512 + 4 * 16 + 8 * m)..], (ulong)elements[m].Start);
            }
        }

        static byte[] Header(byte type, long primary, long secondary)
        {
            var h = new byte[512];
            BinaryPrimitives.WriteUInt32BigEndian(h, 0xDE11DE11);
            "CONTROLLER-GUID-00000001"u8.CopyTo(h.AsSpan(8));
            "01.02.00"u8.CopyTo(h.AsSpan(32));
            BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(40), 1);
            BinaryPrimitives.WriteInt64BigEndian(h.AsSpan(96), primary);
            BinaryPrimitives.WriteInt64BigEndian(h.AsSpan(104), secondary);
            h[112] = type;
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(128), 15);    // physical disk entries
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(130), 15);    // virtual disk entries
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(132), 1);     // partitions per disk
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(134), 2);     // blocks per configuration record
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(136), 16);    // primary element entries
            return h;
        }

        // The standard CRC-32 over the header with its own field set to all ones.
        static void Seal(byte[] h)
        {
            BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(4), 0xFFFFFFFF);
            BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(4), Crc32(h));
        }
    }

    // ------------------------------------------------------------------ Windows dynamic disks (LDM)

    /// <summary>
    /// Two MBR dynamic disks (partition type 0x42) of one disk group, each with its PRIVHEAD in
    /// sector 6 and a copy of the database (TOCBLOCK, VMDB, VBLK records) at the end: a striped
    /// volume over both, a spanned one that starts on the second disk and ends on the first, and
    /// a RAID-5 (left-asymmetric) over both and a third disk of the group that is missing.
    /// The disks are named by Vista-style disk records carrying the GUID as 16 bytes.
    /// </summary>
    [Fact]
    public void Dynamic_disk_group_assembles_its_striped_spanned_and_degraded_raid5_volumes()
    {
        using var temp = new TempFolder();
        const int sectors = 512, logicalStart = 63, configStart = 400, configSize = 112;
        var striped = TempFolder.Pattern(64 * 512, 51);
        var spanned = TempFolder.Pattern(64 * 512, 52);
        string[] guids = ["0b1c2d3e-4f50-6172-8394-a5b6c7d8e9f0", "1a2b3c4d-5e6f-7081-92a3-b4c5d6e7f801", "2c3d4e5f-6071-8293-a4b5-c6d7e8f90a1b"];
        const string groupGuid = "99999999-8888-7777-6666-555555555555";

        var disks = new[] { new byte[sectors * 512], new byte[sectors * 512] };
        // Volume1, striped in 4 KiB: partition P1 (column 0) on disk 1, P2 (column 1) on disk 2,
        // each 32 sectors from the start of its disk's logical area.
        for (int c = 0; c < striped.Length / 4096; c++)
            striped.AsSpan(c * 4096, 4096).CopyTo(disks[c % 2].AsSpan((logicalStart + c / 2 * 8) * 512));
        // Volume2, spanned: 48 sectors on disk 2 from sector 32, then 16 on disk 1 from sector 32.
        spanned.AsSpan(0, 48 * 512).CopyTo(disks[1].AsSpan((logicalStart + 32) * 512));
        spanned.AsSpan(48 * 512).CopyTo(disks[0].AsSpan((logicalStart + 32) * 512));
        // Volume3, RAID-5 in 4 KiB over disks 1, 2 and 3, 16 sectors each from sector 80: stripe s
        // keeps its parity on column 2 - s % 3, the data in column order around it.
        var raid5 = TempFolder.Pattern(32 * 512, 53);
        var columns = new byte[3][];
        for (int c = 0; c < 3; c++) columns[c] = new byte[16 * 512];
        for (int stripe = 0; stripe < 2; stripe++)
        {
            int parity = 2 - stripe % 3;
            for (int d = 0; d < 2; d++)
            {
                var chunk = raid5.AsSpan((stripe * 2 + d) * 4096, 4096);
                chunk.CopyTo(columns[d < parity ? d : d + 1].AsSpan(stripe * 4096));
                for (int i = 0; i < 4096; i++) columns[parity][stripe * 4096 + i] ^= chunk[i];
            }
        }
        columns[0].CopyTo(disks[0], (logicalStart + 80) * 512);
        columns[1].CopyTo(disks[1], (logicalStart + 80) * 512);

        // The VBLK records, the same on both disks.
        var records = new List<byte[]>
        {
            Vblk(0x44, 0, [.. Num(1), .. Str("Disk1"), .. Convert.FromHexString(guids[0].Replace("-", ""))]),
            Vblk(0x44, 0, [.. Num(2), .. Str("Disk2"), .. Convert.FromHexString(guids[1].Replace("-", ""))]),
            Vblk(0x44, 0, [.. Num(3), .. Str("Disk3"), .. Convert.FromHexString(guids[2].Replace("-", ""))]),
            Volume(10, "Volume1"),
            Vblk(0x32, 0x10, [.. Num(11), .. Str("Volume1-01"), .. Str("ACTIVE"), 1, 0, 0, 0, 0, .. Num(2),
                .. new byte[16], .. Num(10), 0, .. Num(8), .. Num(2)]),
            Partition(12, "Disk1-01", start: 0, volumeOffset: 0, size: 32, parent: 11, disk: 1, index: 0),
            Partition(13, "Disk2-01", start: 0, volumeOffset: 0, size: 32, parent: 11, disk: 2, index: 1),
            Volume(20, "Volume2"),
            Vblk(0x32, 0, [.. Num(21), .. Str("Volume2-01"), .. Str("ACTIVE"), 2, 0, 0, 0, 0, .. Num(2),
                .. new byte[16], .. Num(20), 0]),
            Partition(22, "Disk2-02", start: 32, volumeOffset: 0, size: 48, parent: 21, disk: 2, index: null),
            Partition(23, "Disk1-02", start: 32, volumeOffset: 48, size: 16, parent: 21, disk: 1, index: null),
            Volume(30, "Volume3", "raid5", 32),
            Vblk(0x32, 0x10, [.. Num(31), .. Str("Volume3-01"), .. Str("ACTIVE"), 3, 0, 0, 0, 0, .. Num(3),
                .. new byte[16], .. Num(30), 0, .. Num(8), .. Num(3)]),
            Partition(32, "Disk1-03", start: 80, volumeOffset: 0, size: 16, parent: 31, disk: 1, index: 0),
            Partition(33, "Disk2-03", start: 80, volumeOffset: 0, size: 16, parent: 31, disk: 2, index: 1),
            Partition(34, "Disk3-01", start: 80, volumeOffset: 0, size: 16, parent: 31, disk: 3, index: 2),
        };

        var paths = new List<string>();
        for (int d = 0; d < 2; d++)
        {
            var disk = disks[d];
            disk[446 + 4] = 0x42;
            BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), logicalStart);
            BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), sectors - logicalStart);
            disk[510] = 0x55; disk[511] = 0xAA;

            var ph = disk.AsSpan(6 * 512, 512);
            "PRIVHEAD"u8.CopyTo(ph);
            BinaryPrimitives.WriteUInt16BigEndian(ph[12..], 2);
            BinaryPrimitives.WriteUInt16BigEndian(ph[14..], 12);
            Encoding.ASCII.GetBytes(guids[d]).CopyTo(ph[48..]);
            Encoding.ASCII.GetBytes(groupGuid).CopyTo(ph[176..]);
            "TESTPC-Dg0"u8.CopyTo(ph[240..]);
            BinaryPrimitives.WriteUInt64BigEndian(ph[283..], logicalStart);
            BinaryPrimitives.WriteUInt64BigEndian(ph[291..], configStart - logicalStart);
            BinaryPrimitives.WriteUInt64BigEndian(ph[299..], configStart);
            BinaryPrimitives.WriteUInt64BigEndian(ph[307..], configSize);

            // TOCBLOCK one sector into the database: the "config" area starts 17 sectors in.
            var toc = disk.AsSpan((configStart + 1) * 512, 512);
            "TOCBLOCK"u8.CopyTo(toc);
            "config"u8.CopyTo(toc[36..]);
            BinaryPrimitives.WriteUInt64BigEndian(toc[46..], 17);
            BinaryPrimitives.WriteUInt64BigEndian(toc[54..], 90);
            "log"u8.CopyTo(toc[70..]);
            BinaryPrimitives.WriteUInt64BigEndian(toc[80..], 107);
            BinaryPrimitives.WriteUInt64BigEndian(toc[88..], 4);

            // VMDB: 128-byte records from 512 bytes in; the last record's sequence covers them all.
            var vmdb = disk.AsSpan((configStart + 17) * 512, 90 * 512);
            "VMDB"u8.CopyTo(vmdb);
            BinaryPrimitives.WriteUInt32BigEndian(vmdb[4..], (uint)(3 + records.Count));
            BinaryPrimitives.WriteUInt32BigEndian(vmdb[8..], 128);
            BinaryPrimitives.WriteUInt32BigEndian(vmdb[12..], 512);
            BinaryPrimitives.WriteUInt16BigEndian(vmdb[18..], 4);
            BinaryPrimitives.WriteUInt16BigEndian(vmdb[20..], 10);
            "TESTPC-Dg0"u8.CopyTo(vmdb[22..]);
            BinaryPrimitives.WriteUInt64BigEndian(vmdb[117..], 9);
            for (int r = 0; r < records.Count; r++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(records[r].AsSpan(4), (uint)(4 + r));
                records[r].CopyTo(vmdb[(512 + r * 128)..]);
            }
            paths.Add(temp.Write($"dyn{d}.img", disk));
        }

        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);
        var s = OneVolume(host, VolumeTechnology.DynamicDisk, "Volume1");
        var l = OneVolume(host, VolumeTechnology.DynamicDisk, "Volume2");
        Assert.Equal(VolumeLayout.Striped, s.Layout);
        Assert.Equal(VolumeLayout.Spanned, l.Layout);
        Assert.Equal(2, s.MembersFound);
        Assert.Equal(2, l.MembersFound);
        Assert.Equal(striped, s.Reader!.Read(0, striped.Length));
        Assert.Equal(spanned, l.Reader!.Read(0, spanned.Length));
        var r5 = OneVolume(host, VolumeTechnology.DynamicDisk, "Volume3");
        Assert.Equal(VolumeLayout.Raid5, r5.Layout);
        Assert.Equal(2, r5.MembersFound);
        Assert.Equal(3, r5.MembersNeeded);
        Assert.True(r5.IsDegraded);
        Assert.Equal(raid5, r5.Reader!.Read(0, raid5.Length));

        // A VBLK: magic, sequence (set later), record id, one piece of one; flags and type at
        // 18 and 19, the fields from 24.
        static byte[] Vblk(byte type, byte flags, byte[] fields)
        {
            var r = new byte[128];
            "VBLK"u8.CopyTo(r);
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(14), 1);
            r[18] = flags;
            r[19] = type;
            BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(20), (uint)fields.Length);
            fields.CopyTo(r, 24);
            return r;
        }

        static byte[] Volume(long id, string name, string type = "gen", long sectors = 64) => Vblk(0x51, 0, [.. Num(id), .. Str(name),
            .. Str(type), .. Str(""), .. new byte[21], .. Num(1), .. new byte[16], .. Num(sectors), 0, 0, 0, 0, 0x07, .. Guid.NewGuid().ToByteArray()]);

        static byte[] Partition(long id, string name, long start, long volumeOffset, long size, long parent, long disk, int? index)
        {
            var at = new byte[16];
            BinaryPrimitives.WriteUInt64BigEndian(at, (ulong)start);
            BinaryPrimitives.WriteUInt64BigEndian(at.AsSpan(8), (ulong)volumeOffset);
            byte[] fields = [.. Num(id), .. Str(name), .. new byte[12], .. at, .. Num(size), .. Num(parent), .. Num(disk)];
            return index is { } i ? Vblk(0x33, 0x08, [.. fields, .. Num(i)]) : Vblk(0x33, 0, fields);
        }

        // LDM's variable-width numbers: a length byte, then the value big-endian.
        static byte[] Num(long value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)value); value >>= 8; } while (value > 0);
            return [(byte)bytes.Count, .. bytes];
        }

        static byte[] Str(string text) => [(byte)text.Length, .. Encoding.ASCII.GetBytes(text)];
    }

    // ------------------------------------------------------------------ Storage Spaces

    /// <summary>
    /// A simple (striped) storage space of two columns over two GPT disks, each with a Storage
    /// Spaces partition: the pool header and its database of 64-byte entries (records spanning
    /// several entries), 1 MiB reserved in front of the slabs (as the disk record tells), and
    /// 1 MiB slabs placed out of order on each disk. A third pool disk is missing: a two-way
    /// mirror with its first copy there is read from the other copy, and a single-parity space of
    /// three columns (data rotating across the columns, XOR parity after them) is rebuilt.
    /// </summary>
    [Fact]
    public void Storage_spaces_simple_mirror_and_parity_spaces_are_put_together_from_the_slab_map()
    {
        using var temp = new TempFolder();
        const int mib = 1 << 20, interleave = 64 * 1024;
        const long partStart = mib, partLength = 5 * mib, diskLength = 7 * mib;
        var original = TempFolder.Pattern(4 * mib, 61);
        var pool = Guid.Parse("11111111-2222-3333-4444-555555555555");
        Guid[] diskGuids = [Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001"), Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002"),
            Guid.Parse("aaaaaaaa-0000-0000-0000-000000000003")];
        var mirror = TempFolder.Pattern(mib, 62);
        // (row, column) -> (pool disk 1 or 2, slab number on it)
        var slabs = new (int Row, int Column, int Disk, int Number)[] { (0, 0, 1, 1), (0, 1, 2, 0), (2, 0, 1, 0), (2, 1, 2, 1) };

        var disks = new[] { new byte[diskLength], new byte[diskLength] };
        // Column c, space row r holds the interleaves k with k % 2 == c, in order.
        for (int k = 0; k < original.Length / interleave; k++)
        {
            int column = k % 2;
            long columnOffset = (long)(k / 2) * interleave;
            int row = (int)(columnOffset / mib) * 2;
            var slab = slabs.Single(x => x.Row == row && x.Column == column);
            original.AsSpan(k * interleave, interleave).CopyTo(
                disks[slab.Disk - 1].AsSpan((int)(partStart + mib + (long)slab.Number * mib + columnOffset % mib)));
        }
        // The mirror's copy 1: slab 2 of pool disk 1 (copy 0 is slab 0 of the missing disk 3).
        mirror.CopyTo(disks[0], partStart + mib + 2 * mib);
        // The parity space: columns 0, 1 and 2 are slab 3 of disk 1, slab 2 of disk 2 and slab 0
        // of the missing disk 3. Stripe p starts its two data interleaves on column (2p) % 3 and
        // puts their XOR on the column after them.
        var parityData = TempFolder.Pattern(2 * mib, 63);
        var parityColumns = new[] { new byte[mib], new byte[mib], new byte[mib] };
        for (int p = 0; p < mib / interleave; p++)
        {
            int start = p % 3 * 2 % 3;
            var xor = parityColumns[(start + 2) % 3].AsSpan(p * interleave, interleave);
            for (int i = 0; i < 2; i++)
            {
                var chunk = parityData.AsSpan((p * 2 + i) * interleave, interleave);
                chunk.CopyTo(parityColumns[(start + i) % 3].AsSpan(p * interleave));
                for (int b = 0; b < interleave; b++) xor[b] ^= chunk[b];
            }
        }
        parityColumns[0].CopyTo(disks[0], partStart + mib + 3 * mib);
        parityColumns[1].CopyTo(disks[1], partStart + mib + 2 * mib);

        var records = new List<(byte Type, byte[] Body)>
        {
            (1, [.. Num(1), .. Num(0), .. new byte[16], .. Name("TestPool")]),
        };
        for (int d = 0; d < 3; d++)
            records.Add((2, [.. Num(d + 1), .. Num(0), .. Be(diskGuids[d]), .. Num(diskLength), .. Num(partLength - mib)]));
        records.Add((3, [.. Num(1), .. Num(0), .. Be(Guid.Parse("bbbbbbbb-0000-0000-0000-000000000001")), .. Name("Data"),
            0, 0, 0, 0, 2, .. Num(original.Length), .. Num(0), 1, .. Num(mib), 0, 0, 0, 0, 0, 0,
            1, .. Num(0), .. Num(1), .. Num(1), .. Num(2), 16]));
        foreach (var slab in slabs)
            records.Add((4, [0, 0, 0, 0, 0, .. Num(1), .. Num(1), .. Num(slab.Row), .. Num(slab.Column), .. Num(0), .. Num(0),
                .. Num(slab.Disk), .. Num(slab.Number)]));
        records.Add((3, [.. Num(2), .. Num(0), .. Be(Guid.Parse("bbbbbbbb-0000-0000-0000-000000000002")), .. Name("Mirror"),
            0, 0, 0, 0, 2, .. Num(mib), .. Num(0), 1, .. Num(mib), 0, 0, 0, 0, 0, 0,
            2, .. Num(1), .. Num(2), .. Num(1), .. Num(1), 16]));
        foreach (var (copy, disk, number) in new[] { (0, 3, 0), (1, 1, 2) })
            records.Add((4, [0, 0, 0, 0, 0, .. Num(1), .. Num(2), .. Num(0), .. Num(0), .. Num(copy), .. Num(0),
                .. Num(disk), .. Num(number)]));
        records.Add((3, [.. Num(3), .. Num(0), .. Be(Guid.Parse("bbbbbbbb-0000-0000-0000-000000000003")), .. Name("Parity"),
            0, 0, 0, 0, 2, .. Num(parityData.Length), .. Num(0), 1, .. Num(mib), 0, 0, 0, 0, 0, 0,
            3, .. Num(1), .. Num(1), .. Num(1), .. Num(3), 16]));
        foreach (var (column, disk, number) in new[] { (0, 1, 3), (1, 2, 2), (2, 3, 1) })
            records.Add((4, [0, 0, 0, 0, 0, .. Num(1), .. Num(3), .. Num(0), .. Num(column), .. Num(0), .. Num(0),
                .. Num(disk), .. Num(number)]));

        var paths = new List<string>();
        for (int d = 0; d < 2; d++)
        {
            var disk = disks[d];
            Gpt(disk, Guid.Parse("e75caf8f-f680-4cee-afa3-b001e56efc2d"), partStart, partLength);

            // The pool header, the database header 4 KiB in, its entries after 512 bytes more.
            var part = disk.AsSpan((int)partStart, (int)partLength);
            "SPACEDB "u8.CopyTo(part);
            pool.TryWriteBytes(part[32..], bigEndian: true, out _);
            diskGuids[d].TryWriteBytes(part[48..], bigEndian: true, out _);
            "SDBC"u8.CopyTo(part[0x1000..]);
            BinaryPrimitives.WriteUInt64BigEndian(part[0x1048..], 133_500_000_000_000_000);
            int at = 0x1200;
            uint number = 1;
            foreach (var (type, body) in records)
            {
                // Type, a zero, the 48-bit length, the body; cut into 48-byte fragments.
                var whole = new byte[(8 + body.Length + 47) / 48 * 48];
                BinaryPrimitives.WriteUInt64BigEndian(whole.AsSpan(0, 8), (ulong)body.Length);
                whole[0] = type;
                body.CopyTo(whole, 8);
                int count = whole.Length / 48;
                for (int k = 0; k < count; k++, at += 64)
                {
                    "SDBB"u8.CopyTo(part[at..]);
                    BinaryPrimitives.WriteUInt32BigEndian(part[(at + 4)..], number + (uint)k);
                    BinaryPrimitives.WriteUInt32BigEndian(part[(at + 8)..], number);
                    BinaryPrimitives.WriteUInt16BigEndian(part[(at + 12)..], (ushort)k);
                    BinaryPrimitives.WriteUInt16BigEndian(part[(at + 14)..], (ushort)count);
                    whole.AsSpan(k * 48, 48).CopyTo(part[(at + 16)..]);
                }
                number += (uint)count;
            }
            paths.Add(temp.Write($"pool{d}.img", disk));
        }

        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);
        var volume = OneVolume(host, VolumeTechnology.StorageSpaces, "Data");
        Assert.Equal(VolumeLayout.Striped, volume.Layout);
        Assert.Equal(2, volume.MembersFound);
        Assert.Equal(original.Length, volume.Reader!.Length);
        Assert.Equal(original, volume.Reader.Read(0, original.Length));
        var copies = OneVolume(host, VolumeTechnology.StorageSpaces, "Mirror");
        Assert.Equal(VolumeLayout.Mirrored, copies.Layout);
        Assert.Equal(1, copies.MembersFound);
        Assert.Equal(2, copies.MembersNeeded);
        Assert.True(copies.IsDegraded);
        Assert.Equal(mirror, copies.Reader!.Read(0, mirror.Length));
        var parity = OneVolume(host, VolumeTechnology.StorageSpaces, "Parity");
        Assert.Equal(VolumeLayout.Raid5, parity.Layout);
        Assert.Equal(2, parity.MembersFound);
        Assert.True(parity.IsDegraded);
        Assert.Equal(parityData, parity.Reader!.Read(0, parityData.Length));

        static byte[] Num(long value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)value); value >>= 8; } while (value > 0);
            return [(byte)bytes.Count, .. bytes];
        }

        static byte[] Be(Guid guid)
        {
            var bytes = new byte[16];
            guid.TryWriteBytes(bytes, bigEndian: true, out _);
            return bytes;
        }

        static byte[] Name(string text)
        {
            var bytes = new byte[2 + text.Length * 2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)text.Length);
            Encoding.BigEndianUnicode.GetBytes(text).CopyTo(bytes, 2);
            return bytes;
        }
    }

    // ------------------------------------------------------------------ Btrfs multi-device

    /// <summary>
    /// A four-device Btrfs volume with devices 3 and 4 gone: the system chunk (RAID-1 on devices 1
    /// and 2) is in the superblock's chunk array, and the chunk tree leaf in it lists a RAID-5 data
    /// chunk over devices 1-3 and a RAID-6 one over all four, each rotating by one device per
    /// full stripe. In the RAID-6 chunk, stripes lose P and a data stripe, Q and a data stripe,
    /// or both data stripes. The volume's stream keeps its chunks packed as its table at 128 KiB
    /// says; both data chunks must read back whole.
    /// </summary>
    [Fact]
    public void Btrfs_raid5_and_raid6_chunks_read_back_with_two_devices_missing()
    {
        using var temp = new TempFolder();
        const int node = 4096, stripeLength = 64 * 1024, devices = 4;
        const ulong sysLogical = 0x100000, sysLength = 0x10000, chunkLength = 0x80000;
        const ulong raid5Logical = 0x200000, raid6Logical = 0x300000;
        const long raid5At = 0x200000, raid6At = 0x240000;
        var raid5 = TempFolder.Pattern((int)chunkLength, 71);
        var raid6 = TempFolder.Pattern((int)chunkLength, 72);
        var fsid = Guid.Parse("0f0e0d0c-0b0a-0908-0706-050403020100").ToByteArray();

        var images = Enumerable.Range(0, devices).Select(_ => new byte[raid6At + chunkLength / 2]).ToArray();
        // Full stripe s puts data stripe i on the chunk's stripe (s + i) % n, then P, then Q;
        // Q weights data stripe i by 2^i over GF(2^8) with x^8 + x^4 + x^3 + x^2 + 1.
        void Place(byte[] data, int n, int parities, long at)
        {
            int dataStripes = n - parities;
            for (int full = 0; full < data.Length / (dataStripes * stripeLength); full++)
            {
                var p = images[(full + dataStripes) % n].AsSpan((int)at + full * stripeLength, stripeLength);
                var q = parities == 2 ? images[(full + dataStripes + 1) % n].AsSpan((int)at + full * stripeLength, stripeLength) : default;
                for (int d = 0; d < dataStripes; d++)
                {
                    var block = data.AsSpan((full * dataStripes + d) * stripeLength, stripeLength);
                    block.CopyTo(images[(full + d) % n].AsSpan((int)at + full * stripeLength));
                    for (int i = 0; i < stripeLength; i++)
                    {
                        p[i] ^= block[i];
                        if (parities == 2)
                        {
                            byte x = block[i];
                            for (int k = 0; k < d; k++) x = (byte)((x << 1) ^ ((x & 0x80) != 0 ? 0x1D : 0));
                            q[i] ^= x;
                        }
                    }
                }
            }
        }
        Place(raid5, 3, 1, raid5At);
        Place(raid6, 4, 2, raid6At);

        // Chunk items: length, owner, stripe length, type, io align/width, sector size, stripes.
        static byte[] Chunk(ulong length, ulong type, params (ulong Devid, ulong Offset)[] stripes)
        {
            var c = new byte[48 + 32 * stripes.Length];
            BinaryPrimitives.WriteUInt64LittleEndian(c, length);
            BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(8), 2);
            BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(16), stripeLength);
            BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(24), type);
            BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(32), stripeLength);
            BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(36), stripeLength);
            BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(40), 4096);
            BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(44), (ushort)stripes.Length);
            for (int i = 0; i < stripes.Length; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(48 + 32 * i), stripes[i].Devid);
                BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(56 + 32 * i), stripes[i].Offset);
            }
            return c;
        }
        var system = Chunk(sysLength, 0x2 | 0x10, (1, 0x100000), (2, 0x100000));                          // SYSTEM | RAID1
        var chunk5 = Chunk(chunkLength, 0x1 | 0x80, (1, raid5At), (2, raid5At), (3, raid5At));              // DATA | RAID5
        var chunk6 = Chunk(chunkLength, 0x1 | 0x100, (1, raid6At), (2, raid6At), (3, raid6At), (4, raid6At)); // DATA | RAID6
        static byte[] Key(ulong objectId, byte type, ulong offset)
        {
            var k = new byte[17];
            BinaryPrimitives.WriteUInt64LittleEndian(k, objectId);
            k[8] = type;
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(9), offset);
            return k;
        }

        // The chunk tree: one leaf at the start of the system chunk, its items' bodies at the end.
        var leaf = new byte[node];
        fsid.CopyTo(leaf, 32);
        BinaryPrimitives.WriteUInt64LittleEndian(leaf.AsSpan(48), sysLogical);
        BinaryPrimitives.WriteUInt64LittleEndian(leaf.AsSpan(80), 9);
        BinaryPrimitives.WriteUInt64LittleEndian(leaf.AsSpan(88), 3);   // the chunk tree
        BinaryPrimitives.WriteUInt32LittleEndian(leaf.AsSpan(96), 3);
        int bodyEnd = node - 101;
        foreach (var (i, logical, body) in new[] { (0, sysLogical, system), (1, raid5Logical, chunk5), (2, raid6Logical, chunk6) })
        {
            bodyEnd -= body.Length;
            Key(256, 228, logical).CopyTo(leaf, 101 + i * 25);
            BinaryPrimitives.WriteUInt32LittleEndian(leaf.AsSpan(101 + i * 25 + 17), (uint)bodyEnd);
            BinaryPrimitives.WriteUInt32LittleEndian(leaf.AsSpan(101 + i * 25 + 21), (uint)body.Length);
            body.CopyTo(leaf, 101 + bodyEnd);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(leaf, Crc32C(leaf.AsSpan(32)));
        leaf.CopyTo(images[0], 0x100000);
        leaf.CopyTo(images[1], 0x100000);

        var paths = new List<string>();
        foreach (int d in new[] { 0, 1 })
        {
            var sb = new byte[4096];
            fsid.CopyTo(sb, 0x20);
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0x30), 0x10000);
            "_BHRfS_M"u8.CopyTo(sb.AsSpan(0x40));
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0x48), 9);
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0x58), sysLogical);
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0x70), (ulong)(devices * images[d].Length));
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0x88), devices);
            BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(0x90), 4096);
            BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(0x94), node);
            BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(0x98), node);
            BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(0x9C), stripeLength);
            BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(0xA0), (uint)(17 + system.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0xA4), 9);
            BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(0xC9), (ulong)(d + 1));   // dev_item.devid
            fsid.CopyTo(sb, 0xC9 + 82);                                                   // dev_item.fsid
            "pool"u8.CopyTo(sb.AsSpan(0x12B));
            Key(256, 228, sysLogical).CopyTo(sb, 0x32B);
            system.CopyTo(sb, 0x32B + 17);
            BinaryPrimitives.WriteUInt32LittleEndian(sb, Crc32C(sb.AsSpan(32)));
            sb.CopyTo(images[d], 0x10000);
            paths.Add(temp.Write($"btrfs{d + 1}.img", images[d]));
        }

        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);
        var volume = OneVolume(host, VolumeTechnology.Btrfs);
        Assert.Equal("pool", volume.Name);
        Assert.Equal(2, volume.MembersFound);
        Assert.Equal(devices, volume.MembersNeeded);
        Assert.True(volume.IsDegraded);
        // Where each data chunk went, from the stream's own table.
        var table = volume.Reader!.Read(BtrfsArrayReader.TableOffset, 16 + 3 * BtrfsArrayReader.EntrySize);
        Assert.Equal("DREBTPK1"u8.ToArray(), table[..8]);
        foreach (var (logical, data) in new[] { (raid5Logical, raid5), (raid6Logical, raid6) })
        {
            var entry = Enumerable.Range(0, 3).Select(i => table.AsSpan(16 + i * BtrfsArrayReader.EntrySize).ToArray())
                .Single(e => BinaryPrimitives.ReadUInt64LittleEndian(e) == logical);
            Assert.Equal(chunkLength, BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)));
            long packed = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(16));
            Assert.Equal(data, volume.Reader.Read(packed, data.Length));
        }
    }

    /// <summary>CRC-32C (Castagnoli, reflected 0x82F63B78), as Btrfs checksums its blocks.</summary>
    private static uint Crc32C(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
        }
        return ~crc;
    }

    // ------------------------------------------------------------------ ZFS

    /// <summary>
    /// Two ZFS pools, each of one RAID-Z vdev, whose disks' GPT partitions carry the four labels
    /// (the XDR-encoded configuration 16 KiB in, an uberblock in the ring at 128 KiB) and the data
    /// from 4 MiB. Blocks are laid out as OpenZFS lays RAID-Z blocks; an odd sector count gives
    /// short columns. "tank" is RAID-Z1 on three disks, the second gone, with a block 1 MiB in
    /// where parity and the first data column trade disks. "vault" is RAID-Z2 on four disks with
    /// both data disks of its blocks gone, so they are solved from P and Q together.
    /// </summary>
    [Fact]
    public void Zfs_raidz_pools_read_their_blocks_with_disks_missing()
    {
        using var temp = new TempFolder();
        const int mib = 1 << 20, label = 256 * 1024, ashift = 9;
        const long partLength = 5L * mib, dataStart = 4L * mib;
        var paths = new List<string>();

        var tankBlocks = new[] { (0L, TempFolder.Pattern(128 * 1024, 81)), (mib, TempFolder.Pattern(103 * 512, 82)) };
        Pool("tank", 0x1122334455667788, nparity: 1, disks: 3, present: [0, 2], tankBlocks);
        var vaultBlocks = new[] { (0L, TempFolder.Pattern(64 * 1024, 83)), (128L * 1024, TempFolder.Pattern(5 * 512, 84)) };
        Pool("vault", 0x99AABBCCDDEEFF00, nparity: 2, disks: 4, present: [0, 1], vaultBlocks);
        var safeBlock = TempFolder.Pattern(64 * 1024, 85);
        Pool("safe", 0x5566778899AABBCC, nparity: 2, disks: 4, present: [0, 1, 2], [(0L, safeBlock)], parityDamaged: true);

        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);
        foreach (var (name, layout, blocks) in new[] { ("tank", VolumeLayout.Raid5, tankBlocks), ("vault", VolumeLayout.Raid6, vaultBlocks) })
        {
            var volume = OneVolume(host, VolumeTechnology.Zfs, name);
            Assert.Equal(layout, volume.Layout);
            Assert.Equal(2, volume.MembersFound);
            Assert.True(volume.IsDegraded);
            // The pool's stream puts its one vdev 4 MiB in.
            foreach (var (offset, block) in blocks)
                Assert.Equal(block, volume.Reader!.Read(dataStart + offset, block.Length));
        }
        // "safe" is RAID-Z2 with a data disk gone and its P column damaged: a checked read solves it from Q.
        var pool = ZfsPoolReader.Find(OneVolume(host, VolumeTechnology.Zfs, "safe").Reader!)!;
        Assert.Equal(safeBlock, pool.ReadVerified(dataStart, safeBlock.Length, d => d.AsSpan().SequenceEqual(safeBlock)));

        void Pool(string name, ulong poolGuid, int nparity, int disks, int[] present, (long Offset, byte[] Block)[] blocks, bool parityDamaged = false)
        {
            ulong topGuid = poolGuid ^ 0xFFFF;
            var images = Enumerable.Range(0, disks).Select(_ => new byte[partLength]).ToArray();
            foreach (var (offset, block) in blocks) WriteRaidz(images, nparity, offset, block);
            // The first block's P column is on the first disk, at the start of the data.
            if (parityDamaged) images[0].AsSpan((int)dataStart, 512).Fill(0xEE);

            // The configuration, as XDR: a raidz top-level vdev of disk children.
            var children = Enumerable.Range(0, disks).Select(i => NvList(
                U64("id", (ulong)i), Str("type", "disk"), U64("guid", topGuid + 1 + (ulong)i), Str("path", $"/dev/sd{(char)('a' + i)}"))).ToArray();
            var tree = NvList(Str("type", "raidz"), U64("id", 0), U64("guid", topGuid), U64("nparity", (ulong)nparity),
                U64("ashift", ashift), U64("asize", (ulong)(disks * 512 * 1024)), Pair("children", 20, children.Length, [.. children.SelectMany(c => c)]));
            foreach (int d in present)
            {
                byte[] config = [1, 1, 0, 0, .. NvList(U64("version", 5000), Str("name", name), U64("state", 0), U64("txg", 10),
                    U64("pool_guid", poolGuid), U64("top_guid", topGuid), U64("guid", topGuid + 1 + (ulong)d), U64("vdev_children", 1),
                    Pair("vdev_tree", 19, 1, tree))];
                foreach (long at in new[] { 0L, label, partLength - 2 * label, partLength - label })
                {
                    config.CopyTo(images[d], at + 16 * 1024);
                    var uber = images[d].AsSpan((int)(at + 128 * 1024));
                    BinaryPrimitives.WriteUInt64LittleEndian(uber, 0x00BAB10C);
                    BinaryPrimitives.WriteUInt64LittleEndian(uber[8..], 5000);
                    BinaryPrimitives.WriteUInt64LittleEndian(uber[16..], 10);
                    BinaryPrimitives.WriteUInt64LittleEndian(uber[24..], poolGuid);
                }
                // As ZFS lays out a whole disk it is given: a GPT partition from 1 MiB holds the vdev.
                var disk = new byte[partLength + 2 * mib];
                images[d].CopyTo(disk, mib);
                Gpt(disk, Guid.Parse("6a898cc3-1dd2-11b2-99a6-080020736631"), mib, partLength);
                paths.Add(temp.Write($"{name}{d}.img", disk));
            }
        }

        // OpenZFS's RAID-Z map: the block starts on disk (sector % disks), parity columns first;
        // the first (remainder + parity) columns hold one sector more; columns past the last disk
        // wrap one sector down; with single parity, a block whose offset has bit 20 set has its
        // first two columns' disks and offsets swapped (their sizes stay). P is the XOR of the
        // data columns, Q the sum of data column j times 2^(data columns - 1 - j) over GF(2^8)
        // with x^8 + x^4 + x^3 + x^2 + 1, a short column counting as zeros past its end.
        static void WriteRaidz(byte[][] images, int nparity, long offset, byte[] block)
        {
            int disks = images.Length, dataColumns = disks - nparity;
            long b = offset >> ashift, s = block.Length >> ashift;
            long first = b % disks, o = (b / disks) << ashift;
            long q = s / dataColumns, r = s - q * dataColumns;
            long bc = r == 0 ? 0 : r + nparity;
            var device = new long[disks];
            var place = new long[disks];
            var size = new long[disks];
            for (int c = 0; c < disks; c++)
            {
                long col = first + c, coff = o;
                if (col >= disks) { col -= disks; coff += 1 << ashift; }
                device[c] = col;
                place[c] = coff;
                size[c] = (c < bc ? q + 1 : q) << ashift;
            }
            if (nparity == 1 && (offset & (1L << 20)) != 0)
            {
                (device[0], device[1]) = (device[1], device[0]);
                (place[0], place[1]) = (place[1], place[0]);
            }
            var p = new byte[size[0]];
            var qs = new byte[size[0]];
            int taken = 0;
            for (int c = nparity; c < disks; c++)
            {
                var column = block.AsSpan(taken, (int)size[c]);
                column.CopyTo(images[device[c]].AsSpan((int)(dataStart + place[c])));
                for (int i = 0; i < p.Length; i++)
                {
                    byte value = i < column.Length ? column[i] : (byte)0;
                    p[i] ^= value;
                    qs[i] = (byte)(Double(qs[i]) ^ value);
                }
                taken += column.Length;
            }
            p.CopyTo(images[device[0]], dataStart + place[0]);
            if (nparity == 2) qs.CopyTo(images[device[1]], dataStart + place[1]);
        }

        static byte Double(byte x) => (byte)((x << 1) ^ ((x & 0x80) != 0 ? 0x1D : 0));

        // XDR nvlists: version and flags, the pairs, then two zero words.
        static byte[] NvList(params byte[][] pairs) => [0, 0, 0, 0, 0, 0, 0, 1, .. pairs.SelectMany(p => p), 0, 0, 0, 0, 0, 0, 0, 0];

        // A pair: its encoded and decoded sizes, the name, the type and element count, the value.
        static byte[] Pair(string name, int type, int count, byte[] value)
        {
            byte[] body = [.. Word(name.Length), .. Encoding.ASCII.GetBytes(name), .. new byte[(4 - name.Length % 4) % 4],
                .. Word(type), .. Word(count), .. value];
            return [.. Word(8 + body.Length), .. Word(8 + body.Length), .. body];
        }

        static byte[] U64(string name, ulong value)
        {
            var v = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(v, value);
            return Pair(name, 8, 1, v);
        }

        static byte[] Str(string name, string value)
            => Pair(name, 9, 1, [.. Word(value.Length), .. Encoding.ASCII.GetBytes(value), .. new byte[(4 - value.Length % 4) % 4]]);

        static byte[] Word(int value)
        {
            var w = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(w, value);
            return w;
        }
    }

    /// <summary>A protective MBR and a GPT (header at LBA 1, 128 entries from LBA 2) of one partition.</summary>
    private static void Gpt(byte[] disk, Guid type, long start, long length)
    {
        long sectors = disk.Length / 512;
        disk[446 + 4] = 0xEE;
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), (uint)(sectors - 1));
        disk[510] = 0x55; disk[511] = 0xAA;
        var entry = disk.AsSpan(1024, 128);
        type.TryWriteBytes(entry);
        Guid.NewGuid().TryWriteBytes(entry[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(entry[32..], start / 512);
        BinaryPrimitives.WriteInt64LittleEndian(entry[40..], (start + length) / 512 - 1);
        var gpt = disk.AsSpan(512, 512);
        "EFI PART"u8.CopyTo(gpt);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[8..], 0x10000);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[12..], 92);
        BinaryPrimitives.WriteInt64LittleEndian(gpt[24..], 1);
        BinaryPrimitives.WriteInt64LittleEndian(gpt[32..], sectors - 1);
        BinaryPrimitives.WriteInt64LittleEndian(gpt[40..], 34);
        BinaryPrimitives.WriteInt64LittleEndian(gpt[48..], sectors - 34);
        BinaryPrimitives.WriteInt64LittleEndian(gpt[72..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[80..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[84..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[88..], Crc32(disk.AsSpan(1024, 128 * 128)));
        BinaryPrimitives.WriteUInt32LittleEndian(gpt[16..], Crc32(gpt[..92]));
    }

    /// <summary>The standard CRC-32 (reflected 0xEDB88320, all-ones start and end).</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>
    /// RAID-5 member images written independently of the reader: stripe s keeps its parity on
    /// member parityOf(s); data follows the parity round the members (symmetric) or fills the
    /// other members from the first (asymmetric).
    /// </summary>
    private static byte[][] Raid5(byte[] data, int n, int chunk, Func<int, int> parityOf, bool symmetric)
    {
        int stripes = data.Length / (chunk * (n - 1));
        var members = Enumerable.Range(0, n).Select(_ => new byte[stripes * chunk]).ToArray();
        for (int s = 0; s < stripes; s++)
        {
            int p = parityOf(s);
            var parity = members[p].AsSpan(s * chunk, chunk);
            for (int d = 0; d < n - 1; d++)
            {
                int member = symmetric ? (p + 1 + d) % n : d < p ? d : d + 1;
                var block = data.AsSpan((s * (n - 1) + d) * chunk, chunk);
                block.CopyTo(members[member].AsSpan(s * chunk));
                for (int i = 0; i < chunk; i++) parity[i] ^= block[i];
            }
        }
        return members;
    }

    /// <summary>
    /// An LVM label in sector 1: "LABELONE", its sector, a CRC of the rest, and the PV header at
    /// 32 — the UUID, the size, the data areas (one, from pe_start) and the metadata areas (one,
    /// or none when <paramref name="mdaSize"/> is 0), each list closed by a zero entry.
    /// </summary>
    private static void LvmLabel(byte[] pv, string uuid, int peStart, int mdaStart, int mdaSize)
    {
        var label = pv.AsSpan(512, 512);
        "LABELONE"u8.CopyTo(label);
        BinaryPrimitives.WriteUInt64LittleEndian(label[8..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(label[20..], 32);
        "LVM2 001"u8.CopyTo(label[24..]);
        Encoding.ASCII.GetBytes(uuid).CopyTo(label[32..]);
        BinaryPrimitives.WriteUInt64LittleEndian(label[64..], (ulong)pv.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(label[72..], (ulong)peStart);
        if (mdaSize > 0)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(label[104..], (ulong)mdaStart);
            BinaryPrimitives.WriteUInt64LittleEndian(label[112..], (ulong)mdaSize);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(label[16..], LvmCrc(label[20..]));
    }

    /// <summary>
    /// A metadata area: its header (CRC, magic, version, start, size, the current text's raw
    /// location) and the text, either right after the header or, with <paramref name="wrap"/>,
    /// that many bytes at the end of the ring and the rest after the header.
    /// </summary>
    private static void LvmMetadata(byte[] pv, int mdaStart, int mdaSize, byte[] text, int wrap = 0)
    {
        var mda = pv.AsSpan(mdaStart, mdaSize);
        " LVM2 x[5A%r0N*>"u8.CopyTo(mda[4..]);
        BinaryPrimitives.WriteUInt32LittleEndian(mda[20..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(mda[24..], (ulong)mdaStart);
        BinaryPrimitives.WriteUInt64LittleEndian(mda[32..], (ulong)mdaSize);
        int at = wrap > 0 ? mdaSize - wrap : 512;
        BinaryPrimitives.WriteUInt64LittleEndian(mda[40..], (ulong)at);
        BinaryPrimitives.WriteUInt64LittleEndian(mda[48..], (ulong)text.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(mda[56..], LvmCrc(text));
        if (wrap > 0)
        {
            text.AsSpan(0, wrap).CopyTo(mda[at..]);
            text.AsSpan(wrap).CopyTo(mda[512..]);
        }
        else text.CopyTo(mda[at..]);
        BinaryPrimitives.WriteUInt32LittleEndian(mda, LvmCrc(mda[4..512]));
    }

    /// <summary>LVM's CRC-32: reflected polynomial 0xEDB88320, seed 0xF597A6CF, no final inversion.</summary>
    private static uint LvmCrc(ReadOnlySpan<byte> data)
    {
        uint crc = 0xF597A6CF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc;
    }
}
