using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    private async Task LoadDataAsync()
    {
        try
        {
            ICongregationRepository repository = await _repositoryProvider.GetRepositoryAsync();
            CongregationMeetingSchedule? schedule = await repository.FindCongregationMeetingScheduleAsync(EventType.MidweekMeeting);
            // Without a stored schedule, midweek dates fall on Wednesday.
            _midweekDay = schedule?.DayOfWeek ?? DayOfWeek.Wednesday;

            IReadOnlyList<Person> people = await repository.GetAllPeopleAsync();
            // A duplicate person Id makes ToDictionary throw. The catch then shows the error in
            // PlanHint.
            Dictionary<Guid, string> namesById = people.ToDictionary((Person p) => p.Id, (Person p) => p.DisplayName);

            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            DateOnly rangeStart = today.AddMonths(-2);
            DateOnly rangeEnd = today.AddMonths(MonthsForward);

            List<LocalNeedsPlanRow> planRows = new List<LocalNeedsPlanRow>();
            // Keys are trimmed titles compared case-insensitively in the current culture, matching
            // the trimmed topic titles looked up below.
            Dictionary<string, (string WhenLabel, string SpeakerName)> byTitle =
                new Dictionary<string, (string WhenLabel, string SpeakerName)>(StringComparer.CurrentCultureIgnoreCase);

            IReadOnlyList<LifeAndMinistryMeeting> meetings = await repository.GetLifeAndMinistryMeetingsInRangeAsync(rangeStart, rangeEnd);
            foreach (LifeAndMinistryMeeting meeting in meetings)
            {
                DateOnly date = DateForDay(meeting.WeekStart, _midweekDay);
                foreach (LifeAndMinistryPart part in meeting.Parts.Where(IsLocalNeeds).OrderBy((LifeAndMinistryPart p) => p.Ordinal))
                {
                    string? name;
                    string speaker = part.AssigneeId.HasValue && namesById.TryGetValue(part.AssigneeId.GetValueOrDefault(), out name)
                        ? name
                        : "";
                    // A fixed pattern with invariant culture keeps the label identical under any
                    // UI culture.
                    string dateLabel = date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
                    string title = (part.Title ?? "").Trim();
                    // A part titled with the bare part-type name counts as untitled. It then never
                    // matches a saved topic and shows an empty title.
                    if (title.Equals(LocalNeedsPartType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        title = "";
                    }
                    planRows.Add(new LocalNeedsPlanRow
                    {
                        Date = date,
                        DateLabel = dateLabel,
                        NumberLabel = (part.Minutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""),
                        Title = title,
                        Speaker = speaker
                    });
                    // Only the first scheduling of a title is kept, in the order the repository
                    // returns meetings, not by date. Later parts with the same title do not
                    // overwrite it.
                    if (title.Length > 0 && !byTitle.ContainsKey(title))
                    {
                        byTitle[title] = (dateLabel, speaker);
                    }
                }
            }

            // Rows are collected per meeting, so they are sorted by date only here.
            planRows = planRows.OrderBy((LocalNeedsPlanRow r) => r.Date).ToList();
            PlanList.ItemsSource = planRows;
            PlanHint.Text = $"{planRows.Count} tervezett rész";

            IReadOnlyList<LocalNeedsTopic> topics = await repository.GetAllLocalNeedsTopicsAsync();
            _topicsById = topics.ToDictionary((LocalNeedsTopic t) => t.Id, (LocalNeedsTopic t) => t);
            List<LocalNeedsTopicRow> topicRows = _topicsById.Values
                .OrderBy((LocalNeedsTopic t) => t.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select((LocalNeedsTopic t) =>
                {
                    // When the title is not found, hit stays default with null fields, so the ??
                    // "" fallbacks below supply empty text.
                    byTitle.TryGetValue(t.Title.Trim(), out (string WhenLabel, string SpeakerName) hit);
                    return new LocalNeedsTopicRow
                    {
                        Id = t.Id,
                        Title = t.Title,
                        Speaker = hit.SpeakerName ?? "",
                        Scheduled = hit.WhenLabel ?? ""
                    };
                })
                .ToList();

            // The selection handlers must ignore the ItemsSource swap and the programmatic
            // reselection below, so the flag is raised first.
            _suppress = true;
            TopicsList.ItemsSource = topicRows;
            if (_selectedTopic != null)
            {
                // The previously selected topic may no longer exist. Then SelectedItem becomes
                // null and nothing is highlighted.
                LocalNeedsTopicRow? selectedRow = topicRows.FirstOrDefault((LocalNeedsTopicRow r) => r.Id == _selectedTopic.Id);
                TopicsList.SelectedItem = selectedRow;
                if (selectedRow != null)
                {
                    selectedRow.IsSelected = true;
                }
            }
            _suppress = false;
        }
        catch (Exception ex)
        {
            PlanHint.Text = "Hiba: " + ex.Message;
        }
    }
}
