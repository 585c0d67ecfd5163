using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// Identifies this machine by its own hardware. The identifier uses the first
/// motherboard serial number, processor id, and disk serial, in that order, each
/// prefixed so that the same characters read as the same part.
/// </summary>
public static class HardwareId
{
    private static string? _cachedHwid;
    private static IReadOnlyList<string>? _cachedCandidates;

    /// <summary>
    /// The hardware fingerprint for this machine, as a lower-case hexadecimal
    /// SHA-256. Reads the hardware once and keeps the result, because WMI is
    /// not something to wait on twice and the answer cannot change in a single
    /// run.
    /// </summary>
    public static string Get()
    {
        // Only the first disk reporting a serial is used here; the other disks count only in
        // Candidates.
        if (_cachedHwid != null) return _cachedHwid;

        var (board, cpu, disks) = Read();
        _cachedHwid = Compose(board, cpu, disks.Count > 0 ? disks[0] : null);
        return _cachedHwid;
    }

    /// <summary>
    /// Every identifier this machine answers to: <see cref="Get"/> itself first, then the
    /// same board and processor composed with each of the first sixteen disks in turn,
    /// with no identifier repeated. Read once and kept.
    /// </summary>
    public static IReadOnlyList<string> Candidates()
    {
        if (_cachedCandidates != null) return _cachedCandidates;

        var (board, cpu, disks) = Read();

        var all = new List<string> { Get() };
        foreach (var disk in disks.Take(16))
        {
            var fallback = Compose(board, cpu, disk);
            // The first disk composes to the same value as Get(), so this check keeps it from
            // appearing twice.
            if (!all.Contains(fallback)) all.Add(fallback);
        }

        _cachedCandidates = all;
        return all;
    }

    /// <summary>
    /// Combines already-read hardware facts into the identifier.
    /// </summary>
    internal static string Compose(string? board, string? cpu, string? disk)
    {
        var sb = new StringBuilder();
        // The prefixes and ';' stop one part's text from passing for another's. A board "X" with
        // no processor hashes "MB:X;" and never "CPU:X;".
        if (board is not null) sb.Append("MB:").Append(board).Append(';');
        if (cpu is not null) sb.Append("CPU:").Append(cpu).Append(';');
        if (disk is not null) sb.Append("DISK:").Append(disk).Append(';');

        // With no hardware read at all, the machine name, user name and processor
        // count stand in.
        if (sb.Length == 0)
            sb.Append("ENV:").Append(Environment.MachineName)
              .Append(';').Append(Environment.UserName)
              .Append(';').Append(Environment.ProcessorCount);

        // Example: board "B1", no processor id and disk "D9" hash "MB:B1;DISK:D9;". The result is
        // always 64 lower-case hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static (string? board, string? cpu, List<string> disks) Read()
    {
        string? board = null;
        string? cpu = null;
        var disks = new List<string>();

        // Each query has its own try, so one that fails leaves the other parts as they were read.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                var value = mo["SerialNumber"]?.ToString()?.Trim();
                // Placeholder serials are skipped and the next board row is tried. If none
                // qualifies, the board drops out of the identifier.
                if (!string.IsNullOrWhiteSpace(value) && value != "None"
                    && value != "To be filled by O.E.M.") { board = value; break; }
            }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                var value = mo["ProcessorId"]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value)) { cpu = value; break; }
            }
        }
        catch { }

        // Every disk that reports a serial number, in the order WMI returns them.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                var value = mo["SerialNumber"]?.ToString()?.Trim();
                // Repeated serials are kept here. Candidates drops any repeated identifier.
                if (!string.IsNullOrWhiteSpace(value)) disks.Add(value);
            }
        }
        catch { }

        return (board, cpu, disks);
    }
}
