namespace DataRecoveryPro.App.Services;

/// <summary>What went wrong, for a person: what could not be done, and why in words (see <see cref="UiError"/>).</summary>
public static class FriendlyText
{
    /// <summary>"History could not be saved: the disk is full." The details go to the log.</summary>
    public static string For(Exception ex, string whatFailed) => whatFailed + ": " + UiError.Text(ex);
}
