using Congregation.Core.Entities;
using Congregation.Core.Permissions;

namespace Congregation.Tests.Core;

public class MenuAccessTests
{
    [Fact]
    public async Task Resolver_gives_admins_and_unknown_people_full_access_and_others_their_stored_levels()
    {
        var (repo, data) = FakeRepository.Create();
        var me = Guid.NewGuid();

        Assert.True((await MenuAccessResolver.ResolveAsync(repo, null)).IsAdmin);
        Assert.True((await MenuAccessResolver.ResolveAsync(repo, me)).IsAdmin);     // no grant row yet

        data.Grant = new GlobalPermissionGrant { PersonId = me, IsAdmin = true, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = me };
        Assert.True((await MenuAccessResolver.ResolveAsync(repo, me)).CanEdit("Szantofoldi"));

        data.Grant.IsAdmin = false;
        MenuPermission P(string key, MenuAccessLevel level) => new() { PersonId = me, MenuKey = key, Level = level, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = me };
        data.Menus.AddRange([P("Szantofoldi", MenuAccessLevel.View), P("Territories", MenuAccessLevel.None), P("dutyCategory.cleaning", MenuAccessLevel.Edit)]);
        var access = await MenuAccessResolver.ResolveAsync(repo, me);

        Assert.False(access.IsAdmin);
        Assert.Equal(MenuAccessLevel.View, access.LevelFor("Szantofoldi"));
        Assert.True(access.CanView("Szantofoldi"));
        Assert.False(access.CanEdit("Szantofoldi"));
        Assert.False(access.CanView("Territories"));
        Assert.True(access.CanEdit("Profile"));          // not a controlled screen
        Assert.True(access.HasAnyDutyEdit());
        Assert.False(new MenuAccess(false, new Dictionary<string, MenuAccessLevel> { ["dutyCategory.cleaning"] = MenuAccessLevel.View }).HasAnyDutyEdit());
    }
}
