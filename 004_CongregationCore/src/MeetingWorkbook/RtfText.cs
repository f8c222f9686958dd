namespace Congregation.Core.MeetingWorkbook;

/// <summary>
/// Minimal, dependency-free RTF (Rich Text Format) -> plain-text decoder.
/// </summary>
public static class RtfText
{
    /// <summary>
    /// Destinations whose entire group should be skipped, not emitted.
    /// </summary>
    private static readonly HashSet<string> SkipDestinations = new(StringComparer.OrdinalIgnoreCase)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "revtbl",
        "rsidtbl", "generator", "xmlopen", "xmlclose",
        "field", "fldinst", "themedata", "colorschememapping", "latentstyles",
    };

    /// <summary>
    /// Per thread; unset (null) reads as 1, so every thread starts from the RTF default.
    /// </summary>
    [ThreadStatic]
    private static int? _defaultUcStore;

    /// <summary>
    /// CP1250 high-byte (0x80-0xFF) -> Unicode.
    /// </summary>
    private const string Cp1250High = "€�‚�„…†‡�‰Š‹ŚŤŽŹ�‘’“”•–—�™š›śťžź\u00A0ˇ˘Ł¤Ą¦§¨©Ş«¬\u00AD®Ż°±˛ł´µ¶·¸ąş»Ľ˝ľżŔÁÂĂÄĹĆÇČÉĘËĚÍÎĎĐŃŇÓÔŐÖ×ŘŮÚŰÜÝŢßŕáâăäĺćçčéęëěíîďđńňóôőö÷řůúűüýţ˙";

    /// <summary>
    /// Wraps the per-thread store so parsing on one thread cannot change another thread's default.
    /// </summary>
    private static int _defaultUc
    {
        get => _defaultUcStore ?? 1;
        set => _defaultUcStore = value;
    }

    /// <summary>
    /// Plain text of an RTF document: \par and \line end lines, \tab is a tab, \'hh is a CP1250
    /// byte, \uN a Unicode character followed by \ucN fallback characters that are skipped;
    /// groups of the skipped destinations and of \* destinations are left out.
    /// </summary>
    public static string ToPlainText(string rtf)
    {
        var sb = new System.Text.StringBuilder();
        var stack = new Stack<(bool Skip, int Uc)>();
        bool skip = false;
        int uc = _defaultUc, pendingSkip = 0;
        var groupStart = false;
        for (var i = 0; i < rtf.Length; i++)
        {
            var ch = rtf[i];
            if (ch == '{') { stack.Push((skip, uc)); groupStart = true; continue; }
            if (ch == '}') { if (stack.Count > 0) (skip, uc) = stack.Pop(); pendingSkip = 0; groupStart = false; continue; }
            var atGroupStart = groupStart;
            groupStart = false;
            if (ch == '\\' && i + 1 < rtf.Length)
            {
                var next = rtf[i + 1];
                if (next == '\'' && i + 3 < rtf.Length
                    && byte.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                {
                    i += 3;
                    if (pendingSkip > 0) { pendingSkip--; continue; }
                    if (!skip) sb.Append(b < 0x80 ? (char)b : Cp1250High[b - 0x80]);
                    continue;
                }
                if (!char.IsAsciiLetter(next))
                {
                    i++;
                    if (next == '*' && atGroupStart) { skip = true; continue; }
                    if (pendingSkip > 0) { pendingSkip--; continue; }
                    if (skip) continue;
                    if (next is '\\' or '{' or '}') sb.Append(next);
                    else if (next == '~') sb.Append('\u00A0');
                    else if (next == '_') sb.Append('-');
                    continue;
                }
                var start = i + 1;
                var j = start;
                while (j < rtf.Length && char.IsAsciiLetter(rtf[j])) j++;
                var word = rtf[start..j];
                var numStart = j;
                if (j < rtf.Length && (rtf[j] == '-' || char.IsAsciiDigit(rtf[j]))) j++;
                while (j < rtf.Length && char.IsAsciiDigit(rtf[j])) j++;
                int? arg = j > numStart && int.TryParse(rtf.AsSpan(numStart, j - numStart), out var a) ? a : null;
                // A space after a control word belongs to the word.
                if (j < rtf.Length && rtf[j] == ' ') j++;
                i = j - 1;
                if (atGroupStart && SkipDestinations.Contains(word)) { skip = true; continue; }
                if (word == "uc") { uc = arg ?? 1; continue; }
                if (pendingSkip > 0) { pendingSkip--; continue; }
                if (skip) continue;
                switch (word)
                {
                    case "par" or "line": sb.Append('\n'); break;
                    case "tab": sb.Append('\t'); break;
                    case "u" when arg is { } code:
                        sb.Append((char)(code < 0 ? code + 65536 : code));
                        pendingSkip = uc;
                        break;
                }
                continue;
            }
            if (ch is '\r' or '\n') continue;
            if (pendingSkip > 0) { pendingSkip--; continue; }
            if (!skip) sb.Append(ch);
        }
        return sb.ToString();
    }
}
