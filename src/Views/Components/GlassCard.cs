/*
 * Card-styled border whose only content is a vertical stack. Children declared in markup go into
 * that stack, and ContentSpacing is copied to its spacing.
 */
using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views.Components;

/// <summary>Карточка в стиле Card; вложенные элементы идут столбиком через ContentSpacing.</summary>
[ContentProperty(nameof(Children))]
public sealed class GlassCard : Border
{
    public static readonly BindableProperty ContentSpacingProperty =
        BindableProperty.Create(nameof(ContentSpacing), typeof(double), typeof(GlassCard), 0d,
            propertyChanged: (b, _, n) => ((GlassCard)b)._stack.Spacing = (double)n);

    private readonly VerticalStackLayout _stack = new();

    public double ContentSpacing
    {
        get => (double)GetValue(ContentSpacingProperty);
        set => SetValue(ContentSpacingProperty, value);
    }

    public IList<IView> Children => _stack.Children;

    public GlassCard()
    {
        this.SetDynamicResource(StyleProperty, "Card");
        Content = _stack;
    }
}
