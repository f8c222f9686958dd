using Congregation.Core.Dates;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.FieldService.Pages;

public partial class CircuitOverseerPage : ContentPage
{
    /// <summary>
    /// The repository provider and settings are taken as arguments; only the XAML layout is built
    /// here.
    /// </summary>
    public CircuitOverseerPage(
        FieldServiceRepositoryProvider repositoryProvider,
        AppSettings settings)
    {
        InitializeComponent();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnFullProgramToggled(object? sender, CheckedChangedEventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnAppearing()
    {
        base.OnAppearing();
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowEmptyState()
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnVisitSelected(object? sender, SelectionChangedEventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnAddClicked(object? sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowDetail(CongregationEvent ev)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void BuildFullProgram(CongregationEvent ev)
    {
        FullProgramPanel.Children.Clear();
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnAddOutreachClicked(object? sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddOutreachEditor(CoOutreachSlot slot)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnAddSlotClicked(object? sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddSlotEditor(CoFieldServiceSlot slot)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RefreshSlotsEmptyState()
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnSaveClicked(object? sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Fail(string message)
    {
        return;
    }
}
