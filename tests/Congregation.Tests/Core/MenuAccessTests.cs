/*
 * Checks how MenuAccessResolver turns stored global grants and per-menu permissions into a
 * MenuAccess. A null person is an admin, a stored admin flag opens every menu, and otherwise each
 * menu key gets its saved level.
 */
using Congregation.Core.Entities;
using Congregation.Core.Permissions;

namespace Congregation.Tests.Core;

public class MenuAccessTests : RepositoryFixture
{
    [Fact]
    public async Task Resolver_gives_admins_and_unknown_people_full_access_and_others_their_stored_levels()
    {
        var repo = Repo;
        var me = Guid.NewGuid();
        await repo.SavePersonAsync(new Person { Id = me, DisplayName = "Kiss Béla", FullName = "Kiss Béla", Gender = Gender.Male, CreatedAt = Now, UpdatedAt = Now, UpdatedBy = By });

        Assert.True((await MenuAccessResolver.ResolveAsync(repo, null)).IsAdmin);
        Assert.False((await MenuAccessResolver.ResolveAsync(repo, me)).CanView("Szantofoldi"));     // no grant row yet

        var grant = new GlobalPermissionGrant { PersonId = me, IsAdmin = true, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = me };
        await repo.SaveGlobalPermissionGrantAsync(grant);
        Assert.True((await MenuAccessResolver.ResolveAsync(repo, me)).CanEdit("Szantofoldi"));

        grant.IsAdmin = false;
        // Saving the same person's grant again replaces the admin flag, so the next resolve falls
        // through to the per-menu rows.
        await repo.SaveGlobalPermissionGrantAsync(grant);
        MenuPermission P(string key, MenuAccessLevel level) => new() { PersonId = me, MenuKey = key, Level = level, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = me };
        foreach (var p in new[] { P("Szantofoldi", MenuAccessLevel.View), P("Territories", MenuAccessLevel.None), P("dutyCategory.cleaning", MenuAccessLevel.Edit) })
            await repo.SaveMenuPermissionAsync(p);
        var access = await MenuAccessResolver.ResolveAsync(repo, me);

        Assert.False(access.IsAdmin);
        Assert.Equal(MenuAccessLevel.View, access.LevelFor("Szantofoldi"));
        Assert.True(access.CanView("Szantofoldi"));
        Assert.False(access.CanEdit("Szantofoldi"));
        Assert.False(access.CanView("Territories"));
        Assert.True(access.CanEdit("Profile"));          // not a controlled screen
        // HasAnyDutyEdit looks for an Edit level on a dutyCategory key; a View level there is not
        // enough.
        Assert.True(access.HasAnyDutyEdit());
        Assert.False(new MenuAccess(false, new Dictionary<string, MenuAccessLevel> { ["dutyCategory.cleaning"] = MenuAccessLevel.View }).HasAnyDutyEdit());
    }
}
