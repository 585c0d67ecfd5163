using System.IO;
using System.Reflection;
using System.Text.Json;
using DataRecoveryPro.Core.Reporting;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// Reads who this program is and which build it is, so nothing ever has to repeat them.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Read once, on first use of AppInfo; changes to product.json are not seen until the program
    /// restarts.
    /// </summary>
    private static readonly ProductConfig Config = LoadConfig();
    private static readonly Assembly Assembly = typeof(AppInfo).Assembly;

    /// <summary>Read from the <c>product.json</c> beside this program. When that is missing
    /// or unreadable, the copy compiled into this program stands in — so the program still knows who it is.</summary>
    private sealed class ProductConfig
    {
        public string ShortName { get; set; } = "DRE Pro";
        public string ProductName { get; set; } = "Data Recovery Pro";
        public string FullName { get; set; } = "DRE Pro Data Recovery";
        public string Tagline { get; set; } = "Recover What Matters.";
        public string MadeIn { get; set; } = "Make In India";
        public string PoweredBy { get; set; } = "Harborline Labs";
        public string WebsiteUrl { get; set; } = "";
        public string PortalUrl { get; set; } = "";
        public string LicenseServerUrl { get; set; } = "";
        public SupportConfig Support { get; set; } = new();
    }

    private sealed class SupportConfig
    {
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Hours { get; set; } = "";
        public string Closed { get; set; } = "";
    }

    /// <summary>
    /// Order: the file beside the program, then the embedded resource, then the compiled-in
    /// defaults.
    /// </summary>
    private static ProductConfig LoadConfig()
    {
        // Property names match case-insensitively and comments in the JSON are skipped, so a
        // hand-edited file still reads.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        try
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "product.json");
            // A JSON "null" document deserializes to null, which also falls back to the defaults.
            if (File.Exists(beside))
                return JsonSerializer.Deserialize<ProductConfig>(File.ReadAllText(beside), options) ?? new ProductConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Fall through to the embedded copy rather than showing the user nothing at all.
        }

        // Errors reading the embedded copy are not caught here, so a malformed embedded resource
        // throws out of the type initializer.
        using var stream = typeof(AppInfo).Assembly.GetManifestResourceStream("DataRecoveryPro.App.Config.product.json");
        return stream is null
            ? new ProductConfig()
            : JsonSerializer.Deserialize<ProductConfig>(stream, options) ?? new ProductConfig();
    }

    /// <summary>What the program is called.</summary>
    public static string ShortName => Config.ShortName;

    /// <summary>The program's name without the type.</summary>
    public static string ProductName => Config.ProductName;

    /// <summary>The full name: the range and the product.</summary>
    public static string FullName => Config.FullName;

    /// <summary>The sentence under the name.</summary>
    public static string Tagline => Config.Tagline;

    public static string MadeIn => Config.MadeIn;

    /// <summary>The company's trading name, used on its products.</summary>
    public static string PoweredBy => Config.PoweredBy;

    /// <summary>The site without its scheme, as it reads on a screen.</summary>
    public static string WebsiteText => WebsiteUrl.Replace("https://", "").Replace("http://", "").TrimEnd('/');

    /// <summary>The site, as it is opened.</summary>
    public static string WebsiteUrl => Config.WebsiteUrl;

    /// <summary>The licensee portal that issues and re-issues a licence.</summary>
    public static string PortalUrl => Config.PortalUrl;

    /// <summary>Where a licence is bought — the product's own pricing page, not the portal.</summary>
    public static string BuyUrl => WebsiteUrl.TrimEnd('/') + "/pricing";

    /// <summary>Where licences are checked against the licence server. The DRP_LICENSE_SERVER environment variable
    /// overrides the configured value, so a local server can be pointed at without rebuilding.</summary>
    public static string LicenseServerUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DRP_LICENSE_SERVER");
            // An empty variable counts as unset and falls back to the configured value.
            return string.IsNullOrEmpty(env) ? Config.LicenseServerUrl : env;
        }
    }

    public static string SupportEmail => Config.Support.Email;
    public static string SupportPhone => Config.Support.Phone;

    /// <summary>When the team is there to answer a question.</summary>
    public static string SupportHours => Config.Support.Hours;

    /// <summary>When the team is <b>not</b> there.</summary>
    public static string SupportClosed => Config.Support.Closed;

    /// <summary>Which build this is, read from the assembly.</summary>
    public static Version Version => Assembly.GetName().Version ?? new Version(0, 0, 0);

    public static string VersionText => Version.ToString(3);
    public static string VersionLabel => $"v{VersionText}";

    /// <summary>
    /// Taken from an AssemblyMetadata attribute with key "BuildNumber"; "0" when the build did not
    /// stamp one.
    /// </summary>
    public static string Build => Metadata("BuildNumber") ?? "0";

    public static string BuildDate => Metadata("BuildDate") ?? "";

    public static string Copyright =>
        Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
        ?? $"© {DateTime.Now.Year} {Company}";

    public static string Company =>
        Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;

    /// <summary>The computer's name as it should appear in a screenshot.</summary>
    public static string ComputerName => ScreenshotPrivacy.ComputerName(Environment.MachineName);

    private static string? Metadata(string key) =>
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)
                ?.Value;
}
