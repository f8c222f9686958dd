using System.Net.Http;
using System.Web;
using Microsoft.Maui.Controls;

namespace Congregation.App
{
    public partial class PublicTalkSelectionPage : ContentPage
    {
    }
}
