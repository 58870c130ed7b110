namespace DalroTo.Services;

/// <summary>
/// Ссылка на сервер, пришедшая извне (аргумент командной строки). Хранится, пока её не заберут.
/// </summary>
public static class IncomingLinkService
{
    private static string? _pending;

    /// <summary>May be raised off the UI thread.</summary>
    public static event EventHandler? LinkReceived;

    public static void Offer(string link)
    {
        _pending = link;
        LinkReceived?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The waiting link, once; null when there is none.</summary>
    public static string? TakePending() => Interlocked.Exchange(ref _pending, null);
}
