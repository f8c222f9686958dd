using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Formats event data for display.
/// </summary>
internal static class ScheduleFormatting
{
    private static readonly System.Globalization.CultureInfo HungarianCulture = System.Globalization.CultureInfo.GetCultureInfo("hu-HU");

    /// <summary>
    /// Formats a date with Hungarian day name.
    /// Example: "2026. május 3., vasárnap"
    /// </summary>
    public static string FormatDate(System.DateOnly date)
    {
        // Month and day names come from hu-HU.
        return date.ToString("yyyy. MMMM d., dddd", HungarianCulture);
    }

    /// <summary>
    /// Short date format: "2026. 05. 03."
    /// </summary>
    public static string FormatShortDate(System.DateOnly date)
    {
        return date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Schedule period label: "2026.05.01. – 2026.05.31."
    /// </summary>
    public static string FormatRange(System.DateOnly start, System.DateOnly end)
    {
        // Invariant culture keeps the digits and Gregorian calendar fixed whatever the device
        // culture, e.g. "2026.05.01. – 2026.05.31.".
        return start.ToString("yyyy.MM.dd.", System.Globalization.CultureInfo.InvariantCulture) +
               " – " +
               end.ToString("yyyy.MM.dd.", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Day of week in Hungarian with proper capitalization.
    /// </summary>
    public static string DayOfWeekToHungarian(System.DayOfWeek dayOfWeek)
    {
        var dayName = HungarianCulture.DateTimeFormat.GetDayName(dayOfWeek);
        // Upper-cases only the first letter, using Hungarian casing rules, so "vasárnap" becomes
        // "Vasárnap". An empty day name would throw here.
        return char.ToUpper(dayName[0], HungarianCulture) + dayName[1..];
    }

    /// <summary>
    /// Convert AssignmentSlotStatus to display string.
    /// </summary>
    public static string StatusToHungarian(AssignmentSlotStatus status)
    {
        // Any value not listed, including a newly added status, shows its enum name (or number)
        // untranslated instead of throwing.
        return status switch
        {
            AssignmentSlotStatus.Draft => "Vázlat",
            AssignmentSlotStatus.Published => "Közzétéve",
            AssignmentSlotStatus.Confirmed => "Megerősítve",
            AssignmentSlotStatus.SwapRequested => "Csere kérve",
            AssignmentSlotStatus.Cancelled => "Törölve",
            _ => status.ToString()
        };
    }
}
