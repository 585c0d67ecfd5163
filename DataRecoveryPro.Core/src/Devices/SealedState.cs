namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// The encryption found on a disk image or on one of its partitions, as the list shows it.
/// </summary>
/// <param name="Encryption">The encryption's name, e.g. "BitLocker" or "LUKS".</param>
/// <param name="Detail">What it is and how it can be opened, in words.</param>
/// <param name="Locked">True locked, false unlocked, null where that is not known.</param>
/// <param name="UnlockedByDrePro">Opened with a key held this session.</param>
public sealed record SealedState(string Encryption, string Detail, bool? Locked, bool UnlockedByDrePro);
