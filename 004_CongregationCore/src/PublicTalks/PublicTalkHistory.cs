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

    /// <summary>
    /// Counts every meeting other than the one on <paramref name="forDate"/> that is either already
    /// held (on or before <paramref name="today"/>) or planned before <paramref name="forDate"/>.
    /// </summary>
    public static PublicTalkHistory Build(IReadOnlyList<PublicTalkMeeting> meetings, DateOnly today, DateOnly forDate)
    {
        var byOutline = new Dictionary<Guid, OutlineLastUse>();
        var lastBySpeaker = new Dictionary<Guid, DateOnly>();
        var outlinesBySpeaker = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var m in meetings.Where(m => m.Date != forDate && (m.Date < forDate || m.Date <= today)).OrderBy(m => m.Date))
        {
            if (m.OutlineId is { } o) byOutline[o] = new OutlineLastUse(m.Date, m.SpeakerId);
            if (m.SpeakerId is not { } s) continue;
            lastBySpeaker[s] = m.Date;
            if (!outlinesBySpeaker.TryGetValue(s, out var given)) outlinesBySpeaker[s] = given = [];
            if (m.OutlineId is { } g) given.Add(g);
        }
        return new PublicTalkHistory(byOutline,
            lastBySpeaker.ToDictionary(kv => kv.Key, kv => new SpeakerHistory(kv.Value, outlinesBySpeaker[kv.Key])));
    }

    /// <summary>The outline's most recent use, or null when it was never given.</summary>
    public OutlineLastUse? ForOutline(Guid outlineId) => _byOutline.GetValueOrDefault(outlineId);

    /// <summary>The speaker's last talk and the outlines given, or null when the speaker never spoke.</summary>
    public SpeakerHistory? ForSpeaker(Guid speakerId) => _bySpeaker.GetValueOrDefault(speakerId);
}
