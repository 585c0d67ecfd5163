namespace DataRecoveryPro.Core.Mobile;

/// <summary>Outcome of <see cref="IosBackup.Extract"/>.</summary>
public sealed record IosExtractResult(
    int Written, long Bytes, int Missing, int Failed,
    IReadOnlyList<string> Problems, bool Cancelled);

/// <summary>Why a backup we could not decrypt cannot be made into something usable.</summary>
public sealed class IosBackupException(string message) : Exception(message);
