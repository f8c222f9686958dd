using Congregation.Core.Entities;

namespace Congregation.Core.Storage;

/// <summary>
/// Adds the standard duties of <see cref="StandardDutyCatalog"/> that are missing from the duty
/// types (matched by section and name); existing rows are left as they are. The ids come from the
/// section and name, so devices that seed apart add the same rows.
/// </summary>
public static class StandardDutyTypeSeeder
{
    public static async Task EnsureAsync(ICongregationRepository repository, CancellationToken cancellationToken = default)
    {
        var existing = (await repository.GetAllDutyTypesAsync(cancellationToken).ConfigureAwait(false))
            .Select(d => (d.Section, d.Name)).ToHashSet();
        foreach (var duty in StandardDutyCatalog.Items)
        {
            if (!existing.Add((duty.Section, duty.Name))) continue;
            await repository.SaveDutyTypeAsync(new DutyType
            {
                Id = new Guid(System.Security.Cryptography.MD5.HashData(
                    System.Text.Encoding.UTF8.GetBytes($"DutyType|{duty.Section}|{duty.Name}"))),
                Name = duty.Name,
                Category = DutyCategory.Meeting,
                Section = duty.Section,
                EligibilityRule = new EligibilityRule
                {
                    AllowedRoles = [],
                    AllowedGenders = Scheduling.RoleRules.IsBrothersOnly(duty.Name) ? [Gender.Male] : [],
                },
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
