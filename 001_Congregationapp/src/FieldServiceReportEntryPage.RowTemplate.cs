/*
 * Builds the visual for one row of the report entry grid: a fixed-width Grid of labels, checkboxes
 * and entries, each bound by property name to a ReportRowVm, ending in a stretching note column.
 * Colours are read from the application resources when the row is built, while font sizes are
 * attached as dynamic resources so later changes to those keys reach existing rows. The hours
 * entries and the warning label take their enabled state, colour and visibility from the view
 * model, so that logic lives there rather than in the view.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class FieldServiceReportEntryPage
{
    private sealed partial class ReportRowTemplate
    {
        /// <summary>
        /// Each call constructs a new Grid and new controls, so every row owns its own instances.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Application.Current is assumed non-null, and the dictionary indexer throws on a
            // missing key rather than returning null.
            static object Resource(string key) => Application.Current!.Resources[key];

            // The eight fixed columns total 925 units; with 8 gaps of 6 and 10 padding on each
            // side, 993 units are used before the star column, which takes whatever width remains.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(185)),
                    new ColumnDefinition(new GridLength(160)),
                    new ColumnDefinition(new GridLength(100)),
                    new ColumnDefinition(new GridLength(95)),
                    new ColumnDefinition(new GridLength(120)),
                    new ColumnDefinition(new GridLength(80)),
                    new ColumnDefinition(new GridLength(105)),
                    new ColumnDefinition(new GridLength(80)),
                    new ColumnDefinition(GridLength.Star),
                },
                Padding = new Thickness(10, 3),
                ColumnSpacing = 6,
                MinimumHeightRequest = 38,
            };

            var lastName = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
            // The path resolves against the row's BindingContext; nameof keeps it in step with the
            // view model property name.
            lastName.SetBinding(Label.TextProperty, nameof(ReportRowVm.LastName));
            // A dynamic resource, so the font size follows later changes to "Fs13".
            lastName.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            // SetAppThemeColor switches between the two colours when the app theme changes, but
            // both values are read once here.
            lastName.SetAppThemeColor(Label.TextColorProperty,
                (Color)Resource("TextPrimaryLight"),
                (Color)Resource("TextPrimaryDark"));
            row.Add(lastName, 0);

            var firstName = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
            firstName.SetBinding(Label.TextProperty, nameof(ReportRowVm.FirstName));
            firstName.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            firstName.SetAppThemeColor(Label.TextColorProperty,
                (Color)Resource("TextPrimaryLight"),
                (Color)Resource("TextPrimaryDark"));
            row.Add(firstName, 1);

            var participated = new CheckBox
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // IsChecked binds two-way by default, so ticking the box writes back to the view
            // model.
            participated.SetBinding(CheckBox.IsCheckedProperty, nameof(ReportRowVm.Participated));
            row.Add(participated, 2);

            // Numeric only selects the soft keyboard; the text is still a string, so any parsing
            // is left to the bound property.
            var bibleStudies = new Entry
            {
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            bibleStudies.SetBinding(Entry.TextProperty, nameof(ReportRowVm.BibleStudiesText));
            bibleStudies.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
            row.Add(bibleStudies, 3);

            var auxiliaryPioneer = new CheckBox
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            auxiliaryPioneer.SetBinding(CheckBox.IsCheckedProperty, nameof(ReportRowVm.AuxiliaryPioneer));
            row.Add(auxiliaryPioneer, 4);

            var hours = new Entry
            {
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            hours.SetBinding(Entry.TextProperty, nameof(ReportRowVm.HoursText));
            // Hours and credit hours both bind IsEnabled to HoursEnabled and are switched
            // together; only hours also takes its background from HoursCellColor.
            hours.SetBinding(VisualElement.IsEnabledProperty, nameof(ReportRowVm.HoursEnabled));
            hours.SetBinding(VisualElement.BackgroundColorProperty, nameof(ReportRowVm.HoursCellColor));
            hours.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
            row.Add(hours, 5);

            var creditHours = new Entry
            {
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            creditHours.SetBinding(Entry.TextProperty, nameof(ReportRowVm.CreditHoursText));
            creditHours.SetBinding(VisualElement.IsEnabledProperty, nameof(ReportRowVm.HoursEnabled));
            creditHours.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
            row.Add(creditHours, 6);

            var reportedLate = new CheckBox
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            reportedLate.SetBinding(CheckBox.IsCheckedProperty, nameof(ReportRowVm.ReportedLate));
            row.Add(reportedLate, 7);

            var noteArea = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 6,
            };

            // When NeedsHoursWarning is false the label is hidden and measures to zero width, so
            // the Auto column leaves the note entry nearly the whole cell.
            var hoursWarning = new Label
            {
                Text = "⚠\uFE0F óra hiányzik",
                VerticalOptions = LayoutOptions.Center,
            };
            hoursWarning.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportRowVm.NeedsHoursWarning));
            hoursWarning.SetDynamicResource(Label.FontSizeProperty, "Fs12");
            // SetValue stores a fixed colour that neither follows the app theme nor later resource
            // changes, unlike the text colours above.
            hoursWarning.SetValue(Label.TextColorProperty, Resource("Danger"));
            noteArea.Add(hoursWarning, 0);

            var note = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                Placeholder = "…",
            };
            note.SetBinding(Entry.TextProperty, nameof(ReportRowVm.Note));
            note.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
            noteArea.Add(note, 1);

            // The nested grid fills the star column, so the warning and the note share the
            // remaining width.
            row.Add(noteArea, 8);

            return row;
        }
    }
}
