using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.PublicTalks;

/// <summary>Last use of an outline: date and speaker.</summary>
public sealed record OutlineLastUse(DateOnly Date, Guid? SpeakerId);

/// <summary>Per-speaker public talk history.</summary>
public sealed record SpeakerHistory(DateOnly LastDate, IReadOnlySet<Guid> OutlineIdsGiven);

/// <summary>
/// Public-talk history per outline and per speaker.
/// </summary>
public sealed class PublicTalkHistory
{
    /// <summary>
    /// Outline id to its most recent use only; older uses are not kept.
    /// </summary>
    private readonly Dictionary<Guid, OutlineLastUse> _byOutline;
    /// <summary>
    /// Speaker id to last talk date and the set of outline ids that speaker has given.
    /// </summary>
    private readonly Dictionary<Guid, SpeakerHistory> _bySpeaker;

    private PublicTalkHistory(
        Dictionary<Guid, OutlineLastUse> byOutline,
        Dictionary<Guid, SpeakerHistory> bySpeaker)
    {
        _byOutline = byOutline;
        _bySpeaker = bySpeaker;
    }
}
