namespace Congregation.App;

// Holds the shell's print shortcut hand-over while PrintPage's own files wait in the csproj's
// "Not built yet" group; deleted when PrintPage builds.
public partial class PrintPage : ContentPage
{
    public static string? PendingSourceRoute { get; set; }
}
