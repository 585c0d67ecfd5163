namespace DataRecoveryPro.Core.Licensing;

/// <summary>What a refused action should show instead.</summary>
public sealed record LockedText(string Title, string Message, string Advice,
    Edition Needed, bool InEvaluation);
