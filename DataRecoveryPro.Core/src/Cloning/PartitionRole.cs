namespace DataRecoveryPro.Core.Cloning;

/// <summary>What a partition is for, as far as copying a system disk goes.</summary>
public enum PartitionRole
{
    /// <summary>A type this code does not know.</summary>
    Unknown,

    /// <summary>The EFI system partition the firmware starts from.</summary>
    EfiSystem,

    /// <summary>The Microsoft reserved partition of a GPT disk.</summary>
    MicrosoftReserved,

    /// <summary>The volume Windows runs from.</summary>
    Windows,

    /// <summary>Windows' recovery partition.</summary>
    Recovery,

    /// <summary>An ordinary data volume.</summary>
    BasicData,

    /// <summary>Anything else the table names.</summary>
    Other,
}
