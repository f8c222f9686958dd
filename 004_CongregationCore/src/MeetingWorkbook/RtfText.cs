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
    /// ThreadStatic initializers run only on the first thread to touch the type; other threads see
    /// 0, not 1.
    /// </summary>
    [ThreadStatic]
    private static int _defaultUcStore = 1;

    /// <summary>
    /// CP1250 high-byte (0x80-0xFF) -> Unicode.
    /// </summary>
    private const string Cp1250High = "€�‚�„…†‡�‰Š‹ŚŤŽŹ�‘’“”•–—�™š›śťžź\u00A0ˇ˘Ł¤Ą¦§¨©Ş«¬\u00AD®Ż°±˛ł´µ¶·¸ąş»Ľ˝ľżŔÁÂĂÄĹĆÇČÉĘËĚÍÎĎĐŃŇÓÔŐÖ×ŘŮÚŰÜÝŢßŕáâăäĺćçčéęëěíîďđńňóôőö÷řůúűüýţ˙";

    /// <summary>
    /// Wraps the per-thread store so parsing on one thread cannot change another thread's default.
    /// </summary>
    private static int _defaultUc
    {
        get => _defaultUcStore;
        set => _defaultUcStore = value;
    }
}
