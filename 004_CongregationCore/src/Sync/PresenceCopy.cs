namespace Congregation.Core.Sync;

public static class PresenceCopy
{
    public static string RelativeText(DateTimeOffset value, DateTimeOffset now)
    {
        // Truncated to whole seconds; a future value gives a negative count and reads "agora".
        var seconds = (long)(now - value).TotalSeconds;
        // Up to 15 seconds counts as now.
        if (seconds <= 15) return "agora";
        if (seconds < 60) return "ha " + seconds + "s";
        // Integer division, e.g. 150 s gives 2 min and 7200 s gives 2h.
        var minutes = seconds / 60;
        if (minutes < 60) return "ha " + minutes + " min";
        var hours = minutes / 60;
        return "ha " + hours + "h";
    }
}
