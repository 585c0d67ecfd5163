namespace DataRecoveryPro.Core.Assessment;

/// <summary>One reason behind an assessment, and whether it speaks for the recovery or against it.</summary>
public sealed record AssessmentReason(bool Supports, string Text);
