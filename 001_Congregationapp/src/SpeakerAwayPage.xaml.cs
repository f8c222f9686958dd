/*
 * Lists, adds, edits and deletes speaker-away engagements on one page. OnAppearing and every save
 * or delete run LoadAsync, which reloads men, external congregations and engagements from the
 * repository and rebuilds the list and both pickers. Choosing a row or pressing Add calls
 * ShowForm, which stores the engagement being edited in _editing (null for a new one) and fills
 * the form. Save then writes a fresh engagement that keeps _editing's id, or a new Guid when
 * adding. The congregation picker starts with a placeholder item, so its index is one more than
 * the index into _congregations, and index 0 means no congregation.
 */
using System.Globalization;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Local speakers' talks elsewhere (<see cref="SpeakerAwayEngagement"/>): list, add, edit, delete.
/// The public talk schedule warns when someone away is given a weekend role.
/// </summary>
public partial class SpeakerAwayPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Holds only men, sorted by display name; PersonPicker's indices map one-to-one onto this
    /// list, so the two are always replaced together.
    /// </summary>
    private List<Person> _brothers = new();
    /// <summary>
    /// Offset by one in CongregationPicker because of the leading placeholder item.
    /// </summary>
    private List<ExternalCongregation> _congregations = new();
    private List<SpeakerAwayEngagement> _engagements = new();
    /// <summary>
    /// Null while adding; otherwise the engagement whose Id the next save reuses.
    /// </summary>
    private SpeakerAwayEngagement? _editing;

    /// <summary>
    /// ToString returns Text, so the row still shows its text wherever it is rendered as a plain
    /// string.
    /// </summary>
    private sealed record Row(SpeakerAwayEngagement Engagement, string Text)
    {
        public override string ToString() => Text;
    }

    public SpeakerAwayPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        // The template binds each label to Row.Text, built by RowText in LoadAsync.
        EngagementsList.ItemTemplate = new DataTemplate(() =>
        {
            var label = new Label { Padding = new Thickness(8, 6) };
            label.SetBinding(Label.TextProperty, nameof(Row.Text));
            return label;
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The form's picks are kept by id: people or congregations added elsewhere shift the sorted lists.
            Guid? personId = PersonPicker.SelectedIndex >= 0 ? _brothers[PersonPicker.SelectedIndex].Id : null;
            // Index 0 is the placeholder, so only an index above 0 maps to _congregations[index -
            // 1].
            Guid? congregationId = CongregationPicker.SelectedIndex > 0 ? _congregations[CongregationPicker.SelectedIndex - 1].Id : null;
            _brothers = (await repo.GetAllPeopleAsync()).Where(p => p.Gender == Gender.Male)
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            _congregations = (await repo.GetAllExternalCongregationsAsync())
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _engagements = (await repo.GetAllSpeakerAwayEngagementsAsync()).OrderBy(a => a.WeekendDate).ToList();
            EngagementsList.ItemsSource = _engagements.Select(a => new Row(a, RowText(a))).ToList();
            StatusLabel.Text = $"{_engagements.Count} előadás máshol";
            PersonPicker.ItemsSource = _brothers.Select(p => p.DisplayName).ToList();
            // FindIndex gives -1 when the remembered id is null or gone, which leaves the picker
            // empty.
            PersonPicker.SelectedIndex = _brothers.FindIndex(p => p.Id == personId);
            CongregationPicker.ItemsSource = new[] { "—" }.Concat(_congregations.Select(c => c.Name)).ToList();
            // A missing congregation gives -1 + 1 = 0, the placeholder; the congregation at list
            // index 2 becomes picker index 3.
            CongregationPicker.SelectedIndex = _congregations.FindIndex(c => c.Id == congregationId) + 1;
        }
        catch (Exception ex) { StatusLabel.Text = "Hiba: " + ex.Message; }
    }

    /// <summary>
    /// Resolves names from the lists already loaded, so LoadAsync fills _brothers and
    /// _congregations before it builds the rows.
    /// </summary>
    private string RowText(SpeakerAwayEngagement a)
    {
        // An engagement whose person isn't among the loaded men shows "?".
        var who = _brothers.FirstOrDefault(p => p.Id == a.PersonId)?.DisplayName ?? "?";
        var where = _congregations.FirstOrDefault(c => c.Id == a.ExternalCongregationId)?.Name ?? "—";
        // The talk number is appended only when one is set.
        var talk = a.TalkNumber is int n ? $", {n}. előadás" : "";
        return $"{ScheduleFormatting.FormatShortDate(a.WeekendDate)} — {who} → {where}{talk}";
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // Clearing the selection fires OnEngagementSelected with no row, which hides the Delete
        // button.
        EngagementsList.SelectedItem = null;
        ShowForm(null);
    }

    private void OnEngagementSelected(object? sender, SelectionChangedEventArgs e)
    {
        var row = e.CurrentSelection.FirstOrDefault() as Row;
        DeleteButton.IsVisible = row is not null;
        if (row is not null) ShowForm(row.Engagement);
    }

    private void ShowForm(SpeakerAwayEngagement? engagement)
    {
        _editing = engagement;
        FormPanel.IsVisible = true;
        ErrorLabel.IsVisible = false;
        FormTitle.Text = engagement is null ? "Új előadás máshol" : "Előadás máshol szerkesztése";
        PersonPicker.SelectedIndex = _brothers.FindIndex(p => p.Id == engagement?.PersonId);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A new entry defaults to the coming Sunday: on a Wednesday (3), (0 - 3 + 7) % 7 = 4 days
        // ahead; on a Sunday it is 0, so today.
        DatePick.Date = (engagement?.WeekendDate ?? today.AddDays(((int)DayOfWeek.Sunday - (int)today.DayOfWeek + 7) % 7)).ToDateTime(TimeOnly.MinValue);
        CongregationPicker.SelectedIndex = _congregations.FindIndex(c => c.Id == engagement?.ExternalCongregationId) + 1;
        TalkNumberEntry.Text = engagement?.TalkNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        NoteEntry.Text = engagement?.Note ?? string.Empty;
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        FormPanel.IsVisible = false;
        EngagementsList.SelectedItem = null;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // A speaker is required; the other fields may stay empty.
        if (PersonPicker.SelectedIndex < 0)
        {
            ShowError("Válaszd ki az előadót.");
            return;
        }
        int? talk = null;
        if (!string.IsNullOrWhiteSpace(TalkNumberEntry.Text))
        {
            // A blank talk number means none; anything else must parse as an integer of at least
            // 1.
            if (!int.TryParse(TalkNumberEntry.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 1)
            {
                ShowError("Az előadás száma érvénytelen.");
                return;
            }
            talk = n;
        }
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveSpeakerAwayEngagementAsync(new SpeakerAwayEngagement
            {
                Id = _editing?.Id ?? Guid.NewGuid(),
                PersonId = _brothers[PersonPicker.SelectedIndex].Id,
                WeekendDate = DateOnly.FromDateTime(DatePick.Date ?? DateTime.Today),
                ExternalCongregationId = CongregationPicker.SelectedIndex > 0 ? _congregations[CongregationPicker.SelectedIndex - 1].Id : null,
                TalkNumber = talk,
                Note = string.IsNullOrWhiteSpace(NoteEntry.Text) ? null : NoteEntry.Text.Trim(),
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = OnboardingState.MyPersonId,
            });
            FormPanel.IsVisible = false;
            await LoadAsync();
        }
        catch (Exception ex) { ShowError("Hiba a mentéskor: " + ex.Message); }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (EngagementsList.SelectedItem is not Row row) return;
        // Nothing is deleted unless the confirmation returns true.
        if (!await DisplayAlertAsync("Törlés", $"Törlöd: {row.Text}?", "Törlés", "Mégse")) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.DeleteSpeakerAwayEngagementAsync(row.Engagement.Id);
            // The selection disappears after the reload, so the form and Delete button are hidden
            // first.
            FormPanel.IsVisible = false;
            DeleteButton.IsVisible = false;
            await LoadAsync();
        }
        catch (Exception ex) { StatusLabel.Text = "Hiba a törléskor: " + ex.Message; }
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }
}
