#pragma warning disable CS8618
namespace Congregation.App;

public partial class PublicTalkSelectionPage : ContentPage
{
  /// <summary>
  /// Builds the speaker row in code: a vertical stack of four labels (name, home congregation, last
  /// talk, repertoire), all styled from the bound item rather than from page resources.
  /// </summary>
  private static DataTemplate CreateSpeakerItemTemplate()
  {
    // The factory runs once per realized row, so each row gets its own labels and bindings.
    return new DataTemplate(() =>
    {
      var row = new VerticalStackLayout();
      // The lambda bindings are typed to SpeakerSelItem, so the row's BindingContext must be a
      // SpeakerSelItem for them to resolve.
      row.SetBinding(VisualElement.BackgroundColorProperty, static (SpeakerSelItem item) => item.RowBackground);

      // All four labels share RowFontSize and RowFont, so one item change restyles the whole row;
      // only text colour differs per label.
      var nameLabel = new Label();
      nameLabel.SetBinding(Label.TextProperty, static (SpeakerSelItem item) => item.Name);
      nameLabel.SetBinding(Label.FontSizeProperty, static (SpeakerSelItem item) => item.RowFontSize);
      nameLabel.SetBinding(Label.FontAttributesProperty, static (SpeakerSelItem item) => item.RowFont);
      nameLabel.SetBinding(Label.TextColorProperty, static (SpeakerSelItem item) => item.PrimaryColor);
      row.Children.Add(nameLabel);

      var congregationLabel = new Label();
      congregationLabel.SetBinding(Label.TextProperty, static (SpeakerSelItem item) => item.CongregationName);
      congregationLabel.SetBinding(Label.FontSizeProperty, static (SpeakerSelItem item) => item.RowFontSize);
      congregationLabel.SetBinding(Label.FontAttributesProperty, static (SpeakerSelItem item) => item.RowFont);
      congregationLabel.SetBinding(Label.TextColorProperty, static (SpeakerSelItem item) => item.SecondaryColor);
      row.Children.Add(congregationLabel);

      var lastLabel = new Label();
      lastLabel.SetBinding(Label.TextProperty, static (SpeakerSelItem item) => item.LastLabel);
      lastLabel.SetBinding(Label.FontSizeProperty, static (SpeakerSelItem item) => item.RowFontSize);
      lastLabel.SetBinding(Label.FontAttributesProperty, static (SpeakerSelItem item) => item.RowFont);
      lastLabel.SetBinding(Label.TextColorProperty, static (SpeakerSelItem item) => item.SecondaryColor);
      row.Children.Add(lastLabel);

      var repertoireLabel = new Label();
      repertoireLabel.SetBinding(Label.TextProperty, static (SpeakerSelItem item) => item.RepertoireLabel);
      repertoireLabel.SetBinding(Label.FontSizeProperty, static (SpeakerSelItem item) => item.RowFontSize);
      repertoireLabel.SetBinding(Label.FontAttributesProperty, static (SpeakerSelItem item) => item.RowFont);
      repertoireLabel.SetBinding(Label.TextColorProperty, static (SpeakerSelItem item) => item.AccentColor);
      row.Children.Add(repertoireLabel);

      return row;
    });
  }
}
