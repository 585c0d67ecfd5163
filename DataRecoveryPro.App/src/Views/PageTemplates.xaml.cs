using System.Windows;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// The page templates' code-behind: the one hook a template can't express in XAML. Merged by its
/// Source in App.xaml like any other dictionary.
/// </summary>
public partial class PageTemplates : ResourceDictionary
{
    /// <summary>
    /// A tile of the Recover screen's thumbnails layout came into view: ask the screen for the
    /// row's picture, which it writes back to the row's Thumbnail.
    /// </summary>
    private void OnThumbnailTileShown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is FrameworkElement { Tag: RecoverViewModel recover, DataContext: FoundFileViewModel file })
        {
            recover.RequestThumbnail(file);
        }
    }
}
