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

    private FieldServiceEligibility()
    {
    }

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
            .GetPersonDutyTypeAssignmentsAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var assignment in assignments)
        {
            // Matching ignores case, but the stored text must otherwise match the Hungarian
            // constants exactly. An assignment matching none of the three is ignored.
            if (string.Equals(
                    assignment.DutyName,
                    ConductorDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                // A person with several matching assignments may be added more than once,
                // depending on the set type.
                eligibility.ConductorIds.Add(assignment.PersonId);
            }
            else if (string.Equals(
                    assignment.DutyName,
                    TechnicianDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                eligibility.TechnicianIds.Add(assignment.PersonId);
            }
            else if (string.Equals(
                    assignment.DutyName,
                    PublicWitnessingDutyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                eligibility.PublicWitnessingIds.Add(assignment.PersonId);
            }
        }

        return eligibility;
    }
}
