using Congregation.Core.Entities;

namespace Congregation.Core.Reporting;

/// <summary>Monthly congregation totals and publisher activity from the field-service reports.</summary>
public static class FieldServiceSummary
{
    /// <summary>A report counts when the person took part or reported hours.</summary>
    static bool Reported(FieldServiceReport r) => r.Participated || (r.Hours ?? 0) > 0;

    static PublisherCategory CategoryOf(FieldServiceReport report, Person? person) => person?.PioneerStatus switch
    {
        PioneerStatus.Regular => PublisherCategory.RegularPioneer,
        PioneerStatus.Special => PublisherCategory.SpecialPioneer,
        PioneerStatus.RegularAuxiliary => PublisherCategory.AuxiliaryPioneer,
        _ => report.AuxiliaryPioneer ? PublisherCategory.AuxiliaryPioneer : PublisherCategory.Publisher,
    };

    public static MonthlySummary ComputeMonth(int year, int month, IEnumerable<FieldServiceReport> reports,
        IReadOnlyDictionary<Guid, Person> peopleById)
    {
        List<(PublisherCategory Category, FieldServiceReport Report)> rows = reports
            .Where(r => r.Year == year && r.Month == month && Reported(r))
            .GroupBy(r => r.PersonId).Select(g => g.First())
            .Select(r => (CategoryOf(r, peopleById.GetValueOrDefault(r.PersonId)), r)).ToList();
        CategoryTotals Totals(PublisherCategory c)
        {
            List<FieldServiceReport> rs = rows.Where(x => x.Category == c).Select(x => x.Report).ToList();
            return new CategoryTotals(rs.Count, rs.Sum(r => r.Hours ?? 0), rs.Sum(r => r.BibleStudies ?? 0),
                rs.Sum(r => r.CreditHours ?? 0));
        }
        return new MonthlySummary(year, month, rows.Count, rows.Sum(x => x.Report.BibleStudies ?? 0),
            Totals(PublisherCategory.Publisher), Totals(PublisherCategory.AuxiliaryPioneer),
            Totals(PublisherCategory.RegularPioneer), Totals(PublisherCategory.SpecialPioneer));
    }

    /// <summary>
    /// Over the publishers of the roster, for the <paramref name="months"/> months ending with the given one:
    /// active = reported at least once (irregular ones included), irregular = missed a month, inactive = no
    /// report; newly inactive = inactive now but active a month ago; reactivated = reported this month after
    /// a whole inactive window, having reported before it.
    /// </summary>
    public static PublisherActivity ComputePublisherActivity(int year, int month, IEnumerable<FieldServiceReport> reports,
        IEnumerable<Person> people, int months)
    {
        int now = year * 12 + month - 1;
        ILookup<Guid, int> reported = reports.Where(Reported).ToLookup(r => r.PersonId, r => r.Year * 12 + r.Month - 1);
        int active = 0, irregular = 0, inactive = 0, newlyInactive = 0, reactivated = 0;
        foreach (Person p in people.Where(FieldServiceRoster.IsPublisher))
        {
            HashSet<int> m = reported[p.Id].ToHashSet();
            int inWindow = m.Count(x => x > now - months && x <= now);
            if (inWindow == 0)
            {
                inactive++;
                if (m.Contains(now - months))
                {
                    newlyInactive++;
                }
                continue;
            }
            active++;
            if (inWindow < months)
            {
                irregular++;
            }
            if (m.Contains(now) && !m.Any(x => x >= now - months && x < now) && m.Any(x => x < now - months))
            {
                reactivated++;
            }
        }
        return new PublisherActivity(active, irregular, inactive, newlyInactive, reactivated);
    }
}
