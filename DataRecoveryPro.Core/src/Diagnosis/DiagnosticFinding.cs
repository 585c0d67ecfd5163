namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>One observation a diagnosis rests on, in plain words.</summary>
public sealed record DiagnosticFinding(string Detail);
