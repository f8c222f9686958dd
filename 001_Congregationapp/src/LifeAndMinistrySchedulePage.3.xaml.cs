using System;
using System.Collections.Generic;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;

namespace Congregation.App;

/// <summary>
/// Életünk és szolgálatunk — a középső heti összejövetel ütemezési űrlapja.
/// A bal oldali lista hónaponként egy összefoglaló sort mutat, lenyitva a hónap heteivel.
/// </summary>
public partial class LifeAndMinistrySchedulePage : ContentPage
{
	private static readonly string[] MinistryTaskTypes =
		["Kezdj el beszélgetni!", "Ápold az érdeklődést!", "Képezz tanítványokat!", "Magyarázd el a hiedelmeidet!", "Beszéd", "Nincs"];

	private static readonly string[] LivingTaskTypes =
		["Életünk program", "Helyi szükségletek", "Gyülekezeti BT", "Nincs"];

	private static readonly string[] HungarianMonths =
		["január", "február", "március", "április", "május", "június", "július", "augusztus",
		 "szeptember", "október", "november", "december"];

	private static readonly string ChevronDown = char.ConvertFromUtf32(0x25BE);

	private static readonly string ChevronRight = char.ConvertFromUtf32(0x25B8);

	/// <summary>Adds <paramref name="label"/> to the list kept for <paramref name="id"/>; empty or missing ids are skipped.</summary>
	private static void AddLabel(Dictionary<Guid, List<string>> map, Guid? id, string label)
	{
		// A null or empty person id is skipped, so unassigned slots add no labels.
		if (id is not { } personId || personId == Guid.Empty)
			return;

		if (!map.TryGetValue(personId, out var labels))
		{
			labels = new List<string>();
			map[personId] = labels;
		}

		labels.Add(label);
	}

	// ---- selecting a month or a week in the list ----

	private async void OnWeekSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		var selected = e.CurrentSelection.FirstOrDefault();
		if (selected is LamMonthHeader header)
		{
			// Picking a month header toggles whether that month's weeks are shown; the tuple is
			// removed if present, otherwise added.
			if (!_expanded.Remove((header.Year, header.Month)))
				_expanded.Add((header.Year, header.Month));
			BuildRows();
			// The header row is a toggle, not a selection, so it is cleared; otherwise picking the
			// same month again would raise no change.
			WeeksList.SelectedItem = null;
			return;
		}

		// Pending edits to the previous week are written before the page state moves to the newly
		// picked one.
		await FlushAsync();

		if (selected is not LamWeekItem week)
		{
			_selectedWeek = null;
			_meeting = null;
			EmptyStateLabel.Text = "Válassz egy hetet a bal oldali listából.";
			EmptyStateLabel.IsVisible = true;
			EditorScroll.IsVisible = false;
			return;
		}

		_selectedWeek = week.WeekStart;
		var convention = CongregationEventRules.ConventionForWeek(_events, week.WeekStart);
		// Convention weeks have no meeting, so the editor stays hidden and nothing is loaded or
		// created.
		if (convention is not null)
		{
			_meeting = null;
			EditorScroll.IsVisible = false;
			EmptyStateLabel.Text = CongregationEventTypes.Label(convention.Type) + " ezen a héten (" + convention.Name + ") — nincs összejövetel, nem szerkeszthető.";
			EmptyStateLabel.IsVisible = true;
			return;
		}

		try
		{
			var repository = await _repositoryProvider.GetRepositoryAsync();
			var existing = await repository.FindLifeAndMinistryMeetingAsync(week.WeekStart, default);
			// A week with no stored meeting starts a fresh one in memory with an empty editor id.
			_meeting = existing ?? new LifeAndMinistryMeeting
			{
				WeekStart = week.WeekStart,
				UpdatedAt = DateTimeOffset.UtcNow,
				UpdatedBy = Guid.Empty,
			};
			var published = await PublishGate.LoadPublishedAsync(repository, default);
			// The published flag is read again on every week change, so it always matches the
			// selected week.
			_currentMidweekPublished = PublishGate.IsPublished(published, week.WeekStart, ScheduleModule.Midweek);
			PopulateEditor(_meeting, week);
			EmptyStateLabel.IsVisible = false;
			EditorScroll.IsVisible = true;
		}
		catch (Exception ex)
		{
			ShowError("Hiba a betöltéskor: " + ex.Message);
		}
	}
}
