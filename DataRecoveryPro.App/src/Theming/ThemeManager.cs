/*
 * Switches the app between dark and light colours by swapping one colour dictionary in the
 * application's merged dictionaries. Initialize applies a theme quietly, while ToggleTheme and
 * SetTheme also raise ThemeChanged, and Current holds the last theme applied.
 */
using System.Windows;

namespace DataRecoveryPro.App.Theming;

public static class ThemeManager
{
    private const string DarkUri = "Themes/Colors.Dark.xaml";
    private const string LightUri = "Themes/Colors.Light.xaml";

    public static AppTheme Current { get; private set; }

    public static event Action<AppTheme>? ThemeChanged;

    public static void Initialize(AppTheme theme) => Apply(theme, raiseEvent: false);

    public static void ToggleTheme() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark, raiseEvent: true);

    public static void SetTheme(AppTheme theme) => Apply(theme, raiseEvent: true);

    private static void Apply(AppTheme theme, bool raiseEvent)
    {
        var uri = new Uri(theme == AppTheme.Dark ? DarkUri : LightUri, UriKind.Relative);

        var merged = Application.Current.Resources.MergedDictionaries;
        // Finds the current colour dictionary by its source path, so only that entry is replaced
        // and the other merged dictionaries stay as they are.
        var existing = merged.FirstOrDefault(d =>
            d.Source is not null &&
            (d.Source.OriginalString.Contains("Colors.Dark") || d.Source.OriginalString.Contains("Colors.Light")));

        // The relative path is resolved where App.xaml's own dictionaries are, so it finds the
        // colour dictionaries wherever the build puts the markup.
        var dictionary = new ResourceDictionary();
        // BaseUri is set before Source because Source is resolved when it is assigned.
        if (Application.Current.Resources is System.Windows.Markup.IUriContext { BaseUri: { } baseUri })
            ((System.Windows.Markup.IUriContext)dictionary).BaseUri = baseUri;
        dictionary.Source = uri;

        if (existing is not null)
        {
            // Putting the new dictionary back at the same index keeps its precedence, since later
            // merged dictionaries win for the same key.
            var index = merged.IndexOf(existing);
            merged.Remove(existing);
            merged.Insert(index, dictionary);
        }
        else
        {
            merged.Insert(0, dictionary);
        }

        Current = theme;

        if (raiseEvent)
            ThemeChanged?.Invoke(theme);
    }
}
