/*
 * Saves the field-service occurrences chosen on the page. Toggle handlers read the current
 * occurrence from the in-memory `_assignments` map and pass a changed copy to
 * `SaveOccurrenceAsync`. That method either deletes or upserts the repository row, updates the map
 * to match, and syncs field confirmations. A Combined toggle then reloads the page and reselects
 * the row, while a publish toggle updates its own cell in place.
 */
using Congregation.App.Onboarding;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using Congregation.Core.Sync;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Congregation.App;

public partial class SzantofoldiPage : ContentPage
{
    private static readonly string[] DayNames = ["Vasárnap", "Hétfő", "Kedd", "Szerda", "Csütörtök", "Péntek", "Szombat"];

    private async void OnCombinedToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressCombinedToggle || _selectedRow == null || _selectedRow.IsCoVisitNotice) return;
        var row = _selectedRow;
        // When the slot has no entry, `occ` keeps its default value, so a missing slot counts as
        // an empty occurrence; if Combined already equals the switch, nothing is saved.
        _assignments.TryGetValue((row.Date, row.StartTime), out var occ);
        if (occ.Combined == e.Value) return;

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await SaveOccurrenceAsync(row.Date, row.StartTime, occ with { Combined = e.Value }, repo);
        // Date and time are copied before `LoadAsync`, which rebuilds `_rows`; the row is found
        // again by the same date and time, else by the first non-notice row of that date.
        var savedDate = row.Date;
        var savedTime = row.StartTime;
        await LoadAsync();
        var selected = _rows.FirstOrDefault(r => r.Date == savedDate && r.StartTime == savedTime)
                     ?? _rows.FirstOrDefault(r => r.Date == savedDate && !r.IsCoVisitNotice);
        if (selected != null)
            SelectRow(selected);
    }

    private async Task SaveOccurrenceAsync(DateOnly date, TimeOnly time, FieldServiceOccurrence occ, ICongregationRepository repo)
    {
        // The stored slot is read only to carry its GroupId over, since the occurrence does not
        // hold one.
        var existingSlot = (await repo.GetFieldServiceAssignmentsInRangeAsync(date, date))
            .FirstOrDefault(x => x.StartTime == time);

        // The row is deleted only when nothing is set (published included) and no GroupId is kept, because a saved
        // GroupId is not part of the occurrence and would otherwise be lost.
        if (occ.ConductorId == null && occ.HostId == null && occ.TechnicianId == null
            && occ.Note == null && !occ.Combined && !occ.Published && existingSlot?.GroupId == null)
        {
            await repo.DeleteFieldServiceAssignmentAsync(date, time);
            _assignments.Remove((date, time));
            // Confirmations are synced after a delete too, so they follow the now-empty slot.
            await SyncFieldConfirmationsAsync(repo, date, time, occ);
            return;
        }

        var saved = new FieldServiceAssignment
        {
            Date = date,
            StartTime = time,
            ConductorId = occ.ConductorId,
            HostId = occ.HostId,
            TechnicianId = occ.TechnicianId,
            Note = occ.Note,
            GroupId = existingSlot?.GroupId,
            Combined = occ.Combined,
            Published = occ.Published,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        };
        await repo.SaveFieldServiceAssignmentAsync(saved);
        // The map is updated only after the repository save returns, keeping it in step with
        // storage.
        _assignments[(date, time)] = occ;
        await SyncFieldConfirmationsAsync(repo, date, time, occ);
    }

    private async Task TogglePublishAsync(SzantofoldiRow row)
    {
        _assignments.TryGetValue((row.Date, row.StartTime), out var occ);
        var updated = occ with { Published = !occ.Published };
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await SaveOccurrenceAsync(row.Date, row.StartTime, updated, repo);
        // Exceptions from activating confirmations are caught, so the publish cell below is still
        // updated after the save.
        try
        {
            await AssignmentConfirmations.SetFieldOccurrenceActiveAsync(
                repo, row.Date, row.StartTime, updated.Published, OnboardingState.MyPersonId);
        }
        catch
        {
        }

        if (_publishCells.TryGetValue(row, out var cell))
        {
            cell.Text = updated.Published ? "☑" : "☐";
            cell.TextColor = updated.Published ? (Color)Application.Current!.Resources["Success"] : SecondaryText;
        }
    }
}
