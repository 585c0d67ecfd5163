/*
 * Connects the file tree grid to its FileTreeViewModel. Double click, Enter, Left and Right run
 * the model's toggle or show-in-folder command on a row. When the model raises ScrollRequested,
 * the grid scrolls to and focuses that row. The handler is moved to each new DataContext so that
 * only the current model drives scrolling. FindParent climbs from a clicked element to the row or
 * expander it belongs to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DataRecoveryPro.App.ViewModels;

namespace DataRecoveryPro.App.Views;

public partial class FileTreePage : UserControl
{
    public FileTreePage()
    {
        InitializeComponent();
        // Moves the ScrollRequested handler from the previous model to the new one, so a replaced
        // model stops scrolling this grid and a null context leaves no handler attached.
        DataContextChanged += (_, _) =>
        {
            if (_model != null) _model.ScrollRequested -= ScrollTo;
            _model = DataContext as FileTreeViewModel;
            if (_model != null) _model.ScrollRequested += ScrollTo;
        };
    }

    /// <summary>
    /// The model whose ScrollRequested is hooked, kept apart from DataContext so the old model can
    /// still be unhooked after DataContext has already changed.
    /// </summary>
    private FileTreeViewModel? _model;

    private FileTreeViewModel? Model => DataContext as FileTreeViewModel;

    private void ScrollTo(FileTreeRow row)
    {
        TreeGrid.ScrollIntoView(row);
        // Focus follows the scroll so that the key handler below receives the next keystrokes.
        TreeGrid.Focus();
    }

    //──────────────────────────────────────────────────────────────
    // Direct input. Double click, Enter and the arrow keys act on
    // the row the user is already looking at.
    //──────────────────────────────────────────────────────────────

    private void TreeGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Without a view model or a hit element, the double click falls through to the grid's
        // default handling.
        if (Model is not { } vm || e.OriginalSource is not DependencyObject hit) return;

        // The expander handles its own clicks.
        if (FindParent<ToggleButton>(hit) != null) return;

        // Clicks on headers or empty space find no FileTreeRow and are ignored.
        if (FindParent<DataGridRow>(hit)?.Item is not FileTreeRow row) return;

        // Search result rows open their folder, and every other row toggles its expanded state.
        if (row.IsSearchResult) vm.ShowInFolderCommand.Execute(row);
        else vm.ToggleCommand.Execute(row);

        // Marked handled so the grid does not also act on the double click.
        e.Handled = true;
    }

    private void TreeGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys act on the model's selected row; with nothing selected, every key keeps the grid's
        // default behaviour.
        if (Model is not { } vm || vm.SelectedRow is not { } row) return;

        switch (e.Key)
        {
            case Key.Enter:
                if (row.IsSearchResult) vm.ShowInFolderCommand.Execute(row);
                else vm.ToggleCommand.Execute(row);
                e.Handled = true;
                break;

            case Key.Right:
                // Right only expands a collapsed row that has children and is not a search result;
                // otherwise the key is left unhandled and the grid's normal navigation runs.
                if (row.HasChildren && !row.IsExpanded && !row.IsSearchResult)
                {
                    vm.ToggleCommand.Execute(row);
                    e.Handled = true;
                }
                break;

            case Key.Left:
                // Left collapses any expanded row, and on a collapsed row the key passes through
                // to the grid.
                if (row.IsExpanded)
                {
                    vm.ToggleCommand.Execute(row);
                    e.Handled = true;
                }
                break;
        }

        // An expand inserts rows below the selection, and the grid does
        // not chase its own focus.
        if (e.Handled && vm.SelectedRow is { } sel) TreeGrid.ScrollIntoView(sel);
    }

    /// <summary>
    /// Walks up from child until it reaches an element of type T, or returns null at the top.
    /// Visuals are followed through the visual tree and other elements, such as text runs, through
    /// the logical tree, since VisualTreeHelper.GetParent only accepts Visual or Visual3D.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null && child is not T)
            child = child is Visual or Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);

        return child as T;
    }

}
