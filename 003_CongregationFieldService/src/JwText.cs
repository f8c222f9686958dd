namespace Congregation.FieldService;

/// <summary>UI texts shared by the pages.</summary>
public static class JwText
{
    private static readonly string[] Days = ["vasárnap", "hétfő", "kedd", "szerda", "csütörtök", "péntek", "szombat"];

    /// <summary>The Hungarian name of the weekday.</summary>
    public static string DayFromSunday(DayOfWeek day) => Days[(int)day];
}
