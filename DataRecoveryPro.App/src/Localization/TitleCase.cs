using System.Text;

namespace DataRecoveryPro.App.Localization;

/// <summary>
/// The casing English is shown in. The interface writes its labels, buttons and headings with
/// every word capitalised ("Open A Saved Scan"), and a label written in sentence case in the source
/// ("Channel from file names") is shown in that casing too. Sentences and status lines (anything with
/// sentence punctuation or a line break), fragments that start in lower case ("recorded") and
/// words that carry their own capitals ("iSCSI", "macOS") are left as written.
/// </summary>
public static class TitleCase
{
    /// <summary>Labels longer than this are read as sentences, not titles.</summary>
    private const int MaxLabelWords = 8;

    public static string ForDisplay(string english)
    {
        if (string.IsNullOrEmpty(english) || !char.IsUpper(english[0])) return english;
        if (english.IndexOfAny(['.', '…', ':', ';', '\n', '!', '(', '{']) >= 0) return english;

        var words = english.Split(' ');
        if (words.Length > MaxLabelWords) return english;

        var text = new StringBuilder(english.Length);
        for (var i = 0; i < words.Length; i++)
        {
            if (i > 0) text.Append(' ');
            var word = words[i];
            // Only an all-lower-case word is raised; "iSCSI", "macOS" and numbers stay as written.
            text.Append(word.Length > 0 && char.IsLower(word[0]) && word.All(c => !char.IsUpper(c))
                ? char.ToUpper(word[0], System.Globalization.CultureInfo.InvariantCulture) + word[1..]
                : word);
        }
        return text.ToString();
    }
}
