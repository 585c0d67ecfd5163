using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Imaging;

/// <summary>A disk held in memory, with sectors that refuse to read.</summary>
internal sealed class MemoryDisk(byte[] bytes, params long[] badSectors) : ISectorReader
{
    public byte[] Bytes { get; } = bytes;
    public HashSet<long> Bad { get; } = [.. badSectors];
    public int SectorSize => 512;
    public long Length => Bytes.Length;
    public string DevicePath => "memory";
    public int Reads;

    /// <summary>A read that reaches a bad sector brings back nothing, as a raw disk's does.</summary>
    public byte[] Read(long offset, int count)
    {
        Interlocked.Increment(ref Reads);
        if (offset < 0 || offset >= Length || count <= 0) return [];
        var end = Math.Min(Length, offset + count);
        for (var s = offset / 512; s * 512 < end; s++)
            if (Bad.Contains(s)) return [];
        return Bytes.AsSpan((int)offset, (int)(end - offset)).ToArray();
    }

    /// <summary>The bytes an image of this disk holds: bad sectors as zeros.</summary>
    public byte[] AsImaged()
    {
        var copy = (byte[])Bytes.Clone();
        foreach (var s in Bad) Array.Clear(copy, (int)(s * 512), 512);
        return copy;
    }
}

/// <summary>Builds small disks: patterned data, NTFS and FAT boot sectors, a GPT.</summary>
internal static class TestDisks
{
    public static readonly Guid Efi = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    public static readonly Guid BasicData = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    public static readonly Guid Recovery = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

    /// <summary>Bytes that differ in every sector, so a sector in the wrong place shows.</summary>
    public static byte[] Pattern(int length, int seed = 1)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>An NTFS boot sector at <paramref name="offset"/>, with its backup after the last sector.</summary>
    public static void Ntfs(byte[] disk, long offset, long sectors)
    {
        var boot = disk.AsSpan((int)offset, 512);
        boot.Clear();
        boot[0] = 0xEB; boot[1] = 0x52; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], 512);
        boot[13] = 8;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[28..], (uint)(offset / 512));
        BinaryPrimitives.WriteInt64LittleEndian(boot[40..], sectors - 1);
        boot[510] = 0x55; boot[511] = 0xAA;
        boot.CopyTo(disk.AsSpan((int)(offset + (sectors - 1) * 512), 512));
    }

    /// <summary>A FAT32 boot sector at <paramref name="offset"/>.</summary>
    public static void Fat32(byte[] disk, long offset, long sectors)
    {
        var boot = disk.AsSpan((int)offset, 512);
        boot.Clear();
        boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], 512);
        boot[13] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 32);
        boot[16] = 2;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[28..], (uint)(offset / 512));
        BinaryPrimitives.WriteUInt32LittleEndian(boot[32..], (uint)sectors);
        Encoding.ASCII.GetBytes("EFI        FAT32   ").CopyTo(boot[71..]);
        boot[510] = 0x55; boot[511] = 0xAA;
    }

    /// <summary>
    /// A GPT over the whole of <paramref name="disk"/>: protective MBR, header and 128 entries at
    /// the start, their backup at the end.
    /// </summary>
    public static void Gpt(byte[] disk, params (long FirstLba, long Sectors, Guid Type, string Name)[] parts)
    {
        var lbas = disk.Length / 512;
        var entries = new byte[128 * 128];
        for (var i = 0; i < parts.Length; i++)
        {
            var e = entries.AsSpan(i * 128, 128);
            parts[i].Type.TryWriteBytes(e);
            Guid.NewGuid().TryWriteBytes(e[16..]);
            BinaryPrimitives.WriteInt64LittleEndian(e[32..], parts[i].FirstLba);
            BinaryPrimitives.WriteInt64LittleEndian(e[40..], parts[i].FirstLba + parts[i].Sectors - 1);
            Encoding.Unicode.GetBytes(parts[i].Name).CopyTo(e[56..]);
        }
        var mbr = disk.AsSpan(0, 512);
        mbr[446 + 4] = 0xEE;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[(446 + 8)..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[(446 + 12)..], (uint)(lbas - 1));
        mbr[510] = 0x55; mbr[511] = 0xAA;
        var diskGuid = Guid.NewGuid();
        entries.CopyTo(disk, 2 * 512);
        Header(1, lbas - 1, 2).CopyTo(disk, 512);
        entries.CopyTo(disk, (lbas - 33) * 512);
        Header(lbas - 1, 1, lbas - 33).CopyTo(disk, (lbas - 1) * 512);

        byte[] Header(long my, long alternate, long entriesLba)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), 0x00010000);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), 92);
            BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(24), my);
            BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(32), alternate);
            BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(40), 34);
            BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(48), lbas - 34);
            diskGuid.TryWriteBytes(h.AsSpan(56));
            BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(72), entriesLba);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(80), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(84), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(88), Crc32.Compute(entries));
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), Crc32.Compute(h.AsSpan(0, 92)));
            return h;
        }
    }

    /// <summary>
    /// A 16 MiB GPT disk like a small Windows system disk: an EFI partition (FAT32) at 1 MiB,
    /// Windows (NTFS) at 2 MiB and a recovery partition (NTFS) at 12 MiB, each full of data.
    /// </summary>
    public static byte[] SystemDisk(int size = 16 << 20)
    {
        var disk = new byte[size];
        Pattern(size - (2 << 20), 7).CopyTo(disk, 1 << 20);
        Gpt(disk, (2048, 2048, Efi, "EFI system partition"),
                  (4096, 20480, BasicData, "Basic data partition"),
                  (24576, 4096, Recovery, ""));
        Fat32(disk, 2048 * 512L, 2048);
        Ntfs(disk, 4096 * 512L, 20480);
        Ntfs(disk, 24576 * 512L, 4096);
        return disk;
    }
}

/// <summary>A folder for one test's files, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("drp-imaging-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, recursive: true); } catch (IOException) { } }
}
