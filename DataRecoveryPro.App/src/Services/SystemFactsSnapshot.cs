/*
 * Describes this machine by running WMI queries for the Windows edition and build, the processor
 * name and the total memory. Each query goes through Query, which returns the first non-empty
 * value it picks or null. A null passes down the `??` chain to an environment value or a localized
 * "Not Available".
 */
using System.Management;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The machine the operator is sitting at, described once, on a worker thread. WMI is the slow part
/// of opening Settings, and none of these values can change while the app is running.
/// </summary>
public sealed record SystemFactsSnapshot(
    string ComputerName,
    string Windows,
    string Processor,
    string Memory)
{
    public static SystemFactsSnapshot Read()
    {
        var windows = Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem",
                           o => o["Caption"]?.ToString()?.Replace("Microsoft ", "")
                              + " (" + Loc.F("Build {0}", o["BuildNumber"]) + ")")
                      ?? Environment.OSVersion.VersionString;

        var processor = Query("SELECT Name FROM Win32_Processor", o => o["Name"]?.ToString()?.Trim())
                        ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                        ?? Loc.T("Not Available");

        // The byte count is divided by 1024 three times and shown with at most one decimal, so
        // 13,421,772,800 bytes becomes "12.5 GB".
        var memory = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem",
                          o => ulong.TryParse(o["TotalPhysicalMemory"]?.ToString(), out var bytes)
                              ? $"{bytes / 1024d / 1024 / 1024:0.#} GB" : null)
                     ?? Loc.T("Not Available");

        return new SystemFactsSnapshot(AppInfo.ComputerName, windows, processor, memory);
    }

    static string? Query(string wql, Func<ManagementBaseObject, string?> pick)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            foreach (var row in searcher.Get())
            {
                var value = pick(row);
                // A row whose picker gives null or an empty string is skipped, so a later row can
                // still answer.
                if (value is { Length: > 0 }) return value;
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                     or UnauthorizedAccessException)
        {
            AuditLog.Debug("system", $"'{wql}' did not answer: {ex.Message}");
        }
        return null;
    }
}
