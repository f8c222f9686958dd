using Congregation.Core.Ui;

namespace Congregation.App;

/// <summary>The "how it works" link of the confirmation setting: a tap opens or closes the full text.</summary>
public static class AssignmentConfirmationUi
{
    public static void WireExpandable(Label link, Label full)
    {
        full.Text = AssignmentConfirmationCopy.FullDescription;
        full.IsVisible = false;
        link.Text = AssignmentConfirmationCopy.HowItWorksTitle + " ▸";
        link.TextDecorations = TextDecorations.Underline;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            full.IsVisible = !full.IsVisible;
            link.Text = AssignmentConfirmationCopy.HowItWorksTitle + (full.IsVisible ? " ▾" : " ▸");
        };
        link.GestureRecognizers.Add(tap);
    }
}
