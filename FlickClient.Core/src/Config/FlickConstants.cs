/*
 * Holds the fixed service addresses, timeouts, retry and upload-size limits and the local sync
 * folder path, and turns a typed workspace name into a checked, lower-case name and the host
 * address built from it.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace FlickClient.Core.Config;

public static class FlickConstants
{
    public static readonly Uri DefaultBaseUrl = new("https://vendor.example");
    public static readonly Uri VersionCheckUrl = new("https://vendor.example/windows-version.json");
    public static readonly Uri DownloadUrl = new("https://vendor.example/download");
    public const int CallbackPort = 47291;
    public const string CallbackPath = "/callback";

    public static readonly TimeSpan TokenRefreshMargin = TimeSpan.FromHours(24);
    public static readonly TimeSpan SyncPollInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(300);
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(300);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Computed on every read, it uses the entry assembly's version cut to three parts (for example
    /// 1.4.2), and falls back to 0.1.0 when there is no entry assembly or it has no version.
    /// </summary>
    public static string UserAgent => $"FlickDesktop/{Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.1.0"} Windows";

    /// <summary>
    /// Both values are 100 MiB, which is 104,857,600 bytes.
    /// </summary>
    public const long MultipartThresholdBytes = 100L * 1024 * 1024;
    public const long MultipartPartSize = 100L * 1024 * 1024;
    public const int MaxRetries = 2;

    public static string SyncRootBasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Flick");

    public static string ValidateTenant(string tenant)
    {
        // Normalising before the match means input such as " Studio " is accepted and returned as
        // studio.
        tenant = tenant.Trim().ToLowerInvariant();

        // Accepts 1 to 63 lower-case letters, digits or hyphens that neither start nor end with a
        // hyphen, so my-team passes while -team, team- and a 64-character name throw.
        if (!Regex.IsMatch(tenant, @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$"))
        {
            throw new ArgumentException("Enter your workspace name, such as studio.");
        }

        return tenant;
    }

    /// <summary>
    /// Validates again here, so raw user input can be passed in; an invalid name throws
    /// ArgumentException before any Uri is built. When FLICK_BASE_URL is set, the checked tenant
    /// is served from that address instead, such as the service stand-in on this machine.
    /// </summary>
    public static Uri BaseUrl(string tenant)
    {
        tenant = ValidateTenant(tenant);
        var overridden = Environment.GetEnvironmentVariable("FLICK_BASE_URL");
        return string.IsNullOrEmpty(overridden) ? new($"https://{tenant}.vendor.example") : new(overridden);
    }
}
