using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.Services;

/// <summary>An unobtrusive notice. Four seconds (seven for warnings and errors), at most three at once.</summary>
public sealed record ToastItem(string Message, Tone Tone, PackIconMaterialKind Glyph);

/// <summary>
/// Toast notifications for completed/failed operations. Purely
/// informational — shows and forgets, never feeds back into a tab's state.
/// The host watches <see cref="Items"/> directly so pages do not each take a
/// hard dependency on where the container is hosted.
/// </summary>
public static class ToastService
{
    /// <summary>Bound by the window host; empty when no window hosts toasts.</summary>
    public static ObservableCollection<ToastItem> Items { get; } = new();

    public static void Show(string message, Tone tone = Tone.Success)
    {
        // Any tone that is not Success, Warning or Danger gets the information glyph.
        var glyph = tone switch
        {
            Tone.Success => PackIconMaterialKind.CheckCircle,
            Tone.Warning => PackIconMaterialKind.AlertOutline,
            Tone.Danger => PackIconMaterialKind.AlertCircleOutline,
            _ => PackIconMaterialKind.InformationOutline
        };
        // The text is translated on the calling thread before any hop, so the message added to
        // Items is already localised.
        message = Loc.T(message);

        var dispatcher = Application.Current?.Dispatcher;
        // Items is bound to the UI, so an add from a worker thread is marshalled onto the
        // dispatcher. With no application, it adds inline.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(Add));
            return;
        }

        Add();

        void Add()
        {
            var item = new ToastItem(message, tone, glyph);
            Items.Add(item);
            // The oldest toasts are dropped first, so a burst of five leaves the last three
            // showing.
            while (Items.Count > 3)
            {
                Items.RemoveAt(0);
            }

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(tone is Tone.Danger or Tone.Warning ? 7 : 4)
            };
            // Each toast owns its timer and removes only its own item; if that item was already
            // trimmed, Remove simply finds nothing.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Items.Remove(item);
            };
            timer.Start();
        }
    }
}
