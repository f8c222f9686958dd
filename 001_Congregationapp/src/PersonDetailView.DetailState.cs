namespace Congregation.App;

public partial class PersonDetailView : Microsoft.Maui.Controls.ContentView
{
    private sealed partial class DetailState
    {
    }
}
