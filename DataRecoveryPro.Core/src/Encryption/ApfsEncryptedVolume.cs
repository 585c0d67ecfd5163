using System;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// An encrypted APFS volume: its name, UUID, optional passphrase hint and whether it
/// has been unlocked.
/// </summary>
public sealed record ApfsEncryptedVolume(string Name, Guid Uuid, string? Hint, bool Unlocked);
