using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The plain-language side of the log: one sentence a person can read about something that
/// finished ("The files recovered from D:."). It goes to the audit log under its own category, so
/// it shows in Recent Activity and the Activity Log beside the technical lines.
/// </summary>
public static class FriendlyLog
{
    public const string Category = "activity";

    public static void Log(string sentence)
    {
        if (!string.IsNullOrWhiteSpace(sentence)) AuditLog.Info(Category, sentence);
    }
}
