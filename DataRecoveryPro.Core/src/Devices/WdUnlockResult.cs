namespace DataRecoveryPro.Core.Devices;

/// <summary>The outcome of a WD Security unlock, with what to tell the user.</summary>
public sealed record WdUnlockResult(bool Unlocked, string Message);
