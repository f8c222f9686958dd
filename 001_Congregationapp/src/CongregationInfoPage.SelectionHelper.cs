/*
 * Adds to the page's nested selection helper a method that pairs a string with true.
 */
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class CongregationInfoPage : ContentPage
{
    private sealed partial class SelectionHelper
    {
        /// <summary>
        /// The input comes back unchanged, null included, and the flag is always true.
        /// </summary>
        private static (string, bool) WithFlagSet(string value) => (value, true);
    }
}
