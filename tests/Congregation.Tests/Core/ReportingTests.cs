/*
 * Checks the field-service reporting calculations on in-memory people and reports built by the P
 * and R helpers. It covers service-year numbering, one month's totals per pioneer category,
 * six-month activity counts, and roster filtering and sorting. No repository is involved: each
 * test passes plain arrays or dictionaries straight to the static reporting methods.
 */
using Congregation.Core.Entities;
using Congregation.Core.Reporting;

namespace Congregation.Tests.Core;

public class ReportingTests
{
    /// <summary>
    /// Builds an active male person with no pioneer status unless overridden; a fresh Guid per call
    /// keeps people distinct in dictionaries keyed by Id.
    /// </summary>
    static Person P(string name, PioneerStatus pioneer = PioneerStatus.None, PersonStatus status = PersonStatus.Active,
        Guid? group = null) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, LastName = name, Gender = Gender.Male,
        PioneerStatus = pioneer, Status = status, ServiceGroupId = group,
        CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    static FieldServiceReport R(Person p, int year, int month, bool participated = true, int? hours = null,
        int? studies = null, int? credit = null, bool aux = false) => new()
    {
        Id = Guid.NewGuid(), PersonId = p.Id, Year = year, Month = month, Participated = participated, Hours = hours,
        BibleStudies = studies, CreditHours = credit, AuxiliaryPioneer = aux, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    [Fact]
    public void ServiceYear_StartsInSeptember()
    {
        // The service year is numbered by the year in which it ends: August still counts toward
        // the closing year, September opens the next, and January shares the preceding September's
        // year.
        Assert.Equal(2026, ServiceYear.FromMonth(2026, 8));
        Assert.Equal(2027, ServiceYear.FromMonth(2026, 9));
        Assert.Equal(2027, ServiceYear.FromMonth(2026, 12));
        Assert.Equal(2027, ServiceYear.FromMonth(2027, 1));
    }

    [Fact]
    public void ComputeMonth_TotalsPerCategory()
    {
        Person pub = P("Kovács"), aux = P("Nagy"), reg = P("Szabó", PioneerStatus.Regular), spec = P("Tóth", PioneerStatus.Special), idle = P("Kiss");
        var byId = new[] { pub, aux, reg, spec, idle }.ToDictionary(p => p.Id);
        FieldServiceReport[] reports =
        [
            R(pub, 2026, 5, studies: 2), R(pub, 2026, 5, studies: 9), // a second report of the same person is ignored
            R(aux, 2026, 5, hours: 30, studies: 1, aux: true),
            R(reg, 2026, 5, participated: false, hours: 50, credit: 5),
            R(spec, 2026, 5, hours: 100, studies: 3),
            R(idle, 2026, 5, participated: false),
            R(pub, 2026, 4, studies: 7),
        ];
        MonthlySummary s = FieldServiceSummary.ComputeMonth(2026, 5, reports, byId);
        // Four reporters: pub, aux, reg and spec. idle has participated false and no hours and is
        // left out, while reg is still counted despite participated false.
        Assert.Equal(4, s.PublishersReporting);
        // 6 = 2 (pub's first report) + 1 (aux) + 0 (reg) + 3 (spec); the duplicate's 9 and April's
        // 7 are excluded.
        Assert.Equal(6, s.TotalBibleStudies);
        Assert.Equal(new CategoryTotals(1, 0, 2, 0), s.Publishers);
        // aux has no pioneer status, yet the report's aux flag files it under auxiliary pioneers
        // with 30 hours and 1 study.
        Assert.Equal(new CategoryTotals(1, 30, 1, 0), s.AuxiliaryPioneers);
        Assert.Equal(new CategoryTotals(1, 50, 0, 5), s.RegularPioneers);
        Assert.Equal(new CategoryTotals(1, 100, 3, 0), s.SpecialPioneers);
        // 180 = 30 + 50 + 100; reg's 5 credit hours stay in its own CategoryTotals and are not
        // added.
        Assert.Equal(180, s.TotalHours);
    }

    [Fact]
    public void PublisherActivity_OverSixMonths()
    {
        Person regular = P("A"), irregular = P("B"), newlyInactive = P("C"), never = P("D"), back = P("E"),
            moved = P("F", status: PersonStatus.Moved);
        List<FieldServiceReport> reports = [R(irregular, 2026, 6), R(newlyInactive, 2026, 2), R(back, 2026, 1), R(back, 2026, 8), R(moved, 2026, 8)];
        for (int m = 3; m <= 8; m++)
        {
            reports.Add(R(regular, 2026, m));
        }
        PublisherActivity a = FieldServiceSummary.ComputePublisherActivity(2026, 8, reports,
            [regular, irregular, newlyInactive, never, back, moved], 6);
        // The window is March to August. regular reports every month, irregular and back only in
        // some months, and newlyInactive and never not at all. moved is in no count, since Active
        // plus Inactive is five of six.
        Assert.Equal(new PublisherActivity(Active: 3, Irregular: 2, Inactive: 2, NewlyInactive: 1, Reactivated: 1), a);
    }

    [Fact]
    public void Roster_PublishersByName_Filtered()
    {
        Guid group = Guid.NewGuid();
        Person b = P("Béla", group: group), a = P("Ádám"), inactive = P("Cecil", status: PersonStatus.Inactive, group: group),
            moved = P("Dezső", status: PersonStatus.Moved), removed = P("Elek");
        removed.IsRemoved = true;
        Person[] people = [b, a, inactive, moved, removed];
        // With the flag off, inactive, moved and removed people are dropped and the rest are
        // sorted by name, so Ádám precedes Béla despite input order.
        Assert.Equal([a, b], FieldServiceRoster.Roster(people, false));
        // With the flag on, inactive people are kept, and the group argument narrows the list to
        // that service group.
        Assert.Equal([b, inactive], FieldServiceRoster.Roster(people, true, group));
        Assert.Equal([inactive], FieldServiceRoster.Roster(people, true, null, inactive.Id));
        Assert.False(FieldServiceRoster.IsPublisher(moved));
    }
}
