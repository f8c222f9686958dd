namespace Congregation.Core.Entities;

/// <summary>
/// A local speaker away on a weekend, optionally at another congregation with a talk number.
/// </summary>
public sealed class SpeakerAwayEngagement
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Refers to a person, not a Speaker, since the one away is a local speaker.
    /// </summary>
    public required Guid PersonId { get; set; }
    public required DateOnly WeekendDate { get; set; }
    public Guid? ExternalCongregationId { get; set; }
    /// <summary>
    /// Null when no talk number is recorded; ExternalCongregationId may likewise be null.
    /// </summary>
    public int? TalkNumber { get; set; }
    public string? Note { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
