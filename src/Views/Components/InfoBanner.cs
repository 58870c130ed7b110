using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views.Components;

/// <summary>Плашка с сообщением над содержимым страницы; что в ней — задаёт страница.</summary>
public sealed class InfoBanner : Border
{
    public InfoBanner()
    {
        StrokeShape = new RoundRectangle { CornerRadius = 14 };
        Padding = new Thickness(14, 10);
        Margin = new Thickness(16, 12, 16, 0);
        this.SetDynamicResource(BackgroundColorProperty, "Ink2");
        this.SetDynamicResource(StrokeProperty, "Line");
    }
}
