/*
 * Records one person's service on a single date, with minutes, bible studies, credit minutes and a
 * note, plus who last updated it.
 */
namespace Congregation.Core.Entities;

public sealed class FieldServiceActivity
{
    private readonly Guid _id;
    private Guid _personId;
    private DateOnly _date;
    private int _minutes;
    /// <summary>
    /// These are plain ints that default to 0, so an activity created without them can't be told
    /// apart from one where zero was entered, unlike the nullable counts in FieldServiceReport.
    /// </summary>
    private int _bibleStudies;
    private int _creditMinutes;
    private string? _note;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required Guid Id { get => _id; init => _id = value; }
    public required Guid PersonId { get => _personId; set => _personId = value; }
    public required DateOnly Date { get => _date; set => _date = value; }
    public required int Minutes { get => _minutes; set => _minutes = value; }
    public int BibleStudies { get => _bibleStudies; set => _bibleStudies = value; }
    public int CreditMinutes { get => _creditMinutes; set => _creditMinutes = value; }
    public string? Note { get => _note; set => _note = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
