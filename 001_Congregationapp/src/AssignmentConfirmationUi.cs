/*
 * Turns a link label and a hidden text label into an expandable explanation. Tapping the
 * underlined link shows or hides the text and swaps the arrow in the link.
 */
namespace Congregation.App;

/// <summary>The "how it works" text of the assignment-confirmation switch, opened and closed by its link.</summary>
public static class AssignmentConfirmationUi
{
    private const string Closed = "Hogyan működik? ▸";
    private const string Open = "Hogyan működik? ▾";

    public static void WireExpandable(Label link, Label full)
    {
        link.Text = Closed;
        link.TextDecorations = TextDecorations.Underline;
        full.Text = "Bekapcsolva a publikált beosztásokról a beosztott értesítést kap, és az „Elvállalom” / „Nem vállalom” válaszáig "
            + "a neve függőben marad a programtervben. Kikapcsolva a publikált beosztás azonnal megjelenik, visszajelzés nélkül; "
            + "kikapcsoláskor a függő visszajelzések törlődnek.";
        full.IsVisible = false;
        // Call this once per label pair. A second call adds another recognizer, and the two
        // toggles would cancel each other on every tap.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            full.IsVisible = !full.IsVisible;
            // The link text is derived from the new visibility, so the arrow and the text cannot
            // drift apart.
            link.Text = full.IsVisible ? Open : Closed;
        };
        link.GestureRecognizers.Add(tap);
    }
}
