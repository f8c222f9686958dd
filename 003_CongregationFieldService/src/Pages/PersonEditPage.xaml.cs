/*
 * Modal form that returns a trimmed name, a trimmed address and the chosen group Id through
 * Result; the caller pushes it and awaits that task. Save, Cancel and the page disappearing can
 * each complete the task, and whichever comes first decides the value.
 */
using Congregation.Core.Entities;

namespace Congregation.FieldService.Pages;

/// <summary>Enter one person's name, address, and service group.</summary>
public sealed class PersonEditPage : ContentPage
{
	/// <summary>
	/// Complete sets this to null, so later clicks or the disappearing handler cannot complete
	/// Result again.
	/// </summary>
	TaskCompletionSource<EditResult?>? _completion;

	/// <summary>Completes with the entered values, or null when cancelled or closed.</summary>
	public readonly Task<EditResult?> Result;

	readonly Entry Name = new() { Placeholder = "Name" };
	readonly Entry Address = new() { Placeholder = "Address" };
	readonly Picker Groups = new() { Title = "Service group", ItemDisplayBinding = new Binding(nameof(ServiceGroup.Name)) };
	readonly Label Validation = new() { TextColor = Colors.Red };

	/// <param name="groups">Service groups; empty creates a single NA group
	/// for the person to edit instead of being blocked on Service Groups.</param>
	public PersonEditPage(IReadOnlyList<Congregation.Core.Entities.ServiceGroup> groups)
	{
		_completion = new();
		Result = _completion.Task;

		var saveButton = new Button { Text = "Save" };
		saveButton.Clicked += OnSaveClicked;
		var cancelButton = new Button { Text = "Cancel" };
		cancelButton.Clicked += OnCancelClicked;
		Content = new ScrollView
		{
			Content = new VerticalStackLayout
			{
				Padding = 16,
				Spacing = 12,
				Children =
				{
					Name,
					Address,
					Groups,
					Validation,
					new HorizontalStackLayout { Spacing = 8, Children = { saveButton, cancelButton } }
				}
			}
		};

		Title = "Person";
		// This fresh group exists only in the picker; the caller saves it when the returned Id is
		// not among its groups.
		if (groups.Count == 0)
			groups = [new Congregation.Core.Entities.ServiceGroup
			{
				Id = Guid.NewGuid(), Name = "NA", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
			}];
		Groups.ItemsSource = groups.ToList();
		// The list is not empty here, so a group starts selected.
		Groups.SelectedIndex = 0;
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// Covers closing by other means, such as back navigation. After Complete the field is null
		// and this line does nothing.
		_completion?.TrySetResult(null);
	}

	async void Complete(EditResult? value)
	{
		var completion = _completion;
		// The field is cleared before the pop because popping raises OnDisappearing, which would
		// otherwise complete with null ahead of the real value.
		_completion = null;
		if (completion is null) return;
		if (Navigation.ModalStack.Contains(this))
			await Navigation.PopModalAsync();
		completion.TrySetResult(value);
	}

	void OnSaveClicked(object? sender, EventArgs e)
	{
		var name = (Name.Text ?? "").Trim();
		// A blank or whitespace-only name shows the message and keeps the page open.
		if (name.Length == 0)
		{
			Validation.Text = "Enter a name.";
			return;
		}
		var group = Groups.SelectedItem as Congregation.Core.Entities.ServiceGroup;
		Complete(new EditResult(name, (Address.Text ?? "").Trim(), group?.Id));
	}

	void OnCancelClicked(object? sender, EventArgs e) => Complete(null);

	public sealed record EditResult(string Name, string Address, Guid? GroupId);
}
