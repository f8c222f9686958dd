/*
 * Sorts people into three role sets, conductor, technician and public witnessing, by reading every
 * stored person and duty type assignment and looking up its duty type's name. Only LoadAsync
 * builds an instance, and it fills the sets once.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Duty-based eligibility for the Field Service roles, loaded from the persisted
/// person/duty assignments. Duty names must match the stored names exactly, regardless
/// of the UI language.
/// </summary>
public sealed partial class FieldServiceEligibility
{
    public const string ConductorDutyName = "Szántóföldi összejövetelek vezetése";

    public const string TechnicianDutyName = "Technikus";

    public const string PublicWitnessingDutyName = "Közterületi tanúskodás";

    /// <summary>
    /// The private constructor leaves LoadAsync as the only way to get an instance.
    /// </summary>
    private FieldServiceEligibility()
    {
    }

    public HashSet<Guid> ConductorIds { get; } = [];

    public HashSet<Guid> TechnicianIds { get; } = [];

    public HashSet<Guid> PublicWitnessingIds { get; } = [];

    /// <summary>
    /// Loads eligibility lists off the persisted duty rows.
    /// </summary>
    public static async Task<FieldServiceEligibility> LoadAsync(
        ICongregationRepository repository,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        var eligibility = new FieldServiceEligibility();

        var assignments = await repository
            .GetAllPersonDutyTypeAssignmentsAsync(cancellationToken)
            .ConfigureAwait(false);
        // ToDictionary throws if two duty types share an Id.
        var dutyNames = (await repository.GetAllDutyTypesAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(d => d.Id, d => d.Name);

        // Assignments whose duty type id is missing from the duty types are skipped.
        foreach (var assignment in assignments.Where(a => dutyNames.ContainsKey(a.DutyTypeId)))
        {
            var dutyName = dutyNames[assignment.DutyTypeId];
            // The comparison ignores case, ordinally. Each assignment lands in at most one set,
            // and names matching none of the three constants are ignored. Because the sets are
            // HashSets, a person listed twice under one duty appears once.
            if (string.Equals(
                    dutyName,
                    ConductorDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                eligibility.ConductorIds.Add(assignment.PersonId);
            }
            else if (string.Equals(
                    dutyName,
                    TechnicianDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                eligibility.TechnicianIds.Add(assignment.PersonId);
            }
            else if (string.Equals(
                    dutyName,
                    PublicWitnessingDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                eligibility.PublicWitnessingIds.Add(assignment.PersonId);
            }
        }

        return eligibility;
    }
}
