using System.Text.Json;

namespace DataRecoveryPro.Core.Mobile;

/// <summary>
/// A summary of an iOS backup found on disk.
/// </summary>
public sealed record IosBackupSummary(
    string Folder,
    string DeviceName,
    string Model,
    string IosVersion,
    DateTime? LastBackup,
    bool Encrypted,
    long SizeOnDisk,
    string? Problem)
{
    /// <summary>
    /// A backup with no device name falls back to its folder's name.
    /// </summary>
    public string Title => DeviceName.Length > 0 ? DeviceName : Path.GetFileName(Folder);

    /// <summary>The model, iOS version, last backup date and whether it is encrypted, in one line.</summary>
    public string Detail => string.Join(" · ",
        new[]
        {
            Model,
            IosVersion.Length > 0 ? "iOS " + IosVersion : "",
            LastBackup?.ToLocalTime().ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture) ?? "",
            Encrypted ? "Encrypted" : "",
        }.Where(s => s.Length > 0));
}
