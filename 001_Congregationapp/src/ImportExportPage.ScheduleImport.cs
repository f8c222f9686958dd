/*
 * Imports schedule CSV text into the congregation repository and flattens people into CSV rows.
 * Each import parses rows, drops those whose date cannot be read, and resolves the names in the
 * rows against stored speakers, outlines and people, so existing links are reused instead of
 * duplicated. Public-talk rows update or create one meeting per date. Life-and-ministry rows are
 * grouped into weeks starting on a Monday; each week's meeting gets its role fields set and its
 * part list rebuilt. Each import returns a summary string with counts and never throws for rows it
 * merely cannot place.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Interchange;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class ImportExportPage : ContentPage
{
    // --- People ----------------------------------------------------------
    // A group id with no stored group exports as an empty group cell.
    private static CsvPerson ToCsvPerson(Person p, Dictionary<Guid, string> groupName) => new CsvPerson
            {
                DisplayName = p.DisplayName, FullName = p.FullName,
                LastName = p.LastName, FirstName = p.FirstName,
                Gender = p.Gender == Gender.Female ? "Female" : "Male",
                Phone = p.PhoneNumber, Mobile = p.MobilePhone,
                Email = p.Email, Address = p.Address,
                Privilege = p.Privilege != CongregationPrivilege.None ? p.Privilege.ToString() : null,
                PioneerStatus = p.PioneerStatus != PioneerStatus.None ? p.PioneerStatus.ToString() : null,
                BaptismDate = p.BaptismDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                DateOfBirth = p.DateOfBirth?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Group = p.ServiceGroupId is { } gid ? groupName.GetValueOrDefault(gid) : null,
                GroupResponsibility = p.GroupRole == GroupRole.None ? null : p.GroupRole.ToString(),
                PublicTalkNumbers = p.PublicTalkOutlineNumbers,
                Active = p.Status == PersonStatus.Active,
                Moved = p.Status == PersonStatus.Moved,
                RegularPublisher = p.IsRegularPublisher,
                ClmStudent = p.IsClmStudent,
                Removed = p.IsRemoved,
                RemovedDate = p.RemovedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Elderly = p.IsElderly, Child = p.IsChild, Blind = p.IsBlind,
                Deaf = p.IsDeaf, Incarcerated = p.IsImprisoned,
                Notes = p.Notes,
            };

    // ---------------------------------------------------------------------
    private static async Task<string> ImportPublicTalksAsync(ICongregationRepository repo, string text)
    {
        var rows = ScheduleInterchange.ParsePublicTalksCsv(text);

        // Parse every date once; skip the rows we can't place.
        var parsed = rows.Select(r => (r, ok: TryDate(r.Date, out var d), date: d)).Where(x => x.ok).ToList();
        // With no datable rows the repository is never touched.
        if (parsed.Count == 0) return "Nyilvános beosztás: nincs érvényes dátumú sor.";

        // Only meetings between the earliest and latest imported date are loaded. These are the
        // only dates a row can hit.
        var spanFrom = parsed.Min(x => x.date);
        var spanTo   = parsed.Max(x => x.date);
        var existing = await repo.GetPublicTalkMeetingsInRangeAsync(spanFrom, spanTo);
        // This assumes at most one stored meeting per date, since ToDictionary throws on a
        // repeated key.
        var byDate   = existing.ToDictionary(m => m.Date);

        // Resolve names against what is already stored, so
        // speaker/outline/person links survive the round trip.
        var speakers = await repo.GetAllSpeakersAsync();
        var speakerByName = NameIndex(speakers, s => s.Name, s => s.Id);
        var outlines = await repo.GetAllPublicTalkOutlinesAsync();
        // If several outlines share a number, the first one returned wins.
        var outlineByNumber = outlines.GroupBy(o => o.Number)
                                      .ToDictionary(g => g.Key, g => g.First().Id);
        var people = await repo.GetAllPeopleAsync();
        var personByName = PersonIndex(people);

        int created = 0, updated = 0;
        foreach (var (r, _, date) in parsed)
        {
            // When no meeting exists for the date, m is null here, and the next line creates a
            // blank one.
            bool isNew = !byDate.TryGetValue(date, out var m);
            m ??= new PublicTalkMeeting { Date = date, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };

            if (r.Speaker is not null)
            {
                // A known speaker replaces the link and clears any free-text name. An unknown
                // speaker only sets the override, so an earlier SpeakerId is left in place.
                if (speakerByName.TryGetValue(Norm(r.Speaker), out var sid)) { m.SpeakerId = sid; m.SpeakerNameOverride = null; }
                else                                                         { m.SpeakerNameOverride = r.Speaker.Trim(); }
            }
            // A parseable, stored outline number takes priority, so " 12 " becomes 12 and links
            // that outline. Otherwise the outline name becomes a title override. If both are
            // missing, the outline is unchanged.
            if (r.OutlineNumber is not null
                && int.TryParse(r.OutlineNumber.Trim(), out var no)
                && outlineByNumber.TryGetValue(no, out var oid)) { m.OutlineId = oid; m.OutlineTitleOverride = null; }
            else if (r.OutlineName is not null)                  m.OutlineTitleOverride = r.OutlineName.Trim();
            // A missing or non-numeric song leaves the stored song number as it is.
            if (int.TryParse(r.Song?.Trim(), out var song))      m.SongNumber = song;
            // A blank or unmatched name yields null, and ?? then keeps the current assignment
            // instead of clearing it.
            m.ChairmanId = LookupPerson(personByName, r.Chairman) ?? m.ChairmanId;
            m.ReaderId   = LookupPerson(personByName, r.Reader)   ?? m.ReaderId;
            m.HostId     = LookupPerson(personByName, r.Hospitality) ?? m.HostId;
            // A null notes cell leaves the notes as they are.
            if (r.Notes is not null) m.Notes = r.Notes;
            m.UpdatedAt = DateTimeOffset.UtcNow;

            await repo.SavePublicTalkMeetingAsync(m);
            // Storing m back means a later row with the same date edits this meeting. Two rows for
            // a new date count as 1 created and 1 updated.
            byDate[date] = m;
            if (isNew) created++; else updated++;
        }
        return $"Nyilvános előadások: {created} új, {updated} frissített hét (összesen {parsed.Count} sor).";
    }

    // ---------------------------------------------------------------------
    private static async Task<string> ImportLamAsync(ICongregationRepository repo, string text)
    {
        var rows = Congregation.Core.Interchange.ScheduleInterchange.ParseLamCsv(text);
        // Each row is keyed by the Monday of its week, so rows dated Monday and Thursday of one
        // week share a meeting.
        var parsed = rows
            .Select(r => (r, ok: TryDate(r.Date, out var d), week: MondayOf(d)))
            .Where(x => x.ok).ToList();
        if (parsed.Count == 0) return "Életünk beosztás: nincs érvényes dátumú sor.";

        var people = await repo.GetAllPeopleAsync();
        var personByName = PersonIndex(people);

        int weeks = 0, filled = 0, unknown = 0;
        foreach (var byWeek in parsed.GroupBy(x => x.week))
        {
            var weekStart = byWeek.Key;
            // An existing week meeting is reused for its role fields. Otherwise a new one is
            // started.
            var meeting = await repo.FindLifeAndMinistryMeetingAsync(weekStart)
                          ?? new LifeAndMinistryMeeting { WeekStart = weekStart, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
            // Parts are keyed by the part type from LamPartInfo, so an assignee row and an
            // assistant row for the same part merge into one part.
            var differ = new Dictionary<string, LifeAndMinistryPart>();
            foreach (var (r, _, _) in byWeek)
            {
                var personId = LookupPerson(personByName, r.Person);
                // Only names that are present but unmatched count as unknown. The row still counts
                // as filled below.
                if (r.Person is not null && personId is null) unknown++;

                var role = LamMeetingRole(r.PartType);
                if (role is not null)
                {
                    switch (role)
                    {
                        // An unresolved person keeps the meeting's current chairman or prayer
                        // assignment.
                        case LamSlotKind.Chairman: meeting.ChairmanId = personId ?? meeting.ChairmanId; break;
                        case LamSlotKind.OpeningPrayer: meeting.OpeningPrayerId = personId ?? meeting.OpeningPrayerId; break;
                        case LamSlotKind.ClosingPrayer: meeting.ClosingPrayerId = personId ?? meeting.ClosingPrayerId; break;
                    }
                    filled++;
                }
                else if (LamPartInfo(r.PartType) is { } info)
                {
                    // The tuple gives the section, ordinal, whether the row is for the assistant,
                    // and the part type. A null part type means the row is ignored and not
                    // counted.
                    var (sec, ord, asst, partType) = info;
                    if (partType is not null)
                    {
                        if (!differ.TryGetValue(partType, out var partEntity))
                        {
                            partEntity = new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = weekStart, Section = sec, Ordinal = ord, PartType = partType };
                            differ[partType] = partEntity;
                        }
                        if (asst) partEntity.AssistantId = personId ?? partEntity.AssistantId;
                        else
                        {
                            partEntity.AssigneeId = personId ?? partEntity.AssigneeId;
                            // The assignment text is split into a leading number and a title, and
                            // the title also replaces PartType. The dictionary key stays the
                            // original type, so later rows for this part still find it.
                            if (r.Assignment is not null) { partEntity.Number = LeadingNumber(r.Assignment); partEntity.Title = StripLeadingNumber(r.Assignment); partEntity.PartType = partEntity.Title; }
                        }
                        filled++;
                    }
                }
            }
            // The week's part list is replaced by the parts built from this import, sorted by
            // ordinal.
            meeting.Parts = differ.Values.OrderBy(p => p.Ordinal).ToList();
            meeting.UpdatedAt = DateTimeOffset.UtcNow;
            await repo.SaveLifeAndMinistryMeetingAsync(meeting);
            weeks++;
        }
        // The unknown-person clause is added only when at least one name failed to match.
        return $"Életünk és szolgálatunk: {weeks} hét, {filled} megbízatás" +
               (unknown > 0 ? $", {unknown} ismeretlen személy kihagyva" : "") + ".";
    }
}
