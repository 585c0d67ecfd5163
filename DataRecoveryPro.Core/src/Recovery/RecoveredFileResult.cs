using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>Outcome of copying one recovered file back to disk.</summary>
/// <param name="Source">The scan result that was copied.</param>
/// <param name="Outcome">How the copy went.</param>
/// <param name="OutputPath">Where the bytes were written, or <c>null</c> if nothing was written.</param>
/// <param name="BytesWritten">Bytes actually written, which can be fewer than the file's size.</param>
/// <param name="Sha256">SHA-256 of the written bytes, for verification.</param>
/// <param name="Note">Human-readable detail, chiefly the reason a file did not recover cleanly.</param>
/// <param name="Verification">
/// The check made on the written copy, or <c>null</c> when the copy was not verified.
/// </param>
public sealed record RecoveredFileResult(
    RecoverableFile Source,
    RecoveryOutcome Outcome,
    string? OutputPath,
    long BytesWritten,
    string? Sha256,
    string? Note,
    FileVerification? Verification = null);
