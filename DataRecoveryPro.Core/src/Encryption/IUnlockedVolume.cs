namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// A reader that decrypts a volume it has unlocked itself, and can say how it was unlocked.
/// </summary>
public interface IUnlockedVolume
{
    /// <summary>The scheme and mechanism that unlocked the volume, or null while it is still locked.</summary>
    VolumeUnlock? Unlock { get; }
}
