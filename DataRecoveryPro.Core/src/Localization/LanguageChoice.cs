namespace DataRecoveryPro.Core.Localization
{
    /// <summary>
    /// Which language to start in, from the several places one could speak of.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One choice made inside the program, one made when the installer that put it
    /// there was run, one inherited from how Windows is already set up - and the
    /// installer's has to win, because someone who has just installed a program has
    /// just chosen its language and should not have to open Settings to get back to
    /// it. The trick below is how that is told apart from a reinstall or an upgrade,
    /// where the installer's choice has been made before and must not be put back:
    /// the installer's stamp as it was last read is remembered, and only a
    /// <i>different</i> stamp means a new choice.
    /// </para>
    /// <para>
    /// Kept apart from the screen and the state it is read from so the rule itself
    /// can be tested on its own.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>
    /// var r = LanguageChoice.Resolve(
    ///     saved: localeCode, savedInstallerStamp: lastInstallerStamp,
    ///     installerCode: fileCode, installerStamp: fileStamp,
    ///     windowsCulture: "fr-FR", available: new[] { "en", "fr", "de" });
    /// // If fileStamp differs from lastInstallerStamp, the installer's choice wins
    /// // once and is saved; otherwise it is ignored and the user's own choice or
    /// // Windows's is used.
    /// </code>
    /// </example>
    public static class LanguageChoice
    {
        /// <summary>
        /// The language to use, whether to save it, and the installer's choice as it
        /// now stands.
        /// </summary>
        public readonly record struct Result(string Code, string InstallerStamp, bool Save);

        /// <param name="saved">The language the user last chose, or null.</param>
        /// <param name="savedInstallerStamp">The installer's choice as it was last read, or null.</param>
        /// <param name="installerCode">The language the installer wrote out, or null.</param>
        /// <param name="installerStamp">What the installer changes on every run, or null.</param>
        /// <param name="windowsCulture">The current Windows culture, or null.</param>
        /// <param name="available">The languages there are, in the order they are to be answered with.</param>
        public static Result Resolve(string saved, string savedInstallerStamp,
                                     string installerCode, string installerStamp,
                                     string windowsCulture, IReadOnlyList<string> available)
        {
            var fromInstaller = Find(installerCode, available);
            // The installer's choice wins only when it names an available language, its stamp is
            // not blank, and the stamp differs from the last one read. Save is set so the new
            // stamp is stored; a reinstall leaving the same stamp then falls through.
            if (fromInstaller != null && !string.IsNullOrWhiteSpace(installerStamp) &&
                !string.Equals(installerStamp, savedInstallerStamp, StringComparison.Ordinal))
                return new Result(fromInstaller, installerStamp, Save: true);

            var fromUser = Find(saved, available);
            // The stored stamp is passed back unchanged, so nothing needs saving.
            if (fromUser != null) return new Result(fromUser, savedInstallerStamp, Save: false);

            // Windows asks for "fr-FR" where this is keyed by "fr" - when the full culture is not
            // found, its language alone is looked up.
            var fromWindows = Find(windowsCulture, available);
            if (fromWindows != null) return new Result(fromWindows, savedInstallerStamp, Save: false);
            // "fr-FR" gives "fr" and "zh-Hant-TW" gives "zh". A culture with no hyphen is looked
            // up again whole.
            var neutral = windowsCulture?.Split('-')[0];
            if (!string.IsNullOrEmpty(neutral) && Find(neutral, available) is { } raised)
                return new Result(raised, savedInstallerStamp, Save: false);

            // With an empty list, "en" is answered even though no such language is available.
            return new Result(available.Count > 0 ? available[0] : "en", savedInstallerStamp, Save: false);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, and answers the entry as spelt in
        /// available: "FR " finds "fr".
        /// </summary>
        private static string Find(string code, IReadOnlyList<string> available) =>
            string.IsNullOrWhiteSpace(code) ? null
                : available.FirstOrDefault(a => string.Equals(a, code.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
