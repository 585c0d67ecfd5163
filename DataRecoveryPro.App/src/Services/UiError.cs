using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The words a person is shown when something goes wrong, kept apart from the exception.
///
/// The <see cref="AuditLog"/> keeps the real thing; the screen gets a plain description of it.
/// </summary>
public static class UiError
{
    /// <param name="category">The area, so several dialogs can be found in support's log.</param>
    public static string Text(Exception ex, string category = "app")
    {
        // The raw thing goes to the log, with every detail that could be wanted later - a Windows error
        // code among them, which is the whole point of logging it. The words put on screen are not that:
        // the code is in the log already, under the very same description PlainError gives the
        // exception; repeating it on every dialog added nothing but clutter.
        var code = PlainError.Win32CodeOf(ex);
        // The Windows code is appended only when it is non-zero.
        AuditLog.Warning(category, ex.GetType().Name + ": " + ex.Message
            + (code != 0 ? $" (Windows error {code})" : ""));

        // The screen text comes from PlainError and is localised; it never includes the exception
        // message.
        return Loc.T(PlainError.For(ex));
    }
}
