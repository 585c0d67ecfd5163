using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App.Localization;

/// <summary>
/// A language the interface can be shown in.
/// </summary>
public sealed record LanguageInfo(string Code, string NativeName, string EnglishName)
{
    /// <summary>How the language appears in the menu — both names, so nobody
    /// has to be able to read the script they are switching away from.</summary>
    public string MenuText => NativeName == EnglishName ? NativeName : NativeName + " · " + EnglishName;

    /// <summary>
    /// Only Arabic and Persian are laid out right-to-left.
    /// </summary>
    public bool IsRightToLeft => Code is "ar" or "fa";

    /// <summary>A two-letter tag for the chrome button, where the full name does not fit.</summary>
    public string ShortCode => Code.Split('-')[0].ToUpperInvariant();

    public override string ToString() => MenuText;
}

/// <summary>
/// The interface language, and the strings in it.
///
/// Every piece of text the pupil reads used to be written straight into the XAML in
/// English. This routes all of it through one lookup: the English source string is the
/// key, and when a translation exists for the chosen language it is shown instead. English
/// itself passes through unchanged, so a string nobody has translated yet still reads.
///
/// A *missing* translation is silent by design — promising Malayalam and serving a blank
/// button would be worse than serving English.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new LanguageInfo("en", "English",       "English"),        // 英語
        new LanguageInfo("hi", "हिन्दी",        "Hindi"),          // 印地語
        new LanguageInfo("bn", "বাংলা",          "Bengali"),        // 孟加拉語
        new LanguageInfo("ta", "தமிழ்",         "Tamil"),          // 泰米爾語
        new LanguageInfo("te", "తెలుగు",        "Telugu"),         // 泰盧固語
        new LanguageInfo("kn", "ಕನ್ನಡ",         "Kannada"),        // 卡納達語
        new LanguageInfo("ml", "മലയാളം",        "Malayalam"),      // 馬拉雅拉姆語
        new LanguageInfo("as", "অসমীয়া",        "Assamese"),       // 阿薩姆語
        new LanguageInfo("es", "Español",       "Spanish"),        // 西班牙語
        new LanguageInfo("fr", "Français",      "French"),         // 法語
        new LanguageInfo("de", "Deutsch",       "German"),         // 德語
        new LanguageInfo("ru", "Русский",       "Russian"),        // 俄語
        new LanguageInfo("pt", "Português",     "Portuguese"),     // 葡萄牙語
        new LanguageInfo("ja", "日本語",        "Japanese"),       // 日語
        new LanguageInfo("it", "Italiano",      "Italian"),        // 義大利語
        new LanguageInfo("ko", "한국어",          "Korean"),          // 韓語
        new LanguageInfo("ar", "العربية",        "Arabic"),         // 阿拉伯語
        new LanguageInfo("tr", "Türkçe",        "Turkish"),        // 土耳其語
        new LanguageInfo("id", "Bahasa Indonesia", "Indonesian"),  // 印尼語
        new LanguageInfo("vi", "Tiếng Việt",    "Vietnamese"),     // 越南語
        new LanguageInfo("th", "ไทย",            "Thai"),            // 泰語
        new LanguageInfo("pl", "Polski",        "Polish"),         // 波蘭語
        new LanguageInfo("nl", "Nederlands",    "Dutch"),          // 荷蘭語
        new LanguageInfo("uk", "Українська",   "Ukrainian"),      // 烏克蘭語
        new LanguageInfo("fa", "فارسی",          "Persian"),        // 波斯語
    ];

    public static Loc Instance { get; } = new();

    // Cache marker for a sentence that no template composes.
    private const string NoMatch = "\0";

    // A {0}-style hole, with or without a format option such as {1:F1}.
    private static readonly Regex Hole = new(@"\{(\d+)(?::[^}]*)?\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Words are runs of two or more ASCII letters. They decide whether a key has enough literal
    /// text and whether it needs a digit.
    /// </summary>
    private static readonly Regex Word = new("[A-Za-z]{2,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// A catalogue key with holes, turned into a matcher for whole English sentences.
    /// </summary>
    private sealed record Pattern(string Key, Regex Match, string Anchor, int Holes, bool NeedsDigits);

    private List<Pattern>? _patterns;

    private Dictionary<string, string>? _current;

    private LanguageInfo _language = Languages[0];

    /// <summary>
    /// This is static, so the class handler is registered only once per process. EventManager class
    /// handlers cannot be removed, and a second one would run twice on every window.
    /// </summary>
    private static bool _flowHooked;

    /// <summary>
    /// Patterns are built on first use, after Load has filled _tables in the constructor, and are
    /// never rebuilt.
    /// </summary>
    private List<Pattern> Patterns => _patterns ??= BuildPatterns();

    /// <summary>
    /// Built from every loaded language rather than only the current one, so the set of
    /// templates does not depend on which language happens to be chosen.
    /// </summary>
    private List<Pattern> BuildPatterns()
    {
        // Specificity is the amount of literal text around the holes: a longer phrasing
        // of a shape is preferred over a shorter one, so "{0} and {1}" does not swallow
        // "4 files and 2 folders are there" into one hole.
        var found = new List<(Pattern Pattern, int Words)>();
        var keys = _tables.Values.SelectMany(t => t.Keys).Distinct(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            var holes = Hole.Matches(key);
            if (holes.Count == 0) continue;

            // A phrase has to carry SOME meaning around its holes. Without this guard
            // an all-hole key such as "{0}:{1}" or "({0}) {1}" would match nearly every
            // other sentence in the catalogue.
            var words = Word.Matches(Hole.Replace(key, "\u0001")).Count;
            if (words == 0) continue;

            // The longest literal run is the anchor a sentence must contain; a key whose
            // longest run is under three characters is too loose to use.
            var nugget = Hole.Replace(key, "\u0001").Split('\u0001').OrderByDescending(s => s.Length).First();
            if (nugget.Trim().Length < 3) continue;

            var pattern = new StringBuilder("^");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cursor = 0;
            var maxIndex = -1;
            foreach (Match m in holes)
            {
                pattern.Append(Regex.Escape(key[cursor..m.Index]));
                var idx = m.Groups[1].Value;
                // The highest index seen, not the number of holes, decides how many values Compose
                // builds.
                maxIndex = Math.Max(maxIndex, int.Parse(idx, System.Globalization.CultureInfo.InvariantCulture));
                if (seen.Add(idx))
                    // Non-greedy: a hole must not eat across the literal text that follows it.
                    pattern.Append(@"(?<p" + idx + @">.+?)");
                else
                    // A repeated hole is a back-reference, not another capture; a second
                    // group of the same name would not build.
                    pattern.Append(@"\k<p" + idx + @">");
                cursor = m.Index + m.Length;
            }
            pattern.Append(Regex.Escape(key[cursor..])).Append('$');

            found.Add((new Pattern(
                key,
                new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)),
                Anchor: nugget,
                Holes: maxIndex + 1,
                NeedsDigits: words < 2),
                Hole.Replace(key, "\u0001").Replace("\u0001", "").Length));
        }
        // Patterns are ordered by literal character count, most first. "{0} files and {1} folders"
        // (20 literal characters) is tried before "{0} and {1}" (5), and the first success wins.
        return found.OrderByDescending(x => x.Words).Select(x => x.Pattern).ToList();
    }

    /// <summary>
    /// A sentence nobody wrote out whole, assembled from the parts that were.
    ///
    /// Fixed sentences are found in the table directly. The long tail is different:
    /// detection names carry a version number in their reason and so never match one
    /// exact string; a template with holes matches them instead.
    /// </summary>
    private string? Compose(string english, int depth = 0)
    {
        // Compose gives up early when there is no catalogue (English), when the text is over 4000
        // characters, or when it has no ASCII letter. Text like "42" or "—" can never match a
        // template that has words around its holes.
        if (_current is null || english.Length > 4000 || !english.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')) return null;
        // Misses are cached as NoMatch rather than left out. That way a sentence no template
        // composes is not run through every pattern again.
        if (_composed.TryGetValue(english, out var seen)) return seen == NoMatch ? null : seen;

        string? result = null;
        foreach (var (key, pattern, anchor, holes, needsDigits) in Patterns)
        {
            // The plain substring test on the anchor is much cheaper than the regex, so most
            // patterns are rejected here without matching.
            if (!english.Contains(anchor, StringComparison.Ordinal)) continue;
            // A template counts only if the current language has a non-empty translation for it.
            // An English-only template is passed over so a later one can match.
            if (!_current.TryGetValue(key, out var fragment) || fragment.Length == 0) continue;

            Match match;
            // Each pattern has a 50 ms timeout. A timeout is treated like a non-match, so one slow
            // pattern never blocks the lookup.
            try { match = pattern.Match(english); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;

            // Holes is the highest index plus one. An index the key skips, such as {0} and {2}
            // without {1}, fills with "" so string.Format still has an argument for it.
            var values = new string[holes];
            for (var i = 0; i < holes; i++)
            {
                // Groups are named p0, p1 … to match the names given in BuildPatterns. A
                // back-reference shares the first group's value.
                var g = match.Groups["p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)];
                values[i] = g.Success ? g.Value : "";
            }

            // A template with only one word around its holes is too loose to trust
            // unless one of its holes carries a number.
            if (needsDigits && !values.Any(v => v.Any(char.IsDigit))) continue;

            // Each value gets its own translation, down to a bounded depth.
            var args = new object[holes];
            // depth 0 translates its values at depth 1, and those translate theirs at depth 2,
            // where values are used raw. So nesting stops after two levels, even when a value
            // matches its own template.
            for (var i = 0; i < holes; i++) args[i] = depth < 2 ? ValueText(values[i], depth + 1) : values[i];
            try
            {
                result = string.Format(System.Globalization.CultureInfo.CurrentCulture, fragment, args);
                break;
            }
            catch (FormatException) { }   // a translation with a broken hole is skipped
        }

        // The cache is dropped wholesale once it passes 20,000 entries. This bounds memory when
        // many distinct sentences, such as file names, pass through.
        if (_composed.Count > 20_000) _composed.Clear();
        _composed[english] = result ?? NoMatch;
        return result;
    }

    /// <summary>
    /// A hole value on its own: its exact translation, the translation of it without
    /// a leading article, or a composed translation — otherwise the value as it is.
    /// </summary>
    private string ValueText(string v, int depth)
    {
        if (v.Length == 0 || _current is null) return v;
        if (_current.TryGetValue(v, out var frag) && frag.Length > 0) return frag;

        foreach (var a in Articles)
            if (v.StartsWith(a, StringComparison.Ordinal) &&
                _current.TryGetValue(v[a.Length..], out var art) && art.Length > 0)
                return art;

        return Compose(v, depth) ?? v;
    }

    // A value with a leading English article is also looked up without it.
    private static readonly string[] Articles = { "a ", "an ", "A ", "An " };

    // Memory of how each sentence was composed in the current language. Cleared
    // wholesale on a language switch.
    private void ForgetComposed() => _composed.Clear();

    private readonly ConcurrentDictionary<string, string> _composed = new(StringComparer.Ordinal);

    /// <summary>
    /// Language codes are matched case-insensitively. The English keys inside each table are
    /// matched ordinally.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);

    // One LocString per source string, so every binding to the same text shares one
    // source that refreshes on a language switch.
    private readonly ConcurrentDictionary<string, LocString> _strings = new(StringComparer.Ordinal);

    // Every translation in the CURRENT language. A translated sentence is never
    // translated a second time.
    private HashSet<string> _currentValues = new(StringComparer.Ordinal);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after every language switch, for code that does not go through a binding.</summary>
    public static event Action? LanguageChanged;

    public LanguageInfo Language => _language;

    /// <summary>
    /// Bumped on every language switch, for code that bakes translated text into
    /// something other than a binding and has to redo itself.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Where a missing translation goes when collection is on, and nowhere
    /// otherwise.
    /// </summary>
    internal static ConcurrentDictionary<string, byte>? Untranslated { get; set; }

    public static string T(string english) => Instance.Translate(english);

    /// <summary>Short form of <see cref="TranslateSentence"/>.</summary>
    public static string S(string english) => Instance.TranslateSentence(english);

    /// <summary>
    /// A localized template that still fills in its own arguments, so a language
    /// that moves the hole can put it where its grammar wants it.
    /// </summary>
    public static string F(string englishFormat, params object[] args)
    {
        var template = Instance.Translate(englishFormat);
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException) { return string.Format(System.Globalization.CultureInfo.CurrentCulture, englishFormat, args); }
    }

    public string Translate(string english)
    {
        if (string.IsNullOrEmpty(english)) return english;
        // No catalogue means English, shown in its display casing.
        if (_current is null) return TitleCase.ForDisplay(english);
        if (_current.TryGetValue(english, out var translated) && translated.Length > 0)
            return translated;
        // Already this language: a translation is not dressed again as if it were a
        // template's sentence.
        if (_currentValues.Contains(english)) return english;
        var composed = Compose(english);
        if (composed is not null) return composed;

        // Record what is still untranslated; strings without letters are not prose.
        var sink = Untranslated;
        // Collection happens only when Untranslated is set. Strings with no letter at all are not
        // recorded.
        if (sink is not null && english.Any(char.IsLetter)) sink.TryAdd(english, 0);
        return english;
    }

    /// <summary>
    /// Like <see cref="Translate"/>, but English passes through as written and a miss
    /// is not recorded.
    /// </summary>
    public string TranslateSentence(string english)
    {
        if (string.IsNullOrEmpty(english) || _current is null) return english;
        if (_current.TryGetValue(english, out var translated) && translated.Length > 0)
            return translated;
        if (_currentValues.Contains(english)) return english;
        return Compose(english) ?? english;
    }

    /// <summary>
    /// Translates only a whole string that matches exactly, without inspecting its words.
    /// Vocabulary-level tables (the decision list) use this: a key there is a
    /// property, not a sentence, and must not borrow another property's phrasing
    /// just because the two share an individual word.
    /// </summary>
    public string TranslateExact(string english)
    {
        if (string.IsNullOrEmpty(english) || _current is null) return english;
        return _current.TryGetValue(english, out var translated) && translated.Length > 0 ? translated : english;
    }

    public LocString Get(string english)
    {
        // One shared LocString per source string.
        return _strings.GetOrAdd(english ?? "", static key => new LocString(key));
    }

    /// <summary>
    /// Lets XAML bind to an indexed key; refreshed through "Item[]" on a language switch.
    /// </summary>
    public string this[string english] => Translate(english);

    /// <summary>
    /// Every word of three or more letters in the first table's keys, lowercased.
    /// Built once.
    /// </summary>
    internal IReadOnlySet<string> EnglishWords => _englishWords ??= _tables.Values
        .FirstOrDefault() is { } first
        ? first.Keys.SelectMany(k => System.Text.RegularExpressions.Regex.Matches(k, "[A-Za-z]{3,}"))
            .Select(m => m.Value.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal)
        : new HashSet<string>(StringComparer.Ordinal);

    private HashSet<string>? _englishWords;

    internal bool IsTranslation(string text) => _currentValues.Contains(text);

    private static void ApplyFonts(string code)
    {
        const string stock = "Segoe UI, Nirmala UI, Leelawadee UI, Yu Gothic UI, Malgun Gothic";
        var family = code switch
        {
            "ja" => "Segoe UI, Yu Gothic UI, Meiryo UI, Malgun Gothic, Nirmala UI",
            "ko" => "Segoe UI, Malgun Gothic, Yu Gothic UI, Nirmala UI",
            "ta" or "hi" or "bn" or "kn" or "as" or "te" or "ml" =>
                "Segoe UI, Nirmala UI, Mangal, Vrinda, Latha, Gautami, Tunga, Kartika",
            "th" => "Segoe UI, Leelawadee UI, Tahoma",
            "fa" or "ar" => "Segoe UI, Tahoma",
            _ => stock,
        };
        // Without a WPF Application, as in tests, fonts are not touched.
        if (Application.Current is { } app)
            app.Resources["AppFontFamily"] = new System.Windows.Media.FontFamily(family);
    }

    // Right-to-left for the languages written that way.
    public FlowDirection FlowDirection => _language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private void ApplyFlowDirection()
    {
        if (Application.Current is not { } app) return;

        // Windows opened later take the direction when they load.
        if (!_flowHooked)
        {
            _flowHooked = true;
            // Windows that load after the switch take the current direction from Instance when
            // they raise Loaded.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is Window window) window.FlowDirection = Instance.FlowDirection;
                }));
        }

        foreach (Window window in app.Windows)
            window.FlowDirection = FlowDirection;
    }

    public void SetLanguage(string code)
    {
        // An unknown code falls back to English rather than failing.
        var language = Languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? Languages[0];
        _language = language;
        // English, and a language whose column is missing from the catalogue, both leave _current
        // null. Every lookup then passes the English through.
        _current = language.Code == "en" ? null : _tables.GetValueOrDefault(language.Code);
        _currentValues = _current is null ? new(StringComparer.Ordinal) : new(_current.Values, StringComparer.Ordinal);
        // Composed results belong to the previous language, so they must be dropped before
        // anything is refreshed.
        ForgetComposed();

        // Dates, numbers, and sort order follow the culture.
        try
        {
            // Only the UI culture is set, both for this thread and as the default for threads
            // started later. A code the platform does not know leaves the culture unchanged.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(language.Code);
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (System.Globalization.CultureNotFoundException) { }

        // Bumped before anyone is told, since some listeners read Loc.T directly
        // rather than through a LocString.
        Version++;
        // Every LocString created so far is told to re-read its Value. Bindings made through
        // TExtension update without a rebuild.
        foreach (var s in _strings.Values) s.Refresh();
        PropertyChanged?.Invoke(this, new(nameof(Language)));
        PropertyChanged?.Invoke(this, new(nameof(Version)));
        // "Item[]" is the name WPF listens for to refresh indexer bindings such as this[string].
        PropertyChanged?.Invoke(this, new("Item[]"));
        ApplyFonts(language.Code);
        ApplyFlowDirection();
        PropertyChanged?.Invoke(this, new(nameof(FlowDirection)));
        LanguageChanged?.Invoke();
        AuditLog.Info("app", $"Interface language set to {language.EnglishName}.");
    }

    private Loc()
    {
        Load();
    }

    /// <summary>
    /// Reads the catalogue: a tab-separated table with the English source in the first
    /// column and one column per language, named by code in the header row.
    /// </summary>
    private void Load()
    {
        try
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream("DataRecoveryPro.App.Localization.Strings.tsv");
            if (stream is null) return;
            using var reader = new StreamReader(stream);
            string[]? previous = null;
            while (reader.ReadLine() is { } rawLine)
            {
                if (rawLine.Length == 0 || rawLine.StartsWith('#')) continue;
                var fields = rawLine.Split('\t');

                // The first non-blank, non-# line is the header, and each column after the first
                // creates one language table keyed by that code.
                if (previous is null) { previous = fields; foreach (var f in previous.Skip(1)) _tables[f] = new(StringComparer.Ordinal); continue; }

                var value = Unescape(fields[0]);
                // An empty cell adds no entry, so that language falls back to English for the row.
                // Cells beyond the header's width are ignored.
                for (var i = 1; i < fields.Length && i < previous.Length; i++)
                    if (fields[i].Length > 0) _tables[previous[i]][value] = Unescape(fields[i]);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            AuditLog.Warning("app", "Translations could not be read: " + ex.Message);
        }

        // TrimEnd removes the \r of CRLF line endings. A literal backslash-n in a cell becomes a
        // real line break.
        static string Unescape(string s) => s.TrimEnd('\r').Replace(@"\n", "\n");
    }
}

public sealed class LocString(string key) : INotifyPropertyChanged
{
    public string Key { get; } = key;
    public string Value => Loc.Instance.Translate(Key);

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh() => PropertyChanged?.Invoke(this, new(nameof(Value)));

    public override string ToString() => Value;
}

/// <summary>
/// A key's translation in XAML, bound so that it follows a language switch.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }

    public TExtension(string key) => Key = key;

    [ConstructorArgument("key")] public string Key { get; set; } = "";

    /// <summary>
    /// The binding is one-way to the shared LocString for the key. A language switch raises its
    /// Value change, and the text follows.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(LocString.Value)) { Source = Loc.Instance.Get(Key), Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}
