namespace Congregation.App;

public partial class KofSzolgalatiHetPage : ContentPage
{
}
