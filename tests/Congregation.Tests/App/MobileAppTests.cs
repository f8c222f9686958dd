/*
 * Checks the mobile-app admin pages. MobileAppUsers generates only the missing PINs and stores the
 * Delegate flag. MobileAppSettings saves the territory switch and an access level. MobileApp
 * reflects those settings and stores a newly entered congregation PIN.
 */
using Congregation.Core.Entities;

namespace Congregation.Tests.App;

public class MobileAppTests
{
    [Fact]
    public async Task A52_PinsGeneratedForThoseWithoutADelegateFlagAndASettingSaved()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var now = DateTimeOffset.UtcNow;
        var bela = new Person { Id = Guid.NewGuid(), DisplayName = "Kiss Béla", FullName = "Kiss Béla", Gender = Gender.Male, CreatedAt = now, UpdatedAt = now, UpdatedBy = Guid.Empty };
        await repo.SavePersonAsync(bela);
        await repo.SaveMobileAppUserAsync(new MobileAppUser { PersonId = bela.Id, Pin = "1111-2222", UpdatedAt = now, UpdatedBy = Guid.Empty });

        app.Send("go MobileAppUsers");
        // Béla already has a PIN and the onboarded person has none, hence 1 of 2.
        Assert.Contains("1 / 2 PIN-nel", app.Screen);
        app.Send("tap Hiányzó PIN-kódok generálása");
        Assert.Contains("1 hiányzó PIN-kód generálva.", app.Screen);
        app.Send("answer OK");
        app.Send($"toggle #{int.Parse(app.Ref("row: Kiss Béla")[1..]) + 1}");   // Béla's Delegate box
        var users = (await repo.GetAllMobileAppUsersAsync()).ToDictionary(u => u.PersonId);
        Assert.Equal(2, users.Count);
        // Only the missing PIN is generated, in the form dddd-dddd; Béla keeps "1111-2222" and
        // gains Delegate.
        Assert.Matches(@"^\d{4}-\d{4}$", users.Values.Single(u => u.PersonId != bela.Id).Pin);
        Assert.Equal(("1111-2222", true), (users[bela.Id].Pin, users[bela.Id].Delegate));

        app.Send("go MobileAppSettings");
        app.Send($"toggle #{int.Parse(app.Ref("Területek megjelenítése")[1..]) - 1}");
        // Picking "Minden személy" is expected to store access level 1 under the key
        // "Elerhetoseg|Ven".
        app.Send($"pick {app.Ref("Picker:")} Minden személy");
        var settings = (await repo.GetMobileAppSettingsAsync())!;
        Assert.True(settings.ShowTerritories);
        Assert.Equal(1, settings.Access["Elerhetoseg|Ven"]);

        app.Send("go MobileApp");
        Assert.Contains("✔ Területek", app.Screen);

        // Turned off again on the settings page: a PIN changed afterwards on the page shown before keeps that.
        app.Send("go MobileAppSettings");
        app.Send($"toggle #{int.Parse(app.Ref("Területek megjelenítése")[1..]) - 1}");
        app.Send("go MobileApp");
        // The answer is given before the tap that prompts for it, so the PIN change reads
        // "1234-5678".
        app.Send("answer 1234-5678");
        app.Send("tap PIN módosítása");
        settings = (await repo.GetMobileAppSettingsAsync())!;
        Assert.Equal(("1234-5678", false), (settings.CongregationPin, settings.ShowTerritories));
    }
}
