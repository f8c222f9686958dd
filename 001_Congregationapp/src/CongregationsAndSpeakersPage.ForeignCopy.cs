/*
 * Backs a page where the user searches congregations and speakers, picks a congregation, and then
 * sees speakers ranked by distance from it. Data is loaded from a local provider into the
 * _allCongregations and _allSpeakers lists. Typing in either search entry filters those lists into
 * autocomplete results capped at eight. Tapping a congregation makes it the selection, recomputes
 * each speaker's distances through ApplySpeakerDistances, and re-runs speaker filtering against
 * the current speaker search text. A selected congregation or speaker survives later keystrokes
 * only while the typed text still equals its name or number.
 */
using System.Collections.ObjectModel;
using Congregation.App.Services;
using Congregation.Core;
using Congregation.Core.Entities;
using Congregation.Core.Interfaces;
using Congregation.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Congregation.App;

public partial class CongregationsAndSpeakersPage : ContentPage
{
    /// <summary>
    /// Display wrapper for one congregation row. A distance of zero or less shows "N/A", and a
    /// positive one is formatted to one decimal, so 12.34 shows as "12.3 mi". The row text is
    /// "Number - Name", or just Name when the number is blank.
    /// </summary>
    private sealed class CongregationItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double FirstDistanceMi { get; set; }
        public double SecondDistanceMi { get; set; }
        public string FirstDistanceDisplay => FirstDistanceMi > 0 ? $"{FirstDistanceMi:N1} mi" : "N/A";
        public string SecondDistanceDisplay => SecondDistanceMi > 0 ? $"{SecondDistanceMi:N1} mi" : "N/A";
        public string DisplayText => string.IsNullOrWhiteSpace(Number) ? Name : $"{Number} - {Name}";
        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Display wrapper for one speaker row. FirstDistanceMi is the sort key in
    /// UpdateSpeakerFiltering, and SecondDistanceMi is compared there against the selected
    /// congregation's SecondDistanceMi.
    /// </summary>
    private sealed class SpeakerItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public double FirstDistanceMi { get; set; }
        public double SecondDistanceMi { get; set; }
        public string DisplayText => string.IsNullOrWhiteSpace(Number) ? Name : $"{Number} - {Name}";
        public override string ToString() => DisplayText;
    }

    private readonly CongregationService _congregationService;
    private readonly IDataProvider _dataProvider;
    /// <summary>
    /// Full, sorted lists filled by ReloadDataAsync. The search handlers only read from them when
    /// building match lists.
    /// </summary>
    private readonly ObservableCollection<CongregationItem> _allCongregations = new();
    private readonly ObservableCollection<SpeakerItem> _allSpeakers = new();
    private readonly ObservableCollection<CongregationItem> _filteredCongregations = new();
    private readonly ObservableCollection<SpeakerItem> _filteredSpeakers = new();
    private CongregationItem? _selectedCongregation;
    private SpeakerItem? _selectedSpeaker;
    /// <summary>
    /// Guards against re-entry. Setting SearchSpeakerEntry.Text raises TextChanged again, and this
    /// flag stops the handler from writing the text a second time inside that nested call.
    /// </summary>
    private bool _isApplyingSpeakerSearch;
    private bool _isPanelExpanded;
    private bool _isLoaded;
    private volatile bool _disposed;

    /// <summary>
    /// Builds the service chain by hand (DataService, then LocalDataProvider, then DistanceService,
    /// then CongregationService). It then binds the list views and wires the search and tap
    /// handlers.
    /// </summary>
    public CongregationsAndSpeakersPage()
    {
        InitializeComponent();

        var dataService = new DataService();
        _dataProvider = new LocalDataProvider(dataService);
        var distanceService = new DistanceService(_dataProvider);
        _congregationService = new CongregationService(distanceService);

        CongregationsListView.ItemsSource = _filteredCongregations;
        SpeakersListView.ItemsSource = _filteredSpeakers;

        SearchEntry.TextChanged += OnSearchTextChanged;
        SearchSpeakerEntry.TextChanged += OnSpeakerOnlyTextChanged;
        CongregationsListView.ItemTapped += OnCongregationTapped;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // _isLoaded limits loading to once per appearance. OnDisappearing also sets _disposed, so
        // once the page has disappeared, every later OnAppearing returns here without reloading.
        if (_disposed || _isLoaded)
        {
            return;
        }

        _isLoaded = true;
        await ReloadDataAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isLoaded = false;
        _disposed = true;
    }

    private async Task ReloadDataAsync()
    {
        try
        {
            // Both fetches run one after the other, before anything is cleared. If either fetch
            // throws, the lists keep their earlier contents and the catch block shows an alert.
            var congregations = await _dataProvider.GetCongregationsAsync();
            var speakers = await _dataProvider.GetSpeakersAsync();

            _allCongregations.Clear();

            // Null entries are dropped before sorting. Sorting is by Number as a string and then
            // by Name, so "10" sorts before "9". Missing coordinates become 0.
            foreach (var congregation in congregations
                .Where(c => c != null)
                .OrderBy(c => c!.Number ?? string.Empty)
                .ThenBy(c => c!.Name)
                .Cast<Congregation.Core.Entities.Congregation>())
            {
                _allCongregations.Add(new CongregationItem
                {
                    Id = congregation.Id,
                    Name = congregation.Name ?? string.Empty,
                    Number = congregation.Number ?? string.Empty,
                    Latitude = congregation.Latitude ?? 0,
                    Longitude = congregation.Longitude ?? 0
                });
            }

            _allSpeakers.Clear();

            foreach (var speaker in speakers
                .Where(s => s != null)
                .OrderBy(s => s!.Number ?? string.Empty)
                .ThenBy(s => s!.Name)
                .Cast<Speaker>())
            {
                _allSpeakers.Add(new SpeakerItem
                {
                    Id = speaker.Id,
                    Name = speaker.Name ?? string.Empty,
                    Number = speaker.Number ?? string.Empty
                });
            }

            // Do not clear the search entry; allow prior user-entered text to remain
            ResultsCountLabel.Text = string.Empty;
            HideAutocomplete();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[CongregationsAndSpeakersPage.ReloadDataAsync] ERROR: {ex}");
            await Shell.Current.DisplayAlert("Assignments", $"Failed to load data: {ex.Message}", "OK");
        }
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The query is trimmed first, so text that is only spaces clears the congregation
        // selection and hides the autocomplete.
        var query = e.NewTextValue?.Trim();
        // Preserve speaker search when clearing congregation search
        if (string.IsNullOrWhiteSpace(query))
        {
            _selectedCongregation = null;
            AutocompleteListView.ItemsSource = null;
            HideAutocomplete();
            return;
        }

        // Matches are case-insensitive substring hits on name or number, taken in sorted order and
        // capped at eight.
        var matches = _allCongregations
            .Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        c.Number.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();

        // The selection is kept only when the query exactly equals its name or number. When a tap
        // writes the name into SearchEntry, the TextChanged event it raises therefore keeps the
        // tapped congregation selected.
        if (_selectedCongregation != null &&
            (!_selectedCongregation.Name.Equals(query, StringComparison.OrdinalIgnoreCase) &&
             !_selectedCongregation.Number.Equals(query, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedCongregation = null;
        }

        AutocompleteListView.ItemsSource = matches;

        if (matches.Any())
        {
            ShowAutocomplete();
        }
        else
        {
            HideAutocomplete();
        }
    }

    private void OnSpeakerOnlyTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Only an Entry sender is handled, because its Text is copied during the sync step below.
        if (sender is not Entry entry)
        {
            return;
        }

        var query = e.NewTextValue?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            _selectedSpeaker = null;
            SpeakerResultsListView.ItemsSource = null;
            // An empty speaker query also hides the congregation autocomplete panel, since
            // HideAutocomplete only touches that panel.
            HideAutocomplete();
            return;
        }

        var matches = _allSpeakers
            .Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        s.Number.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();

        if (_selectedSpeaker != null &&
            (!_selectedSpeaker.Name.Equals(query, StringComparison.OrdinalIgnoreCase) &&
             !_selectedSpeaker.Number.Equals(query, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedSpeaker = null;
        }

        SpeakerResultsListView.ItemsSource = matches;

        // The speaker list is made visible when there are matches. With no matches its source is
        // replaced, but its visibility is not changed.
        if (matches.Any())
        {
            SpeakerResultsListView.IsVisible = true;
        }

        // Sync with top panel
        if (!_isApplyingSpeakerSearch)
        {
            _isApplyingSpeakerSearch = true;
            SearchSpeakerEntry.Text = entry.Text;
            ResultsCountLabel.Text = string.Empty;
            _isApplyingSpeakerSearch = false;
        }
    }

    private void OnCongregationTapped(object? sender, ItemTappedEventArgs e)
    {
        if (e.Item is not CongregationItem selected)
        {
            return;
        }

        _selectedCongregation = selected;
        SearchEntry.Text = selected.Name;
        HideAutocomplete();

        // Calculate speaker distances from selected congregation
        foreach (var spk in _allSpeakers)
        {
            ApplySpeakerDistances(spk, selected.Latitude, selected.Longitude);
        }
        // The speaker text is trimmed before filtering, and a null Text passes null through.
        UpdateSpeakerFiltering(SearchSpeakerEntry.Text?.Trim());
    }

    private void UpdateSpeakerFiltering(string? query)
    {
        // The speaker selection is cleared only for a null query, not for an empty string.
        if (_selectedSpeaker is not null && query is null)
        {
            _selectedSpeaker = null;
        }

        // With an empty query, only speakers with a positive SecondDistanceMi at or below the
        // congregation's SecondDistanceMi are kept. If no congregation is selected, or its value
        // is 0, the result is empty. With a query, the text match comes first, and the distance
        // limit applies only when the congregation's value is positive. For example, with a limit
        // of 30, speakers at 25 are kept and speakers at 40 or 0 are dropped. Both modes sort by
        // FirstDistanceMi in ascending order.
        var ranked = string.IsNullOrWhiteSpace(query)
            ? _allSpeakers
                .Where(s => (_selectedCongregation?.SecondDistanceMi ?? 0) > 0
                            && s.SecondDistanceMi > 0
                            && s.SecondDistanceMi <= (_selectedCongregation?.SecondDistanceMi ?? 0))
                .OrderBy(s => s.FirstDistanceMi)
                .ToList()
            : _allSpeakers
                .Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            s.Number.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Where(s => (_selectedCongregation?.SecondDistanceMi ?? 0) <= 0
                            || (s.SecondDistanceMi > 0
                                && s.SecondDistanceMi <= (_selectedCongregation?.SecondDistanceMi ?? 0)))
                .OrderBy(s => s.FirstDistanceMi)
                .ToList();

        SpeakerResultsListView.ItemsSource = ranked;
    }

    private void OnSpeakerSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used, and anything that is not a SpeakerItem is ignored.
        if (e.CurrentSelection.Count == 0)
        {
            return;
        }

        var selected = e.CurrentSelection[0] as SpeakerItem;
        if (selected == null)
        {
            return;
        }

        _selectedSpeaker = selected;
        // Setting the entry text raises OnSpeakerOnlyTextChanged. The new query equals the
        // speaker's name, so _selectedSpeaker is kept.
        SearchSpeakerEntry.Text = selected.Name;
        HideAutocomplete();

        // Sync with top panel
        if (!_isApplyingSpeakerSearch)
        {
            _isApplyingSpeakerSearch = true;
            SearchSpeakerEntry.Text = selected.Name;
            _isApplyingSpeakerSearch = false;
        }
    }

    private void ShowAutocomplete()
    {
        AutocompleteListView.IsVisible = true;
        AutocompleteBorder.IsVisible = true;
        // The results label is shown here, but HideAutocomplete leaves it visible.
        ResultsCountLabel.IsVisible = true;
    }

    private void HideAutocomplete()
    {
        AutocompleteListView.IsVisible = false;
        AutocompleteBorder.IsVisible = false;
    }

    /// <summary>
    /// Haversine great-circle distance using an Earth radius of 3959 miles, rounded to one decimal.
    /// For example, one degree of latitude at the same longitude gives 3959 × π/180 ≈ 69.1 mi.
    /// </summary>
    private double CalculateDistanceMi(double lat1, double lon1, double lat2, double lon2)
    {
        const double earthRadiusMi = 3959.0;
        var dLat = DegreesToRadians(lat2 - lat1);
        var dLon = DegreesToRadians(lon2 - lon1);
        var lat1Rad = DegreesToRadians(lat1);
        var lat2Rad = DegreesToRadians(lat2);

        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2) * Math.Cos(lat1Rad) * Math.Cos(lat2Rad);

        // The Atan2 form turns the haversine term into the central angle in radians.
        var angularDistance = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return Math.Round(earthRadiusMi * angularDistance, 1);
    }

    private static double DegreesToRadians(double degrees)
    {
        return degrees * (Math.PI / 180.0);
    }

    private void OnSpeakerRowLoaded(object? sender, EventArgs e)
    {
        // The type checks limit the background reset to rows bound to a SpeakerItem.
        if (sender is not HorizontalStackLayout layout || layout.BindingContext is not SpeakerItem item)
        {
            return;
        }

        layout.BackgroundColor = Colors.Transparent;
    }

    private void OnCongregationRowLoaded(object? sender, EventArgs e)
    {
        // The type checks limit the background reset to rows bound to a CongregationItem.
        if (sender is not HorizontalStackLayout layout || layout.BindingContext is not CongregationItem item)
        {
            return;
        }

        layout.BackgroundColor = Colors.Transparent;
    }

    private void OnExpandCollapseClicked(object? sender, EventArgs e)
    {
        // Only the flag is toggled; this handler changes nothing else on the page.
        _isPanelExpanded = !_isPanelExpanded;
    }
}
