using Congregation.Core.Entities;
using Congregation.Core.Interchange;
using Congregation.Core.Storage;

namespace Congregation.FieldService.Storage;

/// <summary>
/// One-shot people.csv intake. Two responsibilities:
/// <list type="bullet">
///   <item>Auto-create any service group in the CSV that the local database doesn't yet
///   know about.</item>
///   <item>Match-by-full-name upsert: existing row identifies by normalized
///   <c>LastName + FirstName + BirthDate</c>; new row inserted otherwise.</item>
/// </list>
/// </summary>
public static class PeopleImport
{
    public sealed record Result(int Created, int Updated, int GroupsCreated);

    public static async Task<Result> ImportAsync(
        string csv,
        ICongregationRepository repository,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(csv);
        ArgumentNullException.ThrowIfNull(repository);

        var rows = CsvPersonReader.Parse(csv);
        // An empty parse returns zero counts without reading the database.
        if (rows.Count == 0)
        {
            return new Result(Created: 0, Updated: 0, GroupsCreated: 0);
        }

        var existingPeople = await repository
            .GetPeopleAsync(cancellationToken)
            .ConfigureAwait(false);

        var groups = await repository
            .GetServiceGroupsAsync(cancellationToken)
            .ConfigureAwait(false);

        // Step 1: ensure every CSV-referenced group exists. Walk CSV rows; for any
        // unknown group name, insert a new ServiceGroup with a fresh Guid (the upsert is
        // safe across imports because the existing rows preserve their Guids).
        var groupNameToId = groups
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                grouping => grouping.Key,
                grouping => grouping.First().Id,
                StringComparer.OrdinalIgnoreCase);

        var groupsCreated = 0;

        foreach (var csvRow in rows)
        {
            // Rows with a blank group get no group created, and GetValueOrDefault later gives them
            // a null ServiceGroupId.
            if (string.IsNullOrWhiteSpace(csvRow.GroupName))
            {
                continue;
            }

            if (groupNameToId.ContainsKey(csvRow.GroupName))
            {
                continue;
            }

            var newGroup = new ServiceGroup
            {
                Id = Guid.NewGuid().ToString(),
                Name = csvRow.GroupName,
                SortOrder = groups.Count + groupsCreated,
            };

            await repository
                .SaveServiceGroupAsync(newGroup, cancellationToken)
                .ConfigureAwait(false);

            // Recorded at once, so later rows naming the same group, in any case, reuse it instead
            // of creating a duplicate.
            groupNameToId[csvRow.GroupName] = newGroup.Id;
            groupsCreated++;
        }

        // Step 2: per-CSV-row upsert. Match by normalized full-identity key.
        var matchIndex = new Dictionary<string, Person>(StringComparer.Ordinal);
        // If two stored people share a key, the last one wins and only it can be updated.
        foreach (var person in existingPeople)
        {
            matchIndex[PeopleMatching.PersonKey(person)] = person;
        }

        var created = 0;
        var updated = 0;

        foreach (var csvRow in rows)
        {
            var key = PeopleMatching.BuildKey(csvRow);
            // The lookup ignores case, so a CSV group name of "north" maps to an existing "North"
            // group.
            var groupId = groupNameToId.GetValueOrDefault(csvRow.GroupName);

            // This index is not extended with newly created people, so duplicate rows for a new
            // person insert it more than once. Duplicate rows for an existing person update it
            // repeatedly, and the last row wins.
            if (matchIndex.TryGetValue(key, out var existing))
            {
                // Update path: refresh the fields from the CSV row but keep the
                // person's id so references to this person stay valid.
                existing.CongregationName = csvRow.CongregationName;
                existing.FirstName = csvRow.FirstName;
                existing.LastName = csvRow.LastName;
                existing.BirthDate = csvRow.BirthDate;
                // Every field is overwritten, including clearing the group when the CSV group is
                // blank.
                existing.ServiceGroupId = groupId;
                existing.PioneerType = csvRow.PioneerType;
                existing.PosterType = csvRow.PosterType;
                existing.ElderType = csvRow.ElderType;
                existing.MinisterialServantType = csvRow.MinisterialServantType;
                existing.AccessToSpecialTalks = csvRow.AccessToSpecialTalks;
                existing.FieldServiceExempt = csvRow.FieldServiceExempt;
                existing.EmergencyCallExempt = csvRow.EmergencyCallExempt;
                existing.ReadingDemonstrationStudent = csvRow.ReadingDemonstrationStudent;
                existing.TalkDemonstrationStudent = csvRow.TalkDemonstrationStudent;
                existing.PartingDemonstrationStudent = csvRow.PartingDemonstrationStudent;
                existing.CanBeFamilyHead = csvRow.CanBeFamilyHead;
                existing.FemaleFlag = csvRow.FemaleFlag;
                existing.EnrollmentDate = csvRow.EnrollmentDate;
                existing.BaptismDate = csvRow.BaptismDate;
                existing.EmailAddress = csvRow.EmailAddress;
                existing.PhoneNumber = csvRow.PhoneNumber;
                existing.MobilePhoneNumber = csvRow.MobilePhoneNumber;
                existing.Address = csvRow.Address;
                existing.VacationStart = csvRow.VacationStart;
                existing.VacationEnd = csvRow.VacationEnd;
                existing.PocketFlag = csvRow.PocketFlag;

                await repository
                    .UpdatePersonAsync(existing, cancellationToken)
                    .ConfigureAwait(false);

                updated++;
                continue;
            }

            var newPerson = new Person
            {
                Id = Guid.NewGuid().ToString(),
                CongregationName = csvRow.CongregationName,
                FirstName = csvRow.FirstName,
                LastName = csvRow.LastName,
                BirthDate = csvRow.BirthDate,
                ServiceGroupId = groupId,
                PioneerType = csvRow.PioneerType,
                PosterType = csvRow.PosterType,
                ElderType = csvRow.ElderType,
                MinisterialServantType = csvRow.MinisterialServantType,
                AccessToSpecialTalks = csvRow.AccessToSpecialTalks,
                FieldServiceExempt = csvRow.FieldServiceExempt,
                EmergencyCallExempt = csvRow.EmergencyCallExempt,
                ReadingDemonstrationStudent = csvRow.ReadingDemonstrationStudent,
                TalkDemonstrationStudent = csvRow.TalkDemonstrationStudent,
                PartingDemonstrationStudent = csvRow.PartingDemonstrationStudent,
                CanBeFamilyHead = csvRow.CanBeFamilyHead,
                FemaleFlag = csvRow.FemaleFlag,
                EnrollmentDate = csvRow.EnrollmentDate,
                BaptismDate = csvRow.BaptismDate,
                EmailAddress = csvRow.EmailAddress,
                PhoneNumber = csvRow.PhoneNumber,
                MobilePhoneNumber = csvRow.MobilePhoneNumber,
                Address = csvRow.Address,
                VacationStart = csvRow.VacationStart,
                VacationEnd = csvRow.VacationEnd,
                PocketFlag = csvRow.PocketFlag,
            };

            await repository
                .SavePersonAsync(newPerson, cancellationToken)
                .ConfigureAwait(false);

            created++;
        }

        return new Result(created, updated, groupsCreated);
    }
}
