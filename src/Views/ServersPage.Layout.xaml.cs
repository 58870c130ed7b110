/*
 * Builds the server-selection page in code rather than XAML, as a four-row grid: a header with a
 * refresh button, a status line, an area for the empty states or the country list, and a desktop
 * tab bar. Every dynamic value comes from bindings to properties and commands on the page's
 * binding context.
 */
using DalroTo.Controls;
using DalroTo.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    CollectionView ServersList;

    /// <summary>
    /// The empty-state card and the refresh view share grid row 2, and HasServers (inverted for the
    /// card) makes exactly one of them visible.
    /// </summary>
    private void InitializeComponent()
    {
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetTabBarIsVisible(this, DeviceInfo.Platform != DevicePlatform.WinUI);

        // Header: title, server count and refresh button
        var titleLabel = new Label { Text = "Локации", Style = (Style)Resource("Title") };
        var countLabel = new Label { Style = (Style)Resource("Caption") };
        countLabel.SetBinding(Label.TextProperty, "CountText");

        var refreshButton = new Border
        {
            WidthRequest = 40,
            HeightRequest = 40,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            VerticalOptions = LayoutOptions.Center,
            Content = Icon("refresh", 18, "FurDim"),
        };
        refreshButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Ink2"));
        refreshButton.SetValue(Border.StrokeProperty, Resource("Line"));
        var refreshTap = new TapGestureRecognizer();
        refreshTap.SetBinding(TapGestureRecognizer.CommandProperty, "RefreshCommand");
        refreshButton.GestureRecognizers.Add(refreshTap);
        Grid.SetColumn(refreshButton, 1);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Children =
            {
                new VerticalStackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { titleLabel, countLabel },
                },
                refreshButton,
            },
        };
        Grid.SetRow(header, 0);

        // Status message
        var messageLabel = new Label { FontSize = 12 };
        messageLabel.SetBinding(Label.TextProperty, "Message");
        messageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");
        messageLabel.SetBinding(Label.TextColorProperty, "MessageColor");
        Grid.SetRow(messageLabel, 1);

        // Empty states
        var guestPanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                CenteredLabel("Войдите, чтобы выбрать локацию", "Headline"),
                BodyLabel("Локации появятся сразу после входа в аккаунт."),
                CommandButton("Войти или создать аккаунт", "LoginCommand", "PrimaryButton"),
            },
        };
        guestPanel.SetBinding(VisualElement.IsVisibleProperty, "IsGuest");

        var noSubscriptionHint = BodyLabel(null);
        noSubscriptionHint.SetBinding(Label.TextProperty, "NoSubscriptionHint");
        var buyButton = CommandButton("Купить доступ", "BuyCommand", "GhostButton");
        buyButton.SetBinding(VisualElement.IsVisibleProperty, "HasBuy");
        var noSubscriptionPanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                CenteredLabel("Нужен доступ", "Headline"),
                noSubscriptionHint,
                CommandButton("Ввести код доступа", "RedeemCommand", "PrimaryButton"),
                buyButton,
            },
        };
        noSubscriptionPanel.SetBinding(VisualElement.IsVisibleProperty, "IsNoSubscription");

        var deviceLimitPanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                CenteredLabel("Достигнут лимит устройств", "Headline"),
                BodyLabel("Удалите ненужное устройство — и локации откроются."),
                CommandButton("Управлять устройствами", "OpenDevicesCommand", "PrimaryButton"),
            },
        };
        deviceLimitPanel.SetBinding(VisualElement.IsVisibleProperty, "IsDeviceLimit");

        var offlinePanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                CenteredLabel("Не удалось получить локации", "Headline"),
                BodyLabel("Проверьте интернет и попробуйте ещё раз."),
                CommandButton("Обновить", "RefreshCommand", "PrimaryButton"),
            },
        };
        offlinePanel.SetBinding(VisualElement.IsVisibleProperty, "IsOffline");

        var emptyState = new ScrollView
        {
            Content = new Border
            {
                Style = (Style)Resource("Card"),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 8, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                Content = new VerticalStackLayout
                {
                    Spacing = 14,
                    Children =
                    {
                        Icon("globe", 30, "FurFaint"),
                        guestPanel,
                        noSubscriptionPanel,
                        deviceLimitPanel,
                        offlinePanel,
                    },
                },
            },
        };
        emptyState.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("HasServers", converter: (IValueConverter)Resource("InvertBool")));
        Grid.SetRow(emptyState, 2);

        // Automatic selection card
        var autoIconFrame = new Border
        {
            WidthRequest = 42,
            HeightRequest = 42,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            VerticalOptions = LayoutOptions.Center,
            Content = Icon("zap", 19, "Amber"),
        };
        autoIconFrame.SetValue(VisualElement.BackgroundColorProperty, Resource("Ink3"));
        autoIconFrame.SetValue(Border.StrokeProperty, Resource("Line"));
        Grid.SetColumn(autoIconFrame, 0);

        var autoText = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 2,
            Children =
            {
                new Label { Text = "Автовыбор", Style = (Style)Resource("Headline"), FontSize = 15 },
                new Label { Text = "Самая быстрая страна — и сразу другая, если связь пропадёт", Style = (Style)Resource("Caption") },
            },
        };
        Grid.SetColumn(autoText, 1);

        var autoCheck = Icon("check", 20, "Guard");
        autoCheck.SetValue(IconView.StrokeWidthProperty, 2.4);
        autoCheck.SetBinding(VisualElement.IsVisibleProperty, "IsAuto");
        Grid.SetColumn(autoCheck, 2);

        var autoCard = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(14, 13),
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 12,
                Children = { autoIconFrame, autoText, autoCheck },
            },
        };
        autoCard.SetValue(VisualElement.BackgroundColorProperty, Resource("Ink2"));
        autoCard.SetValue(Border.StrokeProperty, Resource("Line"));

        var autoSelected = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsAuto"),
            Value = "True",
        };
        autoSelected.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = Resource("Rust") });
        autoSelected.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#120A06") });
        autoCard.Triggers.Add(autoSelected);

        var autoTap = new TapGestureRecognizer();
        autoTap.SetBinding(TapGestureRecognizer.CommandProperty, "SelectAutoCommand");
        autoCard.GestureRecognizers.Add(autoTap);

        var listHeader = new VerticalStackLayout
        {
            Children =
            {
                autoCard,
                new Label
                {
                    Text = "СТРАНЫ",
                    Style = (Style)Resource("SectionHeader"),
                    Margin = new Thickness(4, 10, 0, 4),
                },
            },
        };

        // Country list
        ServersList = new CollectionView
        {
            StyleId = "ServersList",
            SelectionMode = SelectionMode.None,
            Header = listHeader,
            Footer = new BoxView { HeightRequest = 16, Color = Colors.Transparent },
            ItemTemplate = new DataTemplate(LoadCountryTemplate),
        };
        ServersList.SetBinding(ItemsView.ItemsSourceProperty, "Countries");

        var refreshView = new RefreshView { Content = ServersList };
        refreshView.SetBinding(RefreshView.IsRefreshingProperty, "IsRefreshing", BindingMode.TwoWay);
        refreshView.SetBinding(RefreshView.CommandProperty, "RefreshCommand");
        refreshView.SetBinding(VisualElement.IsVisibleProperty, "HasServers");
        Grid.SetRow(refreshView, 2);

        var tabBar = new DesktopTabBar { Margin = new Thickness(-20, 0) };
        tabBar.SetValue(DesktopTabBar.CurrentProperty, "servers");
        Grid.SetRow(tabBar, 3);

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            Padding = DeviceInfo.Platform == DevicePlatform.WinUI
                ? new Thickness(20, 18, 20, 0)
                : new Thickness(20, 44, 20, 0),
            RowSpacing = 12,
            Children = { header, messageLabel, emptyState, refreshView, tabBar },
        };
    }

    /// <summary>
    /// Returns null when there is no current application or the key is missing, so a style cast
    /// yields null instead of throwing.
    /// </summary>
    static object Resource(string key) =>
        Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    static IconView Icon(string icon, double size, string colorKey)
    {
        var view = new IconView();
        view.SetValue(IconView.IconProperty, icon);
        view.SetValue(IconView.SizeProperty, size);
        view.SetValue(IconView.ColorProperty, Resource(colorKey));
        return view;
    }

    static Label CenteredLabel(string text, string styleKey) => new Label
    {
        Text = text,
        Style = (Style)Resource(styleKey),
        HorizontalTextAlignment = TextAlignment.Center,
    };

    static Label BodyLabel(string text)
    {
        var label = CenteredLabel(text, "Body");
        label.FontSize = 13;
        return label;
    }

    static Button CommandButton(string text, string commandPath, string styleKey)
    {
        var button = new Button { Text = text, Style = (Style)Resource(styleKey) };
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }
}
