namespace DataRecoveryPro.Core.Licensing;

using System.Management;
using System.Runtime.InteropServices;

/// <summary>
/// What this computer is and what it is made of.
/// </summary>
/// <remarks>
/// Gathered once per process and then kept. Querying the firmware is not instantaneous,
/// and none of these facts change while the process is running — so there is no point
/// asking a second time.
/// </remarks>
public sealed record SystemDetails(
    string? Cpu,
    double? RamGb,
    string? Motherboard,
    string? Gpu,
    string OperatingSystem,
    IReadOnlyDictionary<string, object?> Extra)
{
    private static readonly object Gate = new();
    private static SystemDetails? _cached;

    /// <summary>
    /// The details for this machine, collected the first time and held after that.
    /// </summary>
    /// <remarks>Thread-safe; every caller asks, exactly one reads.</remarks>
    public static SystemDetails Collect()
    {
        lock (Gate)
        {
            // The lock makes Read run at most once per process even under concurrent first calls;
            // later callers wait only for the lock.
            return _cached ??= Read();
        }
    }

    private static SystemDetails Read()
    {
        string? cpu = null, motherboard = null, gpu = null, osName = null, osBuild = null;
        string? manufacturer = null, model = null;
        double? ram = null;
        int? cores = null, threads = null;

        // Off Windows every hardware field stays null, and only the Environment-based OS string
        // and the extras are filled.
        if (System.OperatingSystem.IsWindows())
        {
            // The callback sets cores and threads as a side effect, so they come from the same
            // processor entry as the name.
            cpu = First("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", o =>
            {
                cores = AsInt(o["NumberOfCores"]);
                threads = AsInt(o["NumberOfLogicalProcessors"]);
                return Clean(o["Name"]);
            });

            // Only fills locals through side effects; returning null means the first row is used
            // and the rest are walked through.
            First("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", o =>
            {
                manufacturer = Clean(o["Manufacturer"]);
                model = Clean(o["Model"]);
                if (o["TotalPhysicalMemory"] is ulong bytes && bytes > 0)
                {
                    // Bytes to GiB, rounded to one decimal place; for example 17,179,869,184 bytes
                    // gives 16.0.
                    ram = Math.Round(bytes / 1024d / 1024 / 1024, 1);
                }
                return null;
            });

            motherboard = First("SELECT Manufacturer, Product FROM Win32_BaseBoard", o =>
                Join(Clean(o["Manufacturer"]), Clean(o["Product"])));

            gpu = First("SELECT Name FROM Win32_VideoController", o => Clean(o["Name"]));

            First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem", o =>
            {
                osName = Clean(o["Caption"]);
                osBuild = Clean(o["BuildNumber"]);
                return null;
            });
        }

        // Falls back to the runtime's version string when the OS query gave nothing, and to the
        // runtime build number when only the build is missing.
        var os = osName is null
            ? Environment.OSVersion.VersionString
            : $"{osName} (build {osBuild ?? Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

        var extra = new Dictionary<string, object?>
        {
            ["manufacturer"] = manufacturer,
            ["model"] = model,
            ["cores"] = cores,
            ["threads"] = threads,
            ["osVersion"] = Environment.OSVersion.Version.ToString(),
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["timeZone"] = TimeZoneInfo.Local.Id,
            ["utcOffsetMinutes"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes,
            ["language"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
            ["region"] = System.Globalization.CultureInfo.CurrentCulture.Name,
        };

        // A null extra is an absent fact, not a fact that happens to be called null.
        foreach (var key in extra.Where(p => p.Value is null).Select(p => p.Key).ToList())
        {
            extra.Remove(key);
        }

        return new SystemDetails(cpu, ram, motherboard, gpu, os, extra);
    }

    /// <summary>
    /// A fresh set of diagnostic facts, with the one that changes re-read.
    /// </summary>
    /// <remarks>
    /// Everything else is cached, because none of it changes while the process runs —
    /// but the local time does.
    /// </remarks>
    public IReadOnlyDictionary<string, object?> ExtraNow() => new Dictionary<string, object?>(Extra)
    {
        ["localTime"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz",
            System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Returns the first non-null pick across rows, or null when there are no rows, none match, or
    /// the query fails or times out after 5 seconds.
    /// </summary>
    private static string? First(string query, Func<ManagementBaseObject, string?> pick)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);

            foreach (var item in searcher.Get())
            {
                // Each row is disposed even when the loop returns early.
                using (item)
                {
                    var value = pick(item);
                    if (value is not null)
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
            // A Management query that fails is a fact that could not be observed, not an error.
        }
        return null;
    }

    private static string? Clean(object? value)
    {
        // Empty values and common firmware placeholder strings count as unknown. Longer values are
        // cut to 200 characters.
        var s = value?.ToString()?.Trim();
        if (string.IsNullOrEmpty(s)
            || s.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Default string", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return s.Length <= 200 ? s : s[..200];
    }

    private static string? Join(string? a, string? b)
        => (a, b) == (null, null) ? null : $"{a} {b}".Trim();

    private static int? AsInt(object? value)
        => value is null ? null : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
}
