/*
 * Edits one weekend public-talk meeting through the page's side panel and saves it. The `_panel*`
 * fields hold the selected week's values. The selection dialog and panel controls change them, and
 * `OnPanelChanged` marks the page dirty and starts a delayed autosave. `DoSaveAsync` builds a
 * `PublicTalkMeeting` from the panel, then saves or deletes it, syncs confirmation requests for
 * the four weekend duties and redraws the row. A per-week publish switch stores the week's state
 * and releases or holds those requests; `_saveLock` keeps saves from overlapping, and the
 * `_suppress*` flags keep code-driven changes from firing the handlers.
 */
using System.Collections.Generic;
using System.Globalization;
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using Congregation.App.Onboarding;
using Congregation.Core.PublicTalks;
using Congregation.App.Storage;

namespace Congregation.App;

public partial class PublicTalkSchedulePage : ContentPage
{
    /// <summary>
    /// Refuses weeks that have a congregation event and tells the user why. Otherwise it builds
    /// talk history from all stored meetings, relative to today and the row's date, for the picker.
    /// A confirmed choice replaces the four speaker and outline panel fields and schedules an
    /// autosave.
    /// </summary>
    private async Task OpenSelectionDialogAsync()
    {
        if (_selectedRow is null)
        {
            return;
        }

        // The weekend date is turned into its week's Monday so the event lookup matches by week.
        var convention = CongregationEventRules.ConventionForWeek(_events, CongregationEventRules.MondayOf(_selectedRow.Date));
        if (convention is not null)
        {
            await DisplayAlert(CongregationEventTypes.Label(convention.Type), "Ezen a héten nincs összejövetel (gyülekezeti esemény), ezért nem osztható be.", "OK");
            return;
        }

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var meetings = await repo.GetAllPublicTalkMeetingsAsync();
            var today = DateOnly.FromDateTime(DateTime.Today);
            var history = PublicTalkHistory.Build(meetings, today, _selectedRow.Date);
            var page = new PublicTalkSelectionPage(
                _speakers,
                _outlines,
                _congregationNames,
                history,
                _panelSpeakerId,
                _panelOutlineId,
                _panelSpeakerName,
                _panelOutlineTitle,
                ScheduleFormatting.FormatShortDate(_selectedRow.Date));

            // A modális dialógus bezárásakor a szülő Appearing-je ne töltsön újra.
            _suppressNextAppearingLoad = true;
            var result = await page.ShowAsync(Navigation);
            // A null result means the dialog was cancelled, so the panel keeps its values.
            if (result is null)
            {
                return;
            }

            _panelSpeakerId = result.SpeakerId;
            _panelOutlineId = result.OutlineId;
            _panelSpeakerName = result.SpeakerNameOverride;
            _panelOutlineTitle = result.OutlineTitleOverride;
            // Buttons are refreshed before `OnPanelChanged` so they show the new choice while the
            // delayed save is pending.
            UpdateSelectionButtons();
            OnPanelChanged(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ShowError("Hiba a kiválasztáskor: " + ex.Message);
        }
    }

    /// <summary>
    /// A non-blank override text wins over the id, and an id missing from the loaded lists falls
    /// back to the placeholder. For example, an outline with Number 12 and Title "Hope" shows "12 -
    /// Hope"; with no outline at all the button shows "—".
    /// </summary>
    private void UpdateSelectionButtons()
    {
        Speaker? speaker = null;
        if (!string.IsNullOrWhiteSpace(_panelSpeakerName))
        {
            SpeakerButton.Text = _panelSpeakerName;
        }
        else
        {
            if (_panelSpeakerId is Guid sid)
            {
                speaker = _speakers.FirstOrDefault(s => s.Id == sid);
            }
            SpeakerButton.Text = speaker is not null
                ? speaker.Name
                : "— Előadó és előadás kiválasztása —";
        }

        if (!string.IsNullOrWhiteSpace(_panelOutlineTitle))
        {
            OutlineButton.Text = _panelOutlineTitle;
            return;
        }

        if (_panelOutlineId is Guid oid)
        {
            var outline = _outlines.FirstOrDefault(o => o.Id == oid);
            if (outline is not null)
            {
                OutlineButton.Text = $"{outline.Number} - {outline.Title}";
                return;
            }
        }
        OutlineButton.Text = "—";
    }

