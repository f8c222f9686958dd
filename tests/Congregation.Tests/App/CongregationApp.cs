using System.Text.Json;
using Congregation.App.Storage;
using Congregation.Core.Storage;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;

namespace Congregation.Tests.App;

/// <summary>
/// The main app started through MauiHost (as `MauiHost congregation --data DIR` does) in a temp folder.
/// The web feeds it reads at start point at a closed local port unless a test sets them.
/// </summary>
public sealed class CongregationApp : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ca-" + Guid.NewGuid().ToString("N"));
    public HostSession Host { get; private set; } = null!;
    public string Screen { get; private set; } = "";

    /// <summary>Starts the app; with ONBOARD it goes through Welcome and "Új gyülekezet" as a user would.</summary>
    public CongregationApp(bool onboard = false, IReadOnlyDictionary<string, string>? preferences = null)
    {
        Directory.CreateDirectory(Dir);
        var prefs = new Dictionary<string, string>
        {
            ["update.sourceUrl"] = "http://127.0.0.1:9/feed.json",
            ["outline.source.url"] = "http://127.0.0.1:9/outlines",
            ["workbook.import.baseUrl"] = "http://127.0.0.1:9/pm/",
        };
        foreach (var (key, value) in preferences ?? new Dictionary<string, string>()) prefs[key] = value;
        File.WriteAllText(Path.Combine(Dir, "preferences.json"), JsonSerializer.Serialize(prefs));
        Start();
        if (onboard) Onboard();
    }

    public void Start()
    {
        Host = HostSession.Start("congregation", Dir);
        _age.Restart();
        Screen = Host.Output;
    }

    readonly System.Diagnostics.Stopwatch _age = new();

    /// <summary>
    /// Quits, once the app's start-up work (its access check after 2.5 s, its update check after 8 s) has run:
    /// run later, it would reach the next session's app and preferences (one process holds them all).
    /// </summary>
    void Quit()
    {
        var left = 9000 - _age.ElapsedMilliseconds;
        if (left > 0) Thread.Sleep((int)left);
        Host.Dispose();
    }

    /// <summary>Quits and starts again on the same data.</summary>
    public void Restart()
    {
        Quit();
        Start();
    }

    public string Send(string command) => Screen = Host.Send(command);

    /// <summary>Welcome (first name, e-mail, confirm) → "Új gyülekezet": the shell opens.</summary>
    public void Onboard(string firstName = "Anna", string email = "anna@example.org")
    {
        Send($"type {Ref("Entry: \"\" (pl. Zoltán)")} {firstName}");
        Send($"type {Ref("(pl. nev@gmail.com)")} {email}");
        Send("answer Igen");
        Send("tap Kezdjük");
        Send("tap Új gyülekezet");
    }

    public Task<ICongregationRepository> Repository() =>
        Host.Services.GetRequiredService<CongregationRepositoryProvider>().GetRepositoryAsync();

    /// <summary>The #N of the first printed line containing TEXT.</summary>
    public string Ref(string text) =>
        Screen.Split('\n').First(l => l.TrimStart().StartsWith('#') && l.Contains(text)).Trim().Split(' ')[0];

    public void Dispose()
    {
        Quit();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
