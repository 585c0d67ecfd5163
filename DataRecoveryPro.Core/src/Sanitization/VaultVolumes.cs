using System;
using System.Collections.Generic;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// One file system found inside a source, with the reader a scan walks it through.
/// </summary>
public sealed record VaultVolume(
    string Label,
    ISectorReader Reader,
    long StartOffset,
    long LengthBytes,
    string TypeName);

/// <summary>
/// Finds the volumes inside an opened vault the way the lab does for an ordinary drive, and hands back
/// one readable window per volume.
///
/// <para>
/// The partition table in the first block is read and each valid partition becomes its own window.
/// Where the table is empty or names nothing readable the device is handed over whole and signature
/// carving does the work.
/// </para>
///
/// <para>
/// Nothing here restricts which types are found. The label is the name the lab already shows on a real
/// partition — its type, not a filesystem verdict.
/// </para>
/// </summary>
public static class VaultVolumes
{
    /// <summary>
    /// The volumes a scan should walk, in the order they should be attempted.
    ///
    /// <para>
    /// When the partition table yields nothing scannable the whole device comes back as one window, so
    /// the caller can treat the two cases identically and never check for emptiness itself.
    /// </para>
    /// </summary>
    public static IReadOnlyList<VaultVolume> Enumerate(VaultSectorReader vault)
    {
        ArgumentNullException.ThrowIfNull(vault);

        var result = new List<VaultVolume>();

        // The partition table is read through the vault reader, so unreadable blocks look like
        // absent sectors.
        PartitionTable.Result table = PartitionTable.Read(vault);
        foreach (PartitionEntry partition in table.Partitions)
        {
            // Entries that do not look valid, start at zero, are empty or begin past the vault's end
            // are skipped.
            if (!partition.LooksValid || partition.StartOffset <= 0 || partition.LengthBytes <= 0
                || partition.StartOffset >= vault.Length)
            {
                continue;
            }

            // A partition claiming more than the vault holds is cut at the vault's end. For
            // example, a partition at 1 MB claiming 10 GB on an 8 GB vault gets 8 GB minus 1 MB.
            long length = Math.Min(partition.LengthBytes, vault.Length - partition.StartOffset);
            string label = $"Partition {partition.Index} — {partition.TypeName}, {FormatBytes(length)}";
            // The window borrows the vault reader, so the vault must stay open while any returned
            // volume is scanned.
            result.Add(new VaultVolume(
                label,
                new SlicedSectorReader(vault, partition.StartOffset, length, label),
                partition.StartOffset,
                length,
                partition.TypeName));
        }

        // The list is never empty: the whole device stands in when no partition survives.
        if (result.Count == 0)
        {
            // Nothing scannable: the table is absent or names nothing. Scan the whole device from
            // offset zero.
            result.Add(new VaultVolume(
                "Whole Device — " + FormatBytes(vault.Length),
                vault,
                0,
                vault.Length,
                table.Scheme == PartitionScheme.None ? "No Partition Table" : "Whole Device"));
        }

        return result;
    }

    private static string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int index = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536 bytes
        // gives "1.5 KB".
        while (value >= 1024 && index < suffix.Length - 1)
        {
            value /= 1024.0;
            index++;
        }
        return $"{value:0.##} {suffix[index]}";
    }
}
