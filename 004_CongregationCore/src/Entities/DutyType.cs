
/*
 * Holds a duty type's settings as a mutable record: the Id is fixed at creation, while the name,
 * category, eligibility rule, optional section and optional recurrence pattern can all be
 * reassigned.
 */
namespace Congregation.Core.Entities;

public sealed class DutyType
{
    private readonly Guid _id;
    private string _name = null!;
    private DutyCategory _category;
    private DutySection? _section;
    private EligibilityRule _eligibilityRule = null!;
    /// <summary>
    /// Kept as raw text that nothing in this class parses or validates; null means no pattern was
    /// given.
    /// </summary>
    private string? _recurrencePattern;

    public required Guid Id { get => _id; init => _id = value; }
    public required string Name { get => _name; set => _name = value; }
    public required DutyCategory Category { get => _category; set => _category = value; }
    public DutySection? Section { get => _section; set => _section = value; }
    public required EligibilityRule EligibilityRule { get => _eligibilityRule; set => _eligibilityRule = value; }
    public string? RecurrencePattern { get => _recurrencePattern; set => _recurrencePattern = value; }
}
