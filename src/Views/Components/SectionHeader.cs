/*
 * Shows a caption above a settings group. Setting Text forwards the value into an inner uppercase
 * Label, which the constructor styles from the SectionHeader resource and places with a small
 * top-left padding.
 */
namespace DalroTo.Views.Components;

/// <summary>Подпись над группой настроек, в стиле SectionHeader (заглавными).</summary>
public sealed class SectionHeader : ContentView
{
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(SectionHeader), null,
            propertyChanged: (b, _, n) => ((SectionHeader)b)._label.Text = (string?)n);

    private readonly Label _label = new() { TextTransform = TextTransform.Uppercase };

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public SectionHeader()
    {
        // A dynamic resource, unlike a one-time lookup, follows later replacements of the
        // SectionHeader entry in the app's resources.
        _label.SetDynamicResource(StyleProperty, "SectionHeader");
        Padding = new Thickness(4, 6, 0, 0);
        Content = _label;
    }
}
