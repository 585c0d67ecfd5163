/*
 * Shows the audit log as coloured rows in a scrolling panel. On load it replays the newest entries
 * from AuditLog.Entries, then subscribes to AuditLog.Written. Entries written on any thread are
 * queued and drained by a single background-priority dispatcher flush, which appends rows and
 * trims the panel to the newest MaxVisibleRows. Colours are bound by resource key so they follow
 * the theme. The toolbar copies the whole log to the clipboard, clears only the on-screen rows, or
 * opens the log folder in Explorer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// Live view of the audit log. It subscribes to <see cref="AuditLog.Written"/>
/// while the page is loaded and unsubscribes when it is unloaded.
///
/// The handler can be called from any thread, so entries are queued and
/// flushed on the UI dispatcher.
/// </summary>
public partial class LogsPage : UserControl
{
    public LogsPage()
    {
        InitializeComponent();

        // Each load rebuilds the panel from a snapshot of AuditLog.Entries, so cleared rows and
        // entries written while the page was unloaded reappear. With 1200 entries, Skip(700)
        // replays only the newest 500.
        Loaded += (_, _) =>
        {
            TxtLogPath.Text = AuditLog.LogFilePath;

            LogPanel.Children.Clear();
            var entries = AuditLog.Entries.ToList();
            foreach (var entry in entries.Skip(Math.Max(0, entries.Count - MaxVisibleRows)))
                Append(entry, scroll: false);
            LogScroll.ScrollToEnd();
            ShowEmptyState();

            // Subscribed only after the replay and removed again on unload, so an unloaded page
            // builds no rows.
            AuditLog.Written += OnWritten;
        };

        Unloaded += (_, _) => AuditLog.Written -= OnWritten;
    }

    /// <summary>Rows the panel keeps.</summary>
    private const int MaxVisibleRows = 500;

    /// <summary>
    /// Filled from whichever thread writes the log and drained only by Flush on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<LogEntry> _pending = new();

    // 0 or 1. A flush has already been posted and not yet run, so a burst
    // of entries still costs one dispatcher wake-up.
    private int _flushPosted;

    //──────────────────────────────────────────────────────────────
    // Live updates — only while the page is loaded
    //──────────────────────────────────────────────────────────────

    private void OnWritten(LogEntry entry)
    {
        _pending.Enqueue(entry);

        // A flush is already posted and will drain this entry too, so no second one is queued.
        if (Interlocked.Exchange(ref _flushPosted, 1) != 0) return;

        // Background: wait for the UI to be idle rather than starving it.
        Dispatcher.BeginInvoke(new Action(Flush), DispatcherPriority.Background);
    }

    private void Flush()
    {
        // Reset before draining, so an entry enqueued during the drain is either taken by this
        // loop or posts a fresh flush, and none is left waiting.
        Volatile.Write(ref _flushPosted, 0);

        var drained = new List<LogEntry>();
        while (_pending.TryDequeue(out var entry)) drained.Add(entry);

        if (drained.Count == 0) return;

        // A burst larger than the cap builds only its newest 500 rows, because older ones would be
        // trimmed at once anyway.
        foreach (var entry in drained.Skip(Math.Max(0, drained.Count - MaxVisibleRows))) Append(entry, scroll: false);
        LogScroll.ScrollToEnd();
    }

    //──────────────────────────────────────────────────────────────
    // One grid row per entry
    //──────────────────────────────────────────────────────────────

    private void Append(LogEntry entry, bool scroll = true)
    {
        // One resource key colours both the marker dot and the level label.
        var ink = BrushKeyFor(entry.Level);

        var row = new Grid { Margin = new Thickness(0, 3, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var marker = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 8, 0)
        };
        Grid.SetColumn(marker, 0);
        row.Children.Add(marker);
        marker.SetResourceReference(Shape.FillProperty, ink);

        // The brushes are resource references rather than assigned values,
        // so they follow a theme switch on their own.
        var text = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 15
        };

        text.Inlines.Add(Ink(new Run($"{entry.Timestamp:HH:mm:ss.fff}  ") { FontWeight = FontWeights.SemiBold },
            "TextTertiaryBrush"));
        // Level and category are left-aligned and padded to eight characters so messages line up;
        // WARNING gets one pad space before the two separator spaces.
        text.Inlines.Add(Ink(new Run($"{entry.Level.ToString().ToUpperInvariant(),-8}  ")
            { FontWeight = FontWeights.Bold }, ink));
        text.Inlines.Add(Ink(new Run($"{entry.Category,-8}  "), "TextTertiaryBrush"));
        // Only Error and Critical messages use the danger colour, and every other level uses the
        // normal text brush.
        text.Inlines.Add(Ink(new Run(entry.Message),
            entry.Level is LogLevel.Error or LogLevel.Critical ? "DangerBrush" : "TextBrush"));

        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        LogPanel.Children.Add(row);

        // Keep only the newest rows.
        while (LogPanel.Children.Count > MaxVisibleRows) LogPanel.Children.RemoveAt(0);

        // Callers that add many rows pass scroll: false and scroll once themselves.
        if (scroll) LogScroll.ScrollToEnd();
        // Checked after every row so the placeholder hides as soon as the first row appears.
        ShowEmptyState();
    }

    private void ShowEmptyState() =>
        EmptyState.Visibility = LogPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Success uses the primary brush, while Info and any unlisted level fall back to the tertiary
    /// text brush.
    /// </summary>
    private static string BrushKeyFor(LogLevel level) => level switch
    {
        LogLevel.Error or LogLevel.Critical => "DangerBrush",
        LogLevel.Warning => "WarningBrush",
        LogLevel.Success => "PrimaryBrush",
        _ => "TextTertiaryBrush"
    };

    private static Run Ink(Run run, string brushKey)
    {
        run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        // Returns the same run so it can be styled inline while being added to Inlines.
        return run;
    }

    //──────────────────────────────────────────────────────────────
    // Toolbar
    //──────────────────────────────────────────────────────────────

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        // Copies every entry AuditLog holds, not only the rows left on screen after trimming or
        // clearing.
        foreach (var entry in AuditLog.Entries) sb.AppendLine(entry.ToString());
        try
        {
            // A clipboard failure is logged as a warning instead of escaping the click handler.
            Clipboard.SetText(sb.ToString());
            AuditLog.Info("ui", "The visible log was copied to the clipboard.");
        }
        catch (Exception ex)
        {
            AuditLog.Warning("ui", $"The clipboard could not be written: {ex.Message}");
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Removes only the on-screen rows; AuditLog.Entries and the log file keep them, and the
        // next load replays them.
        LogPanel.Children.Clear();
        ShowEmptyState();
        AuditLog.Info("ui", $"Live view cleared. The full trail remains at {AuditLog.LogFilePath}");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A path with no directory part yields null, and then the click does nothing.
            if (System.IO.Path.GetDirectoryName(AuditLog.LogFilePath) is not { } folder) return;
            // The folder is quoted so a path with spaces reaches Explorer as one argument, and a
            // launch failure is logged instead of thrown.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AuditLog.Warning("ui", $"The log folder could not be opened: {ex.Message}");
        }
    }
}
