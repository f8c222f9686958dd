using Congregation.FieldService.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using Congregation.Core.Storage;

namespace Congregation.FieldService.Pages;

public partial class BackupPage : ContentPage
{
    /// <summary>
    /// The repository provider is taken for export and import; the constructor only builds the XAML
    /// layout.
    /// </summary>
    public BackupPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnExportClicked(object sender, EventArgs e)
    {
        return;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnImportClicked(object sender, EventArgs e)
    {
        return;
    }
}
