/*
 * Loads one snapshot of the field-service schedule from the repository and serves it to pages and
 * to the auto-assign runner. LoadAsync reads people, groups, meeting times, eligibility,
 * unavailability and circuit overseer visits. It then walks each day from 28 days back to 120 days
 * forward and builds a row for every weekly meeting time. A visit takes the place of all meetings
 * on its days and is shown as a single notice row. OccurrenceOf reads a row's stored assignment,
 * and SetOccurrence writes one back through the repository. SetOccurrence also keeps the cached
 * Assignments and the row's name labels in step.
 */
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Scheduling
{
    /// <summary> The built-in field-service schedule: who may host / conduct / operate what, the standing meeting times and vacancies, and the rows to fill. </summary>
    public sealed class FieldServiceSchedule
    {
        /// <summary> Days before today included in the schedule. </summary>
        public const int DaysBack = 28;

        /// <summary> Days after today included in the schedule. </summary>
        public const int DaysForward = 120;

        /// <summary>
        /// The array is indexed by (int)DayOfWeek, so Sunday must come first.
        /// </summary>
        private static readonly string[] DayNames = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

        /// <summary>
        /// This backing list is exposed as CircuitOverseerVisits as the same list instance.
        /// </summary>
        private List<CongregationEvent> _coVisits = [];

        public List<Person> People { get; private set; } = [];
        public List<ServiceGroup> Groups { get; private set; } = [];
        public List<FieldServiceMeetingTime> Times { get; private set; } = [];
        /// <summary>
        /// Hosts, Conductors and Technicians are filtered from People, so they hold only active
        /// people in name order.
        /// </summary>
        public List<Person> Hosts { get; private set; } = [];
        public List<Person> Conductors { get; private set; } = [];
        public List<Person> Technicians { get; private set; } = [];
        public string? KingdomHallAddress { get; private set; }
        public List<UnavailabilityEntry> Unavailability { get; private set; } = [];
        public List<CongregationEvent> CircuitOverseerVisits => _coVisits;

        /// <summary> The meetings from today − DaysBack to today + DaysForward, with a notice row per circuit overseer visit. </summary>
        public List<ScheduleRow> Rows { get; private set; } = [];

        /// <summary> The stored assignments of the range, by date and start time. </summary>
        public Dictionary<(DateOnly Date, TimeOnly Start), FieldServiceAssignment> Assignments { get; private set; } = [];

        /// <summary>
        /// This field is set only inside LoadAsync, and SetOccurrence depends on it.
        /// </summary>
        private ICongregationRepository _repository = null!;

        public static async Task<FieldServiceSchedule> LoadAsync(ICongregationRepository repository, DateOnly today, TimeOnly now)
        {
            var schedule = new FieldServiceSchedule { _repository = repository };
            schedule.People = (await repository.GetAllPeopleAsync()).Where(p => p.Status == PersonStatus.Active)
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            schedule.Groups = (await repository.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The times are sorted by start, so several meetings on the same day produce rows in
            // time order.
            schedule.Times = (await repository.GetAllFieldServiceMeetingTimesAsync()).OrderBy(t => t.StartTime).ToList();
            var eligibility = await FieldServiceEligibility.LoadAsync(repository);
            schedule.Hosts = schedule.People.Where(p => p.CanHostFieldService).ToList();
            schedule.Conductors = schedule.People.Where(p => eligibility.ConductorIds.Contains(p.Id)).ToList();
            schedule.Technicians = schedule.People.Where(p => eligibility.TechnicianIds.Contains(p.Id)).ToList();
            // When there is no profile the address stays null, and HostLabel then prints just
            // "Kingdom Hall".
            schedule.KingdomHallAddress = (await repository.GetCongregationProfileAsync())?.KingdomHallAddress;
            schedule.Unavailability = (await repository.GetAllUnavailabilityAsync()).ToList();
            schedule._coVisits = (await repository.GetAllCongregationEventsAsync())
                .Where(e => e.Type == CongregationEventType.CircuitOverseerVisit).ToList();
            // Both ends of the range are included, so it covers 28 + 1 + 120 = 149 days.
            var from = today.AddDays(-DaysBack);
            var to = today.AddDays(DaysForward);
            // ToDictionary throws if two stored assignments share the same date and start time.
            schedule.Assignments = (await repository.GetFieldServiceAssignmentsInRangeAsync(from, to))
                .ToDictionary(a => (a.Date, a.StartTime));

            // A visit lasting several days matches on each of those days; this set makes it add
            // only one notice row.
            var visitsShown = new HashSet<Guid>();
            for (var date = from; date <= to; date = date.AddDays(1))
            {
                // Days of a visit have no meetings of their own; the visit shows once, dated at its start.
                if (CongregationEventRules.CircuitOverseerForDate(schedule._coVisits, date) is { } visit)
                {
                    // The notice takes the visit's StartDate, which can fall before the start of
                    // the range. Its StartTime of TimeOnly.MinValue makes the notice sort before
                    // any meeting on that date.
                    if (visitsShown.Add(visit.Id))
                        schedule.Rows.Add(new ScheduleRow
                        {
                            Date = visit.StartDate,
                            StartTime = TimeOnly.MinValue,
                            DateLabel = DateLabelOf(visit.StartDate),
                            TimeLabel = "",
                            Groups = "",
                            IsCoVisitNotice = true,
                            CoVisitMessage = CongregationEventRules.FieldServiceCoVisitNotice(visit),
                        });
                    // Every meeting time on a visit day is skipped.
                    continue;
                }
                foreach (var time in schedule.Times.Where(t => t.DayOfWeek == date.DayOfWeek))
                {
                    var row = new ScheduleRow
                    {
                        Date = date,
                        StartTime = time.StartTime,
                        DateLabel = DateLabelOf(date),
                        TimeLabel = time.StartTime.ToString("H:mm", System.Globalization.CultureInfo.InvariantCulture),
                        Groups = schedule.GroupsLabel(time.GroupIds),
                    };
                    // When no assignment is stored, the default Occurrence leaves Conductor, Host
                    // and Technician null.
                    schedule.Fill(row, schedule.OccurrenceOf(row));
                    schedule.Rows.Add(row);
                }
            }
            // The first row at or after now is marked, and a meeting that starts exactly now
            // counts. Because the rows are built in date order, this is the earliest upcoming row.
            if (schedule.Rows.FirstOrDefault(r => r.Date > today || (r.Date == today && r.StartTime >= now)) is { } next)
                next.IsNext = true;
            return schedule;
        }

        private static string DateLabelOf(DateOnly date) => $"{date:yyyy-MM-dd} {DayNames[(int)date.DayOfWeek]}";

        /// <summary>
        /// Names follow the alphabetical order of Groups, not the order of ids. Unknown ids are
        /// dropped, and a null list gives "".
        /// </summary>
        private string GroupsLabel(List<Guid>? ids) =>
            string.Join(", ", Groups.Where(g => ids?.Contains(g.Id) == true).Select(g => g.Name));

        /// <summary> The stored occurrence of a row; empty when nothing is stored. </summary>
        public Occurrence? OccurrenceOf(ScheduleRow row) =>
            Assignments.TryGetValue((row.Date, row.StartTime), out var a)
                ? new Occurrence(a.ConductorId, a.HostId, a.HostIsKingdomHall, a.TechnicianId, a.Note, a.Combined)
                : null;

        /// <summary>
        /// A null id gives null. An id with no matching active person, such as someone inactive,
        /// gives "?".
        /// </summary>
        public string? NameOf(Guid? id) => id is null ? null : People.FirstOrDefault(p => p.Id == id)?.DisplayName ?? "?";

        public string? HostLabel(Occurrence o) =>
            o.HostIsKingdomHall ? "Kingdom Hall" + (string.IsNullOrWhiteSpace(KingdomHallAddress) ? "" : $" ({KingdomHallAddress})") : NameOf(o.HostId);

        private void Fill(ScheduleRow row, Occurrence? value)
        {
            var o = value ?? default;
            row.Conductor = NameOf(o.ConductorId);
            row.Host = HostLabel(o);
            row.Technician = NameOf(o.TechnicianId);
        }

        /// <summary> Stores the row's occurrence; null deletes it, so the row goes back to the rotation (empty). </summary>
        public async Task SetOccurrence(ScheduleRow row, Occurrence? value)
        {
            var key = (row.Date, row.StartTime);
            // A null value deletes the assignment in the repository first and only then removes it
            // from the cache.
            if (value is not { } o)
            {
                await _repository.DeleteFieldServiceAssignmentAsync(row.Date, row.StartTime);
                Assignments.Remove(key);
            }
            else
            {
                // Group and published flag of a stored assignment are kept.
                var a = Assignments.GetValueOrDefault(key) ?? new FieldServiceAssignment
                {
                    Date = row.Date, StartTime = row.StartTime, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
                };
                a.ConductorId = o.ConductorId;
                a.HostId = o.HostId;
                a.HostIsKingdomHall = o.HostIsKingdomHall;
                a.TechnicianId = o.TechnicianId;
                a.Note = o.Note;
                a.Combined = o.Combined;
                a.UpdatedAt = DateTimeOffset.UtcNow;
                // A new assignment enters Assignments only after this save returns.
                await _repository.SaveFieldServiceAssignmentAsync(a);
                Assignments[key] = a;
            }
            // The labels are refreshed from the given value, so a deletion clears all three.
            Fill(row, value);
        }
    }
}
