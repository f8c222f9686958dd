/*
 * Checks startup: the shell opens on the schedule and the database file cannot be read without its
 * key. It also covers the update check, which prompts when a feed reports a newer version and
 * stays silent when turned off.
 */
using System.Net;
using Microsoft.Data.Sqlite;

namespace Congregation.Tests.FieldService;

public class StartTests
{
    [Fact]
    public void F1_ShellShowsAndTheDatabaseNeedsItsKey()
    {
        using var app = new FieldServiceApp();
        Assert.Contains("menu: Beosztás (go schedule)", app.Screen);
        Assert.Contains("== Field Service Schedule ==", app.Screen);
        var db = Path.Combine(app.Dir, "fieldservice.db");
        Assert.True(File.Exists(db));

        // Read-only and unpooled, with no key, so the file is opened exactly as a plain SQLite
        // reader would see it.
        using var plain = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False");
        plain.Open();
        using var query = plain.CreateCommand();
        query.CommandText = "SELECT count(*) FROM sqlite_master";
        // Even listing the schema fails, because the stored file is not readable as plain SQLite.
        Assert.Throws<SqliteException>(() => query.ExecuteScalar());

        app.Restart();
        // After a restart the app still opens its own file and shows the empty-schedule notice.
        Assert.Contains("Nincsenek heti időpontok", app.Screen);
    }

    [Fact]
    public void F2_NewerVersionInTheFeedOffersTheDownload()
    {
        // The upper bound is exclusive, so the port is between 20000 and 59999.
        var port = Random.Shared.Next(20000, 60000);
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        var requests = 0;
        // Answers every request with a feed naming version 99.1 and a download URL on the same
        // port, and counts the requests.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                Interlocked.Increment(ref requests);
                var body = System.Text.Encoding.UTF8.GetBytes($$"""{"version":"99.1","url":"http://127.0.0.1:{{port}}/app.zip","notes":""}""");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        using var app = new FieldServiceApp();
        // Set before the restart so the starting update check reads this local feed.
        Microsoft.Maui.Storage.Preferences.Default.Set("update.sourceUrl", $"http://127.0.0.1:{port}/feed.json");
        app.Restart(updateCheck: true);
        var shown = app.Send("wait 15000");
        Assert.Contains("Új verzió elérhető", shown);
        Assert.Contains("Elérhető a(z) 99.1 verzió", shown);
        Assert.Contains($"[launcher] open http://127.0.0.1:{port}/app.zip", app.Send("answer Letöltés"));

        app.Restart(updateCheck: false);
        Assert.DoesNotContain("Új verzió", app.Send("wait 1500"));
        // Only the first start asked the feed, so turning the check off sends no request.
        Assert.Equal(1, requests);
    }
}
