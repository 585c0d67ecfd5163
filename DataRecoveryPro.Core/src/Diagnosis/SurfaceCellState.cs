namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>What one cell of a <see cref="SurfaceMap"/> shows. The worst thing seen in it wins.</summary>
public enum SurfaceCellState
{
    /// <summary>Nothing in the cell was read.</summary>
    NotTested,

    /// <summary>Everything read in it answered in time.</summary>
    Good,

    /// <summary>A read in it answered, but slowly.</summary>
    Slow,

    /// <summary>A block in it came back holding data that was not written there.</summary>
    WrongData,

    /// <summary>A read or write in it failed.</summary>
    Failed,
}
