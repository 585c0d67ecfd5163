namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// The exact measure of one carved file.
/// </summary>
/// <param name="Length"> The number of bytes it occupies, starting at its offset.</param>
/// <param name="Complete"> Whether its footer was read; a file that never ended is one we measured at its own limit.</param>
/// <param name="Extension"> The extension the format wants, when that is not its own signature's.</param>
public sealed record MeasuredFile(long Length, bool Complete = true, string Extension = null);
