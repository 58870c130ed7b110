namespace DalroTo.Styles;

/// <summary>Небольшие анимации элементов на готовом API MAUI.</summary>
public static class AnimationExtensions
{
    /// <summary>Элемент сжимается до scale, пока на него нажимают, и возвращается, когда отпускают.</summary>
    public static void AddScaleAnimation(this View view, double scale = 0.95, uint duration = 70)
    {
        void Press() => _ = view.ScaleToAsync(scale, duration, Easing.CubicOut);
        void Release() => _ = view.ScaleToAsync(1, duration, Easing.CubicOut);

        if (view is Button button)
        {
            button.Pressed += (_, _) => Press();
            button.Released += (_, _) => Release();
            return;
        }
        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += (_, _) => Press();
        pointer.PointerReleased += (_, _) => Release();
        view.GestureRecognizers.Add(pointer);
    }

    /// <summary>Элемент медленно и бесконечно покачивается вверх-вниз на несколько точек.</summary>
    public static void AddFloatingAnimation(this View view)
    {
        var floating = new Animation
        {
            { 0, 0.5, new Animation(y => view.TranslationY = y, 0, -4, Easing.SinInOut) },
            { 0.5, 1, new Animation(y => view.TranslationY = y, -4, 0, Easing.SinInOut) }
        };
        floating.Commit(view, "Floating", length: 2400, repeat: () => true);
    }
}
