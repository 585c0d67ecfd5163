namespace DataRecoveryPro.Core.Updates;

/// <summary>
/// The rules an update is held to before anything is downloaded, run or offered: where it may
/// come from, how large it may grow, when the person is asked about it, and how versions compare.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>How long Remind Me Later keeps an offer quiet.</summary>
    public static readonly TimeSpan RemindLaterDelay = TimeSpan.FromDays(3);

    /// <summary>The bound on a download whose listing gives no size.</summary>
    public const long UnlistedDownloadLimit = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// Versions brought to three parts, so 1.12, 1.12.0 and 1.12.0.0 compare equal.
    /// </summary>
    public static Version Normalised(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>
    /// True for an HTTPS address on the configured server's own host, or on another host of the
    /// same domain (the server's host without its first label). Anything else, and anything at all
    /// when no server is configured, is not an official source.
    /// </summary>
    public static bool IsOfficialSource(Uri? address, Uri? server)
    {
        if (address is null || server is null || !address.IsAbsoluteUri || !server.IsAbsoluteUri)
            return false;
        if (address.Scheme != Uri.UriSchemeHttps || address.UserInfo.Length > 0)
            return false;

        var host = address.IdnHost.ToLowerInvariant();
        var serverHost = server.IdnHost.ToLowerInvariant();
        if (host == serverHost)
            return true;

        var labels = serverHost.Split('.');
        var domain = labels.Length > 2 ? string.Join('.', labels.Skip(1)) : serverHost;
        return host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
    }

    /// <inheritdoc cref="IsOfficialSource(Uri?, Uri?)"/>
    public static bool IsOfficialSource(string? address, string? server) =>
        Uri.TryCreate(address, UriKind.Absolute, out var a)
        && Uri.TryCreate(server, UriKind.Absolute, out var s)
        && IsOfficialSource(a, s);

    /// <summary>
    /// The most a download may write: the size its listing gives, when it gives one, otherwise
    /// <see cref="UnlistedDownloadLimit"/>.
    /// </summary>
    public static long DownloadLimit(long? listedBytes) =>
        listedBytes is > 0 ? listedBytes.Value : UnlistedDownloadLimit;

    /// <summary>
    /// Whether to ask about <paramref name="latest"/> at start-up: not when the person skipped this
    /// very version, and not while a Remind Me Later is still running.
    /// </summary>
    public static bool ShouldPromptAtStartup(Version latest, string? skippedVersion, DateTime? remindAfterUtc, DateTime nowUtc)
    {
        if (Version.TryParse(skippedVersion, out var skipped) && Normalised(skipped) == Normalised(latest))
            return false;
        return remindAfterUtc is not { } until || nowUtc >= until;
    }
}
