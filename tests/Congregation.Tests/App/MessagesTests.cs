/*
 * Drives the app's messaging and e-mail features end to end. CongregationApp is fed text commands
 * (go, type, tap, toggle, answer, pick) and its current page is read back through Screen. Each
 * test seeds data directly through the repository from app.Repository() and then acts in the UI.
 * It then checks the results outside the UI: stored notifications, the netDumbster server's inbox,
 * the relay's alert list, or the file the sign-in server writes. Smtp points the app's sender
 * account at a running SMTP server, and AddPersonAsync stores a minimal Person whose names fill
 * the {keresztnev} and {nev} placeholders.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.Stubs.SignIn;
using Congregation.Tests.Core;
using netDumbster.smtp;

namespace Congregation.Tests.App;

public class MessagesTests
{
    /// <summary>
    /// Captured once per test class so every seeded record carries the same timestamps.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The port is read from the running server because SimpleSmtpServer.Start chooses it, so this
    /// can only be built after Start. The "smtp-email" key is the one A50 later expects to
    /// disappear from preferences.json.
    /// </summary>
    static Dictionary<string, string> Smtp(SimpleSmtpServer smtp) => new()
    {
        ["smtp-email"] = "anna@example.org", ["smtp-password"] = "titok",
        ["smtp-host"] = "127.0.0.1", ["smtp-port"] = smtp.Configuration.Port.ToString(),
    };

    /// <summary>
    /// DisplayName and FullName are both "last first"; for example, ("Kiss", "Béla") gives "Kiss
    /// Béla", the text later expected where {nev} is filled in. A null email stores a person
    /// without an address.
    /// </summary>
    static async Task<Person> AddPersonAsync(ICongregationRepository repo, string last, string first, string? email)
    {
        var p = new Person
        {
            Id = Guid.NewGuid(), DisplayName = $"{last} {first}", FullName = $"{last} {first}", LastName = last, FirstName = first,
            Email = email, Gender = Gender.Male, CreatedAt = Now, UpdatedAt = Now, UpdatedBy = Guid.Empty,
        };
        await repo.SavePersonAsync(p);
        return p;
    }

    [Fact]
    public async Task A47_MessageToTwoMakesTwoNamedNotificationsAnAlertAtTheRelayAndEmails_NoRecipientsIsRefused()
    {
        // The relay registration yields the invite whose congregation id, region, salts and
        // AuthProof configure the app here and authenticate the relay query further down.
        await using var relay = await TestRelay.StartAsync();
        var invite = await relay.RegisterAsync();
        using var smtp = SimpleSmtpServer.Start();
        var prefs = Smtp(smtp);
        prefs["sync-relay-url"] = relay.Url.ToString();
        prefs["sync-invite"] = JsonSerializer.Serialize(invite);
        using var app = new CongregationApp(onboard: true, preferences: prefs);
        var repo = await app.Repository();
        // Sharing is stored as enabled with the invite's own congregation id, region and salts;
        // the alert checked below is looked up on the relay under that same congregation id.
        await repo.SaveSharingConfigAsync(new CongregationSharingConfig
        {
            CongregationId = invite.CongregationId, Region = invite.Region, SharingEnabled = true,
            EncryptionSalt = invite.EncryptionSalt, AuthSalt = invite.AuthSalt, KeyDerivationParametersVersion = 1, SyncEnvelopeFormatVersion = 1,
        });
        // Béla plus the onboarded person make two people, which is why the quick group reads
        // "Mindenki  (2)" and two notifications are expected.
        var bela = await AddPersonAsync(repo, "Kiss", "Béla", "bela@example.org");

        app.Send("go MessageCompose");
        // Ref returns the "#N" handle of the control whose text matches. The doubled braces yield
        // a literal {keresztnev}, which is filled per recipient as the title check shows.
        app.Send($"type {app.Ref("Entry: \"\" (Tárgy")} Szia {{keresztnev}}!");
        app.Send($"type {app.Ref("Editor:")} Kedves {{nev}}, ez egy üzenet.");
        // Sending with no recipients must only show the refusal; the empty notification list
        // afterwards proves nothing was stored.
        app.Send("tap Küldés");
        Assert.Contains("Válassz legalább egy címzettet.", app.Screen);
        app.Send("answer OK");
        Assert.Empty(await repo.GetAllNotificationsAsync());

        app.Send("tap Címzettek kiválasztása");
        app.Send("tap Gyors csoport hozzáadása ▾");
        app.Send("tap Mindenki  (2)");
        app.Send("tap Kész");
        // Worked example: if Ref returns "#12", the toggle goes to "#11".
        app.Send($"toggle #{int.Parse(app.Ref("E-mailben is")[1..]) - 1}");   // the check box before its label
        app.Send("tap Küldés");
        Assert.Contains("2 címzettnek elküldve", app.Screen);
        Assert.Contains("E-mail: 2 elküldve.", app.Screen);

        // Titles receive each recipient's first name and bodies the full "last first" name. A
        // single distinct BatchId shows that one send produced one batch.
        var sent = await repo.GetAllNotificationsAsync();
        Assert.Equal(["Szia Anna!", "Szia Béla!"], sent.Select(n => n.Title).Order());
        Assert.Contains(sent, n => n.RecipientPersonId == bela.Id && n.Body == "Kedves Kiss Béla, ez egy üzenet.");
        Assert.Single(sent.Select(n => n.BatchId).Distinct());

        // The relay is queried as the congregation itself: its id goes in X-Congregation-Id, and
        // base64 of AuthProof goes in the Bearer header.
        using var http = relay.Client();
        http.DefaultRequestHeaders.Add("X-Congregation-Id", invite.CongregationId.ToString());
        http.DefaultRequestHeaders.Authorization = new("Bearer", Convert.ToBase64String(invite.AuthProof));
        // Exactly one alert is expected. Its recipientPersonIds are compared with the notification
        // recipients after sorting, since neither list has a fixed order.
        var alert = Assert.Single((await http.GetFromJsonAsync<JsonArray>("push/alert"))!);
        Assert.Equal(sent.Select(n => n.RecipientPersonId.ToString()).Order(), alert!["recipientPersonIds"]!.AsArray().Select(i => (string)i!).Order());

        // One mail per recipient, each addressed only to that person (ToAddresses[0]), and the
        // body carries the same filled-in {nev} text.
        Assert.Equal(["anna@example.org", "bela@example.org"], smtp.ReceivedEmail.Select(m => m.ToAddresses[0].Address).Order());
        Assert.Contains(smtp.ReceivedEmail, m => m.MessageParts[0].BodyData.Contains("Kedves Kiss Béla"));
    }

    [Fact]
    public async Task A48_AnAnswerShowsOnSentMessages()
    {
        // Onboarding leaves exactly one stored person, so Single() yields the current user's id.
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var me = (await repo.GetAllPeopleAsync()).Single().Id;
        var bela = await AddPersonAsync(repo, "Kiss", "Béla", null);
        var batch = Guid.NewGuid();
        // Two rows in one batch: the user's own row is left unanswered (None, empty choice) and
        // Béla's is Accepted with choice "Igen".
        foreach (var (who, answer) in new[] { (me, ""), (bela.Id, "Igen") })
            await repo.SaveNotificationAsync(new Notification
            {
                Id = Guid.NewGuid(), RecipientPersonId = who, Kind = NotificationKind.Message, Title = "Takarítás szombaton",
                RequiresResponse = true, ResponseOptions = "Igen|Nem", BatchId = batch, CreatedAt = Now, CreatedBy = me, UpdatedAt = Now, UpdatedBy = me,
                Response = answer == "" ? NotificationResponse.None : NotificationResponse.Accepted, ResponseChoice = answer,
            });

        app.Send("go SentMessages");
        Assert.Contains("Takarítás szombaton", app.Screen);
        // One accepted and one unanswered row must produce the counts 1, 0 and 1, and Béla's
        // choice appears as "✓ Igen".
        Assert.Contains("✓ 1 elvállalta    ✗ 0 nemet mondott    ⏳ 1 függőben", app.Screen);
        Assert.Contains("✓ Igen", app.Screen);
    }

    [Fact]
    public async Task A49_APublishedAssignmentGetsOneAskTheSecondScanNoneAChangedSlotANotice()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // The profile may be missing after onboarding, so a minimal one is created before
        // confirmations are required.
        var profile = await repo.GetCongregationProfileAsync()
            ?? new CongregationProfile { Id = Guid.NewGuid(), Code = "123", UpdatedAt = Now, UpdatedBy = Guid.Empty };
        profile.RequireAssignmentConfirmations = true;
        await repo.SaveCongregationProfileAsync(profile);
        var bela = await AddPersonAsync(repo, "Kiss", "Béla", null);
        var csaba = await AddPersonAsync(repo, "Nagy", "Csaba", null);
        app.Send("go SentMessages");
        // The screen is captured before "answer OK" dismisses the result alert, so the caller sees
        // the scan's message.
        string Scan() { app.Send("tap Beosztás-értesítések kiküldése most"); var s = app.Screen; app.Send("answer OK"); return s; }
        Assert.Contains("Nem volt új beosztás", Scan());   // the first scan only seeds

        // A published slot ten days ahead with Béla as conductor, far enough off that no reminder
        // is involved.
        var slot = new FieldServiceAssignment
        {
            Date = DateOnly.FromDateTime(DateTime.Today).AddDays(10), StartTime = new TimeOnly(9, 30),
            ConductorId = bela.Id, Published = true, UpdatedAt = Now, UpdatedBy = Guid.Empty,
        };
        await repo.SaveFieldServiceAssignmentAsync(slot);
        Scan();   // this scan or the one the app runs at start sends the ask (they run one after another)
        var ask = Assert.Single(await repo.GetAllNotificationsAsync());
        Assert.Equal((bela.Id, "Új beosztás: Levezető (szántóföldi)", true), (ask.RecipientPersonId, ask.Title, ask.RequiresResponse));
        // Scanning again with nothing changed must send nothing new.
        Assert.Contains("Nem volt új beosztás", Scan());

        // Changing the conductor makes Béla receive a change notice and Csaba a new ask. Béla's
        // earlier ask must no longer be stored as a row that needs a response.
        slot.ConductorId = csaba.Id;
        await repo.SaveFieldServiceAssignmentAsync(slot);
        Scan();
        var rows = await repo.GetAllNotificationsAsync();
        Assert.Contains(rows, n => n.RecipientPersonId == bela.Id && n.Title == "Beosztás módosult: Levezető (szántóföldi)");
        Assert.Contains(rows, n => n.RecipientPersonId == csaba.Id && n.RequiresResponse);
        Assert.DoesNotContain(rows, n => n.RecipientPersonId == bela.Id && n.RequiresResponse);
    }

    [Fact]
    public async Task A49_AnUnansweredAskCloseToItsDateGetsOneReminder()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var profile = await repo.GetCongregationProfileAsync()
            ?? new CongregationProfile { Id = Guid.NewGuid(), Code = "123", UpdatedAt = Now, UpdatedBy = Guid.Empty };
        profile.RequireAssignmentConfirmations = true;
        await repo.SaveCongregationProfileAsync(profile);
        var bela = await AddPersonAsync(repo, "Kiss", "Béla", null);
        app.Send("go SentMessages");
        // Unlike the previous test, this Scan ignores the screen; only the stored rows are
        // checked.
        void Scan() { app.Send("tap Beosztás-értesítések kiküldése most"); app.Send("answer OK"); }
        // The first scan runs before any slot exists, matching the seeding scan in the previous
        // test.
        Scan();
        // The slot is only two days ahead, which is what makes the unanswered ask close enough to
        // its date to draw a reminder.
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment
        {
            Date = DateOnly.FromDateTime(DateTime.Today).AddDays(2), StartTime = new TimeOnly(9, 30),
            ConductorId = bela.Id, Published = true, UpdatedAt = Now, UpdatedBy = Guid.Empty,
        });
        Scan();
        Scan();
        Scan();
        // Three scans after the save must still yield exactly one notification titled as a
        // reminder; the predicate skips the ask itself.
        var reminder = Assert.Single(await repo.GetAllNotificationsAsync(), n => n.Title.StartsWith("Emlékeztető"));
        Assert.Equal((bela.Id, "Emlékeztető: Levezető (szántóföldi)"), (reminder.RecipientPersonId, reminder.Title));
    }

    [Fact]
    public void A50_SmtpAccountSavedTestEmailReceivedThenCleared()
    {
        using var smtp = SimpleSmtpServer.Start();
        using var app = new CongregationApp(onboard: true);
        app.Send("go EmailSettings");
        // The four account fields are found by their placeholder text and filled with the local
        // server's host and port.
        app.Send($"type {app.Ref("(e-mail cím (feladó))")} anna@example.org");
        app.Send($"type {app.Ref("(jelszó")} titok");
        app.Send($"type {app.Ref("(SMTP szerver")} 127.0.0.1");
        app.Send($"type {app.Ref("(port)")} {smtp.Configuration.Port}");
        app.Send("tap Fiók mentése");
        app.Send("answer OK");
        Assert.Contains("✅ Feladó fiók (SMTP): anna@example.org", app.Screen);
        // The typed password must not be written into preferences.json as plain text.
        Assert.DoesNotContain("titok", File.ReadAllText(Path.Combine(app.Dir, "preferences.json")));
        // The test mail must come from the saved sender address and go to the typed recipient,
        // received by the local server.
        app.Send($"type {app.Ref("(teszt címzett")} bob@example.org");
        app.Send("tap Teszt e-mail");
        Assert.Contains("Elküldve ide: bob@example.org", app.Screen);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal(("anna@example.org", "bob@example.org"), (mail.FromAddress.Address, mail.ToAddresses[0].Address));

        // Dismissing the send result first, then clearing the account, must remove the
        // "smtp-email" entry from preferences.json and show that no sender is set.
        app.Send("answer OK");
        app.Send("tap SMTP-fiók törlése erről a gépről");
        Assert.Contains("❌ Nincs beállítva feladó", app.Screen);
        Assert.DoesNotContain("smtp-email", File.ReadAllText(Path.Combine(app.Dir, "preferences.json")));
    }

    [Fact]
    public async Task A50_GoogleSignInThroughTheStandInMakesItTheSender()
    {
        // A unique folder under the temp path receives each mail the sign-in server "sends", so
        // the single file found there is this test's mail.
        var outDir = Path.Combine(Path.GetTempPath(), "signin-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the OS choose a free port; the real address is read back from Urls once the
        // server has started.
        var signIn = SignInStandIn.Build(["--urls", "http://127.0.0.1:0", "--address", "anna@gmail.example", "--out", outDir]);
        await signIn.StartAsync();
        try
        {
            var url = signIn.Urls.First();
            // All Google endpoints point at the local server. Microsoft sign-in is left
            // unconfigured, which the first check on the page relies on.
            using var app = new CongregationApp(onboard: true, preferences: new Dictionary<string, string>
            {
                ["google.clientId"] = "test", ["google.authUrl"] = url + "/google/authorize",
                ["google.tokenUrl"] = url + "/google/token", ["google.sendUrl"] = url + "/gmail/send",
            });
            app.Send("go EmailSettings");
            Assert.Contains("Microsoft-belépés nincs bekonfigurálva", app.Screen);
            app.Send("tap Bejelentkezés Google-fiókkal");
            Assert.Contains("Bejelentkezve: anna@gmail.example", app.Screen);
            app.Send("answer OK");
            Assert.Contains("✅ Feladó fiók (Google): anna@gmail.example", app.Screen);
            app.Send("tap Teszt e-mail");
            Assert.Contains("Elküldve ide: anna@gmail.example", app.Screen);
            // The written file holds the raw message, so both its From header and its body text
            // can be checked.
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(outDir)));
            Assert.Contains("From: anna@gmail.example", mail);
            Assert.Contains("Ez egy teszt e-mail", mail);
        }
        finally
        {
            // The finally block stops and disposes the server and deletes the output folder even
            // when an assertion failed.
            await signIn.StopAsync();
            await signIn.DisposeAsync();
            Directory.Delete(outDir, true);
        }
    }
}
