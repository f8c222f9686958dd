/*
 * Seeds and removes demo data for the public-talk schedule: three external congregations, eight
 * speakers, and a speaker and talk for past Sundays. Every demo id is a name-based hash of a fixed
 * namespace and the name. The same names therefore always give the same ids, and ClearAsync can
 * find the demo rows by id alone. SeedAsync writes congregations, then speakers, then meetings,
 * and ClearAsync removes them in reverse; both return a summary with counts.
 */
using System.Security.Cryptography;
using System.Text;
using Congregation.Core.Entities;

namespace Congregation.Core.Storage;

/// <summary>
/// Demo congregations and speakers for the public-talk schedule, with
/// deterministic ids.
/// </summary>
public static class PublicTalkDemoSeeder
{
    // Deterministic ids are derived from this namespace and the demo names.
    private static readonly Guid DemoNamespace = Guid.Parse("c0de1d11-9d83-4f6e-a0c2-51d00f1e0000");

    /// <summary>
    /// Speaker i joins congregation i modulo this length, so the eight speakers split 3, 3, 2.
    /// </summary>
    private static readonly string[] DemoCongregations = new[]
    {
        "Lakeside Covenant",
        "Hill Country",
        "Riverbend Grove",
    };

    private static readonly string[] DemoSpeakers = new[]
    {
        "M. Alvarez",
        "J. Okafor",
        "S. Haruno",
        "D. Bennett",
        "K. Petrov",
        "R. Singh",
        "T. Nakamura",
        "L. Rivera",
    };

    /// <summary>
    /// Ids of the demo congregations.
    /// </summary>
    public static Guid[] DemoCongregationIds { get; } =
        DemoCongregations.Select(name => DemoId(name)).ToArray();

    /// <summary>
    /// Index-aligned with DemoSpeakers. Static initializers run in textual order, so DemoNamespace
    /// and the name arrays must stay above these properties or DemoId would read null.
    /// </summary>
    public static Guid[] DemoSpeakerIds { get; } =
        DemoSpeakers.Select(name => DemoId(name)).ToArray();

    /// <summary>
    /// Every id this seeder owns.
    /// </summary>
    public static IReadOnlyCollection<Guid> AllDemoIds { get; } = DemoCongregationIds
        .Concat(DemoSpeakerIds)
        .ToArray();

    private const int YearsBack = 4;

