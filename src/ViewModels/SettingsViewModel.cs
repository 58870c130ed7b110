/*
 * Backs the settings screen. Most toggles read and write SettingsService directly and raise their
 * own change. Commands open the system VPN settings, several sub-pages, a DNS picker and a
 * quick-settings tile request. Services come from the app's service container because the page
 * constructs this model without arguments. Start-with-Windows is held in a field that is read once
 * at construction, and it changes only when DesktopAutostart.Set reports success. SplitSummary and
 * DnsName are computed on every read and re-raised after shell navigation and the DNS picker,
 * respectively.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using DalroTo.Interfaces;
using DalroTo.Services;
using DalroTo.WinUI;

namespace DalroTo.ViewModels;

/// <summary>Экран «Настройки». Всё, что влияет на туннель, вступает в силу при следующем подключении.</summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly SettingsService _settings;
    private readonly IVpnService _vpnService;
    private bool _startWithWindows;
    private bool _showAdvancedSettings;

    public ICommand OpenSystemVpnCommand { get; }
    public ICommand OpenSplitCommand { get; }
    public ICommand PickDnsCommand { get; }
    public ICommand AddTileCommand { get; }
    public ICommand ToggleAdvancedCommand { get; }
    public ICommand OpenAddServerCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }

    // Страница создаёт модель сама (new SettingsViewModel()), поэтому сервисы — из контейнера приложения.
    public SettingsViewModel()
    {
        IServiceProvider services = IPlatformApplication.Current!.Services;
        // GetRequiredService throws if SettingsService or IVpnService is not registered in the
        // container.
        _settings = services.GetRequiredService<SettingsService>();
        _vpnService = services.GetRequiredService<IVpnService>();

        OpenSystemVpnCommand = new Command(_vpnService.OpenSystemVpnSettings);
        OpenSplitCommand = new Command(async () => await Shell.Current.GoToAsync("SplitTunnelPage"));
        PickDnsCommand = new Command(async () => await PickDnsAsync());
        AddTileCommand = new Command(async () => await AddTileAsync());
        ToggleAdvancedCommand = new Command(() => ShowAdvancedSettings = !ShowAdvancedSettings);
        OpenAddServerCommand = new Command(async () => await Shell.Current.GoToAsync("AddServerPage"));
        OpenDiagnosticsCommand = new Command(async () => await Shell.Current.GoToAsync("DiagnosticsPage"));

        // IsEnabled спрашивает планировщик при каждом обращении — читаем один раз.
        _startWithWindows = IsDesktop && DesktopAutostart.IsEnabled;

        // Выбор приложений меняется на своей странице: по возвращении сводка должна быть свежей.
        if (Shell.Current is { } shell)
            shell.Navigated += (_, _) => OnPropertyChanged(nameof(SplitSummary));
    }

    public bool IsDesktop => DeviceInfo.Platform == DevicePlatform.WinUI;

    public bool IsMobile => !IsDesktop;

    public bool AutoConnect
    {
        get => _settings.AutoConnect;
        set
        {
            _settings.AutoConnect = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Holds the cached value. It starts false on non-desktop platforms because the constructor's
    /// &amp;&amp; skips DesktopAutostart there.
    /// </summary>
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // Ignores the current value so that a repeated binding write does not call
            // DesktopAutostart.Set again.
            if (value == _startWithWindows) return;
            // Не вышло — переключатель возвращается в прежнее положение.
            if (DesktopAutostart.Set(value))
                _startWithWindows = value;
            OnPropertyChanged();
        }
    }

    public bool KillSwitch
    {
        get => _settings.KillSwitch;
        set
        {
            _settings.KillSwitch = value;
            OnPropertyChanged();
        }
    }

    public bool RuDirect
    {
        get => _settings.RuDirect;
        set
        {
            _settings.RuDirect = value;
            OnPropertyChanged();
        }
    }

    public bool NotificationStats
    {
        get => _settings.NotificationStats;
        set
        {
            _settings.NotificationStats = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Подробный журнал ядра: уровень "debug" вместо "warning" в следующем конфиге.</summary>
    public bool DebugLog
    {
        get => _settings.DebugLog;
        set
        {
            _settings.DebugLog = value;
            OnPropertyChanged();
        }
    }

    public string SplitSummary
    {
        get
        {
            // Counts the stored package names, not the apps currently on the device.
            int count = _settings.SplitApps.Length;
            // Off, and any mode not listed, fall through to the all-apps text.
            return _settings.SplitMode switch
            {
                SplitTunnelMode.BypassSelected => $"Все, кроме выбранных · выбрано: {count}",
                SplitTunnelMode.OnlySelected => $"Только выбранные · выбрано: {count}",
                _ => "Все приложения идут через VPN",
            };
        }
    }

    public string DnsName => DnsProviders.Find(_settings.Dns).Name;

    public bool ShowAdvancedSettings
    {
        get => _showAdvancedSettings;
        private set
        {
            _showAdvancedSettings = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AdvancedChevron));
        }
    }

    public string AdvancedChevron => ShowAdvancedSettings ? "Скрыть расширенные ▴" : "Расширенные настройки ▾";

    public string VersionText => $"Doberman {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

    private async Task PickDnsAsync()
    {
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;

        // Cancel is the only fixed button and there is no destructive button, so the sheet offers
        // the provider names plus Cancel.
        string? choice = await page.DisplayActionSheetAsync(
            "DNS-сервер", "Отмена", null, DnsProviders.All.Select(p => p.Name).ToArray());
        // Cancel or dismissal matches no provider, so nothing is saved. Names are compared
        // exactly, and if two providers share a name the first one wins.
        if (DnsProviders.All.FirstOrDefault(p => p.Name == choice) is not { } provider) return;

        // The provider id, not its name, is stored. DnsName is raised by hand because it is
        // computed from this setting and has no setter of its own.
        _settings.Dns = provider.Id;
        OnPropertyChanged(nameof(DnsName));
    }

    private async Task AddTileAsync()
    {
        // A true result ends here; false falls through to the alert.
        if (QuickTile.TryRequestAdd()) return;
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;
        await page.DisplayAlertAsync(
            "Плитка", "Плитка в быстрых настройках пока не поддерживается.", "OK");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
