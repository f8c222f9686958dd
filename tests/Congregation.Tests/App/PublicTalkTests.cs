using System.IO.Compression;
using System.Net;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Tests.App;

public class PublicTalkTests
{
    static readonly DateOnly Sunday = DateOnly.FromDateTime(DateTime.Today).AddDays(14 + ((7 - (int)DateTime.Today.DayOfWeek) % 7));
    static string Label(DateOnly d) => d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    static async Task<(ExternalCongregation Cong, Speaker Speaker, PublicTalkOutline Outline)> SeedAsync(ICongregationRepository repo)
    {
        var cong = new ExternalCongregation { Id = Guid.NewGuid(), Name = "Északi", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        var speaker = new Speaker { Id = Guid.NewGuid(), Name = "Kovács Béla", CongregationId = cong.Id, TalkNumbers = "7", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        var outline = new PublicTalkOutline { Id = Guid.NewGuid(), Number = 7, Title = "Irgalmasság", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        await repo.SaveExternalCongregationAsync(cong);
        await repo.SaveSpeakerAsync(speaker);
        await repo.SavePublicTalkOutlineAsync(outline);
        return (cong, speaker, outline);
    }

    /// <summary>The panel button right after the label TEXT.</summary>
    static string After(CongregationApp app, string text) => "#" + (int.Parse(app.Ref(text)[1..]) + 1);

    /// <summary>Opens ROUTE and waits until its loader shows TEXT.</summary>
    static void Go(CongregationApp app, string route, string text)
    {
        app.Send("go " + route);
        for (var i = 0; i < 50 && !app.Screen.Contains(text); i++) app.Send("wait 100");
    }

    static string LastRef(CongregationApp app, string text) =>
        app.Screen.Split('\n').Last(l => l.TrimStart().StartsWith('#') && l.Contains(text)).Trim().Split(' ')[0];

    [Fact]
    public async Task A38_CongregationWithSpeakersIsNotDeletedAndADeletedSpeakersNameStaysOnItsMeeting()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (cong, speaker, _) = await SeedAsync(repo);
        await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = Sunday, SpeakerId = speaker.Id, UpdatedAt = Now, UpdatedBy = Guid.Empty });

        Go(app, "CongregationsAndSpeakers", "Északi");
        app.Send("tap Északi");
        app.Send("answer Törlés");
        Assert.Contains("Nem törölhető: egy vagy több előadó ehhez a gyülekezethez tartozik", app.Send("tap −"));
        app.Send("answer OK");
        Assert.Contains(await repo.GetAllExternalCongregationsAsync(), c => c.Id == cong.Id);

        app.Send("tap Kovács Béla");
        app.Send("answer Törlés");
        Assert.Contains("1 nyilvános előadás beosztásban szerepel", app.Send($"tap {LastRef(app, "[−]")}"));
        var meeting = await Until(() => repo.FindPublicTalkMeetingAsync(Sunday), m => m?.SpeakerId is null);
        Assert.Null(meeting!.SpeakerId);
        Assert.Equal("Kovács Béla", meeting.SpeakerNameOverride);
        Assert.Empty(await repo.GetAllSpeakersAsync());
    }
}
