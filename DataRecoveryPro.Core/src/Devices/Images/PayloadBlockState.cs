namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>The state a VHDX block table entry gives a payload block, in its low three bits.</summary>
internal enum PayloadBlockState : ulong
{
    /// <summary>Not held in this file: the parent, or zeros.</summary>
    NotPresent = 0,
    /// <summary>Contents undefined; read like a block not present.</summary>
    Undefined = 1,
    /// <summary>Reads as zeros.</summary>
    Zero = 2,
    /// <summary>Unmapped by a trim; contents may be anything.</summary>
    Unmapped = 3,
    /// <summary>Wholly held in this file at the entry's offset.</summary>
    FullyPresent = 6,
    /// <summary>Held in part; the sector bitmap says which sectors.</summary>
    PartiallyPresent = 7,
}
