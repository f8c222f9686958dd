/*
 * Walks a fresh app from the welcome screen through onboarding. It checks that the creator is the
 * only person and an administrator, and that a restart opens the creator's own page.
 */
namespace Congregation.Tests.App;

public class StartTests
{
    [Fact]
    public async Task A1_A3_A4_WelcomeThenNewCongregationOpensTheShellWithTheCreatorAsAdmin()
    {
        using var app = new CongregationApp();
        Assert.Contains("Üdvözöl a Gyülekezeti Ütemező!", app.Screen);

        app.Onboard("Anna", "anna@example.org");
        Assert.Contains("== Gyülekezeti információk ==", app.Screen);

        var repo = await app.Repository();
        var anna = Assert.Single(await repo.GetAllPeopleAsync());
        Assert.Equal("anna@example.org", anna.Email);
        Assert.True((await repo.FindGlobalPermissionGrantAsync(anna.Id))!.IsAdmin);

        app.Restart();
        Assert.Contains("== Én (Anna) ==", app.Screen);
    }
}
