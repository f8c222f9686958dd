namespace Congregation.App;

public partial class FaliujsagPage : ContentPage
{
}
