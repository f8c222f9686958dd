using Congregation.App.Permissions;
using Congregation.Core.Entities;
using Congregation.Core.Permissions;

namespace Congregation.Tests.App;

public class UsersPermissionsTests
{
    [Fact]
    public async Task A57_ALevelSetOnUsersHidesTheOtherMenusAndLocksThisOneForThatPersonAndPreviewShowsIt()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = DataTransferTests.NewPerson("Kovács Béla", "bela@example.org");
        await repo.SavePersonAsync(bela);

        app.Send("go Users");
        app.Send($"pick {app.Ref("Picker Személy:")} Kovács Béla");
        Assert.Contains("Picker Személyek: *Nincs*", app.Screen);
        app.Send($"pick {app.Ref("Picker Személyek:")} Megtekintés");
        Assert.Contains("Picker Területek: *Nincs*", app.Screen);

        var access = await MenuAccessResolver.ResolveAsync(repo, bela.Id);
        Assert.Equal(MenuAccessLevel.View, access.LevelFor("MainPage"));
        Assert.False(access.CanEdit("MainPage"));
        Assert.False(access.CanView("Territories"));

        app.Send("tap Előnézet: így látja");
        try
        {
            var menu = app.Screen.Split('\n').First(l => l.StartsWith("menu:"));
            Assert.Contains("(go MainPage)", menu);
            Assert.DoesNotContain("(go Territories)", menu);
            Assert.Contains("(go Users)", menu);
            app.Send("go MainPage");
            Assert.Contains("Csak megtekintés", app.Screen);
            // The person editor that the page adds once a person is selected is read-only too.
            app.Send("tap Kovács Béla");
            // The editor opens on the tab last used in this process.
            app.Send("tap Személyes");
            Assert.Contains("field is disabled", app.Send($"type {app.Ref("(Pl. Kovács)")} Nagy"));
            // So are its buttons that change data, and the page's own add and delete.
            Assert.Contains("button is disabled", app.Send("tap Mentés"));
            Assert.Contains("button is disabled", app.Send("tap −"));
            app.Send("tap Gyülekezeti");
            Assert.Contains("button is disabled", app.Send("tap Vén"));
            Assert.Equal("Kovács Béla", (await repo.FindPersonAsync(bela.Id))!.FullName);
            app.Send("go Users");
            app.Send("tap Előnézet vége");
            Assert.False(MenuAccessService.IsPreviewing);
        }
        finally
        {
            // The preview is process-wide: a failure here must not leave it on for the next test.
            MenuAccessService.StopPreview();
        }
    }
}
