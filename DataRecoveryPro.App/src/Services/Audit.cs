using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Services;

/// <summary>Audit lines about one record: what happened, to which record, and the detail.</summary>
public static class Audit
{
    /// <summary>Logs a warning about the record <paramref name="kind"/> <paramref name="id"/>.</summary>
    public static void Warning(string category, string message, string kind, string id, string detail) =>
        AuditLog.Warning(category, $"{message} ({kind} {id}): {detail}");
}
