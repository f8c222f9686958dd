/*
 * Edits each person's menu access levels and the global admin flag, and can preview the menu as
 * another person sees it. The constructor builds one picker per controlled menu entry. OnAppearing
 * reloads people who aren't removed, sorted by name, and keeps the earlier choice by id.
 * LoadPersonAsync reads the person's admin grant and their effective levels from
 * MenuAccessResolver and writes them into the switch and pickers. _loading is raised while code
 * sets these controls itself, so their change handlers skip saving; every save reloads the person,
 * so the controls show the resolved result.
 */
using Congregation.App.Onboarding;
using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Permissions;

namespace Congregation.App;

/// <summary>
/// Személyenként a menüpontok hozzáférési szintje (MenuPermission) és a globális jog
/// (GlobalPermissionGrant), ahogy a MenuAccessResolver olvassa; előnézet az adott személy szemével.
/// </summary>
public partial class UsersPermissionsPage : ContentPage
{
    /// <summary>
    /// Picker index i is the MenuAccessLevel with value i: levels are cast to int when shown and
    /// indexes cast back when saved.
    /// </summary>
    private static readonly string[] LevelNames = ["Nincs", "Megtekintés", "Szerkesztés"];

    private readonly CongregationRepositoryProvider _provider;
    /// <summary>
    /// One level picker per menu key; LoadPersonAsync fills them all.
    /// </summary>
    private readonly Dictionary<string, Picker> _levelPickers = new();
    private List<Person> _people = new();
    private MenuAccess? _access;
    private bool _loading;

