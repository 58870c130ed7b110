namespace DalroTo.Services;

/// <summary>
/// Связь плитки быстрых настроек Windows и кнопки «Подключиться». Если на событие никто не
/// подписан, запрос запоминается и забирается позже через <see cref="Consume"/>.
/// </summary>
public static class QuickConnect
{
    private static bool _pending;

    public static event EventHandler? Requested;

    public static void Request()
    {
        // The local copy keeps an unsubscribe between the null check and the call from causing a
        // null dereference.
        var handler = Requested;
        if (handler is not null)
            handler(null, EventArgs.Empty);
        else
            _pending = true;
    }

    public static bool Consume()
    {
        // Reading clears the flag, so later calls return false until the next unanswered request.
        var pending = _pending;
        _pending = false;
        return pending;
    }
}
