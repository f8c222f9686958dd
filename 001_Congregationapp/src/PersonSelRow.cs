using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;

namespace Congregation.App;

/// <summary>
/// One row of the person selection list (PersonSelectionPage): name, when the person last did the
/// chosen duty, their last assignment, and a warning mark for same-week duties or unavailability.
/// </summary>
public sealed class PersonSelRow
{
    public PersonSelRow(Person person, DateOnly? lastDate, LamAssignment? last, (string? Text, bool Unavailable) warn, bool isCurrent)
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Id = person.Id;
        LastName = person.LastName ?? person.DisplayName;
        FirstName = person.FirstName ?? "";
        LastDate = lastDate;
        LastLabel = lastDate?.ToString("yyyy.MM.dd.") ?? "—";
        LastDutyLabel = last is null ? "" : $"{last.Date:yyyy.MM.dd.} {last.Label}";
        WarnText = warn.Text;
        IconGlyph = warn.Text is null ? "" : warn.Unavailable ? "⛔" : "⚠";
        IconColor = warn.Unavailable ? Color.FromArgb("#C62828") : Color.FromArgb("#E08A00");
        RowBackground = warn.Unavailable
            ? Color.FromArgb(dark ? "#3A1E22" : "#FDECEC")
            : Color.FromArgb(dark ? "#1A1A2A" : "#FFFFFF");
        PrimaryColor = Color.FromArgb(dark ? "#F0F0F5" : "#1A1A1A");
        SecondaryColor = Color.FromArgb(dark ? "#A0A0B4" : "#5A5A66");
        RowFont = isCurrent ? FontAttributes.Bold : FontAttributes.None;
        RowFontSize = FontScale.Get(13);
    }

    public Guid Id { get; }
    public string LastName { get; }
    public string FirstName { get; }
    public DateOnly? LastDate { get; }
    public string LastLabel { get; }
    public string LastDutyLabel { get; }
    public string? WarnText { get; }
    public string IconGlyph { get; }
    public Color IconColor { get; }
    public Color RowBackground { get; }
    public Color PrimaryColor { get; }
    public Color SecondaryColor { get; }
    public FontAttributes RowFont { get; }
    public double RowFontSize { get; }
}

/// <summary>One line of the selected person's history in PersonSelectionPage.</summary>
public sealed record PersonHistItem(string DateLabel, string Label);
