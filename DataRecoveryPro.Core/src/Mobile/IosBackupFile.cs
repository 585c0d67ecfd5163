namespace DataRecoveryPro.Core.Mobile;

/// <summary>One file inside an iOS backup (<c>Manifest.db</c> + the *.mbdb fallback).</summary>
/// <param name="FileId">40-hex content address; first two chars are the 2-hex dir.</param>
/// <param name="Domain">iOS sandbox domain (e.g. <c>CameraRollDomain</c>).</param>
/// <param name="RelativePath">Path under the domain's files root.</param>
/// <param name="WrappedKey">40-byte AES-KW wrapped per-file key; null on iOS 9 unencrypted.</param>
public sealed record IosBackupFile(
    string FileId, string Domain, string RelativePath,
    long Size, DateTime? Modified, byte[]? WrappedKey)
{
    /// <summary>Where to write it, relative to the extraction root.</summary>
    public string OutputPath => Path.Combine([IosBackup.FriendlyDomain(Domain),
                         .. RelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(IosBackup.SafeName)]);
}