    /// <summary>
    /// A hét „Kikuldheto” állapotának megjelenítése a kapcsolón.
    /// </summary>
    private async Task ShowPublishForWeekAsync(DateOnly weekendDate)
    {
        // Any failure leaves the switch as it was.
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var published = await PublishGate.LoadPublishedAsync(repo);
            var isPublished = PublishGate.IsPublished(published, weekendDate, ScheduleModule.Weekend);
            // The flag makes `OnKikuldhetoToggled` ignore this code-driven change, so loading a
            // week never saves state or releases requests.
            _suppressPublish = true;
            PublishCheck.IsChecked = isPublished;
            _suppressPublish = false;
        }
        catch { }
    }

    /// <summary>
    /// A „Kikuldheto” kapcsoló kézi eseménye: menti a hét állapotát, és kiadja vagy visszatartja
    /// a hétvégi hozzárendelések visszaigazolás-kéréseit.
    /// </summary>
    private async void OnKikuldhetoToggled(object? sender, CheckedChangedEventArgs e)
    {
        // Returns for code-driven changes and when no week is selected.
        if (_suppressPublish || _selectedRow is null)
        {
            return;
        }
        try
        {
            // The state is stored under an id made from the week's Monday and the Weekend module,
            // one id per week and module.
            var monday = WeekPublishState.MondayOf(_selectedRow.Date);
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var by = OnboardingState.MyPersonId;
            await repo.SaveWeekPublishStateAsync(new WeekPublishState
            {
                Id = WeekPublishState.MakeId(monday, ScheduleModule.Weekend),
                WeekStart = monday,
                Module = ScheduleModule.Weekend,
                Published = e.Value,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = by,
            });

            var duties = await repo.GetAllDutyTypesAsync();
            // Switching on releases the week's weekend confirmation requests; switching off holds
            // them back.
            if (e.Value)
            {
                // Kikuldheto: a hétvégi hozzárendelések visszaigazolás-kérései kiadódnak.
                await AssignmentConfirmations.ReleaseForModuleAsync(repo, monday, ScheduleModule.Weekend, duties, by);
            }
            else
            {
                // Piszkozat: a hét visszaigazolás-kérései visszatartódnak.
                await AssignmentConfirmations.HoldForModuleAsync(repo, monday, ScheduleModule.Weekend, duties, by);
            }
            // A visszaigazolások újratöltése a hét új állapota alapján.
            _confirm = await AssignmentConfirmations.LoadAsync(repo, "assign|Weekend|");
            // After the confirmations are reloaded under the "assign|Weekend|" prefix, the panel
            // buttons and the row are redrawn. The row uses the stored meeting, which may be null.
            RefreshPanelConfirmMarkers();
            var meeting = await repo.FindPublicTalkMeetingAsync(_selectedRow.Date);
            ApplyMeetingToRow(_selectedRow, meeting, PersonNameMap(), SpeakerMap(), OutlineMap());
        }
        catch (Exception ex)
        {
            ShowError("Hiba a kiküldhetőség mentésekor: " + ex.Message);
            if (_selectedRow is not null)
            {
                // Reads the stored state back so the switch does not show a value that failed to
                // save.
                await ShowPublishForWeekAsync(_selectedRow.Date);
            }
        }
    }

    /// <summary>A panel gombjain a visszaigazolás-állapot frissítése.</summary>
    private void RefreshPanelConfirmMarkers()
    {
        // These duty names are the same ones `SyncWeekendConfirmationsAsync` passes to
        // `KeyWeekend`.
        ChairmanButton.Text = PersonName(_panelChairmanId, PanelWeekendKey("Chairman"));
        ReaderButton.Text = PersonName(_panelReaderId, PanelWeekendKey("Reader"));
        ClosingPrayerButton.Text = PersonName(_panelClosingPrayerId, PanelWeekendKey("ClosingPrayer"));
        HostButton.Text = PersonName(_panelHostId, PanelWeekendKey("Host"));
    }

    /// <summary>
    /// Debounces edits: each change bumps the generation and starts a 500 ms delayed save, and only
    /// the latest one writes. For example, changes at 0 ms and 300 ms get generations 5 and 6. The
    /// first wakes at 500 ms, sees 6 and quits; the second saves at 800 ms.
    /// </summary>
    private void OnPanelChanged(object? sender, EventArgs e)
    {
        if (_suppressPanelEvents || _selectedRow is null)
        {
            return;
        }
        _dirty = true;
        var generation = ++_autoSaveGeneration;
        // Fire-and-forget, so the handler returns at once.
        _ = AutoSaveAfterDelayAsync(generation);
    }

    private async Task AutoSaveAfterDelayAsync(int generation)
    {
        try
        {
            await Task.Delay(500);
        }
        catch
        {
            return;
        }
        // A newer edit or a flush has superseded this save.
        if (generation != _autoSaveGeneration)
        {
            return;
        }
        await DoSaveAsync();
    }

    /// <summary>
    /// Saves pending edits at once. Bumping the generation makes any waiting autosave quit instead
    /// of saving a second time.
    /// </summary>
    public async Task FlushAsync()
    {
        if (!_dirty || _selectedRow is null)
        {
            return;
        }
        _autoSaveGeneration++;
        await DoSaveAsync();
    }

    /// <summary>
    /// Writes a confirmation assignment for each of the four weekend duties. Whether the week is
    /// published is passed as the active flag.
    /// </summary>
    private async Task SyncWeekendConfirmationsAsync(ICongregationRepository repo, DateOnly date, PublicTalkMeeting? meeting)
    {
        var by = OnboardingState.MyPersonId;
        var published = await PublishGate.LoadPublishedAsync(repo);
        var active = PublishGate.IsPublished(published, date, ScheduleModule.Weekend);

        var duties = new (string Duty, Guid? PersonId, string Label)[]
        {
            ("Chairman", meeting?.ChairmanId, "Elnöklő (hétvége)"),
            ("Reader", meeting?.ReaderId, "Olvasó (hétvége)"),
            ("ClosingPrayer", meeting?.ClosingPrayerId, "Záró ima (hétvége)"),
            ("Host", meeting?.HostId, "Vendéglátó (hétvége)"),
        };

        foreach (var (duty, assigned, label) in duties)
        {
            var key = AssignmentConfirmations.KeyWeekend(date, duty);
            // An unassigned duty, or every duty when the meeting was deleted, is written as
            // `Guid.Empty`.
            var personId = assigned ?? Guid.Empty;
            try
            {
                // A failing duty is skipped so the remaining duties still get written, and the
                // in-memory cache is updated either way.
                await AssignmentConfirmations.SetAssignmentAsync(repo, key, personId, label, date, by, active);
            }
            catch { }
            _confirm.NoteAssigned(key, personId, active);
        }
    }

    private async Task DoSaveAsync()
    {
        // Autosave and `FlushAsync` can both reach this point, so the lock runs saves one at a
        // time.
        await _saveLock.WaitAsync();
        try
        {
            // Checked again inside the lock, because an earlier save that held the lock may
            // already have written these edits.
            if (!_dirty || _selectedRow is null)
            {
                return;
            }

            int? song = null;
            // A blank song means none. Otherwise the text must parse as an invariant integer of at
            // least 1: " 12 " gives 12, while "0" or "abc" show an error. The early return leaves
            // `_dirty` set, so the next edit tries again.
            if (!string.IsNullOrWhiteSpace(SongEntry.Text))
            {
                if (!int.TryParse(SongEntry.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
                {
                    ShowError("Az ének szám érvénytelen.");
                    return;
                }
                song = number;
            }

            // Clears an earlier error once the input is valid.
            ErrorLabel.IsVisible = false;
            // The row and date are captured so that later awaits still write to this week if the
            // selection changes.
            var row = _selectedRow;
            var date = row.Date;
            var meeting = new PublicTalkMeeting
            {
                Date = date,
                SpeakerId = _panelSpeakerId,
                SpeakerNameOverride = NullIfBlank(_panelSpeakerName),
                OutlineId = _panelOutlineId,
                OutlineTitleOverride = NullIfBlank(_panelOutlineTitle),
                SongNumber = song,
                ChairmanId = _panelChairmanId,
                ReaderId = _panelReaderId,
                ClosingPrayerId = _panelClosingPrayerId,
                HostId = _panelHostId,
                HostRequestId = _panelHostRequestId,
                HostRequestStatus = _panelHostRequestStatus,
                HostResponseNote = _panelHostResponseNote,
                ReminderSent = ReminderCheck.IsChecked,
                Notes = NullIfBlank(NotesEntry.Text),
                SpecialLabel = null,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };
            // Cleared before the writes, so a panel edit made while they run marks the page dirty
            // again and its own autosave (waiting on the lock) writes it; the catch sets it back.
            _dirty = false;

            var repo = await _repositoryProvider.GetRepositoryAsync();
            // An all-empty meeting deletes the stored record instead of saving a blank one, and
            // the confirmation sync then gets null, so all four duties are cleared to
            // `Guid.Empty`.
            if (IsEmpty(meeting))
            {
                await repo.DeletePublicTalkMeetingAsync(date);
                await SyncWeekendConfirmationsAsync(repo, date, null);
                ApplyMeetingToRow(row, null, PersonNameMap(), SpeakerMap(), OutlineMap());
            }
            else
            {
                await repo.SavePublicTalkMeetingAsync(meeting);
                await SyncWeekendConfirmationsAsync(repo, date, meeting);
                ApplyMeetingToRow(row, meeting, PersonNameMap(), SpeakerMap(), OutlineMap());
            }

            // Counts rows that show any content, for the status line.
            var filled = _rows.Count(HasContent);
            StatusLabel.Text = $"Mentve: {ScheduleFormatting.FormatShortDate(date)} · {filled} kitöltve";
        }
        catch (Exception ex)
        {
            _dirty = true;
            ShowError("Hiba a mentés közben: " + ex.Message);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Every listed id, number and text must be unset or blank. A set reminder flag alone keeps the
    /// meeting non-empty.
    /// </summary>
    private static bool IsEmpty(PublicTalkMeeting m)
    {
        return !m.SpeakerId.HasValue
            && !m.OutlineId.HasValue
            && !m.SongNumber.HasValue
            && string.IsNullOrWhiteSpace(m.SpeakerNameOverride)
            && string.IsNullOrWhiteSpace(m.OutlineTitleOverride)
            && !m.ChairmanId.HasValue
            && !m.ReaderId.HasValue
            && !m.ClosingPrayerId.HasValue
            && !m.HostId.HasValue
            && !m.HostRequestId.HasValue
            && !m.ReminderSent
            && string.IsNullOrWhiteSpace(m.Notes)
            && string.IsNullOrWhiteSpace(m.SpecialLabel);
    }

    /// <summary>
    /// Judges the row by its display strings, not by the stored meeting.
    /// </summary>
    private static bool HasContent(PublicTalkRow r)
    {
        return !string.IsNullOrEmpty(r.SpeakerName)
            || !string.IsNullOrEmpty(r.TalkLabel)
            || !string.IsNullOrEmpty(r.SongLabel)
            || !string.IsNullOrEmpty(r.ChairmanName)
            || !string.IsNullOrEmpty(r.ReaderName)
            || !string.IsNullOrEmpty(r.ClosingPrayerName)
            || !string.IsNullOrEmpty(r.HostName)
            || !string.IsNullOrEmpty(r.NotesGlyph);
    }

    /// <summary>
    /// `ToDictionary` throws on a duplicate id; inside `DoSaveAsync` that surfaces as a save error.
    /// </summary>
    private Dictionary<Guid, string> PersonNameMap() =>
        _people.ToDictionary(p => p.Id, p => p.DisplayName);

    private Dictionary<Guid, Speaker> SpeakerMap() =>
        _speakers.ToDictionary(s => s.Id);

    private Dictionary<Guid, PublicTalkOutline> OutlineMap() =>
        _outlines.ToDictionary(o => o.Id);

    /// <summary>
    /// Trims kept text, so "  abc " becomes "abc" and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The label stays visible until a later save gets past its song check.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    /// <summary>
    /// Asks first, then seeds, reloads the page and shows the summary text the seeder returns.
    /// </summary>
    private async void OnSeedDemoClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlert("Demo adatok", "Feltöltöm a nyilvános beosztást visszamenőleges demo adatokkal (gyülekezetek, előadók repertoárral, több évnyi múltbeli vasárnap)?", "Feltöltés", "Mégse"))
        {
            return;
        }
        StatusLabel.Text = "Demo adatok feltöltése…";
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var summary = await PublicTalkDemoSeeder.SeedAsync(repo);
            await LoadAsync();
            await DisplayAlert("Demo adatok", summary, "OK");
        }
        catch (Exception ex)
        {
            ShowError("Hiba a demo adatok feltöltésekor: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks first, then clears the demo data, reloads the page and shows the returned summary.
    /// </summary>
    private async void OnClearDemoClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlert("Demo törlése", "Törlöm az összes demó adatot: a demó előadókat, a demó gyülekezeteket és a hozzájuk tartozó (visszamenőleges) beosztásokat. A saját adataid megmaradnak. Folytatod?", "Törlés", "Mégse"))
        {
            return;
        }
        StatusLabel.Text = "Demo adatok törlése…";
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var summary = await PublicTalkDemoSeeder.ClearAsync(repo);
            await LoadAsync();
            await DisplayAlert("Demo törlése", summary, "OK");
        }
        catch (Exception ex)
        {
            ShowError("Hiba a demo adatok törlésekor: " + ex.Message);
        }
    }
}