    public UsersPermissionsPage(CongregationRepositoryProvider provider)
    {
        InitializeComponent();
        _provider = provider;
        BuildMenuRows();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var repo = await _provider.GetRepositoryAsync();
            // The id is captured before the list is replaced, so the same person can be chosen
            // again by id.
            var selected = Selected?.Id;
            _people = (await repo.GetAllPeopleAsync()).Where(p => !p.IsRemoved)
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            _loading = true;
            PersonPicker.ItemsSource = _people.Select(p => p.DisplayName).ToList();
            // FindIndex gives -1 when nobody was chosen or the person is gone, leaving the picker
            // empty.
            PersonPicker.SelectedIndex = _people.FindIndex(p => p.Id == selected);
            _loading = false;
            await LoadPersonAsync();
        }
        catch (Exception ex) { StatusLabel.Text = "Hiba: " + ex.Message; }
    }

    /// <summary>
    /// Bounds-checked, so a stale or -1 index yields null instead of throwing.
    /// </summary>
    private Person? Selected => PersonPicker.SelectedIndex >= 0 && PersonPicker.SelectedIndex < _people.Count ? _people[PersonPicker.SelectedIndex] : null;

    /// <summary>Szakaszonként egy sor menüpontonként: a cím és a szint választója.</summary>
    private void BuildMenuRows()
    {
        foreach (var section in MenuCatalog.Sections)
        {
            MenuRows.Children.Add(new Label { Text = section, FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(15), Margin = new Thickness(0, 8, 0, 0) });
            foreach (var entry in MenuCatalog.Controlled.Where(e => e.Section == section))
            {
                var picker = new Picker { Title = entry.Title, ItemsSource = LevelNames, FontSize = FontScale.Get(13) };
                picker.SelectedIndexChanged += async (_, _) => await OnLevelChangedAsync(entry.Key, picker);
                _levelPickers[entry.Key] = picker;
                var row = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(260)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
                row.Add(new Label { Text = entry.Title, FontSize = FontScale.Get(13), VerticalOptions = LayoutOptions.Center });
                row.Add(picker, 1);
                MenuRows.Children.Add(row);
            }
        }
    }

    private async void OnPersonChanged(object? sender, EventArgs e)
    {
        try { if (!_loading) await LoadPersonAsync(); }
        catch (Exception ex) { StatusLabel.Text = "Hiba: " + ex.Message; }
    }

    /// <summary>A kiválasztott személy tényleges szintjei (amit a MenuAccessResolver ad neki).</summary>
    private async Task LoadPersonAsync()
    {
        var person = Selected;
        // The menu rows and the admin switch are usable only while a person is chosen.
        MenuRows.IsVisible = AdminSwitch.IsEnabled = person is not null;
        if (person is null) { StatusLabel.Text = "Válassz személyt."; return; }
        var repo = await _provider.GetRepositoryAsync();
        var grant = await repo.FindGlobalPermissionGrantAsync(person.Id);
        _access = await MenuAccessResolver.ResolveAsync(repo, person.Id);
        _loading = true;
        AdminSwitch.IsToggled = grant?.IsAdmin == true;
        foreach (var (key, picker) in _levelPickers)
        {
            // Shows the effective level from the resolver.
            picker.SelectedIndex = (int)_access.LevelFor(key);
            // An admin's pickers are disabled, since the status line says an admin can edit
            // everything.
            picker.IsEnabled = grant?.IsAdmin != true;
        }
        _loading = false;
        StatusLabel.Text = grant?.IsAdmin == true ? $"{person.DisplayName} adminisztrátor: mindent szerkeszthet." : string.Empty;
    }

    private async Task OnLevelChangedAsync(string menuKey, Picker picker)
    {
        // Programmatic changes and a cleared picker (-1) save nothing.
        if (_loading || Selected is not { } person || picker.SelectedIndex < 0) return;
        try
        {
            var repo = await _provider.GetRepositoryAsync();
            var now = DateTimeOffset.UtcNow;
            await repo.SaveMenuPermissionAsync(new MenuPermission
            {
                PersonId = person.Id,
                MenuKey = menuKey,
                Level = (MenuAccessLevel)picker.SelectedIndex,
                UpdatedAt = now,
                UpdatedBy = OnboardingState.MyPersonId,
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A jogosultság mentése nem sikerült: " + ex.Message, "OK");
        }
        // Reloads even after a failed save, so the picker shows the stored level again.
        await LoadPersonAsync();
    }

    private async void OnAdminToggled(object? sender, ToggledEventArgs e)
    {
        if (_loading || Selected is not { } person) return;
        try
        {
            var repo = await _provider.GetRepositoryAsync();
            // A person without a grant gets a new one, created here.
            var grant = await repo.FindGlobalPermissionGrantAsync(person.Id)
                ?? new GlobalPermissionGrant { PersonId = person.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId };
            grant.IsAdmin = e.Value;
            grant.UpdatedAt = DateTimeOffset.UtcNow;
            grant.UpdatedBy = OnboardingState.MyPersonId;
            await repo.SaveGlobalPermissionGrantAsync(grant);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A jogosultság mentése nem sikerült: " + ex.Message, "OK");
        }
        await LoadPersonAsync();
    }

    private async void OnPreviewClicked(object? sender, EventArgs e)
    {
        if (Selected is not { } person || _access is null) { StatusLabel.Text = "Válassz személyt."; return; }
        // The preview uses the levels from the last LoadPersonAsync, one per controlled menu key.
        MenuAccessService.StartPreview(person.DisplayName, MenuCatalog.Controlled.ToDictionary(m => m.Key, m => _access.LevelFor(m.Key)));
        await ApplyShellAccessAsync();
        StatusLabel.Text = $"Előnézet: a menü most úgy látszik, ahogy {person.DisplayName} látja. Az „Előnézet vége” gomb visszaállítja.";
    }

    private async void OnStopPreviewClicked(object? sender, EventArgs e)
    {
        MenuAccessService.StopPreview();
        await ApplyShellAccessAsync();
        StatusLabel.Text = "Előnézet vége.";
    }

    private static async Task ApplyShellAccessAsync()
    {
        // Access is reapplied only when the current shell is an AppShell.
        if (Shell.Current is AppShell shell) await shell.ApplyAccessAsync();
    }
}
