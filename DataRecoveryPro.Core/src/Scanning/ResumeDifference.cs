namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// A setting in which a resumed scan follows the saved scan rather than what was asked now:
/// the setting, and the saved and requested values as display text.
/// </summary>
public sealed record ResumeDifference(ResumeSetting Setting, string Saved, string Requested);
