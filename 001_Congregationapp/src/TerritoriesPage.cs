using System.Timers;
using Congregation.App.Services;
using Congregation.Core.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using static Microsoft.Maui.Controls.Grid;

namespace Congregation.App;

[XamlFilePath("TerritoriesPage.xaml")]
public partial class TerritoriesPage : ContentPage
{
    private sealed partial class TerritoryScope
    {
        /// <summary>
        /// Declared explicitly so a parameterless constructor stays available; C# drops the
        /// implicit one once any other constructor exists.
        /// </summary>
        public TerritoryScope()
        {
        }
    }
}
