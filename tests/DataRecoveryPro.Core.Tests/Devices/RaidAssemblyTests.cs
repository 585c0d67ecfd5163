using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Tests.FileSystems;

namespace DataRecoveryPro.Core.Tests.Devices;

/// <summary>
/// Member images the test writes in a known layout, put back together as the RAID builder does:
/// a definition saved and loaded by the store, its members opened, the array built.
/// </summary>
public sealed class RaidAssemblyTests
{
    private const int Chunk = 4096;

    [Fact]
    public void A_saved_raid5_with_a_member_missing_reads_back_as_the_original_bytes()
    {
        using var temp = new TempFolder();
        const int members = 3, stripes = 8;
        var original = TempFolder.Pattern(Chunk * (members - 1) * stripes, 5);
        var images = LeftSymmetric(original, members, parity: 1);
        var sources = images.Select((bytes, i) =>
        {
            var path = temp.Write($"member{i}.img", bytes);
            return new RaidMemberSource($"Member {i + 1}", ImagePath: path, Length: bytes.Length);
        }).ToArray();

        var store = new RaidDefinitionStore(temp.File("settings"));
        store.Save(new RaidDefinition
        {
            Level = RaidLevel.Raid5,
            Members = [sources[0], null, sources[2]],   // member 2 is gone
            StripeBytes = Chunk,
            Rotation = RaidParityRotation.LeftSymmetric,
            Name = "Test Array",
        });
        var saved = Assert.Single(new RaidDefinitionStore(temp.File("settings")).All()).Definition;

        var readers = ScanTargets.OpenRaidMembers(saved, out var opened);
        try
        {
            Assert.NotNull(readers);
            var array = saved.Build(readers);
            Assert.Equal(original.Length, array.Length);
            Assert.Equal(original, array.Read(0, original.Length));
            // A read that starts inside a chunk of the missing member, and crosses into the next.
            Assert.Equal(original[(Chunk + 100)..(3 * Chunk)], array.Read(Chunk + 100, 2 * Chunk - 100));
        }
        finally
        {
            foreach (var handle in opened) handle.Dispose();
        }
    }

    [Fact]
    public void A_raid6_rebuilds_two_missing_members_from_p_and_q()
    {
        using var temp = new TempFolder();
        const int members = 5, stripes = 10;
        var original = TempFolder.Pattern(Chunk * (members - 2) * stripes, 6);
        var images = LeftSymmetric(original, members, parity: 2);
        var sources = images.Select((bytes, i) =>
            new RaidMemberSource($"Member {i + 1}", ImagePath: temp.Write($"m{i}.img", bytes), Length: bytes.Length)).ToArray();

        // Every pair of missing members: a data pair needs P and Q solved together; a pair with
        // P or Q in it needs the other alone.
        for (int a = 0; a < members; a++)
            for (int b = a + 1; b < members; b++)
            {
                var definition = new RaidDefinition
                {
                    Level = RaidLevel.Raid6,
                    Members = sources.Select((s, i) => i == a || i == b ? null : s).ToArray(),
                    StripeBytes = Chunk,
                    Rotation = RaidParityRotation.LeftSymmetric,
                };
                var readers = ScanTargets.OpenRaidMembers(definition, out var opened);
                try
                {
                    Assert.Equal(original, definition.Build(readers!).Read(0, original.Length));
                }
                finally
                {
                    foreach (var handle in opened) handle.Dispose();
                }
            }
    }

