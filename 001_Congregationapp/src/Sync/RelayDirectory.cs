using System.Net.Http;
using System.Net.Http.Headers;

namespace Congregation.App.Sync;

/// <summary>
/// Maps regions to relay base URLs. Every region resolves to the same default, so one shared
/// directory serves all congregation codes.
/// </summary>
public static class RelayDirectory
{
    public const string DefaultRelayUrl = "https://congregation-relay.example";

    public const string LegacyRenderRelayUrl = "https://congregation-relay-legacy.example";

    // No per-region infrastructure exists; use the single default so every
    // congregation-code lookup reaches the relay's shared directory.
    public static string UrlForRegion(string region) => DefaultRelayUrl;
}

internal static class RelayHttp
{
    /// <summary>
    /// Each call builds its own client; callers dispose it with "using" after one operation.
    /// </summary>
    internal static HttpClient Create(Uri baseAddress)
    {
        // Sync calls (lookup, register, unregister, verify) should fail fast rather
        // than hang the app on a stalled connection.
        HttpClient http = new()
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(45),
        };

        // Cloudflare blocks requests without a meaningful User-Agent (error 1010
        // "Browser Integrity Check") before they ever reach the relay. Identify
        // the app so the worker's bot filter lets legitimate sync traffic through.
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GatherFlow-Desktop");

        // TryAddWithoutValidation skips header parsing and returns false rather than throwing if
        // the value is rejected.
        return http;
    }
}
