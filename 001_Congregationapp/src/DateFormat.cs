using System.Globalization;

namespace Congregation.App;

/// <summary>Dates as the pages show them.</summary>
public static class DateFormat
{
    /// <summary>A DateOnly? as a short date of the current culture; empty for none.</summary>
    public static readonly IValueConverter LocaleShortText = new ShortDateConverter();

    public static string Short(DateOnly? date) => date?.ToString("d", CultureInfo.CurrentCulture) ?? "";

    private sealed class ShortDateConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Short(value as DateOnly?);
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
