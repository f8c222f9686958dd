using System.Text;

namespace Congregation.Core.Printing;

/// <summary>Wraps page chunks into one A4 HTML document, one section (page break) per non-empty chunk.</summary>
public static class HtmlPrintable
{
    public static string Paginate(List<StringBuilder> pages, string? className = null, bool landscape = false)
    {
        var sb = new StringBuilder("<!DOCTYPE html><html lang='hu'><head><meta charset='utf-8'/><style>")
            .Append($"@page{{size:A4 {(landscape ? "landscape" : "portrait")};margin:10mm}}*{{box-sizing:border-box}}")
            .Append("body{margin:0;padding:0;font-family:Arial,sans-serif;font-size:10px;line-height:1.25;color:#1a1a1a}")
            .Append(".sp{page-break-after:always}.sp:last-child{page-break-after:auto}")
            .Append("h1{font-size:15px;margin:4px 0}h2{font-size:13px;margin:4px 0}h3{font-size:11px;margin:6px 0 3px}")
            .Append("table{width:100%;border-collapse:collapse;margin:2px 0 8px}th,td{padding:2px 5px;border:1px solid #aaa;text-align:left;vertical-align:top}")
            .Append("th{background:#eee}.r1o{background:#f4f4f4}.n1{font-weight:bold}.wks{display:flex;gap:10px}.wk{flex:1;min-width:0}")
            .Append("</style><title></title></head><body");
        if (className is not null) sb.Append($" class=\"{className}\"");
        sb.Append('>');
        foreach (var p in pages.Where(p => p.Length > 0))
            sb.Append("<section class=\"sp\">").Append(p).Append("</section>");
        return sb.Append("</body></html>").ToString();
    }
}

public static class IndexPrinter
{
    public static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
}

public static class AttendanceCalculator
{
    /// <summary>A total for a form cell: zero stays blank (white).</summary>
    public static string WhiteTotal(int total) => total == 0 ? "" : total.ToString();
}

public static class TranslitForPrint
{
    /// <summary>Legacy Latin-1 stand-ins of the Hungarian double-acute letters become the real ones.</summary>
    public static string Convert(string? s) => (s ?? "")
        .Replace('õ', 'ő').Replace('û', 'ű').Replace('Õ', 'Ő').Replace('Û', 'Ű');
}

public static class PersonNames
{
    /// <summary>Hungarian order: family name first.</summary>
    public static string Format(string? firstName, string? lastName) =>
        string.Join(" ", new[] { lastName, firstName }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
}

public static class CongregationLabels
{
    /// <summary>"Name (circuit, number, language)", leaving out the blank parts.</summary>
    public static string Full(string? name, string? circuit, string? number, string? language)
    {
        var extra = string.Join(", ", new[] { circuit, number, language }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return extra.Length == 0 ? name ?? "" : $"{name} ({extra})";
    }
}
