using System;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Congregation.Crypto;

namespace Congregation.FieldService;

public sealed record UpdateInfo(
    bool IsNewer,
    string LatestVersion,
    string CurrentVersion,
    string Url,
    string Notes);

/// <summary>
/// Fetches version info from a remote JSON file and reports whether the
/// published version is newer than the running binary.
///
/// The remote URL is persisted in the app preferences (NSUserDefaults on macOS).
/// </summary>
public sealed partial class UpdateChecker
{
    /// <summary>
    /// Used when no override URL has been saved in the preferences.
    /// </summary>
    public const string DefaultSourceUrl = "https://updates.example/szolgalatfelvigyazo.json";

    private const string UrlPrefKey       = "update.sourceUrl";
    private const string LastCheckPrefKey = "update.lastCheckUtc";

    // Throttle — remote is a single JSON file; every check costs the user
    // data and us bandwidth, so don't hammer it
    private static readonly TimeSpan Throttle = TimeSpan.FromHours(6);

    /// <summary>
    /// Shared across checks to reuse connections; after 15 seconds a request fails and is reported
    /// as a fetch error.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Persists a URL that overrides the baked-in default for the remote
    /// JSON file describing the latest release.
    /// </summary>
    public static string? SourceUrl
    {
        set => Preferences.Default.Set(UrlPrefKey, value);
    }

    public static string CurrentVersionString
    {
        get
        {
            // The file version is preferred; the assembly version comes next, and "1.0" is the
            // last fallback.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var v = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
            if (v != null && v.Length > 0 && v[0] is System.Reflection.AssemblyFileVersionAttribute fv)
                return fv.Version;
            var av = asm.GetName().Version;
            return av != null ? av.ToString() : "1.0";
        }
    }

    /// <summary>The saved override URL, or the default when none is saved.</summary>
    private static Task<string> ResolveUrlAsync()
        => Task.FromResult(Preferences.Default.Get(UrlPrefKey, DefaultSourceUrl));

    private static DateTimeOffset LastCheck
    {
        // Stored in UTC so the saved time does not depend on the local time zone.
        set => Preferences.Default.Set(LastCheckPrefKey, value.UtcDateTime);
    }

    public async Task<UpdateInfo> CheckAsync(bool force = false, CancellationToken ct = default)
    {
        try
        {
            var url = await ResolveUrlAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(url))
                return new UpdateInfo(false, "", CurrentVersionString, "(no update URL configured)", "");

            string body;
            try
            {
                body = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Network errors are returned with the message in Url instead of being thrown, so
                // callers must check IsNewer before using Url.
                return new UpdateInfo(false, "", CurrentVersionString, $"(fetch error: {ex.Message})", "");
            }

            // Malformed JSON, or a body that is not an object, throws here and falls through to
            // the parse-error result.
            var json = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(body);
            var latestVersion = json.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var current = CurrentVersionString;
            // Numeric comparison when both strings parse, so "1.10" beats "1.9"; otherwise an
            // ordinal string compare is used, where "1.9" would beat "1.10".
            var isNewer = Version.TryParse(latestVersion, out var latest) && Version.TryParse(current, out var running)
                ? latest > running
                : System.StringComparer.Ordinal.Compare(latestVersion, current) > 0;

            return new UpdateInfo(
                IsNewer:        isNewer,
                LatestVersion:  latestVersion,
                CurrentVersion: current,
                Url:            json.TryGetProperty("url",        out var up) ? up.GetString() ?? "" : "",
                Notes:          json.TryGetProperty("notes",      out var nn) ? nn.GetString() ?? "" : "");
        }
        catch (Exception ex)
        {
            // Even unexpected failures return a result with IsNewer false, so this method never
            // throws to the caller.
            return new UpdateInfo(false, "", CurrentVersionString, $"(parse error: {ex.Message})", "");
        }
    }
}
