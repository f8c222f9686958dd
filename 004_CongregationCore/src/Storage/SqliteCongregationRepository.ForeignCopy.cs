/*
 * Loads rows from a SQLite store into entity lists and one lookup dictionary, with no writes. Each
 * public method opens its own connection through OpenAsync, runs one fixed SELECT, reads the rows
 * in order and maps each column by its position into a new entity. The connection, command and
 * reader are disposed when the method returns. Across the methods, NULL columns map to null,
 * integer flag columns map to bool, and text date columns go through invariant-culture UTC
 * parsing. Notifications share a private reader helper, and the activity loader turns any SQLite
 * error into an empty list.
 */
using System.Globalization;
using Congregation.Core.Entities;
using Microsoft.Data.Sqlite;

namespace Congregation.Core.Storage;

public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
{
    /// <summary>
    /// Returns every speaker ordered by name. Columns read without an IsDBNull check (id, name and
    /// all flag columns) are treated as required, so a NULL there fails the whole call instead of
    /// producing a partial speaker.
    /// </summary>
    public async Task<IReadOnlyList<Speaker>> GetSpeakersAsync(CancellationToken cancellationToken = default)
    {
        // The connection is scoped to this call by await using, so no connection is held between
        // repository calls.
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // COLLATE NOCASE makes the ordering ignore ASCII letter case, so "adam" and "Adam" sort
        // together. The column order here fixes the ordinals used below; inserting a column shifts
        // every later index.
        cmd.CommandText = "SELECT id,name,phone,email,local,circuit,host,coordinator,secretary,responsible,admin,type1,type2,served_in_a_group,movie_id,favourites,sources,rules FROM Speakers ORDER BY name COLLATE NOCASE;";
        var list = new List<Speaker>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Rows are read one at a time, and cancellation is checked on each ReadAsync, so a
        // cancelled token stops partway through a large table.
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each flag is stored as an integer and read as true for any non-zero value, so both 1
            // and -1 become true. Optional text columns become null rather than empty strings.
            list.Add(new Speaker
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Phone = r.IsDBNull(2) ? null : r.GetString(2),
                Email = r.IsDBNull(3) ? null : r.GetString(3),
                Local = r.GetInt64(4) != 0,
                Circuit = r.GetInt64(5) != 0,
                Host = r.GetInt64(6) != 0,
                Coordinator = r.GetInt64(7) != 0,
                Secretary = r.GetInt64(8) != 0,
                Responsible = r.GetInt64(9) != 0,
                Admin = r.GetInt64(10) != 0,
                Type1 = r.IsDBNull(11) ? null : r.GetString(11),
                Type2 = r.IsDBNull(12) ? null : r.GetString(12),
                ServedInAGroup = r.GetInt64(13) != 0,
                MovieId = r.IsDBNull(14) ? null : r.GetString(14),
                Favourites = r.IsDBNull(15) ? null : r.GetString(15),
                Sources = r.IsDBNull(16) ? null : r.GetString(16),
                Rules = r.IsDBNull(17) ? null : r.GetString(17),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns all unavailability periods, earliest start first and then by speaker name ignoring
    /// case. Both bounds are required text dates, parsed as UTC and cut to midnight.
    /// </summary>
    public async Task<IReadOnlyList<UnavailabilityEntry>> GetUnavailabilityAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,speaker_name,start_date,end_date,reason FROM UnavailabilityEntries"
                          + " ORDER BY start_date, speaker_name COLLATE NOCASE;";
        var list = new List<UnavailabilityEntry>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // AssumeUniversal treats a stored value with no offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC before .Date drops the time. For example, a value
            // at 23:30 with offset -02:00 becomes 01:30 UTC and lands on the following day.
            list.Add(new UnavailabilityEntry
            {
                Id = r.GetInt64(0),
                SpeakerName = r.GetString(1),
                StartDate = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                EndDate = DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                Reason = r.IsDBNull(4) ? null : r.GetString(4),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns notifications ordered by id, optionally limited to those whose link begins with
    /// linkPrefix. A null, empty or whitespace-only prefix applies no filter and returns every row.
    /// </summary>
    public async Task<IReadOnlyList<Notification>> GetNotificationsAsync(
        string? linkPrefix = null, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The conditions are collected in a list and joined with AND, so the WHERE clause is only
        // added when at least one condition exists.
        var w = new List<string>();
        if (!string.IsNullOrWhiteSpace(linkPrefix))
        {
            // Concatenating the bound parameter with '%' turns LIKE into a starts-with test while
            // keeping the prefix out of the SQL text. For example, " abc " is trimmed to "abc" and
            // matches links such as "abc/1".
            w.Add("link LIKE $prefix || '%'");
            cmd.Parameters.AddWithValue("$prefix", linkPrefix.Trim());
        }
        // The optional WHERE must sit between the FROM and the ORDER BY. An unfiltered call
        // produces the plain SELECT ... ORDER BY id.
        cmd.CommandText = "SELECT id,start_date,end_date,title,message,link,speaker_name FROM Notifications"
            + (w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "") + " ORDER BY id;";
        // The command, with its parameter already bound, is handed to the shared mapper. This
        // method still owns the connection and disposes it after the read completes.
        return await ReadNotificationsAsync(cmd, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps notification rows from a prepared command and relies on the caller's column order: id,
    /// start_date, end_date, title, message, link, speaker_name. It does not open or dispose the
    /// connection, so the caller must keep it open until this returns.
    /// </summary>
    private static async Task<IReadOnlyList<Notification>> ReadNotificationsAsync(SqliteCommand cmd, CancellationToken cancellationToken)
    {
        var list = new List<Notification>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Start and end dates and the title are required. The dates are parsed as UTC and
            // truncated to the day; message, link and speaker name may be null.
            list.Add(new Notification
            {
                Id = r.GetInt64(0),
                StartDate = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                EndDate = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                Title = r.GetString(3),
                Message = r.IsDBNull(4) ? null : r.GetString(4),
                Link = r.IsDBNull(5) ? null : r.GetString(5),
                SpeakerName = r.IsDBNull(6) ? null : r.GetString(6),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns every territory by id. Apart from the id, every field is optional text and is passed
    /// through without parsing.
    /// </summary>
    public async Task<IReadOnlyList<Territory>> GetTerritoriesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // group is double-quoted because GROUP is an SQL keyword and would otherwise break the
        // statement.
        cmd.CommandText = "SELECT id,name,age,category,\"group\",quarter,status,history FROM Territories ORDER BY id;";
        var list = new List<Territory>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(new Territory
            {
                Id = r.GetInt64(0),
                Name = r.IsDBNull(1) ? null : r.GetString(1),
                Age = r.IsDBNull(2) ? null : r.GetString(2),
                Category = r.IsDBNull(3) ? null : r.GetString(3),
                Group = r.IsDBNull(4) ? null : r.GetString(4),
                Quarter = r.IsDBNull(5) ? null : r.GetString(5),
                Status = r.IsDBNull(6) ? null : r.GetString(6),
                History = r.IsDBNull(7) ? null : r.GetString(7),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns all territory boundaries by id. The WKT geometry text is required and is returned as
    /// a string without parsing, while the validity dates are optional and truncated to the day.
    /// </summary>
    public async Task<IReadOnlyList<TerritoryBoundary>> GetBoundariesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,territory_id,wkt,kind,valid_from,valid_until,raw FROM TerritoryBoundaries ORDER BY id;";
        var list = new List<TerritoryBoundary>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(new TerritoryBoundary
            {
                Id = r.GetInt64(0),
                TerritoryId = r.GetInt64(1),
                Wkt = r.GetString(2),
                Kind = r.IsDBNull(3) ? null : r.GetString(3),
                ValidFrom = r.IsDBNull(4) ? null : DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                ValidUntil = r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                Raw = r.IsDBNull(6) ? null : r.GetString(6),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns TerritoryAddress entities built from the GroupNotes table, newest created first.
    /// Created keeps its time of day, unlike the date-only fields elsewhere, so entries from the
    /// same day still order and display by time.
    /// </summary>
    public async Task<IReadOnlyList<TerritoryAddress>> GetAddressesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // With DESC, SQLite places rows whose created is NULL after all dated rows, because NULL
        // sorts lower than any value.
        cmd.CommandText = "SELECT id,number,notes,created,terr,lat,lng FROM GroupNotes"
                          + " ORDER BY created DESC;";
        var list = new List<TerritoryAddress>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Terr is required, while the coordinates are read as doubles and stay null when
            // absent, so a missing latitude is distinct from 0.
            list.Add(new TerritoryAddress
            {
                Id = r.GetInt64(0),
                Number = r.IsDBNull(1) ? null : r.GetString(1),
                Notes = r.IsDBNull(2) ? null : r.GetString(2),
                Created = r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                Terr = r.GetInt64(4),
                Lat = r.IsDBNull(5) ? null : r.GetDouble(5),
                Lng = r.IsDBNull(6) ? null : r.GetDouble(6),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns one publish state per WeeksDates row, ordered by the stored date column. Only
    /// iso_week and date are required; every other column is optional and kept as raw text,
    /// including counts, prices and JSON payloads, so callers parse them as needed.
    /// </summary>
    public async Task<IReadOnlyList<WeekPublishState>> GetPublishStatesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The 67 selected columns are joined into one statement, and their order must match
        // ordinals 0 to 66 below. Adding or removing a name in the middle shifts every later field
        // onto the wrong property.
        cmd.CommandText = "SELECT iso_week,date,state,first_published_at,updated_at," +
                          "entries,address,display_address,history,schedule,announcements," +
                          "num_peoples,group_price,trans_price,cdn," +
                          "op_speaker_name,op_group,op_group_code,op_leader_name,op_destination,op_leader_phone,op_driver_phone," +
                          "op_leaving_time,op_leaving_date,op_location,op_arrive_time,op_arrive_date,op_end_location," +
                          "co_last_year_back,co_total_people_last_year,co_speaker_last_year,co_congregation_last_year,co_modeOfTransport," +
                          "co_week,co_address,co_publisher,co_type,co_boys,co_girls,co_men,co_women,co_student,co_grading,co_class_number,co_total,co_center,co_accommodation,co_circuit_speaker,co_assistant,co_congregation,co_parking_person,co_parking_date,co_parking_time,co_phone_number,co_cleaner,co_overseer_number,co_microphones," +
                          "sk_b_real_id,sk_b_usingskype,sk_e_real_id,sk_e_usingskype," +
                          "wrapper,wrapper_type,wrapper_is_phone,wrapper_round_phone,wrapper_round_w_phone,wrapper_round_wth_phone FROM WeeksDates ORDER BY date;";
        var list = new List<WeekPublishState>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Date is cut to the day, while FirstPublishedAt and UpdatedAt keep their full UTC
            // time. The remaining fields are copied as strings, or null when the column is NULL.
            list.Add(new WeekPublishState
            {
                IsoWeek = r.GetString(0),
                Date = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                State = r.IsDBNull(2) ? null : r.GetString(2),
                FirstPublishedAt = r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                UpdatedAt = r.IsDBNull(4) ? null : DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                EntriesJson = r.IsDBNull(5) ? null : r.GetString(5),
                Address = r.IsDBNull(6) ? null : r.GetString(6),
                DisplayAddress = r.IsDBNull(7) ? null : r.GetString(7),
                HistoryJson = r.IsDBNull(8) ? null : r.GetString(8),
                ScheduleJson = r.IsDBNull(9) ? null : r.GetString(9),
                AnnouncementsJson = r.IsDBNull(10) ? null : r.GetString(10),
                NumPeoples = r.IsDBNull(11) ? null : r.GetString(11),
                GroupPrice = r.IsDBNull(12) ? null : r.GetString(12),
                TransPrice = r.IsDBNull(13) ? null : r.GetString(13),
                Cdn = r.IsDBNull(14) ? null : r.GetString(14),
                OpSpeakerName = r.IsDBNull(15) ? null : r.GetString(15),
                OpGroup = r.IsDBNull(16) ? null : r.GetString(16),
                OpGroupCode = r.IsDBNull(17) ? null : r.GetString(17),
                OpLeaderName = r.IsDBNull(18) ? null : r.GetString(18),
                OpDestination = r.IsDBNull(19) ? null : r.GetString(19),
                OpLeaderPhone = r.IsDBNull(20) ? null : r.GetString(20),
                OpDriverPhone = r.IsDBNull(21) ? null : r.GetString(21),
                OpLeavingTime = r.IsDBNull(22) ? null : r.GetString(22),
                OpLeavingDate = r.IsDBNull(23) ? null : r.GetString(23),
                OpLocation = r.IsDBNull(24) ? null : r.GetString(24),
                OpArriveTime = r.IsDBNull(25) ? null : r.GetString(25),
                OpArriveDate = r.IsDBNull(26) ? null : r.GetString(26),
                OpEndLocation = r.IsDBNull(27) ? null : r.GetString(27),
                CoLastYearBack = r.IsDBNull(28) ? null : r.GetString(28),
                CoTotalPeopleLastYear = r.IsDBNull(29) ? null : r.GetString(29),
                CoSpeakerLastYear = r.IsDBNull(30) ? null : r.GetString(30),
                CoCongregationLastYear = r.IsDBNull(31) ? null : r.GetString(31),
                CoModeOfTransport = r.IsDBNull(32) ? null : r.GetString(32),
                CoWeek = r.IsDBNull(33) ? null : r.GetString(33),
                CoAddress = r.IsDBNull(34) ? null : r.GetString(34),
                CoPublisher = r.IsDBNull(35) ? null : r.GetString(35),
                CoType = r.IsDBNull(36) ? null : r.GetString(36),
                CoBoys = r.IsDBNull(37) ? null : r.GetString(37),
                CoGirls = r.IsDBNull(38) ? null : r.GetString(38),
                CoMen = r.IsDBNull(39) ? null : r.GetString(39),
                CoWomen = r.IsDBNull(40) ? null : r.GetString(40),
                CoStudent = r.IsDBNull(41) ? null : r.GetString(41),
                CoGrading = r.IsDBNull(42) ? null : r.GetString(42),
                CoClassNumber = r.IsDBNull(43) ? null : r.GetString(43),
                CoTotal = r.IsDBNull(44) ? null : r.GetString(44),
                CoCenter = r.IsDBNull(45) ? null : r.GetString(45),
                CoAccommodation = r.IsDBNull(46) ? null : r.GetString(46),
                CoCircuitSpeaker = r.IsDBNull(47) ? null : r.GetString(47),
                CoAssistant = r.IsDBNull(48) ? null : r.GetString(48),
                CoCongregation = r.IsDBNull(49) ? null : r.GetString(49),
                CoParkingPerson = r.IsDBNull(50) ? null : r.GetString(50),
                CoParkingDate = r.IsDBNull(51) ? null : r.GetString(51),
                CoParkingTime = r.IsDBNull(52) ? null : r.GetString(52),
                CoPhoneNumber = r.IsDBNull(53) ? null : r.GetString(53),
                CoCleaner = r.IsDBNull(54) ? null : r.GetString(54),
                CoOverseerNumber = r.IsDBNull(55) ? null : r.GetString(55),
                CoMicrophones = r.IsDBNull(56) ? null : r.GetString(56),
                SkBRealId = r.IsDBNull(57) ? null : r.GetString(57),
                SkBUsingSkype = r.IsDBNull(58) ? null : r.GetString(58),
                SkERealId = r.IsDBNull(59) ? null : r.GetString(59),
                SkEUsingSkype = r.IsDBNull(60) ? null : r.GetString(60),
                Wrapper = r.IsDBNull(61) ? null : r.GetString(61),
                WrapperType = r.IsDBNull(62) ? null : r.GetString(62),
                WrapperIsPhone = r.IsDBNull(63) ? null : r.GetString(63),
                WrapperRoundPhone = r.IsDBNull(64) ? null : r.GetString(64),
                WrapperRoundWPhone = r.IsDBNull(65) ? null : r.GetString(65),
                WrapperRoundWthPhone = r.IsDBNull(66) ? null : r.GetString(66),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns all territory categories ordered by name ignoring ASCII case. The name is required
    /// and the description is optional.
    /// </summary>
    public async Task<IReadOnlyList<TerritoryCategory>> GetTerritoryCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,name,description FROM TerritoryCategories ORDER BY name COLLATE NOCASE;";
        var list = new List<TerritoryCategory>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(new TerritoryCategory
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Description = r.IsDBNull(2) ? null : r.GetString(2),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns all territory assignments by id. The speaker id may be null, but the speaker name is
    /// required, so an assignment can still name someone with no linked speaker row.
    /// </summary>
    public async Task<IReadOnlyList<TerritoryAssignment>> GetTerritoryAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,territory_id,speaker_id,speaker_name,assigned_date,valid_from,valid_until,note,created_at FROM TerritoryAssignments"
                          + " ORDER BY id;";
        var list = new List<TerritoryAssignment>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The three date fields are truncated to the day, while CreatedAt keeps its UTC time.
            // Each is null when its column is NULL.
            list.Add(new TerritoryAssignment
            {
                Id = r.GetInt64(0),
                TerritoryId = r.GetInt64(1),
                SpeakerId = r.IsDBNull(2) ? null : r.GetInt64(2),
                SpeakerName = r.GetString(3),
                AssignedDate = r.IsDBNull(4) ? null : DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                ValidFrom = r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                ValidUntil = r.IsDBNull(6) ? null : DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                Note = r.IsDBNull(7) ? null : r.GetString(7),
                CreatedAt = r.IsDBNull(8) ? null : DateTime.Parse(r.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns away engagements ordered by date, with id breaking ties so rows on the same date
    /// keep a stable order between calls.
    /// </summary>
    public async Task<IReadOnlyList<SpeakerAwayEngagement>> GetSpeakerAwayAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,speaker_id,iso_week,date,host,announcement,source_file,created_at FROM SpeakerAwayEngagements ORDER BY date,id;";
        var list = new List<SpeakerAwayEngagement>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // IsoWeek and Date are required, and the speaker id is optional. Date is truncated to
            // the day and CreatedAt keeps its time.
            list.Add(new SpeakerAwayEngagement
            {
                Id = r.GetInt64(0),
                SpeakerId = r.IsDBNull(1) ? null : r.GetInt64(1),
                IsoWeek = r.GetString(2),
                Date = DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date,
                Host = r.IsDBNull(4) ? null : r.GetString(4),
                Announcement = r.IsDBNull(5) ? null : r.GetString(5),
                SourceFile = r.IsDBNull(6) ? null : r.GetString(6),
                CreatedAt = r.IsDBNull(7) ? null : DateTime.Parse(r.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            });
        }
        return list;
    }

    /// <summary>
    /// Returns at most the 200 newest activity records, highest id first.
    /// </summary>
    public async Task<IReadOnlyList<UserActivity>> GetActivityAsync(CancellationToken cancellationToken = default)
    {
        // The try covers opening, querying and reading, so a SqliteException at any of those steps
        // yields an empty list and discards any rows already read. Other exceptions, such as
        // cancellation or a failed date parse, still propagate.
        try
        {
            await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id,occurred_at,actor_display_name,actor_email,actor_role,route_path,http_method,action," +
                              "target_type,target_id,old_value,new_value,department_funciton,status_code,success,ip_address,user_agent,request_id,client_session_id,message " +
                              "FROM UserActivities ORDER BY id DESC LIMIT $l;";
            // The row cap is bound as a parameter rather than written into the SQL text.
            cmd.Parameters.AddWithValue("$l", 200);
            var list = new List<UserActivity>();
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // OccurredAt and StatusCode are required. Success is a nullable flag, so NULL
                // stays unknown instead of becoming false, and any non-zero value becomes true.
                list.Add(new UserActivity
                {
                    Id = r.GetInt64(0),
                    OccurredAt = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                    ActorDisplayName = r.IsDBNull(2) ? null : r.GetString(2),
                    ActorEmail = r.IsDBNull(3) ? null : r.GetString(3),
                    ActorRole = r.IsDBNull(4) ? null : r.GetString(4),
                    RoutePath = r.IsDBNull(5) ? null : r.GetString(5),
                    HttpMethod = r.IsDBNull(6) ? null : r.GetString(6),
                    Action = r.IsDBNull(7) ? null : r.GetString(7),
                    TargetType = r.IsDBNull(8) ? null : r.GetString(8),
                    TargetId = r.IsDBNull(9) ? null : r.GetString(9),
                    OldValue = r.IsDBNull(10) ? null : r.GetString(10),
                    NewValue = r.IsDBNull(11) ? null : r.GetString(11),
                    DepartmentFunciton = r.IsDBNull(12) ? null : r.GetString(12),
                    StatusCode = r.GetInt64(13),
                    Success = r.IsDBNull(14) ? null : r.GetInt64(14) != 0,
                    IpAddress = r.IsDBNull(15) ? null : r.GetString(15),
                    UserAgent = r.IsDBNull(16) ? null : r.GetString(16),
                    RequestId = r.IsDBNull(17) ? null : r.GetString(17),
                    ClientSessionId = r.IsDBNull(18) ? null : r.GetString(18),
                    Message = r.IsDBNull(19) ? null : r.GetString(19),
                });
            }
            return list;
        }
        catch (SqliteException)
        {
            // Table may not exist on a brand-new DB; return empty list rather than throw.
            return [];
        }
    }

    /// <summary>
    /// Returns the update timestamp of each TransNotes row, keyed by its group and date text. Key
    /// matching uses ordinary case-sensitive string equality, so "A" and "a" are separate groups.
    /// </summary>
    public async Task<Dictionary<(string Group, string Date), long>> GetTransNoteTimestampsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // No ORDER BY is used because the result is a dictionary, so the row order does not matter
        // except for duplicate keys.
        cmd.CommandText = "SELECT \"group\",date,updated_at_ms FROM TransNotes;";
        var dict = new Dictionary<(string Group, string Date), long>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The indexer overwrites instead of throwing, so when two rows share a group and date,
            // the last one read wins. A NULL updated_at_ms is stored as 0.
            dict[(r.GetString(0), r.GetString(1))] = r.IsDBNull(2) ? 0L : r.GetInt64(2);
        }
        return dict;
    }
}
