using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataRecoveryPro.App.Localization;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// The one confirmation surface for the app. When a window hosts the panel,
/// requests are shown there one at a time; without a host (a headless
/// embedder or a test) an owned MessageBox stands in.
/// </summary>
public static class DialogService
{
    /// <summary>Set by the top-level view when one is laid over the tabs.</summary>
    public static Action<ConfirmRequest?>? Host { get; set; }

    /// <summary>
    /// True only for the primary choice; a secondary answer and a cancel both come back false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(ConfirmRequest request) =>
        await ChooseAsync(request) == DialogChoice.Primary;

    public static async Task<DialogChoice> ChooseAsync(ConfirmRequest request)
    {
        // The fallback never queues, so two calls made without a host can each open their own
        // message box.
        if (Host is null)
        {
            // No window to overlay — a headless embedder or a test.
            var answer = MessageBox.Show(
                $"{Loc.T(request.Message)}\n\n{Loc.T(request.Consequence)}".Trim(),
                Loc.T(request.Title),
                request.HasSecondary ? MessageBoxButton.YesNoCancel
                                     : request.HasCancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
                request.IsDanger ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // The fallback's return maps Yes/OK to Primary, No to Secondary and anything else,
            // including closing the box, to Cancel.
            return answer is MessageBoxResult.OK or MessageBoxResult.Yes
                ? DialogChoice.Primary
                : answer == MessageBoxResult.No ? DialogChoice.Secondary : DialogChoice.Cancel;
        }

        // At most one dialog is open at a time; a dialog requested behind
        // another waits in line rather than dying.
        await OneAtATime.WaitAsync();
        try
        {
            // The host must complete request.Completion when the user answers, or this await and
            // every queued dialog behind it wait forever.
            Host(request);
            return await request.Completion.Task;
        }
        finally
        {
            // Clearing the host before the release means the next waiting request never sees a
            // stale panel. Host is read again here, so it must not be set to null while a dialog
            // is open.
            Host(null);
            OneAtATime.Release();
        }
    }

    /// <summary>
    /// A large read-only text panel — used for the log — with a single
    /// Close button.
    /// </summary>
    public static Task ShowDocumentAsync(string title, string text) =>
        ConfirmAsync(new ConfirmRequest
        {
            Title = title,
            Message = "",
            Document = text,
            PrimaryText = "Close",
            CancelText = "",
            Glyph = PackIconMaterialKind.FileDocumentOutline
        });

    /// <summary>
    /// An in-Window note: a message with one acknowledgement.
    /// </summary>
    public static Task InformAsync(string title, string message,
        PackIconMaterialKind glyph = PackIconMaterialKind.InformationOutline) =>
        ConfirmAsync(new ConfirmRequest
        {
            Title = title,
            Message = message,
            PrimaryText = "OK",
            CancelText = "",
            Glyph = glyph
        });

    /// <summary>
    /// One slot means exactly one dialog at a time; further callers wait in arrival order rather
    /// than failing.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
}
