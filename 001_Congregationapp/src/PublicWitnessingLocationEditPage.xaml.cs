/*
 * Edit form for a public witnessing location: with no existing location it creates a new one, and
 * with one it prefills the fields and shows a delete button. Callers await ShowAsync, which pushes
 * the page and returns a task that completes once: true after a save or delete, false after cancel
 * or if the page disappears first. The _completed flag, shared by CompleteAsync and
 * OnDisappearing, makes the first outcome win.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class PublicWitnessingLocationEditPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly PublicWitnessingLocation? _existing;
    /// <summary>
    /// Completed only through TrySetResult; its task is the one ShowAsync returns.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    private bool _completed;

    public PublicWitnessingLocationEditPage(CongregationRepositoryProvider repositoryProvider, PublicWitnessingLocation? existing)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _existing = existing;
        if (existing != null)
        {
            Title = "Helyszín szerkesztése";
            TitleLabel.Text = "Helyszín szerkesztése";
            NameEntry.Text = existing.Name;
            AddressEntry.Text = existing.Address;
            NotesEditor.Text = existing.Notes;
            ActiveSwitch.IsToggled = existing.IsActive;
            DeleteButton.IsVisible = true;
        }
    }

    /// <summary>Megnyitja a szerkesztőt; a visszatérési érték: változott-e valami (új vagy szerkesztés).</summary>
    public Task<bool> ShowAsync(INavigation navigation)
    {
        // The push is not awaited, so the returned task tracks the user's choice rather than the
        // navigation.
        _ = navigation.PushAsync(this);
        return _tcs.Task;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Hiányzó név", "Adj meg egy nevet a helyszínnek.", "OK");
            return;
        }

        // Reusing the existing Id makes the save an update of that location, while a fresh Guid
        // creates a new one; a blank address or blank notes are stored as null rather than as
        // empty text.
        var location = new PublicWitnessingLocation
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Name = name,
            Address = string.IsNullOrWhiteSpace(AddressEntry.Text) ? null : AddressEntry.Text.Trim(),
            Notes = string.IsNullOrWhiteSpace(NotesEditor.Text) ? null : NotesEditor.Text.Trim(),
            IsActive = ActiveSwitch.IsToggled,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        };

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SavePublicWitnessingLocationAsync(location);
        await CompleteAsync(true);
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Without an existing location there is nothing to delete.
        if (_existing == null) return;
        if (!await DisplayAlert("Helyszín törlése", $"Biztosan törlöd a(z) „{_existing.Name}” helyszínt?", "Törlés", "Mégse"))
            return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeletePublicWitnessingLocationAsync(_existing.Id);
        await CompleteAsync(true);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CompleteAsync(false);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers leaving the page by back navigation without pressing a button; false means
        // nothing changed.
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(false);
        }
    }

    private async Task CompleteAsync(bool changed)
    {
        // Guards against a second button tap; the flag is set before PopAsync, so the
        // OnDisappearing that popping triggers leaves the result alone.
        if (_completed) return;
        _completed = true;
        _tcs.TrySetResult(changed);
        await Navigation.PopAsync();
    }
}
