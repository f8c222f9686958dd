/*
 * Shows a MenuPicker as a UIButton whose tap opens a UIMenu built from the string forms of its
 * items. Connecting the handler, or changing any mapped property, runs Rebuild. Rebuild recreates
 * every menu action, marks the one at SelectedIndex, and applies the title, color and font.
 * Picking an action writes its index back to SelectedIndex, and the mapper then rebuilds again.
 * GetDesiredSize measures the current title to size the button.
 */
using Congregation.App.Controls;
using Foundation;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using UIKit;

namespace Congregation.App;

/// <summary>
/// MenuPicker 的 native 實作：在 MacCatalyst 以帶選單的按鈕（UIButton + UIMenu）呈現，
/// 按鈕顯示目前選取的項目，點擊後以選單切換。
/// </summary>
public sealed class MenuPickerHandler : ViewHandler<MenuPicker, UIButton>
{
    /// <summary>
    /// Each mapped property rebuilds the whole menu rather than patching the button.
    /// </summary>
    public static readonly IPropertyMapper<MenuPicker, MenuPickerHandler> PickerMapper = new PropertyMapper<MenuPicker, MenuPickerHandler>(ViewMapper)
    {
        [nameof(MenuPicker.ItemsSource)] = (h, _) => h.Rebuild(),
        [nameof(MenuPicker.SelectedIndex)] = (h, _) => h.Rebuild(),
        [nameof(MenuPicker.TextColor)] = (h, _) => h.Rebuild(),
        [nameof(MenuPicker.FontSize)] = (h, _) => h.Rebuild(),
    };

    public MenuPickerHandler() : base(PickerMapper)
    {
    }

    protected override UIButton CreatePlatformView()
    {
        // With ChangesSelectionAsPrimaryAction on, UIKit sets the button title to the action whose
        // state is On.
        var button = new UIButton(UIButtonType.System)
        {
            ShowsMenuAsPrimaryAction = true,
            ChangesSelectionAsPrimaryAction = true,
            HorizontalAlignment = UIControlContentHorizontalAlignment.Left,
        };
        return button;
    }

    protected override void ConnectHandler(UIButton platformView)
    {
        base.ConnectHandler(platformView);
        // Rebuild runs after base.ConnectHandler because it returns early until PlatformView is
        // set.
        Rebuild();
    }

    public override Microsoft.Maui.Graphics.Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        if (VirtualView == null)
            return base.GetDesiredSize(widthConstraint, heightConstraint);

        var font = UIFont.SystemFontOfSize(VirtualView.FontSize > 0 ? (nfloat)VirtualView.FontSize : 15);
        var textSize = new NSString(CurrentTitle()).GetSizeUsingAttributes(new UIStringAttributes { Font = font });
        // Adds 54 points of padding for the indicator and insets, so a 100-point-wide title gives
        // 154. WidthRequest can only widen this, while HeightRequest replaces the height outright.
        var width = (double)textSize.Width + 54;
        var height = Math.Max((double)textSize.Height + 14, 34);
        if (VirtualView.WidthRequest > 0)
            width = Math.Max(width, VirtualView.WidthRequest);
        if (VirtualView.HeightRequest > 0)
            height = VirtualView.HeightRequest;

        return new Microsoft.Maui.Graphics.Size(width, height);
    }

    string CurrentTitle()
    {
        var source = VirtualView?.ItemsSource;
        // A missing source or an out-of-range index falls back to Title, which matches what
        // Rebuild shows.
        if (source != null && VirtualView.SelectedIndex >= 0 && VirtualView.SelectedIndex < source.Count)
            return source[VirtualView.SelectedIndex]?.ToString() ?? string.Empty;
        return VirtualView?.Title ?? string.Empty;
    }

    void Rebuild()
    {
        if (VirtualView == null || PlatformView == null)
            return;

        var labels = new List<string>();
        var source = VirtualView.ItemsSource;
        if (source != null)
        {
            foreach (var item in source)
                labels.Add(item?.ToString() ?? string.Empty);
        }

        var selected = VirtualView.SelectedIndex;
        var items = new UIMenuElement[labels.Count];
        for (var i = 0; i < labels.Count; i++)
        {
            // Copies the index so each closure keeps its own value instead of the shared loop
            // variable.
            var idx = i;
            var action = UIAction.Create(labels[i], null, null, _ =>
            {
                if (VirtualView != null && VirtualView.SelectedIndex != idx)
                    VirtualView.SelectedIndex = idx;
            });
            action.State = idx == selected ? UIMenuElementState.On : UIMenuElementState.Off;
            items[i] = action;
        }

        // Turns selection mode off when nothing valid is selected, so the Title set below stays
        // visible.
        PlatformView.ChangesSelectionAsPrimaryAction = selected >= 0 && selected < labels.Count;
        PlatformView.Menu = UIMenu.Create(items);

        if (selected < 0 || selected >= labels.Count)
            PlatformView.SetTitle(VirtualView.Title ?? string.Empty, UIControlState.Normal);

        if (VirtualView.TextColor != null)
            PlatformView.SetTitleColor(VirtualView.TextColor.ToPlatform(), UIControlState.Normal);

        if (VirtualView.FontSize > 0 && PlatformView.TitleLabel != null)
            PlatformView.TitleLabel.Font = UIFont.SystemFontOfSize((nfloat)VirtualView.FontSize);
        // The title text may have changed, so GetDesiredSize must measure again.
        VirtualView.InvalidateMeasure();
    }
}
