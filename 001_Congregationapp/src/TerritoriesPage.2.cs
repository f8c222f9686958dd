using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    /// <summary>
    /// Members take the values 0 to 4 in declaration order.
    /// </summary>
    private enum SortCol { Number, City, Holder, Out, Done }
}
