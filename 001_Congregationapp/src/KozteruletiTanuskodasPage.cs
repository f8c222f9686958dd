/*
 * Lists public witnessing locations and upcoming shifts from the congregation repository,
 * rebuilding both lists each time the page appears. A location button opens its edit page. A shift
 * button opens the shift editor with the currently active locations. The two add buttons open the
 * same editors with no item. The location list loaded here is shared state: shift rows take their
 * place names from it and the add-shift check reads it, so it is only as current as the last load.
 */
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>Közterületi tanúskodás: helyszínek és időpontok dátum szerint, a jelentkezőkkel.</summary>
public sealed class KozteruletiTanuskodasPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly VerticalStackLayout _locationsHost = new() { Spacing = 2 };
    private readonly VerticalStackLayout _shiftsHost = new() { Spacing = 2 };
    private readonly Label _statusLabel = new();
    /// <summary>
    /// Filled and name-sorted by LoadAsync; it is empty until the first load completes, so an early
    /// add-shift click sees no locations.
    /// </summary>
    private List<PublicWitnessingLocation> _locations = new();

    public KozteruletiTanuskodasPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        Title = "Közterületi tanúskodás";
        var addLocation = new Button { Text = "➕ Új helyszín", HorizontalOptions = LayoutOptions.Start };
        // Passing null asks the edit page for a new location instead of editing one.
        addLocation.Clicked += async (_, _) => await new PublicWitnessingLocationEditPage(_repositoryProvider, null).ShowAsync(Navigation);
        var addShift = new Button { Text = "➕ Új időpont", HorizontalOptions = LayoutOptions.Start };
        addShift.Clicked += OnAddShiftClicked;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16), Spacing = 10,
                Children =
                {
                    new Label { Text = "Helyszínek", FontAttributes = FontAttributes.Bold }, addLocation, _locationsHost,
                    new Label { Text = "Időpontok", FontAttributes = FontAttributes.Bold }, addShift, _shiftsHost, _statusLabel
                }
            }
        };
    }

    /// <summary>
    /// LoadAsync catches all of its own exceptions, so nothing escapes this async void override.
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
            // Sorting is case-insensitive in the current culture, and inactive locations stay in
            // the list.
            _locations = (await repo.GetAllPublicWitnessingLocationsAsync()).OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _locationsHost.Children.Clear();
            foreach (var location in _locations)
            {
                var l = location;
                var button = new Button { Text = l.Name + (l.IsActive ? "" : " (inaktív)"), HorizontalOptions = LayoutOptions.Fill };
                button.Clicked += async (_, _) => await new PublicWitnessingLocationEditPage(_repositoryProvider, l).ShowAsync(Navigation);
                _locationsHost.Children.Add(button);
            }

            var today = DateOnly.FromDateTime(DateTime.Today);
            // Shifts from 7 days before today to 180 days after are shown, in date order and then
            // by start time within a day.
            var shifts = (await repo.GetPublicWitnessingShiftsInRangeAsync(today.AddDays(-7), today.AddDays(180)))
                .OrderBy(s => s.Date).ThenBy(s => s.StartTime).ToList();
            var signups = await repo.GetAllPublicWitnessingSignupsAsync();
            var names = (await repo.GetAllPeopleAsync()).ToDictionary(p => p.Id, p => p.DisplayName);
            _shiftsHost.Children.Clear();
            foreach (var shift in shifts)
            {
                var s = shift;
                // A shift whose location id is not in _locations shows "?". Inactive locations
                // still resolve, because _locations holds all of them.
                var place = _locations.FirstOrDefault(l => l.Id == s.LocationId)?.Name ?? "?";
                // Sign-ups are matched to each shift from the full sign-up list. A person id not
                // found among the people shows as "?".
                var people = string.Join(", ", signups.Where(x => x.ShiftId == s.Id).Select(x => names.GetValueOrDefault(x.PersonId, "?")));
                // The end time is optional; when present it is appended after a dash, giving for
                // example "09:00–11:00".
                var end = s.EndTime is { } e ? "–" + e.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                var button = new Button
                {
                    Text = $"{s.Date.ToString("yyyy.MM.dd.", CultureInfo.InvariantCulture)} {ScheduleFormatting.DayOfWeekToHungarian(s.Date.DayOfWeek)} "
                        + $"{s.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture)}{end} · {place} · {(people.Length == 0 ? "—" : people)}",
                    HorizontalOptions = LayoutOptions.Fill
                };
                button.Clicked += async (_, _) => await Navigation.PushAsync(
                    new PublicWitnessingShiftEditPage(_repositoryProvider, s, _locations.Where(l => l.IsActive).ToList()));
                _shiftsHost.Children.Add(button);
            }
            _statusLabel.Text = shifts.Count == 0 ? "Még nincs időpont." : $"{shifts.Count} időpont";
        }
        catch (Exception ex)
        {
            // A failure part-way leaves whatever rows were already rebuilt, and the status line
            // shows the error message instead of the count.
            _statusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    /// <summary>
    /// A new shift needs at least one active location. Otherwise the user gets an alert and no
    /// editor opens.
    /// </summary>
    private async void OnAddShiftClicked(object? sender, EventArgs e)
    {
        var active = _locations.Where(l => l.IsActive).ToList();
        if (active.Count == 0)
        {
            await DisplayAlert("Nincs helyszín", "Előbb vegyél fel egy aktív helyszínt.", "OK");
            return;
        }
        await Navigation.PushAsync(new PublicWitnessingShiftEditPage(_repositoryProvider, null, active));
    }
}
