using System.IO;
using System.Reflection;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Reads the bundled EULA and privacy text out of this assembly.
/// </summary>
public static class LegalText
{
    /// <remarks>
    /// A missing resource reads as an empty string.
    /// </remarks>
    public static string Terms => Read("EULA.txt");

    public static string Privacy => Read("Privacy.txt");

    private static string Read(string name)
    {
        using Stream? stream = typeof(LegalText).Assembly
            .GetManifestResourceStream("DataRecoveryPro.App.Config." + name);
        // An absent resource reads as empty rather than throwing.
        if (stream is null) return string.Empty;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
