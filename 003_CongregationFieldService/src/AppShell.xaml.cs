namespace Congregation.FieldService;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // Builds the shell declared in AppShell.xaml; the markup declares no routes or items.
        InitializeComponent();
    }
}