    [Fact]
    public void Auto_build_reads_the_layout_from_md_superblocks_and_rebuilds_the_missing_member()
    {
        using var temp = new TempFolder();
        const int members = 3, stripes = 8, dataAt = 8192;
        var original = TempFolder.Pattern(Chunk * (members - 1) * stripes, 7);
        var images = LeftSymmetric(original, members, parity: 1);
        // Members 1 and 3 only, each with an md 1.2 superblock 4 KiB in and its data 8 KiB in.
        var inputs = new List<RaidMemberInput>();
        var readers = new List<ImageFileReader>();
        try
        {
            foreach (int role in new[] { 0, 2 })
            {
                var image = new byte[dataAt + images[role].Length];
                MdSuperblock(role, members, images[role].Length).CopyTo(image, 4096);
                images[role].CopyTo(image, dataAt);
                var path = temp.Write($"md{role}.img", image);
                var reader = ImageFileReader.Open(path)!;
                readers.Add(reader);
                inputs.Add(new RaidMemberInput(reader, new RaidMemberSource($"md{role}", ImagePath: path, Length: image.Length)));
            }

            var result = RaidAutoBuilder.Run(inputs);

            Assert.True(result.Accepted);
            Assert.Equal("md", result.MetadataKind);
            var definition = result.Definition!;
            Assert.Equal(RaidLevel.Raid5, definition.Level);
            Assert.Equal(RaidParityRotation.LeftSymmetric, definition.Rotation);
            Assert.Equal(Chunk, definition.StripeBytes);
            Assert.Null(definition.Members[1]);
            var array = definition.Build([readers[0], null, readers[1]]);
            Assert.Equal(original, array.Read(0, original.Length));
        }
        finally
        {
            foreach (var reader in readers) reader.Dispose();
        }
    }

