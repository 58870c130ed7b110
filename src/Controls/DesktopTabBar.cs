/*
 * Draws a bottom bar of four fixed tabs and navigates the Shell when an inactive tab is tapped.
 * Build recreates the whole content from the Tabs table and the Current route, once in the
 * constructor and again each time Current changes, and highlights the matching tab. The control
 * hides itself on every platform except Windows but still builds its content.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace DalroTo.Controls;

/// <summary>
/// Нижняя таб-панель, показывается только на Windows.
/// </summary>
public sealed class DesktopTabBar : ContentView
{
    /// <summary>
    /// Маршрут активной вкладки.
    /// </summary>
    public string Current
    {
        get => (string)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    /// <summary>
    /// Defaults to shield, so the first tab is highlighted before anything sets Current. Tapping a
    /// tab only navigates; the highlight moves only when Current is assigned.
    /// </summary>
    public static readonly BindableProperty CurrentProperty =
        BindableProperty.Create(nameof(Current), typeof(string), typeof(DesktopTabBar),
            "shield", propertyChanged: (b, _, _) => ((DesktopTabBar)b).Build());

    // (маршрут, иконка, текст).
    private static readonly (string route, string icon, string text)[] Tabs =
    {
        ("shield", "shield", "Главная"),
        ("servers", "globe", "Локации"),
        ("settings", "sliders", "Настройки"),
        ("account", "user", "Профиль")
    };

    public DesktopTabBar()
    {
        IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;
        Build();
    }

    /// <summary>
    /// Throws away and rebuilds every child instead of restyling, so each change of Current also
    /// replaces the tap recognizers.
    /// </summary>
    private void Build()
    {
        var bar = new Grid
        {
            Padding = new Thickness(8, 8, 8, 10),
            BackgroundColor = Res("Ink2")
        };

        for (int i = 0; i < Tabs.Length; i++)
        {
            // One star column per tab gives four equal widths, and adding it first ensures column
            // index i exists when bar.Add places the tab.
            bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            var (route, iconName, textLabel) = Tabs[i];
            bool active = route == Current;
            var accent = active ? Res("RustBright") : Res("FurFaint");

            var column = new Grid
            {
                BackgroundColor = Colors.Transparent,
            };

            column.Children.Add(new VerticalStackLayout
            {
                Spacing = 4,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new IconView { Icon = iconName, Size = 20, Color = accent, HorizontalOptions = LayoutOptions.Center },
                    new Label
                    {
                        Text = textLabel,
                        FontSize = 11,
                        TextColor = accent,
                        HorizontalOptions = LayoutOptions.Center,
                        FontFamily = active ? "OnestSemiBold" : "Onest"
                    }
                }
            });

            // The active tab gets no tap recognizer, so tapping it does nothing instead of
            // navigating to the page already shown.
            if (!active)
            {
                column.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                        await Shell.Current.GoToAsync("//" + route))
                });
            }

            bar.Add(column, i, 0);
        }

        // A one-unit BoxView above the grid draws the separator line over the tabs.
        Content = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { new BoxView { HeightRequest = 1, Color = Res("Line") }, bar }
        };
    }

    /// <summary>
    /// Returns gray when there is no application, the key is missing or the resource is not a
    /// Color.
    /// </summary>
    private static Color Res(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;
}
