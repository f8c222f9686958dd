/*
 * Modal page that collects auto-assignment options (month count, which roles to fill, whether to
 * keep existing entries) and hands them to the caller as a task result. The constructor unchecks
 * and disables each role whose candidate pool count is zero. ShowAsync pushes the page and returns
 * the task, which OK, Cancel or the page disappearing resolves through Complete.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;

namespace Congregation.App;

public partial class FieldServiceAutoAssignPage : ContentPage
{
    /// <summary>
    /// Awaited by the ShowAsync caller; a null result means cancelled or closed without OK.
    /// </summary>
    private readonly TaskCompletionSource<FieldServiceAutoAssignResult?> _tcs = new();
    private bool _completed; // osztott befejezési jelző: a gombok és az OnDisappearing közt

    public FieldServiceAutoAssignPage(int conductorPoolCount, int hostPoolCount, int technicianPoolCount)
    {
        InitializeComponent();

        // Ha nincs legalább egy megfelelő személy, a beosztás nem futtatható rájuk — előre letiltjuk.
        if (conductorPoolCount == 0)
        {
            ConductorCheck.IsChecked = false;
            ConductorCheck.IsEnabled = false;
            ConductorLabel.Text = "Levezető beosztása (nincs megfelelő megbízatású személy)";
        }
        if (hostPoolCount == 0)
        {
            HostCheck.IsChecked = false;
            HostCheck.IsEnabled = false;
            HostLabel.Text = "Helyszín beosztása (nincs bejelölt gazda a személyeknél)";
        }
        if (technicianPoolCount == 0)
        {
            TechnicianCheck.IsChecked = false;
            TechnicianCheck.IsEnabled = false;
            TechnicianLabel.Text = "Technikus beosztása (nincs Technikus megbízatású személy)";
        }
    }

    public Task<FieldServiceAutoAssignResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited, so the caller gets the task at once; it finishes only when
        // Complete runs.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // After OK or Cancel has popped the page, this call changes nothing, because the flag
        // keeps the first result.
        Complete(null, false);
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        // Null text counts as empty; for example " 6 " gives 6, while "abc", "0" and "-3" show the
        // error and keep the page open.
        if (!int.TryParse((MonthsEntry.Text ?? "").Trim(), out var months) || months <= 0)
        {
            ErrorLabel.Text = "Adj meg egy pozitív hónap-számot.";
            ErrorLabel.IsVisible = true;
            return;
        }
        // Roles disabled for an empty pool were unchecked in the constructor, so they count as not
        // chosen here.
        if (ConductorCheck.IsChecked == false && HostCheck.IsChecked == false && TechnicianCheck.IsChecked == false)
        {
            ErrorLabel.Text = "Válassz legalább egyet: Levezető, Helyszín vagy Technikus.";
            ErrorLabel.IsVisible = true;
            return;
        }
        Complete(new FieldServiceAutoAssignResult(months, ConductorCheck.IsChecked, HostCheck.IsChecked,
            TechnicianCheck.IsChecked, KeepExistingCheck.IsChecked));
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        Complete(null);
    }

    /// <summary>Az eredményt egyszer oldja fel (az osztott jelző védi), és kérésre
    /// le is veszi a modális lapot. pop=false a rendszer-bezárásnál (a lap már eltűnt).</summary>
    private void Complete(FieldServiceAutoAssignResult? result, bool pop = true)
    {
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(result);
        }
        if (pop)
            Navigation.PopModalAsync();
    }
}
