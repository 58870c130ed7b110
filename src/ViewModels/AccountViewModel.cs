using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Вкладка «Профиль»: аккаунт, подписка, приглашение друга, меню и ссылки.</summary>
public sealed class AccountViewModel : INotifyPropertyChanged
{
    // Полоса «сколько осталось» считается от месяца подписки.
    private const double ProgressDays = 30;

    private readonly ServerCatalogService _catalog;
    private readonly AuthApiClient _auth;
    private AccountStatus? _status;
    private ReferralInfo? _referral;
    private string _email = string.Empty;
    private bool _hasActiveAccess;

    public ICommand LoginCommand { get; }
    public ICommand RedeemCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand ShareReferralCommand { get; }
    public ICommand DevicesCommand { get; }
    public ICommand AccountSettingsCommand { get; }
    public ICommand LinkTelegramCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand TermsCommand { get; }
    public ICommand PrivacyCommand { get; }
    public ICommand LogoutCommand { get; }

    public AccountViewModel(ServerCatalogService catalog, AuthApiClient auth)
    {
        _catalog = catalog;
        _auth = auth;

        LoginCommand = new Command(async () => await Shell.Current.GoToAsync("AuthPage"));
        RedeemCommand = new Command(async () => await Shell.Current.GoToAsync("RedeemPage"));
        BuyCommand = new Command(async () => await AppLinks.OpenBuyAsync());
        ShareReferralCommand = new Command(async () =>
        {
            if (_referral is not null) await ReferralShare.ShareAsync(_referral);
        });
        DevicesCommand = new Command(async () => await Shell.Current.GoToAsync("DevicesPage"));
        AccountSettingsCommand = new Command(async () => await Shell.Current.GoToAsync("AccountSettingsPage"));
        LinkTelegramCommand = new Command(async () => await LinkTelegramAsync());
        SupportCommand = new Command(async () => await AppLinks.OpenAsync(AppLinks.SupportUrl));
        TermsCommand = new Command(async () => await AppLinks.OpenAsync(AppLinks.TermsUrl));
        PrivacyCommand = new Command(async () => await AppLinks.OpenAsync(AppLinks.PrivacyUrl));
        LogoutCommand = new Command(async () => await LogoutAsync());

        // Only these catalog properties trigger a redraw; if one of them is renamed, this tab
        // stops following it. Apply is posted to the main thread whichever thread raised the
        // event.
        _catalog.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "State" or "IsAuthenticated" or "HasSubscription" or "ExpiresAt" or "DeviceLimitDetails")
            {
                MainThread.BeginInvokeOnMainThread(Apply);
            }
        };
        AppLinks.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(Apply);
        // Runs synchronously so the bindings have values before the first refresh.
        Apply();
    }

    public string Email
    {
        get => _email;
        set
        {
            _email = value;
            OnPropertyChanged();
        }
    }

    public bool HasActiveAccess
    {
        get => _hasActiveAccess;
        set
        {
            _hasActiveAccess = value;
            OnPropertyChanged();
        }
    }

    // По последнему ответу сервиса: без связи вход не забывается.
    public bool IsGuest => !_catalog.IsAuthenticated;

    public bool ShowSubscriptionCard => !IsGuest;

    public string StatusLine
    {
        get
        {
            // Order matters: a guest, no connection and the device limit each override the
            // subscription state.
            if (IsGuest) return "Вы не вошли в аккаунт";
            if (_catalog.State == HomeState.Offline) return "Нет связи с сервисом";
            if (_catalog.State == HomeState.DeviceLimit) return "Превышен лимит устройств";
            if (HasActiveAccess) return "Подписка активна";
            return _catalog.UnconfirmedEmail is null ? "Нет активной подписки" : "Почта не подтверждена";
        }
    }

    public string SubscriptionTitle => HasActiveAccess ? "Подписка активна" : "Подписки нет";

    /// <summary>
    /// The account status expiry is used first, with the catalog's as fallback; there is none
    /// without active access.
    /// </summary>
    private DateTimeOffset? ExpiresAt => HasActiveAccess ? _status?.ExpiresAt ?? _catalog.ExpiresAt : null;

    /// <summary>
    /// Counts calendar days in local time, not 24-hour spans, and never goes below 0. Example:
    /// expiry tomorrow at 01:00 gives 1.
    /// </summary>
    private int? DaysLeft => ExpiresAt is { } end ? Math.Max(0, (end.ToLocalTime().Date - DateTime.Today).Days) : null;

    public bool HasDaysLeft => DaysLeft is not null;

    public string DaysLeftText => DaysLeft is not { } days ? string.Empty
        : days == 0 ? "последний день" : MainViewModel.DaysWord(days);

    // Как строка подписки на главной: серый, а за три дня до конца — янтарный.
    public Color DaysColor => DaysLeft is null or > 3 ? Color.FromArgb("#83828B") : Color.FromArgb("#EDA53C");

    public string SubscriptionUntilText => ExpiresAt is { } end ? $"до {end.ToLocalTime():dd.MM.yyyy}" : string.Empty;

    /// <summary>
    /// Example: 15 days → 0.5; 45 days → 1, clamped.
    /// </summary>
    public double DaysProgress => DaysLeft is { } days ? Math.Clamp(days / ProgressDays, 0, 1) : 0;

    public string SubscriptionText
    {
        get
        {
            if (_catalog.State == HomeState.DeviceLimit)
            {
                var details = _catalog.DeviceLimitDetails;
                // The count is added only when the catalog has details, e.g. " (3 из 3)".
                string badge = details is null ? string.Empty : $" ({details.Devices.Count} из {details.Max})";
                return $"Подписка рассчитана на ограниченное число устройств{badge}. " +
                       "Удалите ненужное в разделе «Устройства» — и это устройство подключится сразу.";
            }
            if (HasActiveAccess)
            {
                // Shows nothing unless MaxDevices is above zero.
                return _status is { MaxDevices: > 0 } status
                    ? $"Устройств на подписке: {status.DevicesUsed} из {status.MaxDevices}."
                    : string.Empty;
            }
            return "Введите код, который вы получили при покупке, или оформите подписку.";
        }
    }

    public bool HasBuy => AppLinks.HasBuy;

    public bool HasReferral => ShowSubscriptionCard && ReferralShare.CanShare(_referral);

    public string ReferralText => _referral is { } referral
        ? $"Позовите друга: ему {referral.BonusDays} дней бесплатно, вам — +{referral.BonusDays} дней к подписке. " +
          $"Приглашено: {referral.Invited}, оплатили: {referral.Paid}."
        : string.Empty;

    public bool HasMenu => ShowSubscriptionCard || HasSupport || HasTerms || HasPrivacy;

    public bool HasSupport => AppLinks.HasSupport;
    public bool HasTerms => !string.IsNullOrWhiteSpace(AppLinks.TermsUrl);
    public bool HasPrivacy => !string.IsNullOrWhiteSpace(AppLinks.PrivacyUrl);

    public string VersionText => $"Doberman {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

    /// <summary>При каждом показе вкладки: состояние аккаунта, подписка и приглашение.</summary>
    public async Task RefreshAsync()
    {
        // The catalog refreshes first, so IsGuest reflects the latest answer before the account
        // calls below.
        await _catalog.RefreshAsync(false);
        if (!IsGuest)
        {
            try
            {
                // Both calls share one try: if the status call fails, referral is not asked for
                // and old values stay; if only referral fails, the new status is kept.
                _status = await _auth.GetAccountStatusAsync();
                _referral = await _auth.GetReferralAsync();
            }
            catch
            {
                // Без сети остаётся то, что уже известно.
            }
        }
        Apply();
    }

    private async Task LinkTelegramAsync()
    {
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;
        string title, text;
        try
        {
            string? code = await _auth.CreateTelegramLinkCodeAsync();
            title = "Привязка Telegram";
            text = $"Откройте нашего бота в Telegram и отправьте ему этот код:\n\n{code}";
        }
        catch (Exception exception)
        {
            title = "Не получилось";
            text = MainViewModel.FriendlyError(exception);
        }
        await page.DisplayAlertAsync(title, text, "OK");
    }

    private async Task LogoutAsync()
    {
        // Apply then sees a guest and drops the cached status and referral.
        await _auth.LogoutAsync();
        await _catalog.RefreshAsync(true, true);
        Apply();
    }

    private void Apply()
    {
        // Keeps a previous account's email and subscription from showing after sign-out.
        if (IsGuest)
        {
            _status = null;
            _referral = null;
        }
        Email = _status?.Email ?? string.Empty;
        // The account status wins when known; otherwise the catalog's flag is used.
        HasActiveAccess = _status?.HasActiveAccess ?? _catalog.HasSubscription;
        // Every derived property bound on the tab must be listed here, or it keeps its old value.
        // Email and HasActiveAccess raise their own events in their setters.
        foreach (var name in new[] { nameof(IsGuest), nameof(ShowSubscriptionCard), nameof(StatusLine),
                     nameof(SubscriptionTitle), nameof(HasDaysLeft), nameof(DaysLeftText), nameof(DaysColor),
                     nameof(SubscriptionUntilText), nameof(DaysProgress), nameof(SubscriptionText), nameof(HasBuy),
                     nameof(HasReferral), nameof(ReferralText), nameof(HasMenu), nameof(HasSupport), nameof(HasTerms),
                     nameof(HasPrivacy) })
            OnPropertyChanged(name);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
