/*
 * Drives a two-pane editing page, one part of a partial page class, for external congregations and
 * the speakers that belong to them. LoadAsync reads congregations, speakers and talk outlines from
 * the repository into in-memory lists. The selection handlers then filter speakers by the
 * congregation id held in _selectedCongregationId. ShowCongregationForm and ShowSpeakerForm record
 * which item is being edited, and the congregation save and delete handlers write through the
 * repository and then call LoadAsync to rebuild both lists. The _suppressCong and _suppressSpeaker
 * flags wrap selection changes made from code, so the selection handlers ignore them.
 */
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;

namespace Congregation.App;

/// <summary>
/// Gyülekezetek + előadók karbantartása: bal oldalon a gyülekezetek,
/// jobbra a kiválasztotthoz tartozó előadók.
/// </summary>
public partial class CongregationsAndSpeakersPage : ContentPage
{
    /// <summary>
    /// Each operation asks this provider for the repository again through GetRepositoryAsync,
    /// rather than keeping a repository in a field.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    private List<ExternalCongregation> _congregations = new();
    /// <summary>
    /// An index in this list equals the SelectedIndex of SpeakerCongregationPicker, so it is
    /// rebuilt every time the speaker form opens.
    /// </summary>
    private List<ExternalCongregation> _speakerCongOptions = new();   // az áthelyezési legördülővel azonos sorrend
    /// <summary>
    /// Holds the speakers of every congregation. RefreshSpeakers filters it, and the congregation
    /// delete checks it before calling the repository.
    /// </summary>
    private List<Speaker> _allSpeakers = new();
    /// <summary>
    /// Kept sorted by Number and handed to the outline picker as it is.
    /// </summary>
    private List<PublicTalkOutline> _outlines = new();
    /// <summary>
    /// Holds the talk numbers of the speaker form. When the picker returns a result, the set is
    /// replaced as a whole, not changed item by item.
    /// </summary>
    private HashSet<int> _speakerTalkNumbers = new();

    /// <summary>
    /// Null means no congregation is selected. It outlives reloads, and LoadAsync finds the
    /// congregation again by this id, not by object reference.
    /// </summary>
    private Guid? _selectedCongregationId;
    private ExternalCongregation? _editingCongregation;
    private bool _addingCongregation;

    private Speaker? _editingSpeaker;
    private bool _addingSpeaker;

    /// <summary>
    /// While this is true, OnCongregationSelected returns at once. It is set only around changes to
    /// ItemsSource or SelectedItem made from code.
    /// </summary>
    private bool _suppressCong;
    private bool _suppressSpeaker;

    public CongregationsAndSpeakersPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        CongregationsList.ItemTemplate = new DataTemplate(new CongregationRowTemplate().LoadDataTemplate);
        SpeakersList.ItemTemplate = CreateSpeakerNameTemplate();
        SpeakerPrivilegePicker.ItemsSource = SpeakerPrivilegeLabels;
        // Index 0 is the default until a speaker form sets its own privilege.
        SpeakerPrivilegePicker.SelectedIndex = 0;
    }

    /// <summary>
    /// LoadAsync catches its own exceptions, so nothing escapes this async void override.
    /// </summary>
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

            try
            {
                // Guid.Empty counts as unset here, so the local user id is used when no person id
                // has been chosen.
                var personId = OnboardingState.MyPersonId != Guid.Empty
                    ? OnboardingState.MyPersonId
                    : OnboardingState.LocalUserId;
                // A failed sync is ignored, and loading goes on with what the repository already
                // holds.
                await LocalSpeakerSync.SyncAsync(repo, personId);
            }
            catch { /* a helyi adat marad */ }

            _congregations = (await repo.GetAllExternalCongregationsAsync()).ToList();
            _allSpeakers = (await repo.GetAllSpeakersAsync()).ToList();
            _outlines = (await repo.GetAllPublicTalkOutlinesAsync()).OrderBy(o => o.Number).ToList();

            // Suppression keeps the handler from reopening the congregation form and hiding the
            // speaker form while the list is rebuilt.
            _suppressCong = true;
            CongregationsList.ItemsSource = new List<ExternalCongregation>(_congregations);
            // If the congregation was deleted since the last load, selected ends up null and the
            // else branch below clears the speaker pane.
            var selected = _selectedCongregationId is { } id
                ? _congregations.FirstOrDefault(c => c.Id == id)
                : null;
            CongregationsList.SelectedItem = selected;
            _suppressCong = false;

            CongStatusLabel.Text = $"{_congregations.Count} gyülekezet";

            if (selected is not null)
                RefreshSpeakers();
            else
            {
                _selectedCongregationId = null;
                SpeakersList.ItemsSource = null;
                AddSpeakerButton.IsEnabled = false;
                SpeakersEmptyLabel.Text = "Válassz egy gyülekezetet a bal oldali listából.";
                SpeakerStatusLabel.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            CongStatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private void RefreshSpeakers()
    {
        // For example, with five speakers of which two carry the selected id, the list shows those
        // two and the status reads "2 előadó".
        var speakers = _allSpeakers
            .Where(s => s.CongregationId == _selectedCongregationId)
            .ToList();

        // The id is captured before ItemsSource is replaced, because the new list holds freshly
        // loaded speaker objects.
        var keepId = _editingSpeaker?.Id;

        _suppressSpeaker = true;
        SpeakersList.ItemsSource = speakers;
        SpeakersList.SelectedItem = keepId is { } sid
            ? speakers.FirstOrDefault(s => s.Id == sid)
            : null;
        // The edited speaker is the reloaded one, so a move does not write back what was stored before.
        if (SpeakersList.SelectedItem is Speaker reloaded) _editingSpeaker = reloaded;
        _suppressSpeaker = false;

        // Each caller has a selected congregation when this runs: LoadAsync only calls it with
        // one, and OnCongregationSelected sets the id first.
        AddSpeakerButton.IsEnabled = true;
        SpeakersEmptyLabel.Text = "Nincs még előadó ebben a gyülekezetben.";
        SpeakerStatusLabel.Text = $"{speakers.Count} előadó";
    }

    // ---------------- Gyülekezetek ----------------

    private void OnCongregationSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressCong) return;
        // A cleared selection hides only the delete button; the form and _selectedCongregationId
        // stay as they were.
        if (e.CurrentSelection.FirstOrDefault() is not ExternalCongregation congregation)
        {
            DeleteSelectedCongButton.IsVisible = false;
            return;
        }

        DeleteSelectedCongButton.IsVisible = true;
        _selectedCongregationId = congregation.Id;
        // HideSpeakerForm runs before RefreshSpeakers and clears _editingSpeaker, so switching
        // congregations leaves no speaker selected.
        ShowCongregationForm(congregation);
        HideSpeakerForm();
        RefreshSpeakers();
    }

    private void OnAddCongregationClicked(object? sender, EventArgs e)
    {
        // Clearing the selection under suppression keeps OnCongregationSelected from running for
        // this change.
        _suppressCong = true;
        CongregationsList.SelectedItem = null;
        _suppressCong = false;
        DeleteSelectedCongButton.IsVisible = false;
        _selectedCongregationId = null;
        ShowCongregationForm(null);

        // The speaker pane stays disabled until the new congregation has been saved and has an id.
        SpeakersList.ItemsSource = null;
        AddSpeakerButton.IsEnabled = false;
        DeleteSelectedSpeakerButton.IsVisible = false;
        SpeakersEmptyLabel.Text = "Előbb mentsd a gyülekezetet, utána vehetsz fel előadót.";
        SpeakerStatusLabel.Text = string.Empty;

        HideSpeakerForm();
    }

    private void ShowCongregationForm(ExternalCongregation? congregation)
    {
        _editingCongregation = congregation;
        _addingCongregation = congregation is null;

        CongFormPanel.IsVisible = true;
        CongErrorLabel.IsVisible = false;
        CongFormTitle.Text = congregation is null ? "Új gyülekezet" : "Gyülekezet szerkesztése";
        CongNameEntry.Text = congregation?.Name ?? string.Empty;
        // A new congregation starts out active.
        CongActiveSwitch.IsToggled = congregation?.IsActive ?? true;
    }

    private async void OnSaveCongregationClicked(object? sender, EventArgs e)
    {
        // Trimming first means a name made only of spaces is rejected as empty.
        var name = CongNameEntry.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            CongErrorLabel.Text = "A gyülekezet neve kötelező.";
            CongErrorLabel.IsVisible = true;
            return;
        }
        CongErrorLabel.IsVisible = false;
        // Disabling the button during the awaits prevents a double save; the finally block turns
        // it back on even after an error.
        CongSaveButton.IsEnabled = false;

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var nowUtc = DateTimeOffset.UtcNow;

            if (_addingCongregation || _editingCongregation is null)
            {
                var item = new ExternalCongregation
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    IsActive = CongActiveSwitch.IsToggled,
                    UpdatedAt = nowUtc,
                    UpdatedBy = Guid.Empty,
                };
                await repo.SaveExternalCongregationAsync(item);
                // The new congregation becomes the selection, so LoadAsync selects it and shows
                // its (empty) speaker list; the form edits it from now on, so a second Save does
                // not add it twice.
                _selectedCongregationId = item.Id;
                ShowCongregationForm(item);
                DeleteSelectedCongButton.IsVisible = true;
            }
            else
            {
                // The object comes from _congregations, so the list already shows the change
                // before LoadAsync reloads it.
                _editingCongregation.Name = name;
                _editingCongregation.IsActive = CongActiveSwitch.IsToggled;
                _editingCongregation.UpdatedAt = nowUtc;
                await repo.SaveExternalCongregationAsync(_editingCongregation);
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            CongErrorLabel.Text = "Hiba a mentés közben: " + ex.Message;
            CongErrorLabel.IsVisible = true;
        }
        finally
        {
            CongSaveButton.IsEnabled = true;
        }
    }

    private void OnCancelCongregationClicked(object? sender, EventArgs e)
    {
        // The form is refilled from the stored values, which discards any text typed in. If the id
        // is no longer in the list, existing is null and the form reopens in add mode.
        _addingCongregation = false;
        // Marad a régi kiválasztott gyülekezet (ha volt).
        if (_selectedCongregationId is { } id)
        {
            var existing = _congregations.FirstOrDefault(c => c.Id == id);
            ShowCongregationForm(existing);
        }
        else
        {
            CongFormPanel.IsVisible = false;
            CongFormTitle.Text = "Válassz vagy adj hozzá egy gyülekezetet";
        }
    }

    private async void OnDeleteCongregationClicked(object? sender, EventArgs e)
    {
        // The target comes from the list's current selection, not from _selectedCongregationId.
        var congregation = CongregationsList.SelectedItem as ExternalCongregation;
        if (congregation is null) return;

        bool confirm = await DisplayAlertAsync(
            "Törlés",
            $"Biztosan törlöd: {congregation.Name}?",
            "Törlés", "Mégse");
        if (!confirm) return;

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The app opens its database with foreign keys off, so the speakers' reference is
            // checked here and refused the way the constraint would.
            if (_allSpeakers.Any(s => s.CongregationId == congregation.Id))
                throw new InvalidOperationException("FOREIGN KEY constraint failed");
            await repo.DeleteExternalCongregationAsync(congregation.Id);

            if (_selectedCongregationId == congregation.Id)
            {
                _selectedCongregationId = null;
                CongFormPanel.IsVisible = false;
                CongFormTitle.Text = "Válassz vagy adj hozzá egy gyülekezetet";
                HideSpeakerForm();
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            // The message is mapped for both the check above and any repository error whose text
            // contains the same phrase.
            var msg = ex.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase)
                ? "Nem törölhető: egy vagy több előadó ehhez a gyülekezethez tartozik. Előbb töröld vagy helyezd át azokat."
                : ex.Message;
            await DisplayAlertAsync("Hiba", msg, "OK");
        }
    }

    // ---------------- Előadók ----------------

    private void OnSpeakerSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSpeaker) return;
        if (e.CurrentSelection.FirstOrDefault() is Speaker speaker)
        {
            DeleteSelectedSpeakerButton.IsVisible = true;
            ShowSpeakerForm(speaker);
        }
        else
        {
            DeleteSelectedSpeakerButton.IsVisible = false;
        }
    }

    private void OnAddSpeakerClicked(object? sender, EventArgs e)
    {
        // A speaker always needs a selected congregation to belong to.
        if (_selectedCongregationId is null) return;

        _suppressSpeaker = true;
        SpeakersList.SelectedItem = null;
        _suppressSpeaker = false;
        DeleteSelectedSpeakerButton.IsVisible = false;

        ShowSpeakerForm(null);
    }

    private void ShowSpeakerForm(Speaker? speaker)
    {
        _editingSpeaker = speaker;
        _addingSpeaker = speaker is null;

        SpeakerEmptyStateLabel.IsVisible = false;
        SpeakerFormPanel.IsVisible = true;
        SpeakerErrorLabel.IsVisible = false;

        var congName = _congregations.FirstOrDefault(c => c.Id == _selectedCongregationId)?.Name ?? "—";
        SpeakerCongregationLabel.Text = $"Gyülekezet: {congName}";

        // Áthelyezési legördülő: gyülekezetek ábécésorrendben.
        SpeakerMovePanel.IsVisible = speaker is not null;
        // Names are sorted ignoring case, using the current culture's rules.
        _speakerCongOptions = _congregations
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        SpeakerCongregationPicker.ItemsSource = _speakerCongOptions.Select(c => c.Name).ToList();
        var currentCong = speaker?.CongregationId ?? _selectedCongregationId ?? Guid.Empty;
        var congIndex = _speakerCongOptions.FindIndex(c => c.Id == currentCong);
        // Example: with options A, B and C and a speaker in C, the index is 2. If no option
        // matches, the first one is chosen, or -1 when the list is empty.
        SpeakerCongregationPicker.SelectedIndex = congIndex >= 0 ? congIndex : (_speakerCongOptions.Count > 0 ? 0 : -1);

        SpeakerFormTitle.Text = speaker is null ? "Új előadó" : "Előadó szerkesztése";
        SpeakerNameEntry.Text = speaker?.Name ?? string.Empty;
        SpeakerPhoneEntry.Text = speaker?.Phone ?? string.Empty;
        SpeakerMobileEntry.Text = speaker?.Mobile ?? string.Empty;
        SpeakerEmailEntry.Text = speaker?.Email ?? string.Empty;
        // A privilege that is not in SpeakerPrivilegeValues falls back to index 0.
        var privIndex = Array.IndexOf(SpeakerPrivilegeValues, speaker?.Privilege ?? CongregationPrivilege.None);
        SpeakerPrivilegePicker.SelectedIndex = privIndex < 0 ? 0 : privIndex;
        SpeakerActiveSwitch.IsToggled = speaker?.IsActive ?? true;

        _speakerTalkNumbers = ParseTalkNumbers(speaker?.TalkNumbers);
        UpdateTalksButton();
    }

    // Üres vagy csak szóközt tartalmazó szöveget null-ra normalizál, egyébként trimmel.
    private static string? NullIfBlank(string? value)
    {
        // Example: "  x  " becomes "x", while "" or "   " becomes null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void UpdateTalksButton()
    {
        // Example: for the set {12, 3}, the button reads "2 előadás: 3, 12".
        SpeakerTalksButton.Text = _speakerTalkNumbers.Count == 0
            ? "Előadások kiválasztása…"
            : $"{_speakerTalkNumbers.Count} előadás: {string.Join(", ", _speakerTalkNumbers.OrderBy(n => n))}";
    }

    private async void OnPickSpeakerTalks(object? sender, EventArgs e)
    {
        var page = new OutlinePickerPage(_outlines, _speakerTalkNumbers);
        var result = await page.ShowAsync(Navigation);
        if (result is null) return;   // kilépés mentés nélkül — a kiválasztás marad

        // The result is copied into a new set, so the page does not share the collection the
        // picker returned.
        _speakerTalkNumbers = new HashSet<int>(result);
        UpdateTalksButton();
    }

    private static HashSet<int> ParseTalkNumbers(string? talkNumbers)
    {
        var set = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(talkNumbers)) return set;
        // Commas, semicolons and spaces all separate numbers. For example, "3; 12,abc 12" gives
        // {3, 12]: the duplicate collapses and the non-numeric token is skipped.
        foreach (var token in talkNumbers.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(token, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out var n))
                set.Add(n);
        }
        return set;
    }

    private string TalkNumbersToString()
    {
        // The numbers are joined in ascending order with commas, so {12, 3} becomes "3,12", which
        // ParseTalkNumbers reads back into the same set.
        return _speakerTalkNumbers.Count == 0
            ? string.Empty
            : string.Join(",", _speakerTalkNumbers.OrderBy(n => n));
    }

    private void HideSpeakerForm()
    {
        // With _editingSpeaker cleared, the next RefreshSpeakers has no speaker to select again.
        _editingSpeaker = null;
        _addingSpeaker = false;
        SpeakerFormPanel.IsVisible = false;
        SpeakerEmptyStateLabel.IsVisible = true;
    }
}
