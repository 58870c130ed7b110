/*
 * Draws one stroked line icon, chosen by a string key and styled by bindable color, size and
 * stroke width. Each property change runs Refresh, which looks the key up in Icons, copies path,
 * color and stroke into the private IconDrawable and invalidates the view. Draw then fits the
 * 24-unit icon grid into the largest centered square of the view.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace DalroTo.Controls;

/// <summary>Line icon rendered via GraphicsView; Icon binds by key.</summary>
public sealed class IconView : GraphicsView
{
    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(string), typeof(IconView), string.Empty,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());

    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(IconView), Color.FromArgb("#83828B"),
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());

    /// <summary>
    /// Size keeps the view square by writing the new value to both WidthRequest and HeightRequest
    /// before redrawing.
    /// </summary>
    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(double), typeof(IconView), 20d,
            propertyChanged: (b, _, n) => { var v = (IconView)b; v.WidthRequest = v.HeightRequest = (double)n; v.Refresh(); });

    public static readonly BindableProperty StrokeWidthProperty =
        BindableProperty.Create(nameof(StrokeWidth), typeof(double), typeof(IconView), 1.9,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());

    private readonly IconDrawable _drawable = new();

    public IconView()
    {
        Drawable = _drawable;
        // InputTransparent lets taps pass through the icon to whatever lies beneath it.
        InputTransparent = true;
        // Property-changed callbacks do not run for default values, so the default Size of 20 is
        // mirrored here and Refresh is called once by hand.
        WidthRequest = HeightRequest = 20;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        Refresh();
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double StrokeWidth
    {
        get => (double)GetValue(StrokeWidthProperty);
        set => SetValue(StrokeWidthProperty, value);
    }

    private void Refresh()
    {
        _drawable.Path = Icons.Get(Icon);
        _drawable.Color = Color;
        _drawable.StrokeWidth = (float)StrokeWidth;
        Invalidate();
    }

    private sealed class IconDrawable : IDrawable
    {
        public PathF? Path { get; set; }
        public Color Color { get; set; } = Colors.White;
        public float StrokeWidth { get; set; } = 1.9f;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // An unknown or empty key leaves Path null, and a zero-width area has nothing to draw.
            if (Path == null || dirtyRect.Width <= 0) return;
            float s = Math.Min(dirtyRect.Width, dirtyRect.Height);
            float ox = dirtyRect.X + (dirtyRect.Width - s) / 2f;
            float oy = dirtyRect.Y + (dirtyRect.Height - s) / 2f;
            canvas.SaveState();
            canvas.Translate(ox, oy);
            // For a 30 by 20 area, s is 20, the square starts 5 units right of X, and k is 20/24,
            // about 0.83.
            float k = s / 24f;
            canvas.Scale(k, k);
            canvas.StrokeColor = Color;
            canvas.StrokeSize = StrokeWidth;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.DrawPath(Path);
            canvas.RestoreState();
        }
    }
}
