/*
 * Covers the brothers-only duty check and the seeder that adds the standard duty catalog to a
 * repository. The seeder is run twice and against a second database to show that it adds nothing
 * twice and gives each standard duty the same id in every database.
 */
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

public class DutyRulesTests : RepositoryFixture
{
    [Fact]
    public void Brothers_only_duties_are_the_catalog_duties_outside_hospitality()
    {
        // Matching ignores case and surrounding spaces, and it also accepts a ProgramPart enum
        // name.
        Assert.True(RoleRules.IsBrothersOnly("Opening comments"));
        Assert.True(RoleRules.IsBrothersOnly(" bible reading "));
        Assert.True(RoleRules.IsBrothersOnly(nameof(ProgramPart.WtStudy)));
        Assert.False(RoleRules.IsBrothersOnly("Coffee"));
        Assert.False(RoleRules.IsBrothersOnly("Virágok"));
    }

    [Fact]
    public async Task Seeder_adds_only_the_missing_standard_duty_types_with_stable_ids()
    {
        // The final count equals the catalog size, so this pre-saved row is taken as the catalog's
        // own entry: it is not duplicated and its Other category survives seeding.
        await Repo.SaveDutyTypeAsync(new DutyType { Id = Guid.NewGuid(), Name = "Coffee", Category = DutyCategory.Other, Section = DutySection.Snack, EligibilityRule = new() });

        await StandardDutyTypeSeeder.EnsureAsync(Repo);
        await StandardDutyTypeSeeder.EnsureAsync(Repo);

        var types = await Repo.GetAllDutyTypesAsync();
        Assert.Equal(StandardDutyCatalog.Items.Count, types.Count);
        Assert.Equal(DutyCategory.Other, types.Single(d => d.Name == "Coffee").Category);
        var reading = types.Single(d => d.Section == DutySection.Video && d.Name == "Bible Reading");
        Assert.Equal([Gender.Male], reading.EligibilityRule.AllowedGenders);

        var otherDir = Path.Combine(Dir, "other");
        Directory.CreateDirectory(otherDir);
        // This second database uses the same key and is disposed at the end of the test by await
        // using.
        await using var other = new SqliteCongregationRepository(Path.Combine(otherDir, "other.db"), Key);
        await other.InitializeAsync();
        await StandardDutyTypeSeeder.EnsureAsync(other);
        Assert.Equal(reading.Id, (await other.GetAllDutyTypesAsync()).Single(d => d.Section == DutySection.Video && d.Name == "Bible Reading").Id);
    }
}
