/*
 * Builds and removes a fixed sample congregation through an ICongregationRepository. Every sample
 * row gets a name-based id hashed from a fixed namespace GUID and a tag, so repeated runs produce
 * the same ids. SampleIds collects those ids so that IsSampleRowId can recognise them. SeedAsync
 * writes the rows in dependency order: groups before people, people before the assignments that
 * point at them, and duty types before slot templates. PurgeAsync works the other way, deleting or
 * unlinking the rows that refer to sample data before it deletes the sample people and groups.
 */
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;

namespace Congregation.Core.Storage;

/// <summary>Deterministic 72-person sample congregation profile for mobile testing/screenshots.</summary>
public static partial class SampleDataSeeder
{
    /// <summary>
    /// Used as the seeded profile's Name.
    /// </summary>
    public const string CongregationName = "Minta gyülekezet";

    /// <summary>
    /// Namespace mixed into every Id hash; changing it changes every sample id, so rows from an
    /// earlier seed would no longer match IsSampleRowId.
    /// </summary>
    private static readonly Guid Ns = new("b3f2a1c4-5d6e-7f80-9a1b-2c3d4e5f6a70");

    /// <summary>
    /// Stable entity ids created only by <see cref="SeedAsync"/>.
    /// </summary>
    private static readonly System.Lazy<HashSet<Guid>> SampleIds = new(() =>
    {
        // This set must list every id SeedAsync writes; any tag missing here leaves its row behind
        // after PurgeAsync.
        var ids = new HashSet<Guid> { ProfileId };

        // Indexed tags go through Id(tag, i), so these produce ids for "person-0" to "person-71",
        // which are the same ids SeedAsync gives the people.
        for (int i = 0; i < PeopleCount; i++)
            ids.Add(Id("person", i));

        for (int i = 0; i < GroupCount; i++)
            ids.Add(Id("fsgroup", i));

        ids.Add(Id("sonq"));
        ids.Add(Id("sonq-null"));
        ids.Add(Id("slot0"));
        ids.Add(Id("slot2"));
        ids.Add(Id("slot0add"));
        ids.Add(Id("publicFreqSlot"));
        for (int i = 0; i < 6; i++)
            ids.Add(Id("lm", i));

        ids.Add(Id("otito-sun1"));
        ids.Add(Id("otito-sunpast"));
        ids.Add(Id("otito-satpast"));
        ids.Add(Id("otito-othermtg"));
        for (int i = 0; i < 3; i++)
            ids.Add(Id("otito", i));

        for (int i = 0; i < 5; i++)
            ids.Add(Id("speaker", i));

        for (int i = 0; i < 4; i++)
            ids.Add(Id("outline", i));

        for (int i = 0; i < 2; i++)
            ids.Add(Id("pubqueue", i));

        ids.Add(Id("circuitfwd-person"));
        ids.Add(Id("circuitfwd-fsgroup"));

        // Id("polygon", 0) hashes "polygon-0", the tag SeedAsync gives the first boundary
        // directly.
        ids.Add(Id("polygon", 0));
        ids.Add(Id("polygon", 1));
        ids.Add(Id("polygon-nested"));
        ids.Add(Id("territory-map", 0));
        ids.Add(Id("territory-map", 1));

        // Adds the five meeting-time ids; the lazy factory runs only on first use, after this
        // array has been filled.
        ids.UnionWith(FieldServiceSeedMeetingTimeIds!);

        return ids;
    });

