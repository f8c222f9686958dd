/*
 * Lists every non-removed person with their mobile-app PIN and delegate flag, so an admin can
 * search, edit and bulk-generate PINs. OnAppearing loads people and app users once and joins them
 * by person id into rows kept in _all. ApplyFilter copies the matching subset into the bound
 * collection and refreshes the count. Each row's change callback saves that row at once through
 * SaveRow, while bulk generation sets PINs through SetPinSilently and saves each row itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class MobileAppUsersPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly ObservableCollection<MobileUserRow> _rows = new();
    /// <summary>
    /// Holds every row whatever the search says, while _rows holds only the visible subset bound to
    /// the list.
    /// </summary>
    private List<MobileUserRow> _all = new();
    /// <summary>
    /// Stops a reload each time the page reappears, and is reset on failure so the next appearance
    /// tries again.
    /// </summary>
    private bool _loaded;

    public MobileAppUsersPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        UsersList.ItemsSource = _rows;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var users = await repo.GetAllMobileAppUsersAsync();
            // Duplicate PersonId values make ToDictionary throw, which lands in the catch below.
            var byId = users.ToDictionary(u => u.PersonId);
            var people = await repo.GetAllPeopleAsync();

            // Sorting uses LastName and falls back to DisplayName when it is null, and people with
            // no stored user get a null PIN and a false delegate flag.
            _all = people.Where(p => !p.IsRemoved)
                .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCulture)
                .Select(p =>
                {
                    byId.TryGetValue(p.Id, out var u);
                    var row = new MobileUserRow { PersonId = p.Id, Name = p.DisplayName, PinValue = u?.Pin, DelegateValue = u?.Delegate ?? false };
                    // The closure captures this row, so an edit saves only it.
                    row.OnChanged = () => SaveRow(row);
                    return row;
                })
                .ToList();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _loaded = false;
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private void OnSearch(object? sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchEntry.Text?.Trim() ?? string.Empty;
        IEnumerable<MobileUserRow> filtered = _all;
        if (q.Length > 0)
        {
            // Case-insensitive substring match on the name, and an empty or whitespace query shows
            // everyone.
            filtered = _all.Where(r => r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase));
        }

        _rows.Clear();
        foreach (var r in filtered)
        {
            _rows.Add(r);
        }

        // The count spans all rows, not just the filtered ones, so it can read "3 / 10" while the
        // search shows 2.
        int withPin = _all.Count(r => !string.IsNullOrWhiteSpace(r.Pin));
        CountLabel.Text = $"{withPin} / {_all.Count} PIN-nel";
    }

    private async void SaveRow(MobileUserRow row)
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveMobileAppUserAsync(ToEntity(row));
        }
        catch (Exception ex)
        {
            // A jelzőt a mentés hibája nem zavarja (a felhasználó újraprobálhatja).
            await DisplayAlert("Hiba", $"A módosítás mentése nem sikerült: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// A whitespace-only PIN is stored as null, so clearing a PIN removes it, and the timestamp is
    /// the current UTC time.
    /// </summary>
    private static MobileAppUser ToEntity(MobileUserRow r) => new()
    {
        PersonId = r.PersonId,
        Pin = string.IsNullOrWhiteSpace(r.Pin) ? null : r.Pin,
        Delegate = r.Delegate,
        UpdatedAt = DateTimeOffset.UtcNow,
        UpdatedBy = Guid.Empty, // admin-szerkesztés
    };

    // ── PIN generálás ------------------------------------------------------

    private async void OnGenerateMissing(object? sender, EventArgs e)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        int n = 0;
        foreach (var row in _all.Where(r => string.IsNullOrWhiteSpace(r.Pin)))
        {
            // n counts the generated PINs for the final message.
            row.SetPinSilently(RandomPin(n++));
            await repo.SaveMobileAppUserAsync(ToEntity(row));
        }

        // Rebuilds the visible list and recounts so the new PINs show.
        ApplyFilter();
        await DisplayAlert("PIN-kódok", $"{n} hiányzó PIN-kód generálva.", "OK");
    }

    private static string RandomPin(int salt)
    {
        // 4-4 számjegyű csoportos formátum
        int a = RandomNumberGenerator.GetInt32(1000, 10000);
        // The upper bound of GetInt32 is exclusive, so each group is 1000–9999 and the result is
        // always nine characters, such as "4821-1937".
        int b = RandomNumberGenerator.GetInt32(1000, 10000);
        return $"{a}-{b}";
    }
}
