using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

/// <summary>
/// Конфиг приложения с сервера (обновления, объявление, ссылки): сначала из кэша, затем свежий.
/// На Windows версии и ссылка на установщик берутся из полей Windows.
/// </summary>
public sealed class AppConfigService
{
    private const string CacheKey = "AppConfigCache";
    // Refreshes that are not forced (window resumed) wait this long after the last fetch.
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(30);

    private readonly AuthApiClient _api;
    private AppConfig? _config;
    private DateTime _fetchedAt = DateTime.MinValue;

    public AppConfigService(AuthApiClient api) => _api = api;

    private static bool IsWindows => DeviceInfo.Current.Platform == DevicePlatform.WinUI;

    private static int CurrentBuild => int.TryParse(AppInfo.Current.BuildString, out var build) ? build : 0;

    // The minimum version is an Android version code; no Windows minimum exists in the config.
    public bool RequiresUpdate => !IsWindows && _config is { } c && CurrentBuild < c.MinVersionCode;

    public bool UpdateAvailable => _config is { } c && CurrentBuild < (IsWindows ? c.WindowsLatestVersionCode : c.LatestVersionCode);

    public string LatestVersionName => _config is not { } c ? string.Empty : IsWindows ? c.WindowsLatestVersionName : c.LatestVersionName;

    public string? DownloadUrl => IsWindows ? _config?.WindowsSetupUrl : _config?.ApkUrl;

    public string? Notice => _config?.Notice;

    public void LoadCached()
    {
        try
        {
            if (Preferences.Default.Get<string?>(CacheKey, null) is { } json
                && JsonSerializer.Deserialize<AppConfig>(json) is { } config)
                Apply(config);
        }
        catch (Exception exception)
        {
            ConnectLog.Add($"Конфиг приложения из кэша не прочитан: {exception.Message}");
        }
    }

    /// <summary>Never throws; without an answer the current config stays.</summary>
    public async Task RefreshAsync(bool force)
    {
        if (!force && DateTime.UtcNow - _fetchedAt < RefreshEvery)
            return;
        try
        {
            if (await _api.GetAppConfigAsync() is not { } config)
                return;
            _fetchedAt = DateTime.UtcNow;
            Preferences.Default.Set(CacheKey, JsonSerializer.Serialize(config));
            Apply(config);
        }
        catch (Exception exception)
        {
            ConnectLog.Add($"Конфиг приложения не получен: {exception.Message}");
        }
    }

    private void Apply(AppConfig config)
    {
        _config = config;
        AppLinks.Apply(config);
    }
}
