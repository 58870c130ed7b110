using DalroTo.Dependencies;
using DalroTo.Localization;
using DalroTo.Models;
using DalroTo.Services;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    /// <summary>
    /// Builds the row for one country group: row 0 holds the header cells, row 1 holds the server
    /// list that shows only while the group is expanded.
    /// </summary>
    private static DataTemplate CreateCountryGroupTemplate()
    {
        return new DataTemplate(() =>
        {
            var layout = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            var selectedBox = new CheckBox();
            selectedBox.SetBinding(CheckBox.IsCheckedProperty, nameof(CountryGroup.IsSelected), BindingMode.TwoWay);
            layout.Add(selectedBox, 0, 0);

            // Icon and globe share column 1; HasIcon and ShowGlobe decide which one is visible, so
            // both can show or neither if those flags disagree.
            var icon = new Image { WidthRequest = 24, HeightRequest = 24 };
            icon.SetBinding(Image.SourceProperty, nameof(CountryGroup.Icon));
            icon.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.HasIcon));
            layout.Add(icon, 1, 0);

            var globe = new Label { Text = "🌐", VerticalOptions = LayoutOptions.Center };
            globe.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.ShowGlobe));
            layout.Add(globe, 1, 0);

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.Name));
            var subtitleLabel = new Label { FontSize = 12 };
            subtitleLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.Subtitle));
            // Only the name column is Star, so a long name or subtitle takes the leftover width
            // and the ping and expand button keep their natural size.
            layout.Add(new VerticalStackLayout { Children = { nameLabel, subtitleLabel } }, 2, 0);

            var pingLabel = new Label { VerticalOptions = LayoutOptions.Center };
            pingLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.PingText));
            pingLabel.SetBinding(Label.TextColorProperty, nameof(CountryGroup.PingColor));
            layout.Add(pingLabel, 3, 0);

            var expandButton = new Button();
            expandButton.SetBinding(Button.TextProperty, nameof(CountryGroup.ExpandText));
            // The expand button is hidden unless HasChoice, so single-server groups show no
            // toggle.
            expandButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.HasChoice));
            layout.Add(expandButton, 4, 0);

            var entries = new VerticalStackLayout();
            // TwoWay here writes IsExpanded back from the layout's visibility, not only reads it.
            entries.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.IsExpanded), BindingMode.TwoWay);
            entries.SetBinding(BindableLayout.ItemsSourceProperty, nameof(CountryGroup.Entries));
            layout.Add(entries, 0, 1);
            // Spanning all five columns lets the server list use the full row width under the
            // header.
            Grid.SetColumnSpan(entries, 5);

            return layout;
        });
    }
}
