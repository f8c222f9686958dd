using Congregation.Core.Entities;

namespace Congregation.Tests.App;

public class BoardEventsHelpTests
{
    [Fact]
    public async Task A53_ANoticeWithAnAttachmentIsReorderedGivenAnExpiryAndDeleted()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go Faliujsag");
        app.Send("tap ＋");
        app.Send($"type {app.Ref("Entry: \"Új bejelentés\"")} Takarítási rend");
        app.Send("tap ＋");
        var file = Path.Combine(app.Dir, "rend.txt");
        File.WriteAllText(file, "hétfő: 1. csoport");
        app.Send("file " + file);
        app.Send("tap Melléklet hozzáadása");
        app.Send("tap ▲");
        app.Send($"toggle {app.Ref("[ ]")}");

        var repo = await app.Repository();
        var items = (await repo.GetNoticeBoardItemsAsync()).OrderBy(i => i.Ordinal).ToList();
        Assert.Equal(["Új bejelentés", "Takarítási rend"], items.Select(i => i.Title));
        Assert.NotNull(items[0].ExpiryDate);
        var attachment = Assert.Single(await repo.GetNoticeBoardAttachmentsAsync(items[0].Id));
        Assert.Equal("hétfő: 1. csoport", System.Text.Encoding.UTF8.GetString((await repo.GetNoticeBoardAttachmentDataAsync(attachment.Id))!));

        app.Send("answer Törlés");
        app.Send("tap −");
        Assert.Equal(["Takarítási rend"], (await repo.GetNoticeBoardItemsAsync()).Select(i => i.Title));
    }

    [Fact]
    public async Task A54_AnEventIsAddedAndEditedAndAConventionHidesTheWeeksMeeting()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go GyulekezetiEsemenyek");
        app.Send("tap ＋");
        app.Send("tap Special Event");
        app.Send("tap Other");
        app.Send($"type {app.Ref("Entry:")} Gyülekezeti kirándulás");
        app.Send($"toggle {app.Ref("[x]")}");

        var ev = Assert.Single(await (await app.Repository()).GetAllCongregationEventsAsync());
        Assert.Equal((CongregationEventType.Other, "Gyülekezeti kirándulás", false), (ev.Type, ev.Name, ev.SingleDay));
        Assert.Contains("[Mindenki] Gyülekezeti kirándulás", app.Screen);

        // A convention that week: the weekly programme holds no meeting.
        app.Send($"tap {app.Ref("[Other]")}");
        app.Send("tap Convention");
        Assert.Contains("Nincs összejövetel ezen a héten.", app.Send("go HetiProgramterv"));
    }

    [Fact]
    public void A64_HelpListsTheSectionsAndOpensAPage()
    {
        using var app = new CongregationApp(onboard: true);
        Assert.Contains("📅 Programterv", app.Send("go Help"));
        Assert.Contains("== Megjelenés ==", app.Send("tap Megjelenés (betűméret)"));
    }
}