    [Fact]
    public void Detection_finds_order_stripe_and_rotation_from_the_file_system_on_the_members()
    {
        const int stripe = 16 * 1024, members = 3;
        // A disk of 128 KiB: an MBR whose partition starts at 40 KiB, an NTFS boot sector there,
        // and the master file table's first 16 records 8 KiB further on. The rest is noise.
        var disk = TempFolder.Pattern(8 * stripe, 8);
        Array.Clear(disk, 446, 64);
        disk[510] = 0x55; disk[511] = 0xAA;
        disk[446 + 4] = 0x07;
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), 80);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), 176);
        int boot = 40 * 1024;
        "NTFS    "u8.CopyTo(disk.AsSpan(boot + 3));
        BinaryPrimitives.WriteUInt16LittleEndian(disk.AsSpan(boot + 11), 512);
        disk[boot + 13] = 8;
        BinaryPrimitives.WriteUInt64LittleEndian(disk.AsSpan(boot + 48), 2);
        disk[boot + 510] = 0x55; disk[boot + 511] = 0xAA;
        for (int r = 0; r < 16; r++) "FILE"u8.CopyTo(disk.AsSpan(boot + 8192 + r * 1024));
        var images = LeftSymmetric(disk, members, parity: 1, stripe);

        var detection = RaidDetector.Detect(OutOfOrder(images), new RaidDetectOptions());

        Assert.Equal(RaidConfidence.High, detection.Confidence);
        var best = detection.Best!.Definition;
        Assert.Equal(RaidLevel.Raid5, best.Level);
        Assert.Equal(stripe, best.StripeBytes);
        Assert.Equal(RaidParityRotation.LeftSymmetric, best.Rotation);
        Assert.Equal(["Member 1", "Member 2", "Member 3"], best.Members.Select(m => m!.Name));
    }

    /// <summary>
    /// A new ext4 volume, with no partition table, striped over three members with 64 KiB chunks:
    /// its superblock at the start, the backups in groups 1, 3, 5, 7 and 9 and its folders place
    /// the level, order, stripe and rotation.
    /// </summary>
    [Theory]
    [InlineData(RaidLevel.Raid0)]
    [InlineData(RaidLevel.Raid5)]
    public void Detection_auto_build_and_check_find_an_ext4_array_given_out_of_order(RaidLevel level)
    {
        using var temp = new TempFolder();
        var path = temp.File("ext4.img");
        // 4 KiB blocks in groups of 256 rather than 32,768, so that 12 MiB hold five backups.
        VolumeReadingTests.Run("mke2fs", $"-q -F -t ext4 -b 4096 -g 256 \"{path}\" 3072");
        var images = LeftSymmetric(File.ReadAllBytes(path), 3, parity: level == RaidLevel.Raid5 ? 1 : 0, 64 * 1024);

        AssertFound(OutOfOrder(images), level);
    }

    /// <summary>
    /// A 16 MiB ext4 volume of 1 KiB blocks on a RAID-0 with 64 KiB chunks: with members 1 and 2
    /// swapped its superblock is gone from the array's start, and group 1's backup, on the member
    /// that kept its place, does not make that layout a fit.
    /// </summary>
    [Fact]
    public void Check_does_not_fit_a_layout_that_reads_its_ext_volume_only_from_a_backup_superblock()
    {
        using var temp = new TempFolder();
        var path = temp.File("ext4.img");
        VolumeReadingTests.Run("mke2fs", $"-q -F -t ext4 -b 1024 \"{path}\" 16384");
        var images = LeftSymmetric(File.ReadAllBytes(path), 3, parity: 0, 64 * 1024);
        ISectorReader[] readers = [.. images.Select((m, i) => new MemoryReader(m, $"m{i}"))];
        var layout = new RaidDefinition
        {
            Level = RaidLevel.Raid0,
            Members = [.. images.Select((m, i) => new RaidMemberSource($"Member {i + 1}", ImagePath: $"/images/m{i}.img", Length: m.Length))],
            StripeBytes = 64 * 1024,
        };

        Assert.Equal(1, RaidDetector.Check(layout, readers).Score);
        var swapped = RaidDetector.Check(layout with { Members = [layout.Members[1], layout.Members[0], layout.Members[2]] },
            [readers[1], readers[0], readers[2]]);
        Assert.True(swapped.Score < 0.6, $"{swapped.Matched}/{swapped.Checked} with members 1 and 2 swapped");
    }

    /// <summary>
    /// A RAID-0 of an MBR disk with an NTFS partition at 1 MiB, 64 KiB chunks: the MFT's mirror
    /// ranks the 64 KiB layout above the 32 KiB one that places the partition's first 32 KiB,
    /// boot sector and MFT records included, alike.
    /// </summary>
    [Fact]
    public void Detection_auto_build_and_check_find_a_raid0_of_an_mbr_disk_holding_ntfs()
    {
        using var temp = new TempFolder();
        var path = temp.File("ntfs.img");
        using (var volume = File.Create(path)) volume.SetLength(5 << 20);
        VolumeReadingTests.Run("mkntfs", $"-q -F -f -p 2048 -L DATA \"{path}\"");
        var disk = new byte[6 << 20];
        File.ReadAllBytes(path).CopyTo(disk, 1 << 20);
        disk[446 + 4] = 0x07;
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), 2048);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), 10240);
        disk[510] = 0x55; disk[511] = 0xAA;

        AssertFound(OutOfOrder(LeftSymmetric(disk, 3, parity: 0, 64 * 1024)), RaidLevel.Raid0);
    }

    /// <summary>
    /// Detect ranks first, ahead of every other layout, the one the images were written in (64 KiB
    /// chunks, left-symmetric, members 1 to 3); Auto Build accepts it; Check scores it in full and
    /// the same layout with members 2 and 3 swapped lower.
    /// </summary>
    private static void AssertFound(List<RaidMemberInput> inputs, RaidLevel level)
    {
        var detection = RaidDetector.Detect(inputs, new RaidDetectOptions());
        Assert.Equal(RaidConfidence.High, detection.Confidence);
        var best = detection.Best!.Definition;
        Assert.Equal(level, best.Level);
        Assert.Equal(64 * 1024, best.StripeBytes);
        Assert.Equal(RaidParityRotation.LeftSymmetric, best.Rotation);
        Assert.Equal(["Member 1", "Member 2", "Member 3"], best.Members.Select(m => m!.Name));

        var result = RaidAutoBuilder.Run(inputs);
        Assert.True(result.Accepted);
        Assert.Equal(best.Key, result.Definition!.Key);

        var readers = best.Members.Select(m => inputs.Single(i => i.Source == m).Reader).ToArray();
        var right = RaidDetector.Check(best, readers);
        var swapped = RaidDetector.Check(best with { Members = [best.Members[0], best.Members[2], best.Members[1]] },
            [readers[0], readers[2], readers[1]]);
        Assert.Equal(1, right.Score);
        Assert.True(swapped.Score < right.Score, $"{swapped.Matched}/{swapped.Checked} with members 2 and 3 swapped");
    }

    /// <summary>The member images handed over in another order than the array's: 3, 1, 2.</summary>
    private static List<RaidMemberInput> OutOfOrder(byte[][] images) =>
        new[] { 2, 0, 1 }.Select(i => new RaidMemberInput(new MemoryReader(images[i], $"m{i}"),
            new RaidMemberSource($"Member {i + 1}", ImagePath: $"/images/m{i}.img", Length: images[i].Length))).ToList();

    /// <summary>A member held in memory.</summary>
    private sealed class MemoryReader(byte[] bytes, string name) : ISectorReader
    {
        public int SectorSize => 512;
        public long Length => bytes.Length;
        public string DevicePath => name;
        public byte[] Read(long offset, int count) =>
            offset < 0 || count <= 0 || offset >= bytes.Length ? [] : bytes[(int)offset..(int)Math.Min(bytes.Length, offset + count)];
    }

    /// <summary>An md version-1 superblock as md writes it 4 KiB into a 1.2 member, its data 8 KiB in.</summary>
    private static byte[] MdSuperblock(int role, int disks, int dataBytes, int level = 5, int layout = 2, long usedBytes = -1)
    {
        var sb = new byte[4096];
        BinaryPrimitives.WriteUInt32LittleEndian(sb, 0xA92B4EFC);
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(4), 1);
        for (int i = 0; i < 16; i++) sb[16 + i] = (byte)(0x40 + i + level);  // set uuid
        "test:0"u8.CopyTo(sb.AsSpan(32));
        BinaryPrimitives.WriteInt32LittleEndian(sb.AsSpan(72), level);
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(76), (uint)layout);
        BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(80), (ulong)(usedBytes < 0 ? dataBytes : usedBytes) / 512);
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(88), Chunk / 512);
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(92), (uint)disks);
        BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(128), 16);         // data offset, sectors
        BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(136), (ulong)dataBytes / 512);
        BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(144), 8);          // superblock offset
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(160), (uint)role); // dev_number
        BinaryPrimitives.WriteUInt64LittleEndian(sb.AsSpan(200), 10);         // events
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(220), (uint)disks);// max_dev
        for (int d = 0; d < disks; d++) BinaryPrimitives.WriteUInt16LittleEndian(sb.AsSpan(256 + 2 * d), (ushort)d);
        ulong sum = 0;
        for (int i = 0; i < 256 + 2 * disks - 3; i += 4)
            if (i != 216) sum += BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(i));
        if ((256 + 2 * disks) % 4 == 2) sum += BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(256 + 2 * disks - 2));
        BinaryPrimitives.WriteUInt32LittleEndian(sb.AsSpan(216), (uint)((sum & 0xFFFFFFFF) + (sum >> 32)));
        return sb;
    }

    /// <summary>A member image: the superblock 4 KiB in, the member's data from 8 KiB on.</summary>
    private static byte[] MdMember(byte[] superblock, byte[] data)
    {
        var image = new byte[8192 + data.Length];
        superblock.CopyTo(image, 4096);
        data.CopyTo(image, 8192);
        return image;
    }

    [Theory]
    [InlineData(-1, 0, 2)]      // linear
    [InlineData(0, 0, 3)]       // striped
    [InlineData(1, 0, 2)]       // mirrored
    [InlineData(10, 0x102, 4)]  // RAID-10, near 2
    public void Md_volume_sets_on_member_images_are_found_and_read_as_the_original_bytes(int level, int layout, int disks)
    {
        using var temp = new TempFolder();
        const int perMember = 8 * Chunk;
        int dataMembers = level switch { 1 => 1, 10 => disks / 2, _ => disks };
        var original = TempFolder.Pattern(perMember * dataMembers, 10 + level);
        var members = Enumerable.Range(0, disks).Select(_ => new byte[perMember]).ToArray();
        for (int c = 0; c < original.Length / Chunk; c++)
        {
            var chunk = original.AsSpan(c * Chunk, Chunk);
            switch (level)
            {
                case -1: chunk.CopyTo(members[c / 8].AsSpan(c % 8 * Chunk)); break;
                case 0: chunk.CopyTo(members[c % disks].AsSpan(c / disks * Chunk)); break;
                case 1: foreach (var m in members) chunk.CopyTo(m.AsSpan(c * Chunk)); break;
                default:
                    // Near 2: logical chunk c is RAID-0 blocks 2c and 2c + 1.
                    for (int copy = 0; copy < 2; copy++)
                    {
                        int block = 2 * c + copy;
                        chunk.CopyTo(members[block % disks].AsSpan(block / disks * Chunk));
                    }
                    break;
            }
        }
        var paths = members.Select((data, role) => temp.Write($"md{role}.img",
            MdMember(MdSuperblock(role, disks, perMember, level, layout, level == 1 ? perMember : 0), data))).ToList();

        // As the RAID And Volume Sets list opens them: the images searched, the sets put together.
        using var host = VirtualVolumeHost.Open(Array.Empty<PhysicalDisk>(), paths);
        var volume = Assert.Single(host.Volumes, v => v.Technology == VolumeTechnology.LinuxMdRaid);
        Assert.Equal(disks, volume.MembersFound);
        Assert.NotNull(volume.Reader);
        Assert.Equal(original.Length, volume.Reader.Length);
        Assert.Equal(original, volume.Reader.Read(0, original.Length));
    }

    /// <summary>
    /// Member images of md's left-symmetric layout, written independently of the reader: parity P
    /// rotates down from the last member, Q follows it, and the data starts after them. Q weights
    /// data chunk d by g^d in GF(2^8) over 0x11D. With no parity, the data chunks go to the
    /// members in turn (RAID-0).
    /// </summary>
    private static byte[][] LeftSymmetric(byte[] data, int n, int parity, int chunk = Chunk)
    {
        int perStripe = n - parity, stripes = data.Length / (chunk * perStripe);
        var members = Enumerable.Range(0, n).Select(_ => new byte[stripes * chunk]).ToArray();
        for (int s = 0; s < stripes; s++)
        {
            int p = parity == 0 ? 0 : n - 1 - s % n, q = (p + 1) % n;
            var pBlock = members[p].AsSpan(s * chunk, chunk);
            var qBlock = parity == 2 ? members[q].AsSpan(s * chunk, chunk) : default;
            for (int d = 0; d < perStripe; d++)
            {
                int member = (p + parity + d) % n;
                var block = data.AsSpan((s * perStripe + d) * chunk, chunk);
                block.CopyTo(members[member].AsSpan(s * chunk));
                byte weight = Power(d);
                for (int i = 0; i < chunk; i++)
                {
                    if (parity > 0) pBlock[i] ^= block[i];
                    if (parity == 2) qBlock[i] ^= Multiply(weight, block[i]);
                }
            }
        }
        return members;
    }

    private static byte Power(int exponent)
    {
        byte value = 1;
        for (int i = 0; i < exponent; i++) value = Multiply(value, 2);
        return value;
    }

    private static byte Multiply(byte a, byte b)
    {
        int result = 0, x = a;
        for (int bit = 0; bit < 8; bit++)
        {
            if ((b & (1 << bit)) != 0) result ^= x;
            x <<= 1;
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
        return (byte)result;
    }
}
