using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Heti program áttekintő: a kiválasztott hetek programja, álló lapon hetente egy, fektetett lapon
/// két hét egymás mellett.
/// </summary>
public static class WeeklyOverviewPrinter
{
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, IReadOnlyList<DateOnly> weeks,
        bool withFieldService, bool withAddress, bool landscape)
    {
        var blocks = await WeeklyProgramPrinter.WeekBlocksAsync(repo, weeks, withFieldService, withAddress).ConfigureAwait(false);
        return HtmlPrintable.Paginate(WeeklyProgramPrinter.Sheets(blocks, landscape ? 2 : 1), landscape: landscape);
    }
}
