using DalroTo.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views.Components;

/// <summary>
/// Нижняя навигация страницы настроек: та же панель вкладок, что DesktopTabBar, в скруглённой
/// «пилюле». Как и она, видна только на Windows.
/// </summary>
public sealed class BottomNavPill : ContentView
{
    public BottomNavPill()
    {
        var tabs = new DesktopTabBar { Current = "settings" };
        IsVisible = tabs.IsVisible;
        var pill = new Border { StrokeShape = new RoundRectangle { CornerRadius = 22 }, Content = tabs };
        pill.SetDynamicResource(Border.BackgroundColorProperty, "Ink2");
        Content = pill;
    }
}
