using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

public class DutyRulesTests
{
    [Fact]
    public void Brothers_only_duties_are_the_catalog_duties_outside_hospitality()
    {
        Assert.True(RoleRules.IsBrothersOnly("Opening comments"));
        Assert.True(RoleRules.IsBrothersOnly(" bible reading "));
        Assert.True(RoleRules.IsBrothersOnly(nameof(ProgramPart.WtStudy)));
        Assert.False(RoleRules.IsBrothersOnly("Coffee"));
        Assert.False(RoleRules.IsBrothersOnly("Virágok"));
    }

    [Fact]
    public async Task Seeder_adds_only_the_missing_standard_duty_types_with_stable_ids()
    {
        var (repo, data) = FakeRepository.Create();
        data.DutyTypes.Add(new DutyType { Id = Guid.NewGuid(), Name = "Coffee", Category = DutyCategory.Other, Section = DutySection.Snack, EligibilityRule = new() });

        await StandardDutyTypeSeeder.EnsureAsync(repo);
        await StandardDutyTypeSeeder.EnsureAsync(repo);

        Assert.Equal(StandardDutyCatalog.Items.Count, data.DutyTypes.Count);
        Assert.Equal(DutyCategory.Other, data.DutyTypes.Single(d => d.Name == "Coffee").Category);
        var reading = data.DutyTypes.Single(d => d.Section == DutySection.Video && d.Name == "Bible Reading");
        Assert.Equal([Gender.Male], reading.EligibilityRule.AllowedGenders);

        var (again, other) = FakeRepository.Create();
        await StandardDutyTypeSeeder.EnsureAsync(again);
        Assert.Equal(reading.Id, other.DutyTypes.Single(d => d.Section == DutySection.Video && d.Name == "Bible Reading").Id);
    }
}
