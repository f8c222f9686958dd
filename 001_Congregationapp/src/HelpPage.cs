/*
 * Builds a static help page from the same section list the shell's flyout uses. Each section
 * becomes a heading and each of its pages a button that navigates to that page's route.
 */
namespace Congregation.App;

/// <summary>Súgó: the shell's sections and their pages; a page's name opens it.</summary>
public class HelpPage : ContentPage
{
    public HelpPage()
    {
        Title = "Súgó";
        var list = new VerticalStackLayout { Padding = new Thickness(24, 20), Spacing = 6 };
        list.Children.Add(new Label { Text = "Súgó", Style = (Style)Application.Current!.Resources["PageTitle"] });
        list.Children.Add(new Label
        {
            Text = "Az app részei a bal oldali sávon szakaszokba rendezve. Egy oldal nevére kattintva az oldal megnyílik.",
            Style = (Style)Application.Current.Resources["BodyLabel"],
        });
        foreach (var section in AppShell.BuildFlyoutSections())
        {
            list.Children.Add(new Label { Text = $"{section.Icon} {section.Title}", Style = (Style)Application.Current.Resources["SectionTitle"], Margin = new Thickness(0, 10, 0, 0) });
            foreach (var link in section.Links)
            {
                var open = new Button { Text = link.Title, HorizontalOptions = LayoutOptions.Start };
                open.Clicked += async (_, _) =>
                {
                    // The "//" prefix makes this an absolute Shell route. Any navigation error is
                    // swallowed, so a bad route simply leaves the help page open.
                    try { await Shell.Current.GoToAsync("//" + link.Route); } catch { }
                };
                list.Children.Add(open);
            }
        }
        Content = new ScrollView { Content = list };
    }
}
