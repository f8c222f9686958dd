namespace Congregation.Core.Entities;

/// <summary>
/// Prirazeni osoby ke sluzbe v dany den shromazdeni.
/// Radky jsou per (Date, DutyTypeId, Position): vic lidi na dni pokryje Position 0,1,2...
/// </summary>
public sealed class MeetingTaskAssignment
{
    /// <summary>
    /// Date, DutyTypeId and Position are init-only and form the row's identity; only PersonId can
    /// change.
    /// </summary>
    public required DateOnly Date { get; init; }
    public required Guid DutyTypeId { get; init; }
    public required int Position { get; init; }
    public required Guid PersonId { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
