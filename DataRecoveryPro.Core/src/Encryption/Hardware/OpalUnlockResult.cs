namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>The outcome of a TCG Opal unlock, and what to tell the operator about it.</summary>
public sealed record OpalUnlockResult(bool Unlocked, string Message);
