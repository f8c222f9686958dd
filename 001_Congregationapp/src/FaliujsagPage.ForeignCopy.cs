/*
 * Turns raw notice rows into NoticeRow items and shows them in NoticeList. TryParseExpiry gives
 * each row a day count and an expiry label. The row template from CreateNoticeRowTemplate draws
 * each item. LookupColor supplies the template's theme colors. Read state, keyed by event id, only
 * changes a row's background tint.
 */
using System.Globalization;
using Congregation.App.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Congregation.App;

public partial class FaliujsagPage
{
    public void PopulateNotices(
        IEnumerable<(string EventId, string Congregation, string Type, string DateUtc, string Title)> rows,
        IReadOnlySet<string>? readIds)
    {
        // A null set means no notice counts as read, so every row gets the transparent background.
        var read = readIds ?? new HashSet<string>();
        // Rows with a day count come first, in ascending order so the most overdue lead; rows
        // without one follow, ordered by title. For days -3, 5 and none, the order is -3, 5, then
        // none.
        var noticeRows = rows
            .Select(r =>
            {
                var isRead = read.Contains(r.EventId);
                var (days, expiryLabel) = TryParseExpiry(r.Congregation, r.DateUtc);
                return new NoticeRow(
                    EventId: r.EventId,
                    Title: $"[{r.Congregation}] {TranslationState.TranslateEagerGyulekezetiHirdetesTargy(r.Title)}",
                    RowBackground: isRead ? Color.FromArgb("#24C2BDB6") : Colors.Transparent,
                    Days: days,
                    ExpiryLabel: expiryLabel);
            })
            .OrderByDescending(x => x.Days.HasValue)
            .ThenBy(x => x.Days ?? int.MaxValue)
            .ThenBy(x => x.Title)
            .ToList();
        NoticeList.ItemsSource = noticeRows;
    }

    /// <summary>
    /// Each row is a two-column grid: the title fills the free width and the expiry label sits in a
    /// fixed 140-unit column. Both labels bind by property name to NoticeRow.
    /// </summary>
    private DataTemplate CreateNoticeRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(140d))
                },
                Padding = new Thickness(10d, 8d),
                ColumnSpacing = 6d,
                MinimumHeightRequest = 34d
            };
            grid.SetBinding(VisualElement.BackgroundColorProperty, nameof(NoticeRow.RowBackground));

            var titleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(titleLabel, 0);
            titleLabel.SetBinding(Label.TextProperty, nameof(NoticeRow.Title));
            titleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            titleLabel.SetAppThemeColor(Label.TextColorProperty,
                LookupColor("TextPrimaryLight"), LookupColor("TextPrimaryDark"));
            grid.Children.Add(titleLabel);

            var expiryLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(expiryLabel, 1);
            expiryLabel.SetBinding(Label.TextProperty, nameof(NoticeRow.ExpiryLabel));
            expiryLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            expiryLabel.SetAppThemeColor(Label.TextColorProperty,
                LookupColor("TextSecondaryLight"), LookupColor("TextSecondaryDark"));
            grid.Children.Add(expiryLabel);

            return grid;
        });
    }

    /// <summary>
    /// Page resources are searched before application resources; a missing key or a non-Color value
    /// falls back to Transparent.
    /// </summary>
    private Color LookupColor(string key)
    {
        if (Resources.TryGetValue(key, out var local) && local is Color localColor)
            return localColor;
        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true && shared is Color sharedColor)
            return sharedColor;
        return Colors.Transparent;
    }

    private static (int? Days, string ExpiryLabel) TryParseExpiry(string congregation, string? dateUtc)
    {
        if (string.IsNullOrWhiteSpace(dateUtc))
            return (null, "");

        static bool TryParsePage3Date(string day, out DateTime parsed)
        {
            // Accepts dotted year-month-day with one- or two-digit month and day, plus a spaced
            // variant and a trailing-dot variant, parsed with the invariant culture.
            var formats = new[] { "yyyy.MM.dd", "yyyy.MM.d", "yyyy.M.dd", "yyyy.M.d", "yyyy. MM. dd", "yyyy.MM.d." };
            return DateTime.TryParseExact(day.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }

        if (TryParsePage3Date(dateUtc.Trim(), out var singleDay))
        {
            // Both dates are cut to midnight, so delta is a whole day count: a date two days ahead
            // gives 2, yesterday gives -1, and the negative branch shows the absolute value.
            var delta = (int)(singleDay.Date - DateTime.Now.Date).TotalDays;
            var label = delta > 0 ? $"Hátralevő: {delta} nap" :
                delta == 0 ? "Hátralevő: 0 nap" : $"Lejárt: {Math.Abs(delta)} napja";
            return (delta, label);
        }

        // When the text is not a single parseable date, the congregation's week date is used if it
        // has one.
        var currentWeek = GetCongregationWeek(congregation);
        if (currentWeek.DateValue.HasValue)
        {
            var deltaWeek = (int)(currentWeek.DateValue.Value - DateTime.Now.Date).TotalDays;
            var labelWeek = deltaWeek > 0 ? $"Hátralevő: {deltaWeek} nap" :
                deltaWeek == 0 ? "Hátralevő: 0 nap" : $"Lejárt: {Math.Abs(deltaWeek)} napja";
            return (deltaWeek, labelWeek);
        }

        // With no usable date the raw text is shown and days stay null, which sorts the row after
        // dated ones.
        return (null, $"Dátum: {dateUtc}");
    }
}
