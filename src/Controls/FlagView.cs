/*
 * Shows a country flag from an emoji string. On Windows it uses a bundled image when the emoji
 * resolves to a code in Drawn, and everywhere else it shows the emoji as text. Update rebuilds
 * Content whenever Emoji or FontSize changes. CountryCode turns the emoji's regional indicator
 * pair into the two-letter code used for both the set lookup and the image name.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace DalroTo.Controls;

/// <summary>
/// Рисует флаг страны: на Windows для известных стран — картинкой, иначе эмодзи.
/// </summary>
public sealed class FlagView : ContentView
{
    public static readonly BindableProperty EmojiProperty =
        BindableProperty.Create(nameof(Emoji), typeof(string), typeof(FlagView), null,
            propertyChanged: (b, _, _) => ((FlagView)b).Update());

    public static readonly BindableProperty FontSizeProperty =
        BindableProperty.Create(nameof(FontSize), typeof(double), typeof(FlagView), 21.0,
            propertyChanged: (b, _, _) => ((FlagView)b).Update());

    public string Emoji
    {
        get => (string)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    // Страны, для которых есть картинка флага.
    private static readonly System.Collections.Generic.HashSet<string> Drawn = new(StringComparer.OrdinalIgnoreCase)
    {
        "nl", "fr", "de", "fi", "se", "pl", "lv", "ee", "at", "be", "it", "lt", "ro", "bg", "ie", "ch"
    };

    private void Update()
    {
        // On other platforms, or when the code is null or not in Drawn, control falls through to
        // the emoji label.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            var code = CountryCode(Emoji);
            if (code != null && Drawn.Contains(code))
            {
                Content = new Border
                {
                    StrokeShape = new RoundRectangle { CornerRadius = 4 },
                    StrokeThickness = 0,
                    WidthRequest = Math.Round(FontSize * 1.3),
                    HeightRequest = Math.Round(FontSize * 0.87),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Content = new Image
                    {
                        Source = "flag_" + code + ".png",
                        Aspect = Aspect.AspectFill
                    }
                };
                return;
            }
        }
        Content = new Label
        {
            Text = Emoji,
            FontSize = FontSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
    }

    /// <summary>
    /// Keeps only Unicode regional indicator symbols (U+1F1E6 to U+1F1FF) and requires exactly two.
    /// Each one maps to a letter by its offset from U+1F1E6, so 0x1F1EB and 0x1F1F7 give fr. Null,
    /// empty, one, three or more indicators yield null.
    /// </summary>
    private static string CountryCode(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return null;
        var runes = emoji.EnumerateRunes()
            .Where(r => r.Value >= 0x1F1E6 && r.Value <= 0x1F1FF)
            .ToList();
        if (runes.Count != 2) return null;
        return string.Concat(runes.Select(r => (char)('a' + (r.Value - 0x1F1E6))));
    }
}
