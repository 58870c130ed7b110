/*
 * Lays out one settings row as a two-column grid. On the left, the title sits with an optional
 * hint stacked under it; on the right, a switch sized to its content. IsToggled binds two-way by
 * default: setting it moves the switch, and flipping the switch writes the new value back, which a
 * binding then carries to its source.
 */
namespace DalroTo.Views.Components;

/// <summary>Строка настройки: название, подсказка под ним и переключатель справа.</summary>
public sealed class ToggleRow : ContentView
{
    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(nameof(LabelText), typeof(string), typeof(ToggleRow), null,
            propertyChanged: (b, _, n) => ((ToggleRow)b)._label.Text = (string?)n);

    public static readonly BindableProperty HintProperty =
        BindableProperty.Create(nameof(Hint), typeof(string), typeof(ToggleRow), null,
            propertyChanged: (b, _, n) =>
            {
                var hint = ((ToggleRow)b)._hint;
                hint.Text = (string?)n;
                // A null or empty hint hides its label, so the title stands alone without a blank
                // line beneath it.
                hint.IsVisible = !string.IsNullOrEmpty((string?)n);
            });

    public static readonly BindableProperty IsToggledProperty =
        BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(ToggleRow), false, BindingMode.TwoWay,
            propertyChanged: (b, _, n) => ((ToggleRow)b)._switch.IsToggled = (bool)n);

    private readonly Label _label = new() { FontFamily = "OnestSemiBold", FontSize = 15 };
    private readonly Label _hint = new() { FontSize = 13, IsVisible = false };
    private readonly Switch _switch = new() { VerticalOptions = LayoutOptions.Center };

    public string? LabelText
    {
        get => (string?)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public string? Hint
    {
        get => (string?)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public bool IsToggled
    {
        get => (bool)GetValue(IsToggledProperty);
        set => SetValue(IsToggledProperty, value);
    }

    public ToggleRow()
    {
        _hint.SetDynamicResource(Label.TextColorProperty, "FurDim");
        // This does not loop. The event sets IsToggled, the callback sets the switch to the value
        // it already has, and neither the property nor the switch reacts to an unchanged value.
        _switch.Toggled += (_, e) => IsToggled = e.Value;

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Padding = new Thickness(0, 10)
        };
        grid.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { _label, _hint } }, 0);
        grid.Add(_switch, 1);
        Content = grid;
    }
}
