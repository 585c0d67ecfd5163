using System.Management;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Windows' own Shrink Volume and Extend Volume, through the Storage Management API
/// (<c>MSFT_Partition</c>): the same calls Disk Management makes, so Windows moves its files out
/// of the way itself and nothing here touches a file system's structures.
/// </summary>
public static class PartitionResize
{
    private const string Scope = @"\\.\ROOT\Microsoft\Windows\Storage";

    /// <summary>
    /// The volume's size now, and the smallest and largest Windows would resize it to; null when
    /// the letter names no partition Windows can resize.
    /// </summary>
    public static ResizeLimits? Query(string letter, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var partition = ByLetter(letter);
        if (partition is null) return null;
        var (min, max) = Supported(partition);
        return new ResizeLimits(Convert.ToInt64(partition["Size"]), min, max);
    }

    /// <summary>Resizes the volume on <paramref name="letter"/> to <paramref name="size"/> bytes.</summary>
    /// <exception cref="InvalidOperationException">Windows refused the resize.</exception>
    public static void Resize(string letter, long size, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var partition = ByLetter(letter)
            ?? throw new InvalidOperationException($"There is no partition with the letter {letter}.");
        Invoke(partition, size);
        AuditLog.Info("clone", $"{letter} resized to {size:N0} bytes.");
    }

    /// <summary>
    /// Grows the partition that starts at <paramref name="offset"/> on disk
    /// <paramref name="disk"/> to the largest size Windows allows, and returns that size.
    /// </summary>
    /// <exception cref="InvalidOperationException">Windows refused, or there is no such partition.</exception>
    public static long ExtendOnDisk(int disk, long offset, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var searcher = new ManagementObjectSearcher(Scope,
            $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {disk} AND Offset = {offset}");
        using var found = searcher.Get();
        using var partition = found.Cast<ManagementObject>().FirstOrDefault()
            ?? throw new InvalidOperationException($"Windows lists no partition at byte {offset:N0} of Disk {disk}.");
        var (_, max) = Supported(partition);
        if (max > Convert.ToInt64(partition["Size"])) Invoke(partition, max);
        return max;
    }

    private static ManagementObject? ByLetter(string letter)
    {
        var l = letter.Trim().TrimEnd(':', '\\');
        if (l.Length != 1 || !char.IsAsciiLetter(l[0])) return null;
        using var searcher = new ManagementObjectSearcher(Scope,
            $"SELECT * FROM MSFT_Partition WHERE DriveLetter = '{char.ToUpperInvariant(l[0])}'");
        using var found = searcher.Get();
        return found.Cast<ManagementObject>().FirstOrDefault();
    }

    private static (long Min, long Max) Supported(ManagementObject partition)
    {
        using var result = partition.InvokeMethod("GetSupportedSize", null, null);
        Check(result, "The sizes this volume can take could not be read");
        return (Convert.ToInt64(result["SizeMin"]), Convert.ToInt64(result["SizeMax"]));
    }

    private static void Invoke(ManagementObject partition, long size)
    {
        using var input = partition.GetMethodParameters("Resize");
        input["Size"] = (ulong)size;
        using var result = partition.InvokeMethod("Resize", input, null);
        Check(result, "Windows did not resize the volume");
    }

    private static void Check(ManagementBaseObject result, string what)
    {
        var code = Convert.ToUInt32(result["ReturnValue"]);
        if (code != 0)
            throw new InvalidOperationException(
                $"{what} (error {code}){(result["ExtendedStatus"] is { } status ? ": " + status : "")}.");
    }
}
