using Congregation.Core.Entities;

namespace Congregation.FieldService.Pages;

/// <summary>
/// Full-page people picker for one eligible role on a territory. Controls
/// are enabled only for people passing the authoritative eligibility;
/// people already scheduled (or forbidden another service day) elsewhere
/// show the conflict reason and cannot be added — except the person
/// currently set on this day.
/// </summary>
public sealed class PersonPickerPage : ContentPage
{
	/// <summary>
	/// Cleared on the first completion so a later tap, Clear or Kingdom Hall click does nothing.
	/// </summary>
	TaskCompletionSource<PersonPickResult?>? _completion;

	/// <summary>Completes with the pick, or null when cancelled or closed.</summary>
	public readonly Task<PersonPickResult?> Result;

	readonly Label RoleLabel = new() { FontSize = 20, FontAttributes = FontAttributes.Bold };
	readonly Label DayLabel = new() { FontSize = 14 };
	readonly VerticalStackLayout Rows = new();
	readonly Button ClearButton = new() { Text = "Clear", IsVisible = false };
	readonly Button KingdomHallButton = new() { Text = "Kingdom Hall", IsVisible = false };

	public PersonPickerPage(
		string role,
		string dayLabel,
		string groupsLabel,
		IReadOnlyList<Person> candidates,
		IReadOnlySet<Guid> allowed,
		IReadOnlyDictionary<Guid, List<string>> conflicts,
		Guid? current,
		bool showAddress = false,
		bool offerKingdomHall = false)
	{
		_completion = new();
		Result = _completion.Task;

		var cancelButton = new Button { Text = "Cancel" };
		cancelButton.Clicked += (_, _) => Complete(null);
		ClearButton.Clicked += (_, _) => Complete(new PersonPickResult(null, false));
		var pick = new Command<Guid>(id => Complete(new PersonPickResult(id, false)));

		var layout = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto)
			},
			RowSpacing = 8,
			Padding = 16
		};
		layout.Add(RoleLabel, 0, 0);
		layout.Add(DayLabel, 0, 1);
		layout.Add(new ScrollView { Content = Rows }, 0, 2);
		layout.Add(new VerticalStackLayout
		{
			Spacing = 8,
			Children = { KingdomHallButton, ClearButton, cancelButton }
		}, 0, 3);
		Content = layout;

		Title = $"{role} pick";
		RoleLabel.Text = $"{role} pick";
		DayLabel.Text = $"{dayLabel} · Service Groups {groupsLabel}";

		foreach (var person in candidates.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase))
		{
			// The person already set on this day stays eligible even when absent from allowed, so
			// re-picking them is never blocked.
			var isCurrent = person.Id == current;
			var eligible = isCurrent || allowed.Contains(person.Id);

			// Each other day this person is assigned, with its groups
			// ("Taken on Sat · 11:00 A (#3)"), and visit-time reasons
			// (no-repeat, collision, quota, …) shown on the row itself.
			string? conflict = null;
			// "Taken on " reasons go on their own line and only for people not allowed; other
			// reasons always show in red. For the current person, conflicts are ignored and the
			// row reads "same day".
			string? taken = isCurrent ? "same day" : null;
			if (!isCurrent && conflicts.TryGetValue(person.Id, out var reasons))
			{
				var inlineReasons = reasons.Where(r => !r.StartsWith("Taken on ", StringComparison.Ordinal)).ToList();
				if (inlineReasons.Count > 0)
					conflict = string.Join("; ", inlineReasons);
				var takenReasons = reasons.Where(r => r.StartsWith("Taken on ", StringComparison.Ordinal)).ToList();
				if (!allowed.Contains(person.Id) && takenReasons.Count > 0)
					taken = string.Join("; ", takenReasons);
			}

			var row = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new(GridLength.Auto),
					new(GridLength.Star),
					new(GridLength.Auto)
				},
				ColumnSpacing = 12,
				Padding = new Thickness(0, 10)
			};
			// The name column is dimmed to 0.5 when ineligible and the whole row to 0.45, so the
			// text shows about 0.5 × 0.45 ≈ 0.23 opacity.
			var name = new VerticalStackLayout { Spacing = 3, Opacity = eligible ? 1 : 0.5 };
			View nameContent = new Label { Text = person.DisplayName, FontAttributes = FontAttributes.Bold };
			if (showAddress && !string.IsNullOrWhiteSpace(person.Address))
			{
				var nameAndAddress = new Grid
				{
					RowDefinitions =
					{
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto)
					},
					RowSpacing = 2
				};
				nameAndAddress.Add(new Label { Text = person.DisplayName, FontAttributes = FontAttributes.Bold,
					LineBreakMode = LineBreakMode.TailTruncation }, 0, 0);
				nameAndAddress.Add(new Label { Text = person.Address,
					FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation }, 0, 1);
				nameContent = nameAndAddress;
			}
			name.Children.Add(nameContent);
			if (taken is not null)
				name.Children.Add(new Label { Text = taken, FontSize = 14 });
			if (conflict is not null)
				name.Children.Add(new Label { Text = conflict, FontSize = 14,
					TextColor = Color.FromArgb("#8a1f1f"), LineBreakMode = LineBreakMode.WordWrap });
			row.Add(name);

			// The full row is the control: tap anywhere to choose. Eligible
			// people are enabled; ineligible (busy / forbidden) ones are
			// dimmed and show the reason instead.
			if (eligible)
			{
				// The tap gesture and the Select button share one command, so both report the same
				// person id.
				row.GestureRecognizers.Add(new TapGestureRecognizer { Command = pick, CommandParameter = person.Id });
				var select = new Button { Text = "Select", WidthRequest = 92, HeightRequest = 40,
					Command = pick, CommandParameter = person.Id };
				row.Add(select, 2, 0);
			}
			else
				row.Opacity = 0.45;

			// A divider comes before each row, so two children are added per candidate and the
			// count is zero only when there are no candidates.
			Rows.Children.Add(new BoxView { Color = Color.FromArgb("#d8d8de"), HeightRequest = 1 });
			Rows.Children.Add(row);
		}

		if (Rows.Children.Count == 0)
		{
			// Completing here runs inside the constructor, before the page is pushed, so Result is
			// already null when the caller awaits it.
			Complete(null);               // nobody eligible in the picked groups
			return;
		}

		if (current is not null)
		{
			// Clear returns a null person without Kingdom Hall, unlike Cancel, which returns no
			// result at all.
			ClearButton.IsVisible = true; // allow removing / marking unassigned
		}

		if (offerKingdomHall)
		{
			KingdomHallButton.IsVisible = true;
			KingdomHallButton.HeightRequest = 48;
			// Kingdom Hall returns a null person with IsKingdomHall set to true.
			KingdomHallButton.Clicked += (_, _) => Complete(new PersonPickResult(null, true));
		}
	}

	async void Complete(PersonPickResult? value)
	{
		var completion = _completion;
		_completion = null;
		if (completion is null) return;
		if (Navigation.ModalStack.Contains(this))
			await Navigation.PopModalAsync();
		completion.TrySetResult(value);
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		_completion?.TrySetResult(null);
	}

	/// <summary>
	/// PersonId is null for both Clear and Kingdom Hall; IsKingdomHall tells them apart.
	/// </summary>
	public sealed record PersonPickResult(Guid? PersonId, bool IsKingdomHall);
}
