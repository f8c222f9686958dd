using Congregation.FieldService.Storage;
using System;

namespace Congregation.FieldService.Pages;

public partial class UnavailabilityPage : ContentPage
{
    public UnavailabilityPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        // InitializeComponent builds the controls declared in the page's XAML, so it must run
        // before anything touches them.
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
    }

    private void OnAddClicked(object sender, EventArgs e)
    {
    }

    private void OnRemoveClicked(object sender, EventArgs e)
    {
    }
}
