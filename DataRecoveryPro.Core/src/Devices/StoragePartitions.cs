using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

/// <summary>The partition table the live volumes sit on.</summary>
/// <remarks>
/// The machine's own account of its tables, with each record's byte offset and type.
/// <para>The query is the Windows Storage API and carries no PowerShell and no external
/// binary. A machine the API declines yields an empty list - absence is not an error
/// here.</para>
/// </remarks>
public static class StoragePartitions
{
    /// <summary>Every partitioned disk's records, ordered by disk then by offset.</summary>
    public static IReadOnlyList<StoragePartition> Query()
    {
        var found = new List<StoragePartition>();
        try
        {
            // MSFT_Partition is queried in this Storage namespace; the connection is made first so
            // a refused connection falls into the catch below.
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(
                "SELECT DiskNumber, PartitionNumber, DriveLetter, Offset, Size, GptType, MbrType, "
                + "IsSystem, IsBoot, IsHidden FROM MSFT_Partition"));
            foreach (ManagementObject p in searcher.Get())
            {
                // Each result wraps a COM object, and disposing it inside the loop releases it at
                // once instead of leaving every one to the finalizer.
                using (p)
                {
                    // A record without a usable disk number cannot be ordered or tied to a disk,
                    // so it is dropped rather than filed under disk 0.
                    if (ToInt(p["DiskNumber"]) is not { } disk || disk < 0) continue;
                    // DriveLetter can arrive as a char or as its numeric code; anything that is
                    // not a letter becomes null.
                    var letter = p["DriveLetter"] switch
                    {
                        char c when char.IsLetter(c) => char.ToUpperInvariant(c) + ":",
                        ushort u when char.IsLetter((char)u) => char.ToUpperInvariant((char)u) + ":",
                        _ => null,
                    };
                    // Missing or unconvertible numeric fields become 0, so the partition is still
                    // listed.
                    found.Add(new StoragePartition(
                        disk,
                        ToInt(p["PartitionNumber"]) ?? 0,
                        letter,
                        ToLong(p["Offset"]) ?? 0,
                        ToLong(p["Size"]) ?? 0,
                        Describe(p["GptType"] as string, ToInt(p["MbrType"])),
                        p["IsSystem"] is true, p["IsBoot"] is true, p["IsHidden"] is true));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Only these failures are absorbed; partitions already read stay in the list that is
            // returned.
            AuditLog.Debug("devices", $"Storage partition inventory unavailable: {ex.Message}");
        }

        // The sort happens here because the query promises no order.
        return found.OrderBy(p => p.DiskNumber).ThenBy(p => p.Offset).ToList();
    }

    /// <summary>A partition's type in words, for the record that says what was there.</summary>
    /// <remarks>The GUIDs are the standard GPT type GUIDs; an MBR type is a single byte.
    /// An unknown MBR type keeps its raw number; an unknown GPT type is named only as a
    /// GPT partition.</remarks>
    public static string Describe(string gptType, int? mbrType)
    {
        // A GPT type takes precedence, and the MBR type is used only when it is absent. Braces and
        // case are stripped so both spellings of a GUID match.
        if (!string.IsNullOrWhiteSpace(gptType))
            return gptType.Trim('{', '}').ToLowerInvariant() switch
            {
                "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI System Partition",
                "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "Microsoft Reserved",
                "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic Data Partition",
                "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Windows Recovery Partition",
                "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => "Dynamic Disk Metadata",
                "af9b60a0-1431-4f62-bc68-3311714a69ad" => "Dynamic Disk Data",
                "0fc63daf-8483-4772-8e79-3d69d8477de4" => "Linux File System",
                "48465300-0000-11aa-aa11-00306543ecac" => "Apple HFS+",
                "7c3457ef-0000-11aa-aa11-00306543ecac" => "Apple APFS",
                _ => "GPT Partition",
            };
        // Type 0 marks an unused MBR slot, so it gets only the generic name.
        return mbrType switch
        {
            null or 0 => "Partition",
            0x07 => "NTFS / exFAT Partition",
            0x0B or 0x0C => "FAT32 Partition",
            0x06 or 0x0E => "FAT16 Partition",
            0x27 => "Windows Recovery Partition",
            0x83 => "Linux Partition",
            0xEE => "GPT Protective",
            _ => $"MBR Type 0x{mbrType:X2}",
        };
    }

    /// <summary>
    /// Convert accepts the various boxed integer types WMI returns. A value that does not fit, such
    /// as a UInt64 above int range, yields null instead of throwing.
    /// </summary>
    private static int? ToInt(object value)
    {
        try { return value is null ? null : Convert.ToInt32(value); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    private static long? ToLong(object value)
    {
        try { return value is null ? null : Convert.ToInt64(value); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }
}
