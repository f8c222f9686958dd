/*
 * Runs two app instances with separate data folders against one local test relay. The first turns
 * sharing on, syncs an added person and is then disposed. The second joins with the same code and
 * password and receives the data. After a restart it waits for access until it signs in with an
 * e-mail that matches a shared person. A second test checks that a wrong password leaves no relay
 * URL or key stored.
 */
using Congregation.Tests.Core;

namespace Congregation.Tests.App;

/// <summary>Two devices (two data folders, run one after the other) sharing through one relay stand-in.</summary>
public class SharingTests
{
    private const string Code = "697255891", Password = "titkos közös jelszó";

    /// <summary>
    /// Finds the join form's fields by their placeholders, fills them and submits.
    /// </summary>
    private static void Join(CongregationApp app, string relayUrl, string password)
    {
        app.Send("tap Megosztásból");
        app.Send($"type {app.Ref("(pl. 697-255-891")} {Code}");
        app.Send($"type {app.Ref("(megosztási jelszó)")} {password}");
        app.Send($"type {app.Ref("(https://…")} {relayUrl}");
        app.Send("tap Csatlakozás");
    }

    /// <summary>
    /// Waits up to 30 s in one-second steps and reports whether TEXT appeared, so the caller can
    /// assert with the host output attached.
    /// </summary>
    private static bool WaitFor(CongregationApp app, string text)
    {
        for (var i = 0; i < 30 && !app.Screen.Contains(text); i++) app.Send("wait 1000");
        return app.Screen.Contains(text);
    }

    [Fact]
    public async Task A51_A9_A13_A10_ShareOnOneDeviceJoinOnTheOtherDataAndPresenceArriveThenPendingAccessLetsIn()
    {
        await using var relay = await TestRelay.StartAsync();
        var url = relay.Url.ToString().TrimEnd('/');

        using var a = new CongregationApp(onboard: true);
        // The start-up sync runs first (a sync asked for while another runs is skipped, not queued).
        a.Send("wait 3000");
        a.Send("go Sharing");
        a.Send($"type {a.Ref("(http://localhost:5005")} {url}");
        a.Send($"type {a.Ref("(gyülekezeti azonosító)")} {Code}");
        a.Send($"type {a.Ref("(erős, megosztott jelszó")} {Password}");
        a.Send("tap Megosztás bekapcsolása");
        Assert.Contains("Az első szinkron lefutott.", a.Screen);
        a.Send("answer OK");
        await (await a.Repository()).SavePersonAsync(DataTransferTests.NewPerson("Kovács Béla", "kovacs.bela@example.org"));
        a.Send("tap Szinkron most");
        a.Send("answer OK");
        // Long enough on the page for a presence heartbeat (every 10 s).
        a.Send("wait 11000");
        // The first device is shut down before the second one starts.
        a.Host.Dispose();

        using var b = new CongregationApp();
        DataTransferTests.Welcome(b, "Béla", "bela@example.org");
        Join(b, url, Password);
        Assert.Contains("Csatlakozás ✓", b.Screen);
        b.Send("tap Tovább");
        var people = await (await b.Repository()).GetAllPeopleAsync();
        Assert.Contains(people, p => p.DisplayName == "Kovács Béla");

        // Signed up under an e-mail no person has: the next start waits for access.
        b.Restart();
        Assert.True(WaitFor(b, "Várakozás a hozzáférésre"), b.Host.Output);
        b.Send("tap Frissítés");
        Assert.Contains("A „bela@example.org” címhez nincs találat", b.Screen);
        // Signing in with the synced person's e-mail replaces the unmatched one and opens that
        // person's own page.
        b.Send($"type {b.Ref("(E-mail)")} kovacs.bela@example.org");
        b.Send("tap Belépés ezzel a felhasználóval");
        Assert.Contains("== Én", b.Screen);
    }

    [Fact]
    public async Task A9_AWrongPasswordIsRefusedAndNothingIsStored()
    {
        await using var relay = await TestRelay.StartAsync();
        // The code is registered on the relay first, so the join gets as far as the password
        // check.
        await relay.RegisterAsync(Code, "Európa");
        using var app = new CongregationApp();
        DataTransferTests.Welcome(app, "Béla", "bela@example.org");
        Join(app, relay.Url.ToString().TrimEnd('/'), "rossz jelszó");
        Assert.Contains("Hibás jelszó", app.Screen);
        // A refused join stores neither the relay URL nor the encryption key in the harness's
        // preference and secure-storage files.
        Assert.DoesNotContain("sync-relay-url", File.ReadAllText(Path.Combine(app.Dir, "preferences.json")));
        Assert.DoesNotContain("congregation-encryption-key", File.ReadAllText(Path.Combine(app.Dir, "securestorage.json")));
    }
}
