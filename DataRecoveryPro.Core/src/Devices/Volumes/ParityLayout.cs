namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Where a RAID-5/6 stripe keeps its parity and in what order its data chunks follow. The first six
/// carry the numbers md writes in its superblock's layout field, so a superblock value casts
/// straight to one of them.
/// </summary>
public enum ParityLayout
{
    /// <summary>md 0: parity rotates from the last member down; data in member order.</summary>
    LeftAsymmetric = 0,
    /// <summary>md 1: parity rotates from the first member up; data in member order.</summary>
    RightAsymmetric = 1,
    /// <summary>md 2: parity rotates from the last member down; data starts after parity.</summary>
    LeftSymmetric = 2,
    /// <summary>md 3: parity rotates from the first member up; data starts after parity.</summary>
    RightSymmetric = 3,
    /// <summary>md 4: parity always on the first member.</summary>
    ParityFirst = 4,
    /// <summary>md 5 (and RAID-4): parity always on the last member.</summary>
    ParityLast = 5,
    /// <summary>DDF PRL 6 / RLQ 1: parity rotates up from member 0, restarting each cycle.</summary>
    RotatingZeroRestart,
    /// <summary>DDF PRL 6 / RLQ 2: parity rotates down from the last member, restarting each cycle.</summary>
    RotatingNRestart,
    /// <summary>DDF PRL 6 / RLQ 3: parity rotates down from the last member, data continuing after it.</summary>
    RotatingNContinue,
}
