namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// What a WD enclosure answers to its encryption status command.
/// </summary>
/// <param name="State">Whether it is locked.</param>
/// <param name="Cipher">The cipher it encrypts with, by name.</param>
/// <param name="KeyResetEnabler">The value a reset command must carry back, as the enclosure gave it.</param>
public sealed record WdSecurityStatus(WdLockState State, string Cipher, uint KeyResetEnabler);
