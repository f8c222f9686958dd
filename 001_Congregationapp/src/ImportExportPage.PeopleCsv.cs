/*
 * Imports people, external congregations and speakers from CSV text into the repository, and
 * exports people back to CSV. Each import parses its rows through PeopleInterchange, loads the
 * existing records once, then matches each row by name, ignoring case, to update a match or create
 * a new record. Every record is saved as soon as its row is processed. New records are appended to
 * the in-memory list, so a later row with the same name updates the record instead of creating a
 * second one. Each method returns a short Hungarian summary with created, updated or skipped
 * counts.
 */
using Congregation.Core.Entities;
using Congregation.Core.Interchange;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Import / Export page for Person Management and its child menus.
/// Imports people, congregations and speakers from CSV text and
/// exports people as CSV.
/// </summary>
public partial class ImportExportPage : ContentPage
{
    /// <summary>
    /// Candidate date layouts: dotted and dashed year-first forms, plus slash forms in both
    /// month-first and day-first order.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "yyyy. MM. dd.", "yyyy. MM. dd", "yyyy-MM-dd", "yyyy.MM.dd",
        "MM/dd/yyyy", "dd/MM/yyyy", "yyyy/MM/dd", "d/M/yyyy",
    ];

    private static async Task<string> ImportPeopleCsvAsync(ICongregationRepository repo, string text)
    {
        var rows = PeopleInterchange.ParsePeopleCsv(text);
        var people = (await repo.GetAllPeopleAsync()).ToList();
        // Groups by name ignoring case before building the dictionary, because ToDictionary throws
        // on duplicate keys; when names collide, the first group's Id wins.
        var groups = (await repo.GetAllServiceGroupsAsync())
            .GroupBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.CurrentCultureIgnoreCase);

        // Looks up the duty type by its exact fixed name, ignoring case; if none exists, the id
        // stays null and no duty assignments are made during the import.
        var clmDutyId = (await repo.GetAllDutyTypesAsync())
            .FirstOrDefault(d => string.Equals(d.Name, "Életünk és szolgálatunk tanulója", StringComparison.CurrentCultureIgnoreCase))?.Id;

        HashSet<Guid> clmAssigned;
        if (clmDutyId is Guid clmId)
        {
            // Collects the people who already hold this duty, so the save below does not create a
            // duplicate assignment.
            clmAssigned = (await repo.GetAllPersonDutyTypeAssignmentsAsync())
                .Where(a => a.DutyTypeId == clmId)
                .Select(a => a.PersonId)
                .ToHashSet();
        }
        else
        {
            clmAssigned = [];
        }

        int created = 0;
        int updated = 0;
        foreach (var r in rows)
        {
            // A row matches an existing person by display name, or by full name when the row has
            // one; the first match in the list wins.
            var p = people.FirstOrDefault(x =>
                string.Equals(x.DisplayName, r.DisplayName, StringComparison.CurrentCultureIgnoreCase) ||
                (r.FullName != null && string.Equals(x.FullName, r.FullName, StringComparison.CurrentCultureIgnoreCase)));
            bool isNew = p is null;
            // A new person defaults to male gender and takes the display name as full name when
            // the row has none.
            p ??= new Person
            {
                Id = Guid.NewGuid(),
                DisplayName = r.DisplayName,
                FullName = r.FullName ?? r.DisplayName,
                Gender = Gender.Male,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };

            // Display name is always overwritten; most other columns use ?? so an empty (null)
            // cell keeps the stored value.
            p.DisplayName = r.DisplayName;
            p.FullName = r.FullName ?? p.FullName;
            p.LastName = r.LastName ?? p.LastName;
            p.FirstName = r.FirstName ?? p.FirstName;
            if (r.Gender != null)
                p.Gender = ParseGender(r.Gender, p.Gender);
            p.PhoneNumber = r.Phone ?? p.PhoneNumber;
            p.MobilePhone = r.Mobile ?? p.MobilePhone;
            p.Email = r.Email ?? p.Email;
            p.Address = r.Address ?? p.Address;
            p.Notes = r.Notes ?? p.Notes;
            if (r.Privilege != null)
                p.Privilege = ParsePrivilege(r.Privilege, p.Privilege);
            if (r.PioneerStatus != null)
                p.PioneerStatus = ParsePioneer(r.PioneerStatus, p.PioneerStatus);
            if (TryDate(r.BaptismDate, out var baptism))
                p.BaptismDate = baptism;
            if (TryDate(r.DateOfBirth, out var birth))
                p.DateOfBirth = birth;
            if (r.Group != null)
                p.ServiceGroupId = groups.TryGetValue(r.Group, out var groupId) ? groupId : p.ServiceGroupId;
            if (r.GroupResponsibility != null)
                p.GroupRole = ParseGroupRole(r.GroupResponsibility, p.GroupRole);
            if (r.PublicTalkNumbers != null)
            {
                // Any talk-number column replaces the whole normalized list and marks the person
                // as able to speak elsewhere.
                p.PublicTalkOutlineNumbers = NormalizeNumbers(r.PublicTalkNumbers);
                p.CanSpeakElsewhere = true;
            }
            // These flags can only be switched on by import, never cleared, whereas the three
            // flags below are overwritten in both directions.
            if (r.Elderly) p.IsElderly = true;
            if (r.Child) p.IsChild = true;
            if (r.Blind) p.IsBlind = true;
            if (r.Deaf) p.IsDeaf = true;
            if (r.Incarcerated) p.IsImprisoned = true;
            p.IsRegularPublisher = r.RegularPublisher;
            p.IsClmStudent = r.ClmStudent;
            p.IsRemoved = r.Removed;
            if (TryDate(r.RemovedDate, out var removed))
                p.RemovedDate = removed;

            // Moved takes priority, then Active=false gives Inactive, and Active=true reactivates
            // only a person who is not Moved. For example, a Moved person with Active=true and
            // Moved not true stays Moved; a null Active leaves the status as it was.
            if (r.Moved == true)
                p.Status = PersonStatus.Moved;
            else if (r.Active == false)
                p.Status = PersonStatus.Inactive;
            else if (r.Active == true && p.Status != PersonStatus.Moved)
                p.Status = PersonStatus.Active;

            // Runs after every field is set and before saving, so it sees the row's final values.
            ApplyDerivedRoles(p);
            p.UpdatedAt = DateTimeOffset.UtcNow;
            await repo.SavePersonAsync(p);

            // HashSet.Add returns false for a person already assigned, so each person gets at most
            // one assignment, even across repeated rows.
            if (r.ClmStudent && clmDutyId is Guid dutyId && clmAssigned.Add(p.Id))
            {
                await repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment
                {
                    PersonId = p.Id,
                    DutyTypeId = dutyId,
                });
            }

            if (isNew)
            {
                // Appending lets later rows in the same file find this person and count as
                // updates.
                people.Add(p);
                created++;
            }
            else
            {
                updated++;
            }
        }

        // The total is the parsed row count, so created plus updated equals it.
        return $"Személyek: {created} új, {updated} frissített (összesen {rows.Count}).";
    }

    private static async Task<string> ExportPeopleCsvAsync(ICongregationRepository repo)
    {
        // Maps group id to name; ToDictionary assumes service group ids are unique.
        var groupName = (await repo.GetAllServiceGroupsAsync()).ToDictionary(g => g.Id, g => g.Name);
        var people = await repo.GetAllPeopleAsync();
        // Rows are written in display-name order, ignoring case.
        return PeopleInterchange.WritePeopleCsv(people
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => ToCsvPerson(p, groupName)));
    }

    /// <summary>
    /// Only creates congregations: a name that already exists, ignoring case, is counted as skipped
    /// and never updated.
    /// </summary>
    private static async Task<string> ImportCongregationsCsvAsync(ICongregationRepository repo, string text)
    {
        var rows = PeopleInterchange.ParseCongregationsCsv(text);
        var existing = (await repo.GetAllExternalCongregationsAsync()).ToList();
        int created = 0;
        int skipped = 0;
        foreach (var r in rows)
        {
            if (existing.Any(c => string.Equals(c.Name, r.Name, StringComparison.CurrentCultureIgnoreCase)))
            {
                skipped++;
                continue;
            }

            var c = new ExternalCongregation
            {
                Id = Guid.NewGuid(),
                Name = r.Name,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };
            await repo.SaveExternalCongregationAsync(c);
            // Appending makes a repeated name later in the same file count as skipped.
            existing.Add(c);
            created++;
        }

        // The "already existed" part appears only when at least one row was skipped.
        return $"Gyülekezetek: {created} új{(skipped > 0 ? $", {skipped} már létezett" : "")} (összesen {rows.Count}).";
    }

    private static async Task<string> ImportSpeakersCsvAsync(ICongregationRepository repo, string text)
    {
        var rows = PeopleInterchange.ParseSpeakersCsv(text);
        var speakers = (await repo.GetAllSpeakersAsync()).ToList();
        var congs = (await repo.GetAllExternalCongregationsAsync()).ToList();
        int created = 0;
        int updated = 0;
        int newCongs = 0;
        foreach (var r in rows)
        {
            Guid? congregationId = null;
            // An unknown congregation name creates and saves a new congregation on the fly, so
            // later rows naming it reuse that record.
            if (r.CongregationName != null)
            {
                var c = congs.FirstOrDefault(x => string.Equals(x.Name, r.CongregationName, StringComparison.CurrentCultureIgnoreCase));
                if (c is null)
                {
                    c = new ExternalCongregation
                    {
                        Id = Guid.NewGuid(),
                        Name = r.CongregationName,
                        UpdatedAt = DateTimeOffset.UtcNow,
                        UpdatedBy = Guid.Empty,
                    };
                    await repo.SaveExternalCongregationAsync(c);
                    congs.Add(c);
                    newCongs++;
                }
                congregationId = c.Id;
            }

            var sp = speakers.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.CurrentCultureIgnoreCase));
            bool isNew = sp is null;
            sp ??= new Speaker
            {
                Id = Guid.NewGuid(),
                Name = r.Name,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };

            sp.Name = r.Name;
            // A row with no congregation keeps the speaker's current one.
            sp.CongregationId = congregationId ?? sp.CongregationId;
            sp.Phone = r.Phone ?? sp.Phone;
            sp.Mobile = r.Mobile ?? sp.Mobile;
            sp.Email = r.Email ?? sp.Email;
            sp.TalkNumbers = r.TalkNumbers ?? sp.TalkNumbers;
            // "Előadásra jogosult: Nem" reads as no privilege.
            if (r.Privilege != null)
                sp.Privilege = ParsePrivilege(r.Privilege.Replace("Nem", "", StringComparison.OrdinalIgnoreCase).Trim() is "" ? "no" : r.Privilege, sp.Privilege);
            sp.UpdatedAt = DateTimeOffset.UtcNow;
            await repo.SaveSpeakerAsync(sp);

            if (isNew)
            {
                // Appending makes a later row with the same name update this speaker.
                speakers.Add(sp);
                created++;
            }
            else
            {
                updated++;
            }
        }

        // The note about created congregations is added only when the import created one or more.
        return $"Előadók: {created} új, {updated} frissített{(newCongs > 0 ? $" ({newCongs} hiányzó gyülekezet létrehozva)" : "")} (összesen {rows.Count}).";
    }
}
