using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class GyulekezetiEsemenyekPage : ContentPage
{
}