    /// <summary>
    /// Saves the demo congregations and speakers (each with a talk repertoire) and gives every past
    /// Sunday of the last four years that has no meeting yet a demo speaker and talk.
    /// </summary>
    public static async Task<string> SeedAsync(ICongregationRepository repo, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        for (var i = 0; i < DemoCongregations.Length; i++)
            await repo.SaveExternalCongregationAsync(new ExternalCongregation
            {
                Id = DemoCongregationIds[i], Name = DemoCongregations[i], UpdatedAt = now, UpdatedBy = Guid.Empty,
            }, ct);
        // Kept so each meeting below draws from the same list stored on its speaker.
        var repertoire = new List<int[]>();
        for (var i = 0; i < DemoSpeakers.Length; i++)
        {
            // Six distinct numbers in 1..194, offset 17 per speaker and step 29: speaker 0 gets 1,
            // 30, 59, 88, 117, 146; speaker 7 wraps to 120, 149, 178, 13, 42, 71.
            var talks = Enumerable.Range(0, 6).Select(k => 1 + (i * 17 + k * 29) % 194).ToArray();
            repertoire.Add(talks);
            await repo.SaveSpeakerAsync(new Speaker
            {
                Id = DemoSpeakerIds[i], Name = DemoSpeakers[i], CongregationId = DemoCongregationIds[i % DemoCongregationIds.Length],
                Privilege = CongregationPrivilege.Elder, TalkNumbers = string.Join(",", talks), UpdatedAt = now, UpdatedBy = Guid.Empty,
            }, ct);
        }

        // If several outlines share a number, the first is used.
        var outlines = (await repo.GetAllPublicTalkOutlinesAsync(ct)).GroupBy(o => o.Number).ToDictionary(g => g.Key, g => g.First());
        var today = DateOnly.FromDateTime(DateTime.Today);
        var last = WeekPublishState.MondayOf(today).AddDays(-1);
        var first = last.AddYears(-YearsBack);
        // Dates that already hold a meeting, demo ones from an earlier run included, are skipped,
        // so a second seed adds nothing for those weeks.
        var taken = (await repo.GetPublicTalkMeetingsInRangeAsync(first, last, ct)).Select(m => m.Date).ToHashSet();
        var added = 0;
        var n = 0;
        // Starts on the first Sunday on or after first: a Wednesday gives (0 - 3 + 7) % 7 = 4 days
        // ahead, a Sunday 0. n counts every Sunday, skipped or not.
        for (var d = first.AddDays(((int)DayOfWeek.Sunday - (int)first.DayOfWeek + 7) % 7); d <= last; d = d.AddDays(7), n++)
        {
            if (taken.Contains(d)) continue;
            // Speakers rotate weekly, and after each round of eight every speaker moves to their
            // next talk: n = 10 gives speaker 2, index 10 / 8 % 6 = 1, talk 64.
            var s = n % DemoSpeakers.Length;
            var talk = repertoire[s][n / DemoSpeakers.Length % repertoire[s].Length];
            // With no outline for the number, the meeting gets no outline id and a title override
            // built from it.
            var outline = outlines.GetValueOrDefault(talk);
            await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting
            {
                Date = d, SpeakerId = DemoSpeakerIds[s], OutlineId = outline?.Id,
                OutlineTitleOverride = outline is null ? $"{talk}. vázlat" : null, UpdatedAt = now, UpdatedBy = Guid.Empty,
            }, ct);
            added++;
        }
        return $"Demo adatok feltöltve: {DemoCongregations.Length} gyülekezet, {DemoSpeakers.Length} előadó, {added} múltbeli vasárnap.";
    }

    /// <summary>Deletes the demo speakers, congregations and every meeting a demo speaker holds.</summary>
    public static async Task<string> ClearAsync(ICongregationRepository repo, CancellationToken ct = default)
    {
        // Meetings that name a demo speaker go first, then speakers, which point to congregations,
        // then the congregations.
        var demo = AllDemoIds.ToHashSet();
        var meetings = (await repo.GetAllPublicTalkMeetingsAsync(ct)).Where(m => m.SpeakerId is { } id && demo.Contains(id)).ToList();
        foreach (var m in meetings) await repo.DeletePublicTalkMeetingAsync(m.Date, ct);
        var speakers = (await repo.GetAllSpeakersAsync(ct)).Where(s => demo.Contains(s.Id)).ToList();
        foreach (var s in speakers) await repo.DeleteSpeakerAsync(s.Id, ct);
        var congregations = (await repo.GetAllExternalCongregationsAsync(ct)).Where(c => demo.Contains(c.Id)).ToList();
        foreach (var c in congregations) await repo.DeleteExternalCongregationAsync(c.Id, ct);
        return $"Demo adatok törölve: {meetings.Count} beosztás, {speakers.Count} előadó, {congregations.Count} gyülekezet.";
    }

    /// <summary>
    /// Builds a UUID version 5: SHA-1 of the big-endian namespace bytes plus the UTF-8 name,
    /// truncated to 16 bytes with version and variant bits stamped.
    /// </summary>
    private static Guid DemoId(string name)
    {
        var namespaceBytes = DemoNamespace.ToByteArray(bigEndian: true);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var hash = SHA1.HashData(namespaceBytes.Concat(nameBytes).ToArray());
        var bytes = hash.AsSpan(0, 16).ToArray();
        // High nibble of byte 6 becomes 5, the version; the next line sets the top bits of byte 8
        // to 10, the variant.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true);
    }
}
