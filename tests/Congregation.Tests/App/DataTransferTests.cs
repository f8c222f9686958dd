/*
 * Tests for the other ways the app can start: seeding a sample congregation, opening and importing
 * a decrypted export, and restoring an automatic backup. Each test first goes through the welcome
 * page with Welcome, then checks the repository, the screen or the database file.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace Congregation.Tests.App;

/// <summary>The other ways to start: sample congregation, a decrypted export opened or imported, an automatic backup.</summary>
public class DataTransferTests
{
    /// <summary>
    /// IsSharedPerson is true only when an e-mail is given.
    /// </summary>
    internal static Person NewPerson(string name, string? email = null) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Male, Email = email,
        IsSharedPerson = email != null, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>Welcome (name, e-mail, confirm), then the choice page.</summary>
    internal static void Welcome(CongregationApp app, string firstName, string email)
    {
        app.Send($"type {app.Ref("(pl. Zoltán)")} {firstName}");
        app.Send($"type {app.Ref("(pl. nev@gmail.com)")} {email}");
        app.Send("answer Igen");
        app.Send("tap Kezdjük");
    }

    private static async Task<bool> PollAsync(Func<Task<bool>> done)
    {
        // Checks up to 120 times, 250 ms apart, which is about 30 seconds. The last check's result
        // is returned, so a condition that comes true during the final wait still counts.
        for (var i = 0; i < 120 && !await done(); i++) await Task.Delay(250);
        return await done();
    }

    [Fact]
    public async Task A5_SampleCongregationIsSeededAndThePurgeAtTheNextStartKeepsTheCreator()
    {
        using var app = new CongregationApp();
        Welcome(app, "Anna", "anna@example.org");
        // The start-up work (its sample purge among it) runs first, as it does while a user reads the welcome page.
        app.Send("wait 3000");
        app.Send("tap Minta gyülekezet");
        var repo = await app.Repository();
        Assert.Equal(SampleDataSeeder.CongregationName, (await repo.GetCongregationProfileAsync())?.Name);
        Assert.True((await repo.GetAllPeopleAsync()).Count > 70);

        app.Restart();
        repo = await app.Repository();
        // The purge runs in the background after the restart, so the missing profile is polled
        // for. Afterwards only the creator, the e-mail entered at welcome, may remain.
        Assert.True(await PollAsync(async () => await repo.GetCongregationProfileAsync() is null));
        Assert.Equal("anna@example.org", Assert.Single(await repo.GetAllPeopleAsync()).Email);
    }

    [Fact]
    public async Task A45_A6_DecryptedExportOpensWithoutAKeyImportRestoresAndANewDeviceOpensIt()
    {
        var copy = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.db");
        try
        {
            using (var app = new CongregationApp(onboard: true))
            {
                var repo = await app.Repository();
                var bela = NewPerson("Kovács Béla");
                await repo.SavePersonAsync(bela);
                app.Send("go DataMigration");
                app.Send("tap Visszafejtett másolat készítése");
                var export = Path.Combine(app.Dir, "cache", DatabaseMigrator.ExportFileName);
                using (var plain = new SqliteConnection($"Data Source={export};Pooling=False"))
                {
                    plain.Open();
                    using var count = plain.CreateCommand();
                    count.CommandText = "SELECT COUNT(*) FROM Person";
                    // The export opens with plain SQLite and no key. It holds Béla and the one
                    // person already there, which makes two.
                    Assert.Equal(2L, count.ExecuteScalar());
                }
                // The copy is taken before Béla is deleted, so the second device below opens a
                // database that still contains him.
                File.Copy(export, copy);

                await repo.DeletePersonAsync(bela.Id);
                app.Send($"file {export}");
                app.Send("tap Import fájlból…");
                app.Send("answer Importálás");
                Assert.Contains("Import kész", app.Screen);
                app.Restart();
                Assert.Contains((await (await app.Repository()).GetAllPeopleAsync()), p => p.Id == bela.Id);
            }

            using var other = new CongregationApp();
            Welcome(other, "Anna", "anna@example.org");
            other.Send($"file {copy}");
            other.Send("tap Fájlból");
            Assert.Equal(2, (await (await other.Repository()).GetAllPeopleAsync()).Count);
            // Re-encrypted under this device's key: no plain SQLite header.
            var header = File.ReadAllBytes(Path.Combine(other.Dir, "congregation.db"))[..15];
            Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));
        }
        finally
        {
            File.Delete(copy);
        }
    }

    [Fact]
    public async Task A7_RestoreFromAnAutomaticBackupBringsBackThatState()
    {
        using var app = new CongregationApp(onboard: true);
        // What leaving the app does: the day's automatic copy.
        await app.Host.Services.GetRequiredService<LocalBackupService>().BackupIfDueAsync();
        var later = NewPerson("Később Felvett");
        await (await app.Repository()).SavePersonAsync(later);

        // Signed out: what the shell's "Kilépés" button (in the flyout, which the host stand-in does not print) runs.
        MainThread.BeginInvokeOnMainThread(Congregation.App.App.OpenWelcome);
        app.Send("show");

        Welcome(app, "Anna", "anna@example.org");
        app.Send("tap Auto-mentésből");
        // Takes the first option from the screen's "choices:" line, where options are separated by
        // "|". Its label must end in MB, the size of that backup.
        var choice = app.Screen.Split('\n').First(l => l.Contains("choices:")).Split("choices:")[1].Split('|')[0].Trim();
        Assert.EndsWith("MB", choice);
        app.Send($"answer {choice}");
        var people = await (await app.Repository()).GetAllPeopleAsync();
        // The person added after the backup must be gone, and only the person from the backup,
        // with the welcome e-mail, may remain.
        Assert.DoesNotContain(people, p => p.Id == later.Id);
        Assert.Equal("anna@example.org", Assert.Single(people).Email);
    }
}
