using System.Text.Json;

namespace Congregation.Core.PublicTalks;

/// <summary>Parses the JW.org test outline feed.</summary>
public static class OutlineFeedParser
{
    /// <summary>
    /// Keys are tried in this order; the first present one supplies the number.
    /// </summary>
    private static readonly string[] NumberKeys = { "number", "num", "id" };
    /// <summary>
    /// Same order rule for the title: "title" wins over "outline", then "name".
    /// </summary>
    private static readonly string[] TitleKeys = { "title", "outline", "name" };
}
