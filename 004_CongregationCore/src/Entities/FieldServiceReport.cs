/*
 * Holds one person's service report for a given year and month. Hours, credit hours and bible
 * studies are nullable, so an unreported value differs from zero. IsEmpty tells whether any
 * service was recorded.
 */
namespace Congregation.Core.Entities;

public sealed class FieldServiceReport
{
    private readonly Guid _id;
    private Guid _personId;
    private int _year;
    private int _month;
    private bool _participated;
    private int? _bibleStudies;
    private bool _auxiliaryPioneer;
    private int? _hours;
    private int? _creditHours;
    private bool _reportedLate;
    private string? _note;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required Guid Id { get => _id; init => _id = value; }
    public required Guid PersonId { get => _personId; set => _personId = value; }
    public required int Year { get => _year; set => _year = value; }
    public required int Month { get => _month; set => _month = value; }
    public bool Participated { get => _participated; set => _participated = value; }
    public int? BibleStudies { get => _bibleStudies; set => _bibleStudies = value; }
    public bool AuxiliaryPioneer { get => _auxiliaryPioneer; set => _auxiliaryPioneer = value; }
    public int? Hours { get => _hours; set => _hours = value; }
    public int? CreditHours { get => _creditHours; set => _creditHours = value; }
    public bool ReportedLate { get => _reportedLate; set => _reportedLate = value; }
    public string? Note { get => _note; set => _note = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }

    /// <summary>
    /// True only when Participated is false and both Hours and CreditHours are null; BibleStudies,
    /// AuxiliaryPioneer, ReportedLate and Note are ignored. Hours = 0 with Participated false
    /// therefore gives false, since 0 is not null.
    /// </summary>
    public bool IsEmpty => !_participated && _hours == null && _creditHours == null;
}
