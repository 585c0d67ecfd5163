using System.Management;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// A Volume Shadow Copy of one volume: a frozen, consistent view of it at the moment it was
/// taken, read through <see cref="DevicePath"/> while Windows goes on using the volume. Disposing
/// deletes the shadow.
/// </summary>
public sealed class VolumeShadow : IDisposable
{
    private readonly string _id;
    private bool _deleted;

    private VolumeShadow(string id, string devicePath, string letter)
    {
        _id = id;
        DevicePath = devicePath;
        Letter = letter;
    }

    /// <summary>The shadow's device, e.g. <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3</c>.</summary>
    public string DevicePath { get; }

    /// <summary>The volume the shadow is of.</summary>
    public string Letter { get; }

    /// <summary>Takes a shadow copy of the volume on <paramref name="letter"/>.</summary>
    /// <exception cref="InvalidOperationException">Windows did not take it.</exception>
    public static VolumeShadow Create(string letter)
    {
        var volume = letter.Trim().TrimEnd('\\', ':') + @":\";
        using var shadowClass = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
        using var input = shadowClass.GetMethodParameters("Create");
        input["Volume"] = volume;
        input["Context"] = "ClientAccessible";
        using var result = shadowClass.InvokeMethod("Create", input, null);
        var code = Convert.ToUInt32(result["ReturnValue"]);
        if (code != 0)
            throw new InvalidOperationException($"Windows did not take a shadow copy of {volume} (error {code}).");
        var id = (string)result["ShadowID"];

        using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2",
            $"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID = '{id}'");
        using var found = searcher.Get();
        var device = found.Cast<ManagementObject>().Select(o => (string)o["DeviceObject"]).FirstOrDefault()
            ?? throw new InvalidOperationException($"The shadow copy of {volume} was taken but cannot be found.");
        AuditLog.Info("clone", $"Shadow copy of {volume} taken: {device}.");
        return new VolumeShadow(id, device, volume);
    }

    public void Dispose()
    {
        if (_deleted) return;
        _deleted = true;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2",
                $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{_id}'");
            using var found = searcher.Get();
            foreach (ManagementObject shadow in found)
                using (shadow) shadow.Delete();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            AuditLog.Warning("clone", $"The shadow copy of {Letter} could not be deleted: {ex.Message}");
        }
    }
}
