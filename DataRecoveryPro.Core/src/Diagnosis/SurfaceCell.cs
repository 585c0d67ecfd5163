namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>One stretch of a drive in a <see cref="SurfaceMap"/>.</summary>
/// <param name="Start">Where it starts, as a fraction of the drive.</param>
/// <param name="End">Where it ends, as a fraction of the drive.</param>
/// <param name="State">The worst thing seen in it.</param>
public sealed record SurfaceCell(double Start, double End, SurfaceCellState State);
