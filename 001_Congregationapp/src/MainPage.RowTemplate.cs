/*
 * Builds the people-list row template in code. CreatePersonRow assembles a grid with bound name
 * labels, thin dividers, a bound status icon and a bottom separator, and attaches visual states
 * that change the background when a row is selected. Colors come from FindResource, which checks
 * the page's resources before the application's. ThemeBinding wraps a light/dark resource pair in
 * an AppThemeBindingExtension and hands it a small service provider so the result can target a
 * Setter's Value.
 */
using System;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Row layout for the people list: last name, first name and a
    /// status icon, with a bottom separator and a themed selection
    /// highlight.
    /// </summary>
    DataTemplate PersonRowTemplate => new(CreatePersonRow);

    /// <summary>
    /// Columns alternate content and 1-unit dividers: last and first name split the leftover width
    /// equally, and the icon column is fixed at 40. The second row is a 1-unit strip for the
    /// separator.
    /// </summary>
    Grid CreatePersonRow()
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(new GridLength(40)),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(new GridLength(1)),
            },
            MinimumHeightRequest = 34,
        };

        // The setter exists before its value is set because ThemeBinding needs this very setter as
        // its binding target.
        var selectedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
        selectedSetter.Value = ThemeBinding(selectedSetter, "SelectionLight", "SelectionDark");

        var commonStates = new VisualStateGroup
        {
            Name = "CommonStates",
            States =
            {
                new VisualState
                {
                    Name = "Normal",
                    Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent } },
                },
                new VisualState
                {
                    Name = "Selected",
                    Setters = { selectedSetter },
                },
            },
        };
        // The Normal and Selected states in the CommonStates group let the visual state manager
        // swap the row background when the list marks the row selected.
        VisualStateManager.GetVisualStateGroups(row).Add(commonStates);

        row.Add(CreateNameLabel(nameof(PersonListItem.LastName)), 0, 0);
        row.Add(new BoxView { Color = Color.FromArgb("#E0E0E0") }, 1, 0);
        row.Add(CreateNameLabel(nameof(PersonListItem.FirstName)), 2, 0);
        row.Add(new BoxView { Color = Color.FromArgb("#E0E0E0") }, 3, 0);

        var icon = new Label
        {
            FontFamily = "Segoe MDL2 Assets",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        icon.SetBinding(Label.TextProperty, nameof(PersonListItem.IconGlyph));
        icon.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        icon.SetBinding(Label.TextColorProperty, nameof(PersonListItem.IconColor));
        row.Add(icon, 4, 0);

        var separator = new BoxView { Color = Color.FromArgb("#C8E6C9") };
        // Spanning all five columns runs the separator under the dividers and icon too.
        Grid.SetColumnSpan(separator, 5);
        row.Add(separator, 0, 1);

        return row;
    }

    Label CreateNameLabel(string path)
    {
        var label = new Label
        {
            Padding = new Thickness(8, 6),
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap,
        };
        label.SetBinding(Label.TextProperty, path);
        label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        // The `as Color` casts yield null when a key is missing or its value is not a Color.
        label.SetAppThemeColor(Label.TextColorProperty, FindResource("TextPrimaryLight") as Color, FindResource("TextPrimaryDark") as Color);
        return label;
    }

    BindingBase ThemeBinding(Setter setter, string lightKey, string darkKey)
    {
        var extension = new AppThemeBindingExtension
        {
            Light = FindResource(lightKey),
            Dark = FindResource(darkKey),
        };
        // ProvideValue goes through the interface with a provider that only answers
        // IProvideValueTarget, so the extension sees the setter and its Value property as the
        // target.
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(new SetterValueTarget(setter));
    }

    object? FindResource(string key)
    {
        // A page entry wins over an application entry with the same key; null comes back when
        // neither holds it or no application is running.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current is not null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
    {
        readonly Setter _setter;

        public SetterValueTarget(Setter setter) => _setter = setter;

        public object TargetObject => _setter;

        /// <summary>
        /// The target property is reported as the reflected PropertyInfo of Setter.Value.
        /// </summary>
        public object TargetProperty => typeof(Setter).GetProperty(nameof(Setter.Value))!;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
