namespace DalroTo.Resources.Strings;

/// <summary>
/// Тексты интерфейса по ключу. Язык один — русский.
/// </summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    private static readonly Dictionary<string, string> Texts = new()
    {
        ["TabSettings_Title"] = "Настройки",

        ["SettingsCard_General"] = "Основные",
        ["SettingsToggle_AutoConnect_Label"] = "Автоподключение",
        ["SettingsToggle_AutoConnect_Hint"] = "Включать защиту сразу при запуске приложения",
        ["SettingsToggle_StartWin_Label"] = "Запускать вместе с Windows",
        ["SettingsToggle_StartWin_Hint"] = "При входе в систему Doberman стартует свёрнутым в трей",
        ["Settings_Legacy_KillSwitch"] = "Kill switch",
        ["SettingsToggle_KillSwitch_Hint"] = "Не пускать трафик в обход VPN, если соединение оборвалось",

        ["SettingsCard_Integration"] = "Система",
        ["Settings_Legacy_QuickSettings"] = "Системные настройки VPN",
        ["Settings_Legacy_QuickSettingsDesc"] = "Постоянный VPN и блокировка соединений без VPN",
        ["Common_Open"] = "Открыть",

        ["SettingsCard_Routing"] = "Маршрутизация",
        ["Settings_Legacy_RuDirect"] = "Российские сайты напрямую",
        ["Settings_Legacy_RuDirectDesc"] = "Сайты в зонах .ru и .рф, банки и сервисы РФ открываются без VPN",
        ["Settings_Legacy_AppSelection"] = "Приложения через VPN",
        ["Common_Choose"] = "Выбрать",
        ["Settings_Legacy_AppSelectionDesc"] = "Выберите, какие приложения идут через VPN, а какие — напрямую",

        ["SettingsCard_Dns"] = "DNS",
        ["SettingsToggle_DNS_Label"] = "DNS-сервер",
        ["SettingsToggle_DNS_Hint"] = "Через него разрешаются адреса, пока защита включена",

        ["SettingsCard_Notifications"] = "Уведомления",
        ["Settings_Notify_Status"] = "Скорость в уведомлении",
        ["Settings_Notify_StatusDesc"] = "Показывать скорость и трафик в уведомлении о подключении",

        ["SettingsCard_Advanced"] = "Дополнительно",
        ["Settings_Tile_Add"] = "Добавить плитку в быстрые настройки",
        ["Common_Add"] = "Добавить сервер",
        ["Advanced_Diagnostics_Title"] = "Диагностика",
        ["Desktop_Debug"] = "Подробный журнал ядра",

        ["ServersOffline"] = "Нет связи",
        ["ServersSlowLoad"] = "Медленно",
        ["ServersSlowest"] = "Очень медленно",
    };

    /// <summary>Текст по ключу; неизвестный ключ возвращается как есть.</summary>
    public string this[string key] => Texts.TryGetValue(key, out var text) ? text : key;
}
