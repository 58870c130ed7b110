namespace DalroTo.Services;

/// <summary>
/// Добавление плитки Doberman в быстрые настройки Windows 11.
/// </summary>
public static class QuickTile
{
    /// <summary>Добавляет плитку в быстрые настройки. Пока не поддерживается: всегда false.</summary>
    public static bool TryRequestAdd() => false;
}
