namespace DataRecoveryPro.Core.Devices;

/// <summary>The lock state a WD enclosure reports through WD Security.</summary>
public enum WdLockState
{
    /// <summary>No password is set.</summary>
    None,
    /// <summary>A password is set and the drive is locked.</summary>
    Locked,
    /// <summary>A password is set and the drive has been unlocked until it is unplugged.</summary>
    Unlocked,
    /// <summary>Too many wrong passwords: the enclosure accepts no more until it is power-cycled.</summary>
    LockedOut,
    /// <summary>The enclosure holds no key (it was reset, or its key block is lost).</summary>
    NoKeys,
    /// <summary>A state the enclosure reported that is not one of the above.</summary>
    Other,
}
