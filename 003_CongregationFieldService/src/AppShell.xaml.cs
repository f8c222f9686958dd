namespace Congregation.FieldService;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // Builds the shell declared in AppShell.xaml: one flyout item per top-level page.
        InitializeComponent();
    }
}
