using Congregation.Core.Entities;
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
/// Only the columns that have a <see cref="Person"/> property are stored; rows that cannot be read
/// are skipped and listed in <see cref="Result.Errors"/>.
/// </summary>
public static class PeopleImport
{
    public sealed record Result(int Created, int Updated, int GroupsCreated, IReadOnlyList<string> Errors);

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
            return new Result(Created: 0, Updated: 0, GroupsCreated: 0, rows.Errors);
        }

        var existingPeople = await repository
            .GetAllPeopleAsync(cancellationToken)
            .ConfigureAwait(false);

        var groups = await repository
            .GetAllServiceGroupsAsync(cancellationToken)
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
            // Rows with a blank group get no group created, and a null ServiceGroupId later.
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
                Id = Guid.NewGuid(),
                Name = csvRow.GroupName,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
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
            Guid? groupId = groupNameToId.TryGetValue(csvRow.GroupName, out var id) ? id : null;

            // This index is not extended with newly created people, so duplicate rows for a new
            // person insert it more than once. Duplicate rows for an existing person update it
            // repeatedly, and the last row wins.
            var isNew = !matchIndex.TryGetValue(key, out var person);
            // Update path: refresh the fields from the CSV row but keep the person's id so
            // references to this person stay valid.
            person ??= new Person
            {
                Id = Guid.NewGuid(),
                DisplayName = "",
                FullName = "",
                Gender = Gender.Male,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };
            person.FirstName = csvRow.FirstName;
            person.LastName = csvRow.LastName;
            person.DisplayName = person.FullName = $"{csvRow.LastName} {csvRow.FirstName}".Trim();
            person.DateOfBirth = csvRow.BirthDate;
            // Every field is overwritten, including clearing the group when the CSV group is
            // blank.
            person.ServiceGroupId = groupId;
            person.PioneerStatus = csvRow.PioneerType;
            person.CongregationRoles.RemoveAll(r => r is CongregationRole.Elder or CongregationRole.MinisterialServant);
            if (csvRow.ElderType) person.CongregationRoles.Add(CongregationRole.Elder);
            if (csvRow.MinisterialServantType) person.CongregationRoles.Add(CongregationRole.MinisterialServant);
            person.Gender = csvRow.FemaleFlag ? Gender.Female : Gender.Male;
            person.BaptismDate = csvRow.BaptismDate;
            person.Email = csvRow.EmailAddress;
            person.PhoneNumber = csvRow.PhoneNumber;
            person.MobilePhone = csvRow.MobilePhoneNumber;
            person.Address = csvRow.Address;
            person.UpdatedAt = DateTimeOffset.UtcNow;

            await repository
                .SavePersonAsync(person, cancellationToken)
                .ConfigureAwait(false);

            if (isNew) created++;
            else updated++;
        }

        return new Result(created, updated, groupsCreated, rows.Errors);
    }
}
