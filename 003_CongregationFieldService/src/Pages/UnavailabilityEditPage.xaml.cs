/*
 * A form built in code that collects one unavailability period for a chosen person and hands it
 * back through the Result task. The caller awaits Result: Save completes it with an EditResult,
 * while Cancel, or the page disappearing without a save, faults it with an
 * InvalidOperationException. Whichever of Complete or Fail runs first takes _tcs and clears it, so
 * the task settles only once.
 */
using Congregation.Core.Entities;

namespace Congregation.FieldService.Pages;

public sealed class UnavailabilityEditPage : ContentPage
{
	/// <summary>
	/// Written out with explicit members: init-only properties, a private copy constructor, and a
	/// Deconstruct in the order PersonId, Start, End, Reason.
	/// </summary>
	public sealed record EditResult
	{
		public Guid PersonId { get; init; }

		public DateOnly Start { get; init; }

		public DateOnly End { get; init; }

		public string? Reason { get; init; }

		public EditResult(Guid PersonId, DateOnly Start, DateOnly End, string? Reason)
		{
			this.PersonId = PersonId;
			this.Start = Start;
			this.End = End;
			this.Reason = Reason;
		}

		private EditResult(EditResult original)
		{
			PersonId = original.PersonId;
			Start = original.Start;
			End = original.End;
			Reason = original.Reason;
		}

		public void Deconstruct(out Guid PersonId, out DateOnly Start, out DateOnly End, out string? Reason)
		{
			PersonId = this.PersonId;
			Start = this.Start;
			End = this.End;
			Reason = this.Reason;
		}
	}

	private readonly Picker _personPicker;

	private readonly DatePicker _startPicker;

	private readonly DatePicker _endPicker;

	private readonly Entry _reasonEntry;

	/// <summary>
	/// Cleared by Complete or Fail, so any later call to either does nothing.
	/// </summary>
	private TaskCompletionSource<EditResult>? _tcs;

	/// <summary>
	/// Set only by a save, so OnDisappearing can tell a saved close from any other.
	/// </summary>
	private bool _completed;

	/// <summary>
	/// Captured at construction so it stays valid after _tcs has been cleared.
	/// </summary>
	internal readonly Task<EditResult> Result;

	public UnavailabilityEditPage(IReadOnlyList<Person> people)
	{
		TaskCompletionSource<EditResult> tcs = new TaskCompletionSource<EditResult>();
		_tcs = tcs;
		Result = tcs.Task;
		// The Person objects themselves are the items: the picker shows DisplayName, and
		// SelectedItem yields the Person.
		_personPicker = new Picker
		{
			Title = "Publisher",
			ItemsSource = people.ToList(),
			ItemDisplayBinding = new Binding(nameof(Person.DisplayName))
		};
		_startPicker = new DatePicker
		{
			Date = DateTime.Today
		};
		_endPicker = new DatePicker
		{
			Date = DateTime.Today
		};
		_reasonEntry = new Entry
		{
			Placeholder = "Reason"
		};
		Button saveButton = new Button
		{
			Text = "Save"
		};
		saveButton.Clicked += OnSaveClicked;
		Button cancelButton = new Button
		{
			Text = "Cancel"
		};
		cancelButton.Clicked += OnCancelClicked;
		base.Content = new VerticalStackLayout
		{
			Spacing = 8,
			Children =
			{
				new Label
				{
					Text = "Edit Abilities"
				},
				_personPicker,
				new Label
				{
					Text = "From"
				},
				_startPicker,
				new Label
				{
					Text = "To"
				},
				_endPicker,
				_reasonEntry,
				new HorizontalStackLayout
				{
					Spacing = 10,
					Children =
					{
						saveButton,
						cancelButton
					}
				}
			}
		};
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// Covers closing by back navigation. After Cancel, _tcs is already null, so the task is
		// not faulted a second time.
		if (!_completed && _tcs != null)
		{
			Fail("Cancelled");
		}
	}

	private void Fail(string message)
	{
		TaskCompletionSource<EditResult>? tcs = _tcs;
		_tcs = null;
		tcs?.TrySetException(new InvalidOperationException(message));
	}

	private void Complete(EditResult value)
	{
		_completed = true;
		TaskCompletionSource<EditResult>? tcs = _tcs;
		_tcs = null;
		tcs?.TrySetResult(value);
	}

	private async void OnSaveClicked(object? sender, EventArgs e)
	{
		if (_personPicker.SelectedItem is not Person person)
		{
			await DisplayAlert("Edit Abilities", "Select a publisher first", "OK");
			return;
		}
		// A null picker date falls back to today.
		DateOnly start = DateOnly.FromDateTime(_startPicker.Date ?? DateTime.Today);
		DateOnly end = DateOnly.FromDateTime(_endPicker.Date ?? DateTime.Today);
		// A blank or whitespace-only reason becomes null; any other text is trimmed.
		string? reason = string.IsNullOrWhiteSpace(_reasonEntry.Text) ? null : _reasonEntry.Text.Trim();
		// Complete runs before PopAsync so that _completed is already set when OnDisappearing
		// fires.
		Complete(new EditResult(person.Id, start, end, reason));
		await Navigation.PopAsync();
	}

	private void OnCancelClicked(object? sender, EventArgs e)
	{
		Fail("Cancelled");
		// The pop is not awaited; by this point the task is already faulted.
		_ = Navigation.PopAsync();
	}
}
