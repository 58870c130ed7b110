/*
 * Builds the servers list in code rather than XAML. Each country becomes a two-row grid: a header
 * with a checkbox, a flag or globe, name and subtitle, ping and an expand button, and under it a
 * list of server rows made by LoadServerTemplate from the country's Entries. The controls are
 * bound by property name to CountryGroup and ServerModel. Taps and clicks go to OnCountryTapped,
 * OnCountryToggleTapped, OnServerTapped and OnMoreTapped, with the tapped view as sender.
 */
using DalroTo.Controls;
using DalroTo.Models;
using DalroTo.Services;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    /// <summary>
    /// Row 0 holds the five header cells, and row 1 holds the nested server list across the full
    /// width.
    /// </summary>
    private View LoadCountryTemplate()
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

        // The box only shows the choice; a tap on the country makes it.
        var selectedBox = new CheckBox { InputTransparent = true };
        // The TwoWay binding keeps the box in step with IsSelected, whichever way the selection
        // changes.
        selectedBox.SetBinding(CheckBox.IsCheckedProperty, nameof(CountryGroup.IsSelected), BindingMode.TwoWay);
        layout.Add(selectedBox, 0, 0);

        var icon = new FlagView { FontSize = 20, VerticalOptions = LayoutOptions.Center };
        icon.SetBinding(FlagView.EmojiProperty, nameof(CountryGroup.Icon));
        icon.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.HasIcon));
        // The flag and the globe share the same cell; the HasIcon and ShowGlobe bindings decide
        // which one is seen.
        layout.Add(icon, 1, 0);

        var globe = new Label { Text = "🌐", VerticalOptions = LayoutOptions.Center };
        globe.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.ShowGlobe));
        layout.Add(globe, 1, 0);

        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.Name));
        var subtitleLabel = new Label { FontSize = 12 };
        subtitleLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.Subtitle));
        var nameStack = new VerticalStackLayout { Children = { nameLabel, subtitleLabel } };
        // Only the name and subtitle react to a tap, so the handler's sender is this stack and its
        // BindingContext is the CountryGroup.
        nameStack.GestureRecognizers.Add(Tap(OnCountryTapped));
        layout.Add(nameStack, 2, 0);

        var pingLabel = new Label { VerticalOptions = LayoutOptions.Center };
        pingLabel.SetBinding(Label.TextProperty, nameof(CountryGroup.PingText));
        pingLabel.SetBinding(Label.TextColorProperty, nameof(CountryGroup.PingColor));
        layout.Add(pingLabel, 3, 0);

        var expandButton = new Button();
        expandButton.SetBinding(Button.TextProperty, nameof(CountryGroup.ExpandText));
        expandButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.HasChoice));
        // The button's Clicked event is adapted to the tap handler's signature by passing
        // TappedEventArgs with a null parameter, so the sender is the button itself.
        expandButton.Clicked += (sender, _) => OnCountryToggleTapped(sender!, new TappedEventArgs(null));
        layout.Add(expandButton, 4, 0);

        var entries = new VerticalStackLayout();
        // The server list is shown only while the country is expanded.
        entries.SetBinding(VisualElement.IsVisibleProperty, nameof(CountryGroup.IsExpanded), BindingMode.TwoWay);
        entries.SetBinding(BindableLayout.ItemsSourceProperty, nameof(CountryGroup.Entries));
        // The DataTemplate calls LoadServerTemplate once for each item in Entries, so each server
        // gets its own row and bindings.
        BindableLayout.SetItemTemplate(entries, new DataTemplate(LoadServerTemplate));
        layout.Add(entries, 0, 1);
        // Spanning all five columns puts the server rows under the whole header instead of only
        // its first cell.
        Grid.SetColumnSpan(entries, 5);

        return layout;
    }

    /// <summary>One server inside an expanded country: flag, name and quality, ping, and ⋯.</summary>
    private View LoadServerTemplate()
    {
        // The left padding of 28 indents the server rows beneath their country's header.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Padding = new Thickness(28, 6, 0, 6)
        };

        var flag = new FlagView { FontSize = 16, VerticalOptions = LayoutOptions.Center };
        flag.SetBinding(FlagView.EmojiProperty, nameof(ServerModel.Icon));
        flag.SetBinding(VisualElement.IsVisibleProperty, nameof(ServerModel.HasIcon));
        row.Add(flag, 0, 0);
        var check = Icon("check", 16, "Guard");
        check.SetBinding(VisualElement.IsVisibleProperty, nameof(ServerModel.ShowCheck));
        // The check sits in the same cell as the flag, and HasIcon and ShowCheck control which one
        // shows.
        row.Add(check, 0, 0);
        // A flag leaves no room for the check, so the chosen server's row is tinted instead.
        var chosen = new DataTrigger(typeof(Grid)) { Binding = new Binding(nameof(ServerModel.IsSelected)), Value = true };
        // The DataTrigger applies this background while IsSelected is true and removes it again
        // when it turns false.
        chosen.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#120A06") });
        row.Triggers.Add(chosen);

        var name = new Label();
        name.SetBinding(Label.TextProperty, nameof(ServerModel.PrimaryLabel));
        var quality = new Label { FontSize = 12 };
        quality.SetBinding(Label.TextProperty, nameof(ServerModel.QualityText));
        var text = new VerticalStackLayout { Children = { name, quality } };
        // A tap on the name and quality text selects the server through OnServerTapped.
        text.GestureRecognizers.Add(Tap(OnServerTapped));
        row.Add(text, 1, 0);

        var ping = new Label { VerticalOptions = LayoutOptions.Center };
        ping.SetBinding(Label.TextProperty, nameof(ServerModel.PingText));
        ping.SetBinding(Label.TextColorProperty, nameof(ServerModel.PingColor));
        row.Add(ping, 2, 0);

        // Only a server added by the user has actions (removal).
        var more = Icon("more", 18, "FurDim");
        more.SetBinding(VisualElement.IsVisibleProperty, nameof(ServerModel.IsImported));
        // OnMoreTapped receives the icon as sender, and its BindingContext is the ServerModel.
        more.GestureRecognizers.Add(Tap(OnMoreTapped));
        row.Add(more, 3, 0);
        return row;
    }

    /// <summary>
    /// Each call returns a new recognizer, because a recognizer belongs to a single view; the
    /// sender is forwarded as non-null.
    /// </summary>
    static TapGestureRecognizer Tap(Action<object, TappedEventArgs> handler)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (sender, e) => handler(sender!, e);
        return tap;
    }
}