    /// <summary>Profile entity id (same value as <see cref="CongregationProfile.Id"/> when seeded).</summary>
    public static Guid ProfileId
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    } = Id("profile");

    /// <summary>All row ids created by <see cref="SeedAsync"/>.</summary>
    public static IReadOnlyCollection<Guid> SampleRowIds
    {
        // Read on first use, after every static field (the meeting-time ids included) is set.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => SampleIds.Value;
    }

    /// <summary>
    /// Matches FieldServiceSeedMeetingTimeIds by index: entry i gets meeting-time id i and service
    /// group i % 5.
    /// </summary>
    public static readonly (System.DayOfWeek Day, TimeOnly Time)[] FieldServiceSeedSlots =
    [
        (System.DayOfWeek.Monday, new TimeOnly(9, 30)),
        (System.DayOfWeek.Tuesday, new TimeOnly(19, 0)),
        (System.DayOfWeek.Wednesday, new TimeOnly(10, 0)),
        (System.DayOfWeek.Thursday, new TimeOnly(19, 0)),
        (System.DayOfWeek.Saturday, new TimeOnly(9, 30)),
    ];

    /// <summary>
    /// Five ids in the same order as FieldServiceSeedSlots, one for each slot's meeting time.
    /// </summary>
    public static readonly Guid[] FieldServiceSeedMeetingTimeIds =
        new[] { "mtg-mon-0930", "mtg-tue-1900", "mtg-wed-1000", "mtg-thu-1900", "mtg-sat-0930" }
            .Select(t => Id(t))
            .ToArray();

    private static readonly string[] Surnames =
    [
        "Kovács", "Nagy", "Szabó", "Tóth", "Horváth", "Varga", "Kiss", "Molnár", "Németh", "Farkas",
        "Balogh", "Papp", "Takács", "Juhász", "Lakatos", "Mészáros", "Oláh", "Simon", "Rácz", "Fekete",
        "Jakab", "Bíró", "Fehér", "Szücs", "Kis", "Sándor", "Kocsis", "Máté", "Pál", "Szilágyi",
    ];

    private static readonly string[] MaleFirst =
    [
        "Attila", "Balázs", "Csaba", "Dávid", "Ádám", "Ferenc", "Gábor", "György", "Zoltán", "Imre",
        "János", "Károly", "László", "István", "Péter", "Sándor", "Tamás", "Tibor",
    ];

    private static readonly string[] FemaleFirst =
    [
        "Anna", "Éva", "Judit", "Katalin", "Mária", "Márta", "Erika", "Edit", "Ildikó", "Mónika",
        "Zsuzsanna", "Andrea", "Eszter", "Klára", "Orsolya", "Krisztina", "Réka",
    ];

    private static readonly string[] Streets =
    [
        "Ház utca 3x yolva", "Fő utca 12", "Kossuth utca 5", "Petőfi utca 8", "Rákóczi utca 21",
        "Dózsa György utca 7", "Táncsics utca 14", "Szabadság tér 2", "Bem József utca 6",
    ];

    /// <summary>220×150 PNG placeholder (base64) for territory-map seed rows.</summary>
    private const string SampleTerritoryMapPngBase64 =
        "iVBORw0KGgoAAAANSUhEUgAAANwAAACWCAIAAAA6+3HcAAADAklEQVR42u3dQY6CMBhAYY7NSTiON2Dv"
        + "CZoYNx5BExNiBIUSoD/wJV0yb5zypkPJg6nqpjaMUKMyBQYpDWOylLdHmjfaazv7axEQukFKBFIiIJAS"
        + "gZROBgIpEUhpKhFIiUBKUiKQEgGBlAikREAgJQIpTSUCKRFIaSoRSIlASlIikBIBIVvKF8swCg4rJYI/"
        + "3wgIpEQgpZOBQEoEUppKBFIikJKUCKREQCAlAikREEiJQEpTiUBKBFKaSgRSIpCSlAikREDYjZTN5d4f"
        + "uUd+fYZFmLlHdp+hyHfvPkMWk5QrnpXPz1DKifdnKGjkjCNJaZUaYQ7O5Ko/UXQpt396bfCsTDnMkUsd"
        + "6WnGkd/ss61SEa6M/fn+N0HFr7r6P8X2VwLbXxmT8uccnXOVCntlTMrzrlIx9++ktErFujImZbJKhboy"
        + "JmWySoW6MiZlskqFujImZbJKhboyJmWySoW6MialSkglpBKyf1cJqYRUQgeU0l3Gjb87KVVCKiGVkP27"
        + "SkglpBJSCdm/q4RUQiohlZC7jCohlZBKyP9m9IRhjCM9zagSUgmphOzfVUIqIZWQSsj+XSWkElIJqYTc"
        + "ZVQJqYRUQqRUCamEVEL276RUCamEVEL27yohlZBKSCXkLqN3CXmXkHcJeZeQu4wqIZWQSoiUVimVkErI"
        + "/l0lpBJSCamE7N9VQiohldBhn2b0hGHxIz3NqBJSCamE7N9VQiohlZBKSCWkElIJqYRUQu4yqoRUQioh"
        + "UlqlVEIqIft3lZBKSCWkErJ/VwmphFRCKiF3Gb1LyLuEvEvIu4TcZVQJqYTs30mpElIJqYTs31VCKiGV"
        + "kErI/l0lpBJSCR38aUbDCP2/GREQSIlASgQEUiKQ0slAICUCKU0lAikRSElKBFIiIJASgZQICKREIKWp"
        + "RCAlAilNJQIpEUhJSgRSIiCQEoGUTgaCpxkNTzP6/Ubw5xuBlKYSgZQICKREICUCAikRSGkqEUiJQEpT"
        + "iUBKBFKSEoGUCAikRNi7lIYRZJDSIKVhjI0nEoBuGvNFdycAAAAASUVORK5CYII=";

    /// <summary>
    /// Counts only the numbered people; the circuit person is added separately at index 72.
    /// </summary>
    private const int PeopleCount = 72;
    private const int GroupCount = 5;

    /// <summary>Name-based id: MD5 of the namespace and the tag, so a tag always gives the same id.</summary>
    public static Guid Id(string tag)
    {
        // The 16 namespace bytes followed by the tag's UTF-8 bytes are hashed, and the 16-byte MD5
        // digest becomes the Guid bytes as they are.
        var hash = System.Security.Cryptography.MD5.HashData(Ns.ToByteArray().Concat(System.Text.Encoding.UTF8.GetBytes(tag)).ToArray());
        return new Guid(hash);
    }

    /// <summary>
    /// For example, Id("person", 3) is Id("person-3").
    /// </summary>
    public static Guid Id(string tag, int i) => Id($"{tag}-{i}");

    /// <summary>
    /// The first call builds the lazy set; later calls only look ids up in it.
    /// </summary>
    public static bool IsSampleRowId(Guid id) => SampleIds.Value.Contains(id);

    /// <summary>
    /// A field-service row at a seed slot's day and time that no meeting time covers: what the
    /// sample seed left behind once its meeting times were removed.
    /// </summary>
    public static bool IsLeftoverSampleFieldServiceSlot(DateOnly date, TimeOnly time, IReadOnlyList<FieldServiceMeetingTime> times) =>
        FieldServiceSeedSlots.Contains((date.DayOfWeek, time))
        && !times.Any(t => t.DayOfWeek == date.DayOfWeek && t.StartTime == time);

    /// <summary>
    /// Deletes, through the repository, every row with a sample id, the field-service rows left at
    /// the seed slots, and the links other rows keep to sample rows. The profile has no delete
    /// member: the repository removes it.
    /// </summary>
    internal static async Task PurgeAsync(ICongregationRepository repo, CancellationToken ct = default)
    {
        // Local test: a null id, or one that is not in the sample set, gives false.
        bool S(Guid? id) => id is { } g && IsSampleRowId(g);
        // The full DateOnly range makes the range queries return rows for every date.
        DateOnly min = DateOnly.MinValue, max = DateOnly.MaxValue;
        foreach (var e in await repo.GetScheduleEventsInRangeAsync(min, max, ct))
        {
            // A sample event is deleted whole and its slots are skipped; a non-sample event keeps
            // only its non-sample slots.
            if (S(e.Id)) { await repo.DeleteScheduleEventAsync(e.Id, ct); continue; }
            foreach (var slot in e.Slots.Where(x => S(x.Id))) await repo.DeleteAssignmentSlotAsync(slot.Id, ct);
        }
        // The meeting times go before the leftover check, so the slots they covered no longer
        // count as matched.
        foreach (var t in (await repo.GetAllFieldServiceMeetingTimesAsync(ct)).Where(t => S(t.Id)))
            await repo.DeleteFieldServiceMeetingTimeAsync(t.Id, ct);
        // Re-read after the deletions, so the list holds only the meeting times that remain.
        var times = await repo.GetAllFieldServiceMeetingTimesAsync(ct);
        // For example, a Monday 09:30 assignment counts as a leftover once no remaining time is on
        // Monday at 09:30.
        foreach (var a in await repo.GetFieldServiceAssignmentsInRangeAsync(min, max, ct))
            if (IsLeftoverSampleFieldServiceSlot(a.Date, a.StartTime, times)) await repo.DeleteFieldServiceAssignmentAsync(a.Date, a.StartTime, ct);
        // Meetings with no sample parts are left untouched. A meeting whose parts were all sample
        // parts is deleted. Any other meeting is saved again with only its non-sample parts.
        foreach (var m in await repo.GetLifeAndMinistryMeetingsInRangeAsync(min, max, ct))
        {
            if (!m.Parts.Any(p => S(p.Id))) continue;
            m.Parts = m.Parts.Where(p => !S(p.Id)).ToList();
            if (m.Parts.Count == 0) await repo.DeleteLifeAndMinistryMeetingAsync(m.WeekStart, ct);
            else await repo.SaveLifeAndMinistryMeetingAsync(m, ct);
        }
        // Public talk meetings themselves stay; only their links to sample speakers and outlines
        // are cleared to null.
        foreach (var m in await repo.GetAllPublicTalkMeetingsAsync(ct))
        {
            if (!S(m.SpeakerId) && !S(m.OutlineId)) continue;
            if (S(m.SpeakerId)) m.SpeakerId = null;
            if (S(m.OutlineId)) m.OutlineId = null;
            await repo.SavePublicTalkMeetingAsync(m, ct);
        }
        // Notifications are removed when they are sample rows or when they are addressed to a
        // sample person.
        foreach (var n in (await repo.GetAllNotificationsAsync(ct)).Where(n => S(n.Id) || S(n.RecipientPersonId)))
            await repo.DeleteNotificationAsync(n.Id, ct);
        foreach (var x in (await repo.GetAllSpeakerAwayEngagementsAsync(ct)).Where(x => S(x.Id)))
            await repo.DeleteSpeakerAwayEngagementAsync(x.Id, ct);
        foreach (var x in (await repo.GetAllPublicTalkOutlinesAsync(ct)).Where(x => S(x.Id)))
            await repo.DeletePublicTalkOutlineAsync(x.Id, ct);
        foreach (var x in (await repo.GetAllSpeakersAsync(ct)).Where(x => S(x.Id)))
            await repo.DeleteSpeakerAsync(x.Id, ct);
        // Each territory's image is deleted before the territory row itself.
        foreach (var x in (await repo.GetAllTerritoriesAsync(ct)).Where(x => S(x.Id)))
        {
            await repo.DeleteTerritoryImageAsync(x.Id, ct);
            await repo.DeleteTerritoryAsync(x.Id, ct);
        }
        foreach (var x in (await repo.GetAllTerritoryBoundariesAsync(ct)).Where(x => S(x.Id)))
            await repo.DeleteTerritoryBoundaryAsync(x.Id, ct);
        // Slot templates can only be listed one event type at a time, so the loop walks every
        // EventType value.
        foreach (var type in Enum.GetValues<EventType>())
            foreach (var x in (await repo.GetSlotTemplatesForEventTypeAsync(type, ct)).Where(x => S(x.Id)))
                await repo.DeleteSlotTemplateAsync(x.Id, ct);
        // Cleaning assignments have no id of their own; they are deleted by week, duty type and
        // group when the group is a sample group.
        foreach (var c in (await repo.GetCleaningAssignmentsInRangeAsync(min, max, ct)).Where(c => S(c.ServiceGroupId)))
            await repo.DeleteCleaningAssignmentAsync(c.WeekStart, c.DutyTypeId, c.ServiceGroupId, ct);
        // Sample people are deleted; any other person in a sample group stays but loses that group
        // link.
        foreach (var p in await repo.GetAllPeopleAsync(ct))
        {
            if (S(p.Id)) await repo.DeletePersonAsync(p.Id, ct);
            else if (S(p.ServiceGroupId)) { p.ServiceGroupId = null; await repo.SavePersonAsync(p, ct); }
        }
        // Groups are deleted last, after no remaining person points at them.
        foreach (var g in (await repo.GetAllServiceGroupsAsync(ct)).Where(g => S(g.Id)))
            await repo.DeleteServiceGroupAsync(g.Id, ct);
    }

    /// <summary>
    /// Writes the sample congregation: profile, groups, 72 people, field-service times and the
    /// next two weeks' assignments, this week's midweek parts, duty slots, schedule events,
    /// speakers, outlines, outgoing talks, notifications, boundaries and two mapped territories.
    /// Then the importer fills the workbook weeks when it can reach its source.
    /// </summary>
    public static async Task SeedAsync(ICongregationRepository repo, MeetingWorkbookWebImporter? importer = null, CancellationToken ct = default)
    {
        // One timestamp is shared by every row written in this run.
        var now = DateTimeOffset.UtcNow;
        var by = Guid.Empty;
        // The local date, which fixes the week that every dated row is placed in.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Start of the seeded week: the field-service assignments, the midweek meeting and the
        // schedule events are all placed relative to it.
        var monday = WeekPublishState.MondayOf(today);

        await repo.SaveCongregationProfileAsync(new CongregationProfile
        {
            Id = ProfileId, Code = "MINTA", Name = CongregationName, Number = "00000", Language = "hu", Country = "HU",
            KingdomHallAddress = Streets[1], UpdatedAt = now, UpdatedBy = by,
        }, ct);

        // Six groups: five numbered groups plus the circuit group at the end, which groups[^1]
        // picks.
        var groups = Enumerable.Range(0, GroupCount).Select(i => Id("fsgroup", i))
            .Append(Id("circuitfwd-fsgroup")).ToList();
        // For i < 5 the names run from "1. csoport" to "5. csoport"; index 5 gets the circuit
        // group name.
        for (var i = 0; i < groups.Count; i++)
            await repo.SaveServiceGroupAsync(new ServiceGroup
            {
                Id = groups[i], Name = i < GroupCount ? $"{i + 1}. csoport" : "Körzeti csoport", CreatedAt = now, UpdatedAt = now,
            }, ct);

        var people = new List<Person>();
        for (var i = 0; i < PeopleCount; i++)
        {
            // Even indexes are men and odd indexes are women, so each gender has 36 people.
            var female = i % 2 == 1;
            // i / 2 walks each first-name list in turn: i = 3 gives FemaleFirst[1], and i = 40
            // gives MaleFirst[20 % 18] = MaleFirst[2].
            var first = female ? FemaleFirst[i / 2 % FemaleFirst.Length] : MaleFirst[i / 2 % MaleFirst.Length];
            var last = Surnames[i % Surnames.Length];
            // Men 0–8 are elders and men 10–18 ministerial servants. Indexes divisible by 9 (0, 9
            // … 63) are regular pioneers. Men 0, 2 and 4 oversee groups 0, 2 and 4, and men 6 and
            // 8 assist groups 1 and 3.
            people.Add(new Person
            {
                Id = Id("person", i), DisplayName = $"{last} {first}", FullName = $"{last} {first}",
                LastName = last, FirstName = first, Gender = female ? Gender.Female : Gender.Male,
                Address = Streets[i % Streets.Length], MobilePhone = $"+36 30 555 {i:0000}",
                Privilege = female ? CongregationPrivilege.Publisher
                    : i < 10 ? CongregationPrivilege.Elder : i < 20 ? CongregationPrivilege.MinisterialServant : CongregationPrivilege.Publisher,
                PioneerStatus = i % 9 == 0 ? PioneerStatus.Regular : PioneerStatus.None,
                ServiceGroupId = groups[i % GroupCount],
                GroupRole = i < GroupCount * 2 && !female ? (i < GroupCount ? GroupRole.Overseer : GroupRole.Assistant) : GroupRole.None,
                IsClmStudent = true, CreatedAt = now, UpdatedAt = now, UpdatedBy = by,
            });
        }
        // Index 72, the only person in the circuit group; numbered people use groups[i % 5] and
        // never land in that group.
        people.Add(new Person
        {
            Id = Id("circuitfwd-person"), DisplayName = "Körzetfelvigyázó", FullName = "Körzetfelvigyázó",
            Gender = Gender.Male, Privilege = CongregationPrivilege.Elder, ServiceGroupId = groups[^1],
            CreatedAt = now, UpdatedAt = now, UpdatedBy = by,
        });
        // People are saved before any row that refers to them by id.
        foreach (var p in people) await repo.SavePersonAsync(p, ct);
        // Takes a list index and returns that person's id, so even arguments refer to men.
        Guid P(int i) => people[i].Id;

        // Each of the five slots gets its own group, because i % 5 runs 0 to 4.
        for (var i = 0; i < FieldServiceSeedSlots.Length; i++)
        {
            var (day, time) = FieldServiceSeedSlots[i];
            await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime
            {
                Id = FieldServiceSeedMeetingTimeIds[i], DayOfWeek = day, StartTime = time, Location = "Királyság-terem",
                GroupIds = [groups[i % GroupCount]], UpdatedAt = now, UpdatedBy = by,
            }, ct);
            // ((int)day + 6) % 7 converts DayOfWeek, where Sunday is 0, into an offset from
            // Monday. Saturday (6) gives 5, so w = 1 lands on monday + 12. The conductor P(2 * ((i
            // + w) % 5)) is always one of the elders 0–8; i = 4 with w = 1 wraps round to P(0).
            for (var w = 0; w < 2; w++)
                await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment
                {
                    Date = monday.AddDays(7 * w + ((int)day + 6) % 7), StartTime = time, ConductorId = P(2 * ((i + w) % 5)),
                    GroupId = groups[i % GroupCount], UpdatedAt = now, UpdatedBy = by,
                }, ct);
        }

        (MeetingSection Section, string Title, int Minutes)[] lm =
        [
            (MeetingSection.Treasures, "Kincsek Isten Szavából", 10), (MeetingSection.Treasures, "Szellemi drágakövek", 10),
            (MeetingSection.Treasures, "Bibliaolvasás", 4), (MeetingSection.Ministry, "Beszélgetés kezdeményezése", 3),
            (MeetingSection.Ministry, "Újralátogatás", 4), (MeetingSection.ChristianLiving, "Gyülekezeti bibliatanulmányozás", 30),
        ];
        // Parts 0, 1, 2 and 5 go to P(0), P(2), P(4) and P(10). The Ministry parts 3 and 4 go to
        // P(27) and P(29) with assistants P(47) and P(49).
        await repo.SaveLifeAndMinistryMeetingAsync(new LifeAndMinistryMeeting
        {
            WeekStart = monday, WeekLabel = "Minta hét", ChairmanId = P(0), OpeningPrayerId = P(2), ClosingPrayerId = P(4),
            UpdatedAt = now, UpdatedBy = by,
            Parts = lm.Select((x, i) => new LifeAndMinistryPart
            {
                Id = Id("lm", i), WeekStart = monday, Ordinal = i, Number = i + 1, Section = x.Section, Title = x.Title,
                Minutes = x.Minutes, AssigneeId = P(x.Section == MeetingSection.Ministry ? 21 + 2 * i : 2 * i),
                AssistantId = x.Section == MeetingSection.Ministry ? P(41 + 2 * i) : null,
            }).ToList(),
        }, ct);

        // Duty slots need the standard duty types.
        await StandardDutyTypeSeeder.EnsureAsync(repo, ct);
        var duties = await repo.GetAllDutyTypesAsync(ct);
        // The ids are taken by index, and 2 % duties.Count and 1 % duties.Count keep those indexes
        // in range even when there are fewer duty types; with no duty types, no templates or
        // events are written.
        if (duties.Count > 0)
        {
            (string Tag, EventType Type, int Duty, Cadence Cadence)[] slots =
            [
                ("slot0", EventType.MidweekMeeting, 0, new Cadence { Kind = CadenceKind.EveryOccurrence }),
                ("slot2", EventType.MidweekMeeting, 2 % duties.Count, new Cadence { Kind = CadenceKind.EveryOccurrence }),
                ("slot0add", EventType.WeekendMeeting, 0, new Cadence { Kind = CadenceKind.EveryOccurrence }),
                ("publicFreqSlot", EventType.WeekendMeeting, 1 % duties.Count, new Cadence { Kind = CadenceKind.NthWeekOfMonth, WeekOfMonth = 1 }),
            ];
            for (var i = 0; i < slots.Length; i++)
                await repo.SaveSlotTemplateAsync(new SlotTemplate
                {
                    Id = Id(slots[i].Tag), EventType = slots[i].Type, DutyTypeId = duties[slots[i].Duty].Id, OrderIndex = i,
                    Cadence = slots[i].Cadence, IsActive = true, UpdatedAt = now, UpdatedBy = by,
                }, ct);

            // The events cover this week's Sunday, last Sunday, last Saturday (monday − 2) and
            // this Wednesday.
            var sunday = monday.AddDays(6);
            (string Tag, DateOnly Date, EventType Type)[] events =
            [
                ("otito-sun1", sunday, EventType.WeekendMeeting), ("otito-sunpast", sunday.AddDays(-7), EventType.WeekendMeeting),
                ("otito-satpast", sunday.AddDays(-8), EventType.WeekendMeeting), ("otito-othermtg", monday.AddDays(2), EventType.MidweekMeeting),
            ];
            // Only "otito-sun1" gets slots: three published ones assigned to P(20), P(22) and
            // P(24), with duty types cycling through the available list.
            foreach (var e in events)
                await repo.SaveScheduleEventAsync(new ScheduleEvent
                {
                    Id = Id(e.Tag), Date = e.Date, EventType = e.Type, UpdatedAt = now, UpdatedBy = by,
                    Slots = e.Tag != "otito-sun1" ? [] : Enumerable.Range(0, 3).Select(i => new AssignmentSlot
                    {
                        Id = Id("otito", i), ScheduleEventId = Id(e.Tag), DutyTypeId = duties[i % duties.Count].Id,
                        AssignedPersonId = P(20 + 2 * i), Status = AssignmentSlotStatus.Published,
                    }).ToList(),
                }, ct);
        }

        // Names are taken from the ends of the lists; i = 0 gives Surnames[29] with MaleFirst[17].
        // Talk numbers come out as "1,10" through "5,14".
        for (var i = 0; i < 5; i++)
            await repo.SaveSpeakerAsync(new Speaker
            {
                Id = Id("speaker", i), Name = $"{Surnames[29 - i]} {MaleFirst[17 - i]}", Privilege = CongregationPrivilege.Elder,
                TalkNumbers = $"{i + 1},{i + 10}", UpdatedAt = now, UpdatedBy = by,
            }, ct);
        string[] outlines = ["Mennyire ismered Istent?", "Túléled az utolsó napokat?", "Jehova szervezete", "Hogyan ismerjük fel az igaz vallást?"];
        for (var i = 0; i < outlines.Length; i++)
            await repo.SavePublicTalkOutlineAsync(new PublicTalkOutline
            {
                Id = Id("outline", i), Number = i + 1, Title = outlines[i], IsActive = true, UpdatedAt = now, UpdatedBy = by,
            }, ct);
        // monday + 13 is next week's Sunday, and the second engagement falls one week later; they
        // are given to P(0) and P(2).
        for (var i = 0; i < 2; i++)
            await repo.SaveSpeakerAwayEngagementAsync(new SpeakerAwayEngagement
            {
                Id = Id("pubqueue", i), PersonId = P(2 * i), WeekendDate = monday.AddDays(13 + 7 * i), TalkNumber = i + 1,
                UpdatedAt = now, UpdatedBy = by,
            }, ct);

        // Two notifications for P(0) on the same question: one already accepted with "Igen" and a
        // response time, and one still waiting with an empty choice and no time.
        foreach (var (tag, answered) in new[] { ("sonq", true), ("sonq-null", false) })
            await repo.SaveNotificationAsync(new Notification
            {
                Id = Id(tag), RecipientPersonId = P(0), Kind = NotificationKind.Assignment, Title = "Minta megbízás",
                Body = "Vállalod a vasárnapi feladatot?", RequiresResponse = true, ResponseOptions = "Igen|Nem",
                Response = answered ? NotificationResponse.Accepted : NotificationResponse.None,
                ResponseChoice = answered ? "Igen" : "", RespondedAt = answered ? now : null,
                CreatedAt = now, UpdatedAt = now, UpdatedBy = by,
            }, ct);

        (string Tag, string Points)[] polygons =
        [
            ("polygon-0", "47.50,19.00;47.50,19.10;47.45,19.10;47.45,19.00"),
            ("polygon-1", "47.50,19.00;47.50,19.05;47.45,19.05;47.45,19.00"),
            ("polygon-nested", "47.49,19.01;47.49,19.03;47.47,19.03;47.47,19.01"),
        ];
        // Points are "lat,lon" pairs separated by semicolons; "polygon-nested" lies inside both of
        // the other rectangles.
        foreach (var (tag, points) in polygons)
            await repo.SaveTerritoryBoundaryAsync(new TerritoryBoundary
            {
                Id = Id(tag), Kind = TerritoryKind.Main, Name = $"Minta {tag}", PointsText = points, UpdatedAt = now, UpdatedBy = by,
            }, ct);
        // Decoded once; both territory images share the same byte array.
        var png = Convert.FromBase64String(SampleTerritoryMapPngBase64);
        for (var i = 0; i < 2; i++)
        {
            // Territory i reuses the points of "polygon-i", so the two mapped territories match
            // the first two boundaries.
            await repo.SaveTerritoryAsync(new Territory
            {
                Id = Id("territory-map", i), Number = $"M-{i + 1}", Name = $"Minta terület {i + 1}", CityArea = "Belváros",
                PointsText = polygons[i].Points, UpdatedAt = now, UpdatedBy = by,
            }, ct);
            await repo.SaveTerritoryImageAsync(new TerritoryImage
            {
                TerritoryId = Id("territory-map", i), Data = png, FileName = $"M-{i + 1}.png", UpdatedAt = now, UpdatedBy = by,
            }, ct);
        }

        // Without an importer the sample ends here, with no workbook weeks.
        if (importer is null) return;
        // force: true asks the importer to run this time regardless of its own due check.
        try { await importer.AutoImportIfDueAsync(repo, today, force: true, ct); }
        catch { } // The sample stands without the workbook weeks when the source cannot be reached.
    }
}
