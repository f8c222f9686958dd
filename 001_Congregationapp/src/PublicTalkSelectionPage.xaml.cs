using System.Globalization;
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.Core.PublicTalks;

namespace Congregation.App;

public partial class PublicTalkSelectionPage : ContentPage
{
    private static readonly Color BgGave = Color.FromArgb("#D7F0DB");
    private static readonly Color BgRepertoire = Color.FromArgb("#FFF6CC");
    private static readonly Color BgNone = Colors.White;
    private static readonly Color MarkGaveColor = Color.FromArgb("#2E8B57");
    private static readonly Color MarkRepertoireColor = Color.FromArgb("#B8860B");

    private static readonly string[] OutlineFilterOptions =
    {
        "Összes előadás",
        "A kiválasztott előadó előadásai",
        "Legalább 1 éve nem tartott",
        "Legalább 2 éve nem tartott",
        "Legalább 3 éve nem tartott",
    };

    // Normalizálja a szolgálati lista beépített számsorát: a régi "1,2,3" és az
    // új "1-3" formátumból egyaránt kiszűri az előadásszámokat és ",  "
    // szeparátorral fűzi össze.
    private static string NormalizeNumbers(string? raw)
    {
        // Splitting on both ',' and '-' turns "1-3" into its two endpoints, 1 and 3. Tokens that
        // are not integers are dropped, duplicates are kept, and null or empty input gives an
        // empty string.
        var nums = (raw ?? "")
            .Split(new[] { ',', '-' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(t => int.TryParse(t, out _))
            .Select(t => int.Parse(t))
            .OrderBy(n => n)
            .Select(n => n.ToString(CultureInfo.InvariantCulture));
        return string.Join(",  ", nums);
    }

    private static HashSet<int> ParseTalkNumbers(string? raw)
    {
        var set = new HashSet<int>();
        // Every digit run counts whatever surrounds it, so "12a, 5-7" yields {12, 5, 7}. Runs too
        // large for int are skipped silently.
        foreach (Match m in Regex.Matches(raw ?? "", @"\d+"))
            if (int.TryParse(m.Value, out int n)) set.Add(n);
        return set;
    }

    /// <summary>
    /// A null date shows as a dash. The invariant culture keeps the dotted year-first form on any
    /// device locale.
    /// </summary>
    private static string FormatDate(DateOnly? d) =>
        d?.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "–";
}
