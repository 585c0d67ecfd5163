namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// What the part of a disk that makes it bootable holds, read from the records themselves.
/// </summary>
public sealed record BootRecordReport(string Scheme, string BootMode, IReadOnlyList<BootCheck> Checks);

/// <summary>One thing found there: good, wrong, or merely worth knowing.</summary>
public sealed record BootCheck(BootCheckState State, string Text, params object[] Args);
