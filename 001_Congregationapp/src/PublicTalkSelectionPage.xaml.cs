/*
 * Shows a modal picker for one week's public talk, with a list of speakers and a list of talk
 * outlines, plus free-text boxes for a name or title not in the lists. The constructor builds row
 * items from the speakers, outlines and talk history and selects the week's current pair. Picking
 * a speaker recolours the outlines by that speaker's past talks and repertoire, then reapplies the
 * outline filter. The caller awaits ShowAsync, and the buttons or a dismissal complete that task
 * through the shared TaskCompletionSource.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.Core.PublicTalks;

namespace Congregation.App;

public partial class PublicTalkSelectionPage : ContentPage
{
    private static readonly Color BgGave = Color.FromArgb("#D7F0DB");
    private static readonly Color BgRepertoire = Color.FromArgb("#FFF6CC");
    private static readonly Color BgNone = Colors.White;
    private static readonly Color MarkGaveColor = Color.FromArgb("#2E8B57");
    private static readonly Color MarkRepertoireColor = Color.FromArgb("#B8860B");

    private static readonly string[] OutlineFilterOptions =
    {
        "Összes előadás",
        "A kiválasztott előadó előadásai",
        "Legalább 1 éve nem tartott",
        "Legalább 2 éve nem tartott",
        "Legalább 3 éve nem tartott",
    };

    private readonly IReadOnlyList<Speaker> _speakers;
    private readonly PublicTalkHistory _history;
    private readonly List<SpeakerSelItem> _speakerItems;
    private readonly List<OutlineSelItem> _outlineItems;
    /// <summary>
    /// The result handed to ShowAsync's caller. It is completed once: later TrySetResult calls do
    /// nothing, so the first close path decides the result.
    /// </summary>
    private readonly TaskCompletionSource<PublicTalkSelectionResult?> _tcs = new();
    private SpeakerSelItem? _speaker;
    private OutlineSelItem? _outline;

    public PublicTalkSelectionPage(IReadOnlyList<Speaker> speakers, IReadOnlyList<PublicTalkOutline> outlines,
        IReadOnlyDictionary<Guid, string> congregationNames, PublicTalkHistory history, Guid? speakerId, Guid? outlineId,
        string? speakerName, string? outlineTitle, string dateLabel)
    {
        InitializeComponent();
        _speakers = speakers;
        _history = history;
        DateLabel.Text = dateLabel;
        SpeakerNameEntry.Text = speakerName;
        OutlineTitleEntry.Text = outlineTitle;
        // Inactive speakers and outlines are listed only when this week already uses them.
        _speakerItems = speakers.Where(s => s.IsActive || s.Id == speakerId).Select(s => new SpeakerSelItem
        {
            Id = s.Id,
            Name = s.Name,
            CongregationName = s.CongregationId is Guid cid ? congregationNames.GetValueOrDefault(cid, "") : "",
            LastLabel = FormatDate(history.ForSpeaker(s.Id)?.LastDate),
            RepertoireLabel = NormalizeNumbers(s.TalkNumbers),
        }).ToList();
        _outlineItems = outlines.Where(o => o.IsActive || o.Id == outlineId).OrderBy(o => o.Number).Select(o =>
        {
            var last = history.ForOutline(o.Id);
            return new OutlineSelItem
            {
                Id = o.Id,
                Number = o.Number,
                NumberLabel = o.Number.ToString(CultureInfo.InvariantCulture),
                Title = o.Title,
                LastDate = last?.Date,
                LastLabel = FormatDate(last?.Date),
                LastSpeakerLabel = speakers.FirstOrDefault(s => s.Id == last?.SpeakerId)?.Name ?? "",
            };
        }).ToList();
        // Matching happens after the inactive filter, but the current ids were let through it, so
        // an inactive current speaker or outline is still found here.
        _speaker = _speakerItems.FirstOrDefault(i => i.Id == speakerId);
        _outline = _outlineItems.FirstOrDefault(i => i.Id == outlineId);
        if (_speaker is not null) _speaker.IsSelected = true;
        if (_outline is not null) _outline.IsSelected = true;

        SpeakersList.ItemTemplate = new DataTemplate(new SpeakerRowTemplate().LoadDataTemplate);
        OutlinesList.ItemTemplate = new DataTemplate(new OutlineRowTemplate().LoadDataTemplate);
        SpeakersList.ItemsSource = _speakerItems;
        SpeakersList.SelectedItem = _speaker;
        FilterPicker.ItemsSource = OutlineFilterOptions;
        FilterPicker.SelectedIndex = 0;
        // Runs after the picker's index is set, because ApplyFilter reads that index to build the
        // outline list.
        MarkOutlines();
    }

    /// <summary>Opens the page modally; the task ends with the choice, or null when cancelled.</summary>
    public Task<PublicTalkSelectionResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; the returned task ends only when the page closes.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers dismissal without a button. After OK, Clear or Cancel, the result is already set
        // and this null is ignored.
        _tcs.TrySetResult(null);
    }

    private void OnSpeakerSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_speaker is not null) _speaker.IsSelected = false;
        _speaker = e.CurrentSelection.FirstOrDefault() as SpeakerSelItem;
        if (_speaker is null) return;
        _speaker.IsSelected = true;
        // A speaker from the list replaces a typed-in name.
        SpeakerNameEntry.Text = string.Empty;
        MarkOutlines();
    }

    private void OnOutlineSelected(object? sender, SelectionChangedEventArgs e)
    {
        // An empty selection keeps the current outline, so the choice survives when ApplyFilter
        // swaps the list and the item is filtered out of view.
        if (e.CurrentSelection.FirstOrDefault() is not OutlineSelItem item) return;
        if (_outline is not null) _outline.IsSelected = false;
        _outline = item;
        _outline.IsSelected = true;
        OutlineTitleEntry.Text = string.Empty;
    }

    private void OnFilterChanged(object? sender, EventArgs e) => ApplyFilter();

    /// <summary>The selected speaker's past talks are marked green, the rest of the repertoire yellow.</summary>
    private void MarkOutlines()
    {
        var speaker = _speakers.FirstOrDefault(s => s.Id == _speaker?.Id);
        var given = speaker is null ? null : _history.ForSpeaker(speaker.Id)?.OutlineIdsGiven;
        var repertoire = ParseTalkNumbers(speaker?.TalkNumbers);
        foreach (var item in _outlineItems)
        {
            // Past talks take precedence: an outline both given and in the repertoire is shown
            // green. With no speaker selected, given is null and the repertoire is empty, so every
            // row is unmarked.
            if (given?.Contains(item.Id) == true) item.SetMark(BgGave, "✓ tartotta", MarkGaveColor);
            else if (repertoire.Contains(item.Number)) item.SetMark(BgRepertoire, "repertoár", MarkRepertoireColor);
            else item.SetMark(BgNone, "", Colors.Gray);
        }
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var index = FilterPicker.SelectedIndex;
        // Index 1 keeps marked rows, meaning given or in the repertoire. From index 2 the year
        // limit is index minus 1: index 3 keeps outlines never given or last given on or before
        // today minus 2 years.
        OutlinesList.ItemsSource = _outlineItems.Where(o => index switch
        {
            1 => o.MarkLabel.Length > 0,
            >= 2 => o.LastDate is not DateOnly last || last <= today.AddYears(-(index - 1)),
            _ => true,
        }).ToList();
        // Restores the highlight on the new list object, since a fresh ItemsSource loses it.
        OutlinesList.SelectedItem = _outline;
    }

    private async void OnOkClicked(object? sender, EventArgs e)
    {
        var name = string.IsNullOrWhiteSpace(SpeakerNameEntry.Text) ? null : SpeakerNameEntry.Text.Trim();
        var title = string.IsNullOrWhiteSpace(OutlineTitleEntry.Text) ? null : OutlineTitleEntry.Text.Trim();
        // Free text wins over the list: a typed name or title is stored without a link.
        await CloseAsync(new PublicTalkSelectionResult(name is null ? _speaker?.Id : null, title is null ? _outline?.Id : null, name, title));
    }

    private async void OnClearClicked(object? sender, EventArgs e) => await CloseAsync(new PublicTalkSelectionResult(null, null));

    private async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(null);

    private async Task CloseAsync(PublicTalkSelectionResult? result)
    {
        // The result is set before popping, so the OnDisappearing raised by the pop cannot replace
        // it with null.
        _tcs.TrySetResult(result);
        await Navigation.PopModalAsync();
    }

    // Normalizálja a szolgálati lista beépített számsorát: a régi "1,2,3" és az
    // új "1-3" formátumból egyaránt kiszűri az előadásszámokat és ",  "
    // szeparátorral fűzi össze.
    private static string NormalizeNumbers(string? raw)
    {
        // Tokens that do not parse as integers are dropped and duplicates are kept: "12, 3,x"
        // gives "3,  12".
        var nums = (raw ?? "")
            .Split(new[] { ',', '-' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(t => int.TryParse(t, out _))
            .Select(t => int.Parse(t))
            .OrderBy(n => n)
            .Select(n => n.ToString(CultureInfo.InvariantCulture));
        return string.Join(",  ", nums);
    }

    private static HashSet<int> ParseTalkNumbers(string? raw)
    {
        var set = new HashSet<int>();
        // Any run of digits counts, whatever the separators are. A run too large for int fails
        // TryParse and is skipped.
        foreach (Match m in Regex.Matches(raw ?? "", @"\d+"))
            if (int.TryParse(m.Value, out int n)) set.Add(n);
        return set;
    }

    /// <summary>
    /// Dates use dots in year-month-day order, for example 2023.04.09. A missing date shows a dash.
    /// </summary>
    private static string FormatDate(DateOnly? d) =>
        d?.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "–";
}
