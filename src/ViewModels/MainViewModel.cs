/*
 * Drives the home screen. It turns catalog state, app config and VPN service state into bindable
 * properties and commands, and runs the full connect cycle. A tap goes through
 * ToggleConnectionAsync, which routes by catalog state and then calls ConnectSmartAsync. That
 * method preflights candidates in parallel, starts each one through TryServerAsync, confirms it
 * with VerifyTunnelAsync, and makes one extra pass when access was just provisioned. Once
 * connected, a one-second clock timer samples traffic, and every 20 ticks a watchdog may fail over
 * to another location, limited by a queue of recent switch times. Shared fields such as _state,
 * _connectBusy and _connectCts keep starts from overlapping, and most UI notifications are posted
 * back to the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using DalroTo.Interfaces;
using DalroTo.Models;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Экран «Главная»: одна кнопка, без лишнего.</summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Probe target shared by VerifyTunnelAsync and the watchdog through
    /// _vpnService.ProbeDelayAsync; a non-negative delay means the request made it through the
    /// tunnel.
    /// </summary>
    private const string ProbeUrl = "https://www.gstatic.com/generate_204";

    private readonly ServerCatalogService _catalog;
    private readonly IVpnService _vpnService;
    private readonly VlessParserService _parserService;
    private readonly SettingsService _settings;
    private readonly AppConfigService _appConfig;
    private readonly ConnectReporter _reporter;
    private readonly AuthApiClient _auth;

    private bool _isConfirmError;
    private bool _confirmBusy;
    /// <summary>
    /// The status, colour and location properties all derive from this field. ConnectSmartAsync,
    /// Fail, DisconnectAsync and FailoverAsync assign it, and every assignment is followed by
    /// NotifyStateChanged so bindings refresh.
    /// </summary>
    private VpnState _state;
    private string _message = string.Empty;
    private bool _isMessageError;
    private string _progressText = string.Empty;
    private string _elapsedText = "00:00";
    /// <summary>
    /// Re-entrance guard held for the whole of ToggleConnectionAsync; the quick-connect handler,
    /// TryAutoConnectAsync and ConnectToSelectionAsync all check it before starting anything.
    /// </summary>
    private bool _connectBusy;
    private bool _showVpnSettingsHint;
    /// <summary>
    /// Set on the first call to TryAutoConnectAsync, so auto-connect is attempted at most once per
    /// view model instance.
    /// </summary>
    private bool _autoConnectTried;
    /// <summary>
    /// Non-null only while ConnectSmartAsync runs; ToggleConnectionAsync cancels it when the state
    /// is Starting, which aborts the candidate loop.
    /// </summary>
    private CancellationTokenSource? _connectCts;

    /// <summary>
    /// The value actually bound to the ring; OnRingTick eases it toward _ringTarget in steps.
    /// </summary>
    private double _ringProgress;
    private double _ringTarget;
    private IDispatcherTimer? _ringTimer;
    private IDispatcherTimer? _clockTimer;
    /// <summary>
    /// Null means the session clock is stopped; OnClockTick returns early without sampling or
    /// running the watchdog.
    /// </summary>
    private DateTime? _connectedAt;
    /// <summary>
    /// Previous traffic totals and their timestamp; SampleStatsAsync needs both to turn cumulative
    /// counters into a per-second speed.
    /// </summary>
    private TrafficTotals? _lastTotals;
    private DateTime _lastSampleAt;
    private double _downSpeed;
    private double _upSpeed;
    private long _sessionDown;
    private long _sessionUp;
    /// <summary>
    /// -1 means no tunnel delay has been measured this session; TunnelPingText then shows a dash.
    /// </summary>
    private long _tunnelPingMs = -1;
    /// <summary>
    /// One entry per successful stats sample, so at one sample per second the history covers about
    /// 48 seconds; the arrays are shifted in place and never reallocated.
    /// </summary>
    private const int HistoryLength = 48;
    private readonly double[] _downHistory = new double[HistoryLength];
    private readonly double[] _upHistory = new double[HistoryLength];

    // Проверка живого туннеля: каждые N секунд проба /204 через VPN-туннель. Если проба без ответа,
    // а трафика нет — сессия мёртвая. Уходим на другую локацию сами, локацию помечаем как заблокированную.
    private ServerModel? _watched;
    /// <summary>
    /// Counted in clock ticks, so with a one-second interval the watchdog runs about every 20
    /// seconds while the session is Running.
    /// </summary>
    private const int WatchdogEverySeconds = 20;
    // Меньше двух таймаутов подряд сессию не трогаем.
    private const int StrikesWhenUnreachable = 2;
    // Узел жив, но проба через туннель не проходит (например, перегрузка выходного узла).
    // Один такой тик мог бы уводить сессию с ровного места, поэтому нужны три подряд.
    private const int StrikesWhenSilent = 3;
    /// <summary>
    /// Failover budget, enforced by FailoverAsync against the timestamps in _autoSwitches.
    /// </summary>
    private const int MaxAutoSwitchesPer10Min = 3;
    /// <summary>
    /// Ticks since the last watchdog run, reset by StartClock and when a run is launched.
    /// </summary>
    private int _watchdogSeconds;
    /// <summary>
    /// Consecutive silent watchdog runs; any sign of life resets it to zero.
    /// </summary>
    private int _watchdogStrikes;
    /// <summary>
    /// Session byte counters as seen by the previous watchdog run, used to measure what arrived in
    /// between.
    /// </summary>
    private long _watchdogLastDown;
    private long _watchdogLastUp;
    /// <summary>
    /// Keeps a slow watchdog run from overlapping the next tick's run.
    /// </summary>
    private bool _watchdogBusy;
    /// <summary>
    /// Failover timestamps, oldest at the head; entries older than ten minutes are dropped before
    /// each budget check.
    /// </summary>
    private readonly Queue<DateTime> _autoSwitches = new();

    // Пробы параллельны, поэтому 10 кандидатов проверяются за один таймаут.
    private const int MaxCandidatesPerConnect = 5;
    /// <summary>
    /// Up to 10 catalog candidates are probed in PreflightAsync, but only the first
    /// MaxCandidatesPerConnect of the reordered list are actually started.
    /// </summary>
    private const int MaxPreflight = 10;
    /// <summary>
    /// Upper bound on waiting for a single tunnel delay probe, used both in VerifyTunnelAsync and
    /// in the watchdog.
    /// </summary>
    private static readonly TimeSpan CoreProbeCap = TimeSpan.FromSeconds(7);
    /// <summary>
    /// Total budget for the whole parallel preflight, not for each server.
    /// </summary>
    private static readonly TimeSpan PreflightCap = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Loaded lazily by LoadReferralNudgeAsync; while null the nudge stays hidden.
    /// </summary>
    private ReferralInfo? _referral;
    /// <summary>
    /// Cached so the bound command instance stays the same across property reads.
    /// </summary>
    private ICommand? _shareReferralCommand;
    private ICommand? _dismissReferralNudgeCommand;

    public ICommand ConnectCommand { get; }
    public ICommand OpenVpnSettingsCommand { get; }
    public ICommand OpenLocationsCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand RedeemCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand RetryLoadCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }
    public ICommand OpenDevicesCommand { get; }
    public ICommand ConfirmEmailCommand { get; }
    public ICommand ResendEmailCommand { get; }
    public ICommand ChangeEmailCommand { get; }

    public MainViewModel(
        ServerCatalogService catalog,
        IVpnService vpnService,
        VlessParserService parserService,
        SettingsService settings,
        AppConfigService appConfig,
        ConnectReporter reporter,
        AuthApiClient auth)
    {
        _catalog = catalog;
        _vpnService = vpnService;
        _parserService = parserService;
        _settings = settings;
        _appConfig = appConfig;
        _reporter = reporter;
        _auth = auth;

        // Async work is wrapped in parameterless Command lambdas; exceptions are handled inside
        // the awaited methods themselves.
        ConfirmEmailCommand = new Command(async () => await ConfirmEmailAsync());
        ResendEmailCommand = new Command(async () => await ResendEmailAsync());
        ChangeEmailCommand = new Command(async () => await ChangeEmailAsync());
        ConnectCommand = new Command(async () => await ToggleConnectionAsync());
        OpenVpnSettingsCommand = new Command(_vpnService.OpenSystemVpnSettings);
        OpenLocationsCommand = new Command(async () => await Shell.Current.GoToAsync("//servers"));
        LoginCommand = new Command(async () => await Shell.Current.GoToAsync("AuthPage"));
        RedeemCommand = new Command(async () => await Shell.Current.GoToAsync("RedeemPage"));
        BuyCommand = new Command(async () => await AppLinks.OpenBuyAsync());
        SupportCommand = new Command(async () => await AppLinks.OpenAsync(AppLinks.SupportUrl));
        RetryLoadCommand = new Command(async () => await _catalog.RefreshAsync(true, true, true));
        OpenDiagnosticsCommand = new Command(async () => await Shell.Current.GoToAsync("DiagnosticsPage"));
        OpenDevicesCommand = new Command(async () => await Shell.Current.GoToAsync("DevicesPage"));

        // Reacts to the platform stopping or starting the VPN; OnVpnRunningChanged treats an
        // unexpected stop while Running as a failure.
        _vpnService.RunningChanged += OnVpnRunningChanged;
        _catalog.SelectionChanged += (_, _) => RaiseLocationProperties();

        // Ярлык «быстрое подключение» при уже запущенном приложении.
        QuickConnect.Requested += (_, _) => MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Ignores the shortcut when a session is already up or starting, when a connect is in
            // progress, or when no locations are loaded.
            if (!IsConnected && _state != VpnState.Starting && !_connectBusy && _catalog.Servers.Count > 0)
            {
                await ToggleConnectionAsync();
            }
        });

        _catalog.PropertyChanged += (_, e) =>
        {
            // Only catalog properties that affect the home tiles trigger a refresh;
            // RaiseHomeProperties also re-raises every location property.
            if (e.PropertyName is "State" or "HasServers" or "AutoServer" or "IsAuthenticated"
                or "HasSubscription" or "ExpiresAt" or "DaysLeft")
            {
                MainThread.BeginInvokeOnMainThread(RaiseHomeProperties);
            }
        };

        // The purchase and support links and the banner depend on AppLinks, so their bindings are
        // refreshed whenever it changes.
        AppLinks.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(HasBuy));
            OnPropertyChanged(nameof(ShowRenew));
            OnPropertyChanged(nameof(HasSupport));
            OnPropertyChanged(nameof(BannerText));
            OnPropertyChanged(nameof(ShowBanner));
            OnPropertyChanged(nameof(ShowUpdateButton));
        });

        // The first call also subscribes to the selected server's PropertyChanged so its ping
        // updates reach the screen.
        RaiseLocationProperties();
        // Neither task is awaited; the constructor returns at once and the catalog's
        // PropertyChanged event later drives the UI update.
        _ = _catalog.RefreshAsync(true, false, false);
        _ = _reporter.FlushAsync();
    }

    public ServerCatalogService Catalog => _catalog;

    public bool IsGuest => _catalog.State == HomeState.Guest;

    private string _confirmCode = string.Empty;
    /// <summary>
    /// Public setter so the entry field can bind two-way; ConfirmEmailAsync cleans the value before
    /// sending.
    /// </summary>
    public string ConfirmCode
    {
        get => _confirmCode;
        set
        {
            _confirmCode = value;
            OnPropertyChanged();
        }
    }

    private string _confirmMessage = string.Empty;
    public string ConfirmMessage
    {
        get => _confirmMessage;
        private set
        {
            _confirmMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasConfirmMessage));
        }
    }

    public bool HasConfirmMessage => !string.IsNullOrWhiteSpace(ConfirmMessage);

    /// <summary>
    /// Reads _isConfirmError, which only SetConfirmMessage changes.
    /// </summary>
    public Color ConfirmMessageColor =>
        _isConfirmError ? Color.FromArgb("#E0503A") : Color.FromArgb("#2FD08A");

    public bool IsConfirmBusy
    {
        get => _confirmBusy;
        private set
        {
            _confirmBusy = value;
            OnPropertyChanged();
        }
    }

    // Отдельно от _isMessageError: этот флаг управляет только цветом блока подтверждения.
    private void SetConfirmMessage(string text, bool isError)
    {
        // The colour notification goes out before the text, so a newly shown message already has
        // the right colour.
        _isConfirmError = isError;
        OnPropertyChanged(nameof(ConfirmMessageColor));
        ConfirmMessage = text;
    }

    /// <summary>
    /// The NoSubscription state is split in two: with an unconfirmed email the confirmation block
    /// shows instead of the redeem prompt.
    /// </summary>
    public bool IsNoSubscription =>
        _catalog.State == HomeState.NoSubscription &&
        _catalog.UnconfirmedEmail == null;

    public bool IsEmailUnconfirmed =>
        _catalog.State == HomeState.NoSubscription &&
        _catalog.UnconfirmedEmail != null;

    public string UnconfirmedEmailText =>
        $"Мы отправили письмо на {_catalog.UnconfirmedEmail}. Введите код из него — и включится пробный день. " +
        "Письма нет — проверьте папку «Спам».";

    private async Task ConfirmEmailAsync()
    {
        // Keeps digits only, so "123 456" becomes "123456" and passes, while "12-34" leaves four
        // digits and is rejected without a server call.
        string digits = new(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(ConfirmCode ?? string.Empty, char.IsDigit)));
        if (digits.Length != 6)
        {
            SetConfirmMessage("Код — 6 цифр из письма.", true);
            return;
        }

        IsConfirmBusy = true;
        try
        {
            // On success the code and message are cleared and the catalog is reloaded so the home
            // state can change; any exception text goes through FriendlyError.
            await _auth.ConfirmEmailAsync(digits);
            ConfirmCode = string.Empty;
            SetConfirmMessage(string.Empty, false);
            await _catalog.RefreshAsync(true, true, true);
        }
        catch (Exception exception)
        {
            SetConfirmMessage(FriendlyError(exception), true);
        }
        finally
        {
            IsConfirmBusy = false;
        }
    }

    private async Task ResendEmailAsync()
    {
        IsConfirmBusy = true;
        try
        {
            // A returned address means a letter was sent and only the message is shown; a null
            // result leads to a catalog refresh instead.
            string? resultEmail = await _auth.ResendConfirmationAsync();
            if (resultEmail is not null)
            {
                SetConfirmMessage($"Письмо отправлено на {resultEmail}. Проверьте и папку «Спам».", false);
                return;
            }
            await _catalog.RefreshAsync(true, true, true);
        }
        catch (Exception exception)
        {
            SetConfirmMessage(FriendlyError(exception), true);
        }
        finally
        {
            IsConfirmBusy = false;
        }
    }

    // Опечатка в адресе при регистрации иначе означала вечное ожидание письма на несуществующий
    // ящик — теперь адрес можно поправить и получить письмо заново.
    private async Task ChangeEmailAsync()
    {
        // Without a current page there is nothing to show the prompt on, so nothing happens.
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;

        string? email = await page.DisplayPromptAsync(
            "Другая почта", "Укажите правильную почту — пришлём новое письмо с кодом.", "Сохранить", "Отмена",
            placeholder: "name@mail.ru", keyboard: Keyboard.Email);
        // Cancel or blank input returns before the busy flag is set.
        if (string.IsNullOrWhiteSpace(email)) return;

        IsConfirmBusy = true;
        try
        {
            // The trimmed address is sent, and the confirmation shows it lower-cased.
            await _auth.ChangeEmailAsync(email.Trim());
            SetConfirmMessage($"Готово — письмо отправлено на {email.Trim().ToLowerInvariant()}.", false);
            await _catalog.RefreshAsync(true, true, false);
        }
        catch (Exception exception)
        {
            SetConfirmMessage(FriendlyError(exception), true);
        }
        finally
        {
            IsConfirmBusy = false;
        }
    }

    /// <summary>
    /// Only InvalidOperationException messages are shown verbatim; every other exception type
    /// becomes a generic connectivity message.
    /// </summary>
    internal static string FriendlyError(Exception exception) =>
        exception is InvalidOperationException ? exception.Message : "Нет связи с сервисом. Проверьте интернет и повторите.";

    // Плитки «что не работает», каждая — своя причина и своё действие.

    // Сервис недоступен или список локаций пуст.
    public bool IsOffline =>
        _catalog.State == HomeState.Offline || _catalog.State == HomeState.NoLocations;

    public bool IsReady => _catalog.State == HomeState.Ready;

    public bool IsDeviceLimit => _catalog.State == HomeState.DeviceLimit;

    /// <summary>
    /// With known details the badge reads e.g. " (3 из 3)" from the device count and the maximum;
    /// without details it is empty.
    /// </summary>
    public string DeviceLimitText
    {
        get
        {
            var details = _catalog.DeviceLimitDetails;
            string badge = details is null ? string.Empty : $" ({details.Devices.Count} из {details.Max})";
            return $"Подписка рассчитана на ограниченное число устройств{badge}. " +
                   "Удалите ненужное — и это устройство подключится сразу.";
        }
    }

    // Можно ли переоформить прямо отсюда. Без ссылки на покупку кнопка прячется,
    // а не показывается впустую.
    public bool HasBuy => AppLinks.HasBuy;

    // Баннер: приоритет — принудительное обновление, затем мягкое, затем произвольное объявление.
    public bool ShowBanner =>
        _appConfig.RequiresUpdate || _appConfig.UpdateAvailable ||
        !string.IsNullOrWhiteSpace(_appConfig.Notice);

    /// <summary>
    /// The update button needs both an update flag and a non-blank download URL; a notice alone
    /// shows the banner without it.
    /// </summary>
    public bool ShowUpdateButton =>
        (_appConfig.RequiresUpdate || _appConfig.UpdateAvailable) &&
        !string.IsNullOrWhiteSpace(_appConfig.DownloadUrl);

    /// <summary>
    /// The conditions are checked in banner priority order: required update, then available update,
    /// then the notice text.
    /// </summary>
    public string BannerText => _appConfig.RequiresUpdate
        ? "Эта версия приложения устарела и может работать нестабильно. Пожалуйста, обновите её."
        : _appConfig.UpdateAvailable
            ? $"Доступна новая версия {_appConfig.LatestVersionName}."
            : _appConfig.Notice ?? string.Empty;

    /// <summary>
    /// A new Command is built on each read; a null DownloadUrl is passed on as an empty string.
    /// </summary>
    public ICommand UpdateCommand => new Command(async () =>
    {
        await AppLinks.OpenAsync(_appConfig.DownloadUrl ?? string.Empty);
    });
    public bool HasSupport => AppLinks.HasSupport;

    /// <summary>
    /// Offline and NoLocations share the same tile; these two texts tell them apart.
    /// </summary>
    public string OfflineTitle => _catalog.State == HomeState.Offline ? "Нет связи с сервисом" : "Локаций пока нет";
    public string OfflineText => _catalog.State == HomeState.Offline
        ? "Проверьте интернет и повторите. В некоторых мобильных сетях помогает Wi‑Fi."
        : "Мы уже разбираемся. Обновите список чуть позже или напишите в поддержку.";

    /// <summary>
    /// Null days gives an empty string and 0 gives the "ends today" text; otherwise DaysWord is
    /// used, e.g. 5 gives "Подписка активна · осталось 5 дней".
    /// </summary>
    public string SubscriptionText
    {
        get
        {
            int? days = _catalog.DaysLeft;
            return days is null ? string.Empty : days == 0 ? "Подписка заканчивается сегодня" : $"Подписка активна · {DaysWord(days.Value)}";
        }
    }

    /// <summary>
    /// Null or more than three days uses the first colour; three days or fewer, including 0 and
    /// negatives, uses the warning one.
    /// </summary>
    public Color SubscriptionColor
    {
        get
        {
            int? days = _catalog.DaysLeft;
            return days is null or > 3 ? Color.FromArgb("#83828B") : Color.FromArgb("#EDA53C");
        }
    }

    // Строка подписки — только когда доступ есть и известна дата окончания.
    public bool ShowSubscription => IsReady && _catalog.DaysLeft is not null;

    /// <summary>
    /// The renew link appears only with three days or fewer left and a purchase link available.
    /// </summary>
    public bool ShowRenew => ShowSubscription && _catalog.DaysLeft is int days && days <= 3 && AppLinks.HasBuy;

    public string NoSubscriptionText
    {
        get
        {
            string? message = _catalog.AccessDeniedMessage;
            // An empty server message, or the plain "not active" text, is replaced by a fuller
            // explanation; any other message is shown as is.
            return string.IsNullOrEmpty(message) || message == "Подписка не активна." ? "У вас пока нет активной подписки. Введите код, который вы получили при покупке, или оформите подписку." : message;
        }
    }

    /// <summary>
    /// Russian plural rule: 11–14 at the end always gives "дней"; otherwise the last digit decides.
    /// For example, 1 and 21 give "день", 3 and 22 give "дня", and 12, 112 and 5 give "дней".
    /// </summary>
    internal static string DaysWord(int days)
    {
        int lastTwo = days % 100;
        int last = days % 10;
        string word = lastTwo is >= 11 and <= 14 ? "дней" : last == 1 ? "день" : last is >= 2 and <= 4 ? "дня" : "дней";
        return $"осталось {days} {word}";
    }

    public bool IsConnected => _state == VpnState.Running;
    public bool IsConnecting => _state is VpnState.Starting or VpnState.Stopping;
    /// <summary>
    /// True in every state except Running, including Starting and Error.
    /// </summary>
    public bool IsIdle => !IsConnected;

    public string StatusText => _state switch
    {
        VpnState.Starting => "Подключаемся…",
        VpnState.Running => "Защита включена",
        VpnState.Stopping => "Отключаемся…",
        VpnState.Error => "Не подключилось",
        _ => "Защита выключена"
    };

    /// <summary>
    /// While starting, it shows the latest SetProgress text; while running, it shows the session
    /// clock.
    /// </summary>
    public string StatusSub => _state switch
    {
        VpnState.Starting => string.IsNullOrEmpty(_progressText) ? "Одну секунду…" : _progressText,
        VpnState.Running => _elapsedText,
        VpnState.Error => "Нажмите, чтобы повторить",
        _ => "Нажмите, чтобы включить"
    };

    public Color AccentColor => _state switch
    {
        VpnState.Running => Color.FromArgb("#2FD08A"),
        VpnState.Starting or VpnState.Stopping => Color.FromArgb("#E4611F"),
        VpnState.Error => Color.FromArgb("#E0503A"),
        _ => Color.FromArgb("#C2410C")
    };

    public Color DobermanTint => _state switch
    {
        VpnState.Running => Color.FromArgb("#2FD08A"),
        VpnState.Starting or VpnState.Stopping => Color.FromArgb("#E4611F"),
        _ => Color.FromArgb("#54545C")
    };

    public Color StatusTextColor => _state switch
    {
        VpnState.Running => Color.FromArgb("#2FD08A"),
        VpnState.Starting or VpnState.Stopping => Color.FromArgb("#E4611F"),
        VpnState.Error => Color.FromArgb("#E0503A"),
        _ => Color.FromArgb("#EEEDEA")
    };

    /// <summary>
    /// Changed only by OnRingTick, so each step of the animation raises a notification.
    /// </summary>
    public double RingProgress
    {
        get => _ringProgress;
        private set
        {
            _ringProgress = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// StatusSub returns this text while Running, so both are raised together.
    /// </summary>
    public string ElapsedText
    {
        get => _elapsedText;
        private set
        {
            _elapsedText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusSub));
        }
    }

    /// <summary>
    /// Traffic figures show a dash unless connected; after a disconnect, NotifyStateChanged raises
    /// them so the dash appears.
    /// </summary>
    public string DownloadText => IsConnected ? TrafficStats.FormatSpeed(_downSpeed) : "—";
    public string UploadText => IsConnected ? TrafficStats.FormatSpeed(_upSpeed) : "—";
    public string SessionDownText => IsConnected ? TrafficStats.FormatBytes(_sessionDown) : "—";
    public string SessionUpText => IsConnected ? TrafficStats.FormatBytes(_sessionUp) : "—";
    public string SessionTotalText => IsConnected ? TrafficStats.FormatBytes(_sessionDown + _sessionUp) : "—";

    // Меряется пробой через сам туннель.
    public string TunnelPingText => IsConnected && _tunnelPingMs >= 0 ? $"{_tunnelPingMs} мс" : "—";

    /// <summary>
    /// Exposes the live arrays; they change in place and StatsUpdated signals when to redraw.
    /// </summary>
    public IReadOnlyList<double> DownHistory => _downHistory;
    public IReadOnlyList<double> UpHistory => _upHistory;

    /// <summary>Раз в секунду, после нового замера трафика.</summary>
    public event EventHandler? StatsUpdated;

    public bool HasLocation => _catalog.Servers.Count > 0;

    // Лучшая живая кандидатура раскрытой страны: узлы белых списков — в конце, дальше по пингу.
    private ServerModel? CountryBest
    {
        // Among the selected country's servers with a known ping (>= 0), non-whitelist servers
        // come first, then the lowest ping. If none has a ping yet, the country's first server is
        // used.
        get
        {
            if (_catalog.SelectedCountry is not { } country)
            {
                return null;
            }

            return _catalog.Servers
                       .Where(s => s.CountryKey == country && s.PingMs >= 0)
                       .OrderBy(s => s.IsWhitelist ? 1 : 0)
                       .ThenBy(s => s.PingMs)
                       .FirstOrDefault() ??
                   _catalog.Servers.FirstOrDefault(s => s.CountryKey == country);
        }
    }

    /// <summary>
    /// While connected, the active server's country is shown rather than the selection; otherwise
    /// auto mode, the selected country, the selected server label, and finally a placeholder, in
    /// that order.
    /// </summary>
    public string LocationTitle
    {
        get
        {
            if (IsConnected && _catalog.ActiveServer is { } active)
            {
                return active.CountryKey;
            }
            return _catalog.AutoServer
                ? "Автовыбор"
                : _catalog.SelectedCountry
                  ?? _catalog.SelectedServer?.PrimaryLabel
                  ?? "Локация не выбрана";
        }
    }

    /// <summary>
    /// Connected text explains how the active server was chosen; disconnected text shows the
    /// expected quality of what would be connected.
    /// </summary>
    public string LocationSubtitle
    {
        get
        {
            if (IsConnected)
            {
                if (_catalog.ActiveServer is { IsWhitelist: true })
                    return "через запасной вход для белых списков";
                if (_catalog.AutoServer)
                    return "выбрана автоматически";
                return _catalog.SelectedCountry is null
                    ? $"вход «{_catalog.ActiveServer?.PrimaryLabel}»"
                    : "выбрана вами";
            }
            if (_catalog.AutoServer)
                return "лучшая страна подберётся сама";
            return _catalog.SelectedCountry is not null
                ? $"{CountryBest?.QualityText ?? "проверяем…"}"
                : _catalog.SelectedServer?.QualityText ?? "выберите локацию";
        }
    }

    // Под подключением выводится флаг активного узла, а не выбранного.
    public string? LocationIcon => IsConnected && _catalog.ActiveServer is { } active
        ? active.Icon
        : _catalog.AutoServer
            ? null
            : _catalog.SelectedCountry is { } country
                ? _catalog.Servers.Where(s => s.CountryKey == country).Select(s => s.Icon).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i))
                : _catalog.SelectedServer?.Icon;

    /// <summary>
    /// Derived from LocationIcon, so it is raised right after it in RaiseLocationProperties.
    /// </summary>
    public bool HasLocationIcon => !string.IsNullOrWhiteSpace(LocationIcon);

    // При раскрытой стране показываем её лучшую кандидатуру — пинг совпадает с LocationSubtitle.
    private ServerModel? ShownServer => _catalog.SelectedCountry is null ? _catalog.SelectedServer : CountryBest;

    /// <summary>
    /// Connected shows the measured tunnel ping; auto mode shows nothing; otherwise it shows the
    /// ping of ShownServer.
    /// </summary>
    public string LocationRightText
    {
        get
        {
            if (IsConnected)
            {
                return TunnelPingText;
            }
            if (_catalog.AutoServer)
            {
                return string.Empty;
            }
            return ShownServer?.PingText ?? string.Empty;
        }
    }

    /// <summary>
    /// Connected and auto mode share one colour; otherwise the colour follows the shown server's
    /// ping, with a default when none is shown.
    /// </summary>
    public Color LocationRightColor
    {
        get
        {
            if (IsConnected)
            {
                return Color.FromArgb("#2FD08A");
            }
            if (_catalog.AutoServer)
            {
                return Color.FromArgb("#2FD08A");
            }
            return ShownServer?.PingColor ?? Color.FromArgb("#54545C");
        }
    }

    private void RaiseLocationProperties()
    {
        // Следим за выбранным узлом, чтобы пинг и подпись обновлялись без перезахода на экран.
        if (!ReferenceEquals(_watched, _catalog.SelectedServer))
        {
            // The handler moves only when the selected instance changes, so the old server stops
            // driving updates and no handler is attached twice.
            if (_watched is not null)
            {
                _watched.PropertyChanged -= OnWatchedServerChanged;
            }
            _watched = _catalog.SelectedServer;
            if (_watched is not null)
            {
                _watched.PropertyChanged += OnWatchedServerChanged;
            }
        }

        OnPropertyChanged(nameof(HasLocation));
        OnPropertyChanged(nameof(LocationTitle));
        OnPropertyChanged(nameof(LocationSubtitle));
        OnPropertyChanged(nameof(LocationIcon));
        OnPropertyChanged(nameof(HasLocationIcon));
        OnPropertyChanged(nameof(LocationRightText));
        OnPropertyChanged(nameof(LocationRightColor));
    }

    /// <summary>
    /// Raised after catalog state changes; it ends with the location properties because they depend
    /// on the same catalog state.
    /// </summary>
    private void RaiseHomeProperties()
    {
        OnPropertyChanged(nameof(IsGuest));
        OnPropertyChanged(nameof(IsNoSubscription));
        OnPropertyChanged(nameof(IsEmailUnconfirmed));
        OnPropertyChanged(nameof(UnconfirmedEmailText));
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsDeviceLimit));
        OnPropertyChanged(nameof(DeviceLimitText));
        OnPropertyChanged(nameof(OfflineTitle));
        OnPropertyChanged(nameof(OfflineText));
        OnPropertyChanged(nameof(ShowSubscription));
        OnPropertyChanged(nameof(SubscriptionText));
        OnPropertyChanged(nameof(SubscriptionColor));
        OnPropertyChanged(nameof(ShowRenew));
        OnPropertyChanged(nameof(NoSubscriptionText));
        RaiseLocationProperties();
    }

    private void OnWatchedServerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ping, name and icon changes affect the location row; other server property changes
        // are ignored.
        if (e.PropertyName is not "PingMs" and not "Name" and not "Icon") return;
        // Приходит фоновым потоком (проверка пинга) — UI обновляется на главном.
        MainThread.BeginInvokeOnMainThread(RaiseLocationProperties);
    }

    // Ошибка показывается красным — иначе «Не удалось подключиться» ничем не отличается
    // от обычной подсказки.
    public string Message
    {
        get => _message;
        private set
        {
            _message = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsMessageVisible));
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no message.
    /// </summary>
    public bool IsMessageVisible => !string.IsNullOrWhiteSpace(_message);

    public bool IsMessageError
    {
        get => _isMessageError;
        private set
        {
            _isMessageError = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MessageColor));
        }
    }

    public Color MessageColor => _isMessageError ? Color.FromArgb("#E0503A") : Color.FromArgb("#83828B");

    public bool ShowVpnSettingsHint
    {
        get => _showVpnSettingsHint;
        private set
        {
            _showVpnSettingsHint = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The help link is tied to the Error state, so Fail makes it visible and NotifyStateChanged
    /// raises it.
    /// </summary>
    public bool ShowHelp => _state == VpnState.Error;

    /// <summary>
    /// The error flag is set before the text so the colour and the message change together.
    /// </summary>
    private void SetMessage(string text, bool isError = false)
    {
        IsMessageError = isError;
        Message = text;
    }

    /// <summary>
    /// The field changes immediately, while the notification is posted to the main thread because
    /// this is called from the connect flow's continuations.
    /// </summary>
    private void SetProgress(string text)
    {
        _progressText = text;
        MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(StatusSub)));
    }

    /// <summary>Один раз за запуск, и только когда человек сам разрешил автоподключение в настройках.</summary>
    public async Task TryAutoConnectAsync()
    {
        if (_autoConnectTried)
        {
            return;
        }
        // Set before any other check, so a run that bails out early still uses up the single
        // attempt.
        _autoConnectTried = true;

        // Ярлык на рабочем столе («быстрое подключение») срабатывает независимо от переключателя
        // «Автоподключение при запуске» — иначе ярлык бесполезен, когда он выключен.
        bool quickConnect = QuickConnect.Consume();
        bool wantsAutoConnect = _settings.AutoConnect || quickConnect;
        if (!wantsAutoConnect || IsConnected || _connectBusy)
        {
            return;
        }

        // Ждём до пяти секунд, пока подтянется список локаций.
        for (int waited = 0; waited < 20 && _catalog.Servers.Count == 0; waited++)
        {
            await Task.Delay(250);
        }
        // Without the location list or an existing VPN permission, auto-connect gives up silently
        // rather than show the system permission dialog.
        if (_catalog.Servers.Count == 0 || !_vpnService.HasVpnPermission)
        {
            return;
        }

        await ToggleConnectionAsync();
    }

    /// <summary>
    /// One button for every action: cancel while starting, disconnect when connected, route to
    /// sign-in, redeem or refresh by catalog state, and otherwise connect.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        // Во время подключения та же кнопка работает как «Отмена».
        if (_state == VpnState.Starting)
        {
            _connectCts?.Cancel();
            return;
        }
        if (_connectBusy)
        {
            return;
        }
        _connectBusy = true;
        Haptic(HapticFeedbackType.Click);

        try
        {
            // In Error with a failure reason and the kill switch on, a tap runs a disconnect
            // instead of a reconnect, ending the blocked state first.
            if (IsConnected || (_state == VpnState.Error && _vpnService.LastFailureReason is not null && _settings.KillSwitch))
            {
                await DisconnectAsync();
                return;
            }

            // States not listed here fall through to the split-tunnel check and the connect
            // attempt.
            switch (_catalog.State)
            {
                case HomeState.Guest:
                    await Shell.Current.GoToAsync("AuthPage");
                    return;
                case HomeState.NoSubscription:
                    await Shell.Current.GoToAsync("RedeemPage");
                    return;
                case HomeState.Offline:
                case HomeState.NoLocations:
                    await _catalog.RefreshAsync(true, true, true);
                    return;
            }

            // Режим «только выбранные приложения», но ничего не отмечено — туннель пуст: трафик
            // всех приложений идёт мимо VPN, и соединение «работает», не работая.
            if (_settings.SplitMode == SplitTunnelMode.OnlySelected && _settings.SplitApps.Length == 0)
            {
                SetMessage(
                    "В настройках выбран режим «Только выбранные приложения», но ни одно приложение не отмечено.",
                    isError: true);
                return;
            }

            await ConnectSmartAsync();
        }
        finally
        {
            // Released in finally so every early return and every exception leaves the button
            // usable.
            _connectBusy = false;
        }
    }

    /// <summary>
    /// Перебирает кандидатов по очереди: запустить туннель → убедиться, что проба /204 идёт через него
    /// → иначе следующий.
    /// </summary>
    private async Task ConnectSmartAsync()
    {
        // A fresh token source for each connect; it is disposed and cleared in the finally below.
        _connectCts = new CancellationTokenSource();
        CancellationToken ct = _connectCts.Token;
        ShowVpnSettingsHint = false;
        SetMessage(string.Empty);
        // Counters from the previous session are cleared before the Starting state is shown.
        ResetSessionStats();

        _state = VpnState.Starting;
        _progressText = "Ищем рабочий сервер…";
        NotifyStateChanged();
        AnimateRing(0.9);

        // If no candidate ever runs to an outcome, these defaults lead to the generic
        // start-failure message.
        var lastResult = AttemptResult.StartFailed;
        string? lastStartError = null;
        // Keyed by server key, so the second pass overwrites a server's first-pass failure with
        // the newer one.
        var failures = new Dictionary<string, FailureKind>();

        try
        {
            await EnsureNotificationPermissionAsync();

            // Takes up to 10 catalog candidates, reorders them by preflight reachability, then
            // keeps the first 5 to actually start.
            var candidates = (await PreflightAsync(_catalog.GetConnectionCandidates().Take(MaxPreflight).ToList(), ct))
                .Take(MaxCandidatesPerConnect).ToList();
            if (candidates.Count == 0)
            {
                Fail("Нет доступных локаций. Обновите список или напишите в поддержку.");
                return;
            }

            ConnectLog.Add($"Подключение: локаций в очереди {candidates.Count}");

            // Второй проход — разовый автоповтор: только что выданный доступ сервер может
            // ещё не пускать.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int index = 0; index < candidates.Count; index++)
                {
                    ServerModel candidate = candidates[index];
                    // Checked before each candidate so Cancel takes effect between attempts, not
                    // only inside awaited calls.
                    ct.ThrowIfCancellationRequested();
                    SetProgress(index == 0
                        ? $"Подключаемся: {candidate.CountryKey}…"
                        : $"Пробуем другой сервер: {candidate.CountryKey}…");
                    var outcome = await TryServerAsync(candidate, ct);
                    ReportAttempt(candidate, outcome);
                    lastResult = outcome.Result;
                    // Keeps the most recent non-null start error, so a later attempt without an
                    // error does not erase an earlier explanation.
                    lastStartError = outcome.Error ?? lastStartError;
                    if (outcome.Failure != FailureKind.None)
                    {
                        failures[candidate.Key] = outcome.Failure;
                    }

                    if (outcome.Result == AttemptResult.Connected)
                    {
                        // The working server becomes the preferred last-good key and loses any
                        // blocked mark from earlier failures.
                        _settings.LastGoodKey = candidate.Key;
                        _settings.ClearBlocked(candidate.Key);

                        // Активным становится тот узел, что действительно работает.
                        _catalog.SetActive(candidate);
                        _state = VpnState.Running;
                        Haptic(HapticFeedbackType.LongPress);
                        StartClock();
                        AnimateRing(1.0);
                        NotifyStateChanged();
                        ConnectLog.Add($"Подключено: {candidate.PrimaryLabel}");
                        _settings.SuccessfulConnects++;
                        // Started without awaiting; it posts its property changes to the main
                        // thread when it finishes.
                        LoadReferralNudgeAsync();
                        return;
                    }

                    // Fail was already called inside TryServerAsync, so the loop stops without
                    // overwriting that message.
                    if (outcome.Result == AttemptResult.PermissionDenied)
                    {
                        return; // Дальше пробовать смысла нет — ошибка уже показана.
                    }
                }

                // The 15-second second pass happens at most once, and only when some server
                // rejected access and the catalog reports a recent provisioning; the delay honours
                // cancellation.
                if (pass == 0 && failures.ContainsValue(FailureKind.Rejected) && _catalog.RecentlyProvisioned)
                {
                    SetProgress("Настраиваем доступ для этого устройства… до 30 секунд");
                    await Task.Delay(15000, ct);
                    continue;
                }

                break;
            }

            // A NoTraffic last result gets the cause-based explanation; start failures show the
            // last start error or a generic text.
            if (lastResult == AttemptResult.NoTraffic)
            {
                Fail(ExplainFailure(failures));
                return;
            }
            Fail(lastStartError ?? "Не удалось включить защиту. Попробуйте ещё раз.");
        }
        catch (OperationCanceledException)
        {
            // User cancellation stops the tunnel and returns to Stopped with no error message,
            // unlike the Fail path.
            await _vpnService.StopAsync();
            _state = VpnState.Stopped;
            StopClock();
            AnimateRing(0.08);
            SetMessage(string.Empty);
            NotifyStateChanged();
        }
        catch (Exception exception)
        {
            await _vpnService.StopAsync();
            Fail(FriendlyStartError(exception.Message));
        }
        finally
        {
            // Cleared so later Cancel calls in ToggleConnectionAsync find nothing to cancel once
            // this run is over.
            _connectCts?.Dispose();
            _connectCts = null;
            // Отправка отчёта идёт фоном, экран подключения её не ждёт.
            _reporter.FlushAsync();
        }
    }

    /// <summary>
    /// Быстрая проверка доступности узлов по TCP и TLS. Живые — вперёд, мёртвые — в хвост;
    /// если не ответил никто, список остаётся как был.
    /// </summary>
    private async Task<List<ServerModel>> PreflightAsync(List<ServerModel> candidates, CancellationToken ct)
    {
        // With zero or one candidate, reordering gains nothing, so no probes are sent.
        if (candidates.Count <= 1)
        {
            return candidates;
        }

        SetProgress("Проверяем серверы…");
        // Linked so the probes stop on either user cancellation or the three-second cap.
        using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cap.CancelAfter(PreflightCap);

        // Параллельно: цена проверки — один слабейший кандидат, а не сумма всех.
        bool[] alive = await Task.WhenAll(candidates.Select(async server =>
        {
            try
            {
                var parsed = server.Parsed;
                if (parsed is null) return false;
                var probe = await NodeProbe.ProbeAsync(
                    await VlessParserService.ResolveConnectHostAsync(parsed.Host, cap.Token)
                        ?? parsed.Host,
                    parsed.Port, parsed.ServerName,
                    cap.Token, parsed.UsesTls);
                // A server counts as alive when TCP connects and, for TLS links, the TLS handshake
                // also succeeds.
                return probe.TcpOk && (probe.TlsOk || !parsed.UsesTls);
            }
            catch when (!ct.IsCancellationRequested) { return false; }
        }));
        ct.ThrowIfCancellationRequested();

        // Живые — впереди в прежнем порядке, мёртвые — в хвост как последний резерв.
        var reordered = candidates.Where((_, i) => alive[i]).Concat(
                            candidates.Where((_, i) => !alive[i])).ToList();
        ConnectLog.Add($"Проверка серверов: отвечают {alive.Count(a => a)} из {candidates.Count}");
        // When nothing answered, the catalog order is kept instead of the reordered one.
        return alive.Any(a => a) ? reordered : candidates;
    }

    /// <summary>Отзыв о локации: отказ входного узла отличается от того, что трафик через
    /// исправный узел не идёт.</summary>
    private void ReportAttempt(ServerModel server, AttemptOutcome outcome)
    {
        if (outcome.Result == AttemptResult.PermissionDenied) return; // Пользовательское действие, не отзыв.
        // Arms are tested in order: StartFailed wins regardless of failure kind, and a connected
        // outcome with no failure maps to null.
        string? node = (outcome.Result, outcome.Failure) switch
        {
            (AttemptResult.StartFailed, _) => "start_failed",
            (_, FailureKind.Unreachable) => "unreachable",
            (_, FailureKind.Dropped) => "dropped",
            (_, FailureKind.Rejected) => "rejected",
            _ => null,
        };
        _reporter.Record(server, outcome.Result == AttemptResult.Connected, node);
    }

    private static void Haptic(HapticFeedbackType type)
    {
        // Any exception from the haptics API is swallowed.
        try { HapticFeedback.Default.Perform(type); } catch (Exception) { /* вибрация необязательна */ }
    }

    /// <summary>
    /// Common error exit: Error state, clock stopped, ring dropped back, and an error message
    /// shown.
    /// </summary>
    private void Fail(string text)
    {
        _state = VpnState.Error;
        StopClock();
        AnimateRing(0.08);
        SetMessage(text, isError: true);
        NotifyStateChanged();
    }

    /// <summary>Текст под кнопкой по тому, чем кончились пробы.</summary>
    private static string ExplainFailure(Dictionary<string, FailureKind> failures)
    {
        // Rejection takes priority: if any server rejected access, the message is about
        // provisioning even if others were unreachable.
        if (failures.ContainsValue(FailureKind.Rejected))
        {
            return "Сервер пока не пускает это устройство — доступ ещё настраивается. Подождите минуту и нажмите ещё раз. Не помогло — напишите в поддержку.";
        }

        // Requires at least one recorded failure, all of them network-level; an empty map falls
        // through to the last text.
        if (failures.Count > 0 && failures.Values.All(f => f is FailureKind.Unreachable or FailureKind.Dropped))
        {
            return "Ваша сеть не пропускает соединение с нашими серверами. Попробуйте другую сеть (Wi‑Fi или мобильный интернет) или напишите в поддержку — подскажем.";
        }

        return "Сервер отвечает, но интернет через него не идёт. Нажмите ещё раз или выберите другую страну. Не помогло — напишите в поддержку.";
    }

    /// <summary>
    /// Tries one server with up to two flow settings, sharing one resolved host and one background
    /// node probe. The outcome says whether the server connected, failed to start, lacked traffic,
    /// or ended the whole run for a permission or user-facing reason.
    /// </summary>
    private async Task<AttemptOutcome> TryServerAsync(ServerModel server, CancellationToken ct)
    {
        var parsed = server.Parsed;

        // Первой идёт сохранённая для узла поправка flow; если сервер её отклонит — один раз
        // пробуем противоположный режим (кроме ссылок из аккаунта).
        var flowOverride = _settings.GetFlowOverride(server.Key);
        // The first attempt passes the stored per-server override, which may be null.
        var flowAttempts = new List<string?> { flowOverride };
        if (parsed is { SupportsFlowFallback: true } && !server.IsFromAccount)
        {
            var primaryFlow = flowOverride ?? parsed.Flow;
            // The fallback is the opposite of the effective flow: an empty primary flow tries
            // "xtls-rprx-vision", and any non-empty one tries an empty flow. So there are at most
            // two attempts.
            flowAttempts.Add(string.IsNullOrEmpty(primaryFlow) ? "xtls-rprx-vision" : string.Empty);
        }

        // Адрес разрешается один раз: он же уходит в конфиг и в пробу узла.
        string? connectHost = parsed is null ? null : await VlessParserService.ResolveConnectHostAsync(parsed.Host, ct);

        // Проба узла идёт параллельно запуску туннеля; её результат читается, если трафика нет.
        Task<NodeProbeResult> nodeProbe = parsed is null
            ? Task.FromResult(new NodeProbeResult(false, 0, false, null, "ссылка не разобрана"))
            : NodeProbe.ProbeAsync(connectHost ?? parsed.Host, parsed.Port, parsed.ServerName,
                ct, parsed.UsesTls);

        // Stays Rejected only if every flow attempt was rejected and the loop ran out.
        FailureKind lastFailure = FailureKind.Rejected;
        for (int attempt = 0; attempt < flowAttempts.Count; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            string? flow = flowAttempts[attempt];
            string configPath;
            try
            {
                // Each attempt overwrites the same config.json in app data before the service
                // starts on it.
                string configText = _parserService.GenerateConfig(server.VlessLink, _settings.BuildTunnelOptions(), flow, connectHost);
                configPath = Path.Combine(FileSystem.AppDataDirectory, "config.json");
                await File.WriteAllTextAsync(configPath, configText, ct);

                var startOptions = new VpnStartOptions(
                    DnsProviders.Resolve(_settings.Dns),
                    _settings.SplitMode,
                    _settings.SplitApps,
                    _settings.KillSwitch,
                    server.PrimaryLabel,
                    _settings.NotificationStats);

                await _vpnService.StartAsync(configPath, startOptions, ct);
            }
            catch (VpnPermissionDeniedException exception)
            {
                // Both user-facing failures call Fail here and return PermissionDenied, which
                // makes ConnectSmartAsync stop trying further candidates.
                ShowVpnSettingsHint = true;
                Fail(exception.Message);
                return new AttemptOutcome(AttemptResult.PermissionDenied, exception.Message, FailureKind.None);
            }
            catch (VpnUserFacingException exception)
            {
                Fail(exception.Message);
                return new AttemptOutcome(AttemptResult.PermissionDenied, exception.Message, FailureKind.None);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // An unrelated exception raised while cancellation is pending is turned into
                // cancellation, so the caller's cancel path runs instead of Fail.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                string details = FriendlyStartError(exception.Message);
                ConnectLog.Add($"{server.PrimaryLabel}: не удалось запустить туннель ({exception.Message})");
                // Stops the partly started tunnel before the next candidate is tried.
                await _vpnService.StopAsync();
                return new AttemptOutcome(AttemptResult.StartFailed, details, FailureKind.None);
            }

            string flowText = FlowText(flow ?? parsed?.Flow);
            if (await VerifyTunnelAsync(nodeProbe, ct))
            {
                // Сработал запасной flow — запоминаем его для узла.
                if (attempt > 0 && flow != null)
                {
                    _settings.SetFlowOverride(server.Key, flow);
                }

                string latency = _tunnelPingMs >= 0 ? $"отклик {_tunnelPingMs} мс" : "по счётчику трафика";
                ConnectLog.Add($"{server.PrimaryLabel}: трафик идёт ({flowText}, {latency})");
                return new AttemptOutcome(AttemptResult.Connected, null, FailureKind.None);
            }

            // Пробу узла ждём не дольше 6 секунд.
            NodeProbeResult node = await Task.WhenAny(nodeProbe, Task.Delay(TimeSpan.FromSeconds(6), ct)) == nodeProbe
                ? await nodeProbe
                : new NodeProbeResult(false, 0, false, null, "проверка не завершилась");
            ct.ThrowIfCancellationRequested();
            // No TCP gives Unreachable, TCP without TLS gives Dropped, and both working gives
            // Rejected, meaning the node answers but the tunnel carries nothing.
            lastFailure = !node.TcpOk ? FailureKind.Unreachable : !node.TlsOk ? FailureKind.Dropped : FailureKind.Rejected;
            ConnectLog.Add($"{server.PrimaryLabel} ({flowText}): трафика нет; узел: {node.Describe()}");
            await _vpnService.StopAsync();

            // Отказ сервера при этом flow — не приговор узлу: пробуем другой режим.
            if (lastFailure == FailureKind.Rejected)
            {
                await Task.Delay(600, ct);
                continue;
            }
            // A network-level failure marks the server blocked and drops its flow override.
            _settings.MarkBlocked(server.Key);
            _settings.ClearFlowOverride(server.Key);
            return new AttemptOutcome(AttemptResult.NoTraffic, null, lastFailure);
        }
        _settings.ClearFlowOverride(server.Key); // Оба режима flow отклонены — старая поправка устарела.
        ConnectLog.Add($"{server.PrimaryLabel}: сервер отвечает, но отклоняет доступ (проверены оба режима flow)");
        return new AttemptOutcome(AttemptResult.NoTraffic, null, lastFailure);
    }

    private static string FlowText(string? flow) => string.IsNullOrEmpty(flow) ? "без flow" : flow;

    /// <summary>Убеждается, что трафик идёт через поднятый туннель.</summary>
    private async Task<bool> VerifyTunnelAsync(Task<NodeProbeResult> nodeProbe, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            await Task.Delay(attempt == 0 ? 1200 : 1800, ct);

            if (!_vpnService.IsRunning)
            {
                return false;
            }

            long delay;
            try
            {
                var probeTask = _vpnService.ProbeDelayAsync(ProbeUrl);
                // Свой предел ожидания, чтобы молчащая проба не задерживала подключение.
                delay = await Task.WhenAny(probeTask, Task.Delay(CoreProbeCap, ct)) == probeTask
                    ? await probeTask
                    : -1;
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                delay = -1;
            }

            if (delay >= 0)
            {
                // A successful probe also records the tunnel ping shown while connected.
                _tunnelPingMs = delay;
                return true;
            }
            if (!_vpnService.IsRunning)
            {
                return false;
            }

            // Проба без ответа, но трафик через туннель уже шёл — этого достаточно.
            TrafficTotals? traffic = await _vpnService.QueryTrafficAsync();
            ConnectLog.Add($"Проверка туннеля {attempt + 1}: проба без ответа, трафик {(traffic is { } t ? $"{t.Uplink}/{t.Downlink} байт" : "неизвестен")}");
            // Any byte counted in either direction is enough to accept the tunnel even without a
            // probe reply.
            if (traffic is { } seen && seen.Uplink + seen.Downlink > 0)
            {
                return true;
            }

            // Узел сам не отвечает — второй круг ожидания ничего не даст.
            if (nodeProbe.IsCompletedSuccessfully && !nodeProbe.Result.Alive)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive substring checks: permission texts pass through unchanged, timeout texts
    /// get a network hint, and everything else gets a generic message.
    /// </summary>
    private static string FriendlyStartError(string technical)
    {
        if (technical.Contains("разрешени", StringComparison.OrdinalIgnoreCase))
        {
            return technical;
        }
        if (technical.Contains("время", StringComparison.OrdinalIgnoreCase) || technical.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "Соединение заняло слишком много времени. Проверьте интернет и повторите.";
        }
        return "Не удалось включить защиту. Попробуйте ещё раз или напишите в поддержку.";
    }

    private async Task EnsureNotificationPermissionAsync()
    {
        // Permission is asked for only when notification stats are enabled.
        if (!_settings.NotificationStats)
        {
            return;
        }

        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
            if (status != PermissionStatus.Granted)
            {
                await Permissions.RequestAsync<Permissions.PostNotifications>();
            }
        }
        catch
        {
            // Без разрешения просто не увидим уведомления — само подключение от этого не зависит.
        }
    }

    /// <summary>
    /// Applies a new location choice: an active session is disconnected first, so the toggle then
    /// takes the connect path.
    /// </summary>
    public async Task ConnectToSelectionAsync()
    {
        if (_state == VpnState.Starting || _connectBusy)
        {
            return;
        }
        if (IsConnected)
        {
            await DisconnectAsync();
        }
        await ToggleConnectionAsync();
    }

    /// <summary>
    /// Stopping is set before StopAsync so OnVpnRunningChanged ignores the stop this method causes.
    /// </summary>
    private async Task DisconnectAsync()
    {
        _state = VpnState.Stopping;
        NotifyStateChanged();

        await _vpnService.StopAsync();

        _state = VpnState.Stopped;
        _catalog.SetActive(null);
        StopClock();
        AnimateRing(0.08);
        SetMessage(string.Empty);
        NotifyStateChanged();
    }

    // Платформа остановила сервис сама (переключение на другой VPN, сброс разрешения, смерть по памяти) → это ошибка, не «выключено сделали мы».
    private void OnVpnRunningChanged(object? sender, bool running)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Only a stop seen while Running counts as an unexpected drop; stops during Starting,
            // Stopping or Error are ignored.
            if (running || _state != VpnState.Running) return;
            _catalog.SetActive(null);
            string? reason = _vpnService.LastFailureReason;
            // The service's failure reason is shown only with the kill switch on; otherwise a
            // generic reconnect hint is shown.
            Fail((string.IsNullOrEmpty(reason) || !_settings.KillSwitch)
                ? "Соединение прервалось. Нажмите на кнопку, чтобы подключиться снова."
                : reason);
        });
    }

    // Начало новой сессии: счётчики прошлой обнуляются.
    private void ResetSessionStats()
    {
        _lastTotals = null;
        _downSpeed = _upSpeed = 0;
        _sessionDown = _sessionUp = 0;
        _tunnelPingMs = -1;
        Array.Clear(_downHistory);
        Array.Clear(_upHistory);
    }

    /// <summary>
    /// Turns cumulative counters into smoothed speeds. For example, downlink 1,000,000 then
    /// 1,600,000 bytes one second apart gives 600,000 B/s, and with a previous speed of 400,000 the
    /// result is 0.4 × 400,000 + 0.6 × 600,000 = 520,000.
    /// </summary>
    private async Task SampleStatsAsync()
    {
        TrafficTotals? totals;
        try
        {
            totals = await _vpnService.QueryTrafficAsync();
        }
        catch
        {
            totals = null; // Статистика — косметика.
        }
        // A failed or empty query skips the whole sample, so neither history nor counters move on
        // that tick.
        if (totals is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // The first sample of a session only stores a baseline; speeds stay at 0 until the second
        // sample.
        if (_lastTotals is { } previous)
        {
            // Тик таймера бывает неровным — делим на фактический интервал.
            double seconds = Math.Max(0.25, (now - _lastSampleAt).TotalSeconds);
            // Negative deltas, for instance after a counter reset, are clamped to zero.
            double down = Math.Max(0, (totals.Value.Downlink - previous.Downlink) / seconds);
            double up = Math.Max(0, (totals.Value.Uplink - previous.Uplink) / seconds);
            // Сглаживаем, чтобы спидометр не «прыгал» от каждого пакета.
            _downSpeed = (_downSpeed * 0.4) + (down * 0.6);
            _upSpeed = (_upSpeed * 0.4) + (up * 0.6);
        }
        _lastTotals = totals;
        _lastSampleAt = now;
        // Session totals are the service's cumulative counters, which the watchdog also reads.
        _sessionDown = totals.Value.Downlink;
        _sessionUp = totals.Value.Uplink;

        // Shifts both histories left by one so the newest value always sits at the last index.
        Array.Copy(_downHistory, 1, _downHistory, 0, _downHistory.Length - 1);
        Array.Copy(_upHistory, 1, _upHistory, 0, _upHistory.Length - 1);
        _downHistory[^1] = _downSpeed;
        _upHistory[^1] = _upSpeed;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(DownloadText));
            OnPropertyChanged(nameof(UploadText));
            OnPropertyChanged(nameof(SessionDownText));
            OnPropertyChanged(nameof(SessionUpText));
            OnPropertyChanged(nameof(SessionTotalText));
            StatsUpdated?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// The timer is created once on first use; the handler is removed and re-added so repeated
    /// calls never attach it twice.
    /// </summary>
    private void AnimateRing(double target)
    {
        _ringTarget = target;
        _ringTimer ??= Application.Current!.Dispatcher.CreateTimer();
        _ringTimer.Interval = TimeSpan.FromMilliseconds(16);
        _ringTimer.Tick -= OnRingTick;
        _ringTimer.Tick += OnRingTick;
        _ringTimer.Start();
    }

    private void OnRingTick(object? sender, EventArgs e)
    {
        // Each 16 ms tick covers 18% of the remaining distance, e.g. 0 toward 0.9 goes to 0.162,
        // then 0.295, and snaps to the target once within 0.005, stopping the timer.
        double difference = _ringTarget - RingProgress;
        if (Math.Abs(difference) < 0.005)
        {
            RingProgress = _ringTarget;
            _ringTimer?.Stop();
            return;
        }
        RingProgress += difference * 0.18;
    }

    /// <summary>
    /// Resets the watchdog counters for the new session and fires one tick at once, so the clock
    /// and stats show before the first second passes.
    /// </summary>
    private void StartClock()
    {
        _connectedAt = DateTime.UtcNow;
        _watchdogSeconds = 0;
        _watchdogStrikes = 0;
        _watchdogLastDown = 0;
        _watchdogLastUp = 0;
        _clockTimer ??= Application.Current!.Dispatcher.CreateTimer();
        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick -= OnClockTick;
        _clockTimer.Tick += OnClockTick;
        OnClockTick(this, EventArgs.Empty);
        _clockTimer.Start();
    }

    private void StopClock()
    {
        _clockTimer?.Stop();
        _connectedAt = null;
        ElapsedText = "00:00";
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        if (_connectedAt is null)
        {
            return;
        }
        var elapsed = DateTime.UtcNow - _connectedAt.Value;
        // Elapsed time under an hour shows as mm:ss; from one hour on, hours are added in front.
        ElapsedText = elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        // Sampling is started every tick without awaiting.
        _ = SampleStatsAsync();

        // The counter keeps growing while a run is busy, so the next free tick starts a run
        // straight away.
        if (++_watchdogSeconds >= WatchdogEverySeconds && !_watchdogBusy && _state == VpnState.Running)
        {
            _watchdogSeconds = 0;
            _ = WatchdogTickAsync();
        }
    }

    // Проверка живого туннеля. Данные пришли — сессия жива. Иначе пинг /204 через туннель;
    // молчит и он — спрашиваем сам узел. Переключаем только после нескольких таких тиков подряд.
    private async Task WatchdogTickAsync()
    {
        // Cleared in finally so an exception inside the run cannot block later watchdog runs.
        _watchdogBusy = true;
        try
        {
            if (_state != VpnState.Running || _catalog.ActiveServer is not { } server || server.Parsed is not { } parsed)
                return;

            long down = _sessionDown;
            long up = _sessionUp;
            // More than 2048 bytes received since the last run counts as a live session; the
            // 4096-byte sent threshold is used only after the node probe below.
            bool received = down - _watchdogLastDown > 2048;
            bool sent = up - _watchdogLastUp > 4096;
            _watchdogLastDown = down;
            _watchdogLastUp = up;
            if (received)
            {
                _watchdogStrikes = 0;
                return;
            }

            long tunnelDelay;
            try
            {
                var probeTask = _vpnService.ProbeDelayAsync(ProbeUrl);
                // The watchdog probe has the same 7-second cap but no cancellation token.
                tunnelDelay = await Task.WhenAny(probeTask, Task.Delay(CoreProbeCap)) == probeTask
                    ? await probeTask
                    : -1;
            }
            catch
            {
                tunnelDelay = -1;
            }
            if (tunnelDelay >= 0)
            {
                _tunnelPingMs = tunnelDelay;
                _watchdogStrikes = 0;
                return;
            }

            // Resolved and probed without a token, so this step is not bounded by CoreProbeCap.
            string host = await VlessParserService.ResolveConnectHostAsync(parsed.Host, default) ?? parsed.Host;
            var node = await NodeProbe.ProbeAsync(host, parsed.Port, parsed.ServerName, default, parsed.UsesTls);
            // Узел жив, а мы сами почти ничего не отправляли — это простой, а не обрыв.
            if (node.Alive && !sent) return;

            _watchdogStrikes++;
            // A live node needs 3 silent runs in a row (about a minute at 20-second spacing), an
            // unreachable node only 2.
            int needed = node.Alive ? StrikesWhenSilent : StrikesWhenUnreachable;
            ConnectLog.Add($"{server.PrimaryLabel}: через туннель тишина ({_watchdogStrikes}/{needed}); узел: {node.Describe()}");
            // The state is checked again because the session may have ended during the awaits
            // above.
            if (_watchdogStrikes < needed || _state != VpnState.Running)
                return;

            _watchdogStrikes = 0;
            await FailoverAsync(server, node.Alive ? "перестал пропускать трафик" : "перестал отвечать");
        }
        catch (Exception exception)
        {
            ConnectLog.Add($"Проверка сессии: {exception.Message}");
        }
        finally
        {
            _watchdogBusy = false;
        }
    }

    /// <summary>
    /// Rate-limited failover. With switches at minutes 0, 4 and 8, a fourth at minute 9 is refused
    /// with a warning; after minute 10 the first entry expires and switching is allowed again.
    /// </summary>
    private async Task FailoverAsync(ServerModel failed, string reason)
    {
        var now = DateTime.UtcNow;
        while (_autoSwitches.Count > 0 && now - _autoSwitches.Peek() > TimeSpan.FromMinutes(10))
        {
            _autoSwitches.Dequeue();
        }

        if (_autoSwitches.Count >= MaxAutoSwitchesPer10Min)
        {
            ConnectLog.Add($"{failed.PrimaryLabel}: {reason}, но переключений за 10 минут уже {_autoSwitches.Count} — ждём");
            SetMessage("Связь нестабильна. Если интернет не работает — выключите и включите защиту или напишите в поддержку.", isError: true);
            return;
        }
        _autoSwitches.Enqueue(now);

        ConnectLog.Add($"{failed.PrimaryLabel}: {reason} — переключаемся на другую локацию");
        // The failed server is blocked, and it stops being the last-good key so candidate
        // selection does not prefer it.
        _settings.MarkBlocked(failed.Key);
        if (_settings.LastGoodKey == failed.Key)
        {
            _settings.LastGoodKey = null;
        }

        // Starting is set before StopAsync so the service's stop event is ignored, and the button
        // acts as cancel during the reconnect.
        _state = VpnState.Starting;
        StopClock();
        NotifyStateChanged();
        await _vpnService.StopAsync();
        await ConnectSmartAsync();

        if (_state == VpnState.Running && _catalog.ActiveServer is { } active)
        {
            // If the reconnect lands on the same server again, the message says the link was
            // restored instead of naming a switch.
            SetMessage(active.Key == failed.Key
                ? $"Связь с «{failed.PrimaryLabel}» восстановлена."
                : $"«{failed.PrimaryLabel}» {reason} — переключились на «{active.PrimaryLabel}».");
        }
    }

    /// <summary>Приглашение друга — после второго успешного подключения.</summary>
    public bool ShowReferralNudge =>
        IsConnected &&
        _settings.SuccessfulConnects >= 2 &&
        !_settings.ReferralNudgeDone &&
        ReferralShare.CanShare(_referral);

    public string ReferralNudgeText => _referral is { } referral
        ? $"Работает? Позовите друга: ему {referral.BonusDays} дней бесплатно, вам — +{referral.BonusDays} дней к подписке."
        : string.Empty;

    public ICommand ShareReferralCommand => _shareReferralCommand ??= new Command(async () =>
    {
        if (_referral is null) return;
        // Marks the nudge done before the share sheet opens, so it disappears whether or not
        // sharing completes.
        _settings.ReferralNudgeDone = true;
        OnPropertyChanged(nameof(ShowReferralNudge));
        await ReferralShare.ShareAsync(_referral);
    });

    public ICommand DismissReferralNudgeCommand => _dismissReferralNudgeCommand ??= new Command(() =>
    {
        _settings.ReferralNudgeDone = true;
        OnPropertyChanged(nameof(ShowReferralNudge));
    });

    /// <summary>Запрашивает приглашение один раз после второго успешного подключения.</summary>
    private async Task LoadReferralNudgeAsync()
    {
        // When no fetch is needed, the visibility is only re-raised on the main thread; otherwise
        // the referral is fetched and stored on the main thread.
        if (_settings.ReferralNudgeDone || _settings.SuccessfulConnects < 2 || _referral is not null)
        {
            MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(ShowReferralNudge)));
            return;
        }

        try
        {
            var referral = await _auth.GetReferralAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _referral = referral;
                OnPropertyChanged(nameof(ReferralNudgeText));
                OnPropertyChanged(nameof(ShowReferralNudge));
            });
        }
        catch
        {
            // Приглашение необязательно: без сети просто не показываем.
        }
    }

    /// <summary>
    /// Raises every property that depends on _state or on session stats, then the location
    /// properties that switch between active and selected servers.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ShowReferralNudge));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusSub));
        OnPropertyChanged(nameof(AccentColor));
        OnPropertyChanged(nameof(DobermanTint));
        OnPropertyChanged(nameof(StatusTextColor));
        OnPropertyChanged(nameof(ShowHelp));
        OnPropertyChanged(nameof(DownloadText));
        OnPropertyChanged(nameof(UploadText));
        OnPropertyChanged(nameof(SessionDownText));
        OnPropertyChanged(nameof(SessionUpText));
        OnPropertyChanged(nameof(SessionTotalText));
        OnPropertyChanged(nameof(TunnelPingText));
        RaiseLocationProperties();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Error carries user-facing text for start and permission failures; Failure is set only for
    /// attempts that started but carried no traffic.
    /// </summary>
    private readonly record struct AttemptOutcome(AttemptResult Result, string? Error, FailureKind Failure);

    private enum AttemptResult
    {
        Connected = 0,
        NoTraffic = 1,
        StartFailed = 2,
        PermissionDenied = 3,
        Cancelled = 4,
    }

    /// <summary>
    /// Set by TryServerAsync from the node probe when the tunnel carries no traffic; Rejected also
    /// drives the second connect pass.
    /// </summary>
    private enum FailureKind
    {
        None = 0,
        Unreachable = 1,
        Dropped = 2,
        Rejected = 3,
    }
}
