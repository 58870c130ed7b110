/*
 * Draws a 36-unit rounded square badge with a short text symbol in its centre. Symbol goes
 * straight into the inner label. Tint and Accent both rerun Paint, which colours the label with
 * Tint and the background with Accent, or with Tint when Accent is null, at 14% opacity. Until
 * either colour is set, the background comes from the Ink3 resource.
 */
using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views.Components;

/// <summary>
/// Квадратный значок со знаком (Symbol) цвета Tint на подложке цвета Accent, а без Accent — Tint,
/// приглушённой до прозрачности.
/// </summary>
public sealed class SettingsIconBadge : Border
{
    public static readonly BindableProperty SymbolProperty =
        BindableProperty.Create(nameof(Symbol), typeof(string), typeof(SettingsIconBadge), null,
            propertyChanged: (b, _, n) => ((SettingsIconBadge)b)._label.Text = (string?)n);

    public static readonly BindableProperty TintProperty =
        BindableProperty.Create(nameof(Tint), typeof(Color), typeof(SettingsIconBadge), null,
            propertyChanged: (b, _, _) => ((SettingsIconBadge)b).Paint());

    public static readonly BindableProperty AccentProperty =
        BindableProperty.Create(nameof(Accent), typeof(Color), typeof(SettingsIconBadge), null,
            propertyChanged: (b, _, _) => ((SettingsIconBadge)b).Paint());

    private readonly Label _label = new()
    {
        FontFamily = "MonoMedium",
        FontSize = 12,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center
    };

    public string? Symbol
    {
        get => (string?)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public Color? Tint
    {
        get => (Color?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public Color? Accent
    {
        get => (Color?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public SettingsIconBadge()
    {
        WidthRequest = HeightRequest = 36;
        StrokeThickness = 0;
        StrokeShape = new RoundRectangle { CornerRadius = 10 };
        VerticalOptions = LayoutOptions.Center;
        Content = _label;
        this.SetDynamicResource(BackgroundColorProperty, "Ink3");
    }

    private void Paint()
    {
        if (Tint is { } tint) _label.TextColor = tint;
        // Example: Tint red with no Accent gives a red symbol on red at alpha 0.14. Accent alone
        // recolours only the background. With both null nothing changes, so the earlier colours
        // stay.
        if ((Accent ?? Tint) is { } back) BackgroundColor = back.WithAlpha(0.14f);
    }
}
