/*
 * Edits per-app routing. The mode and the list of selected package names are stored in
 * SettingsService. This model keeps every installed app in _all and the search-filtered subset in
 * Apps. LoadAsync has to run before the list shows anything: it marks the apps found in settings
 * and sorts them. Mode changes, toggles and Clear all end in Changed, which refreshes the count
 * and hint and, while the VPN is running, flags that a reconnect is needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using DalroTo.Interfaces;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Маршрутизация по приложениям: режим и список отмеченных приложений в SettingsService.</summary>
public sealed class SplitTunnelViewModel : INotifyPropertyChanged
{
    private readonly SettingsService _settings;
    private readonly IInstalledApps _installedApps;
    private readonly IVpnService _vpnService;

    /// <summary>
    /// Every installed app, sorted once at load. Apps is rebuilt from it on each filter change, so
    /// both lists hold the same InstalledApp objects and share their IsSelected state.
    /// </summary>
    private IReadOnlyList<InstalledApp> _all = [];
    private string _search = string.Empty;
    private bool _isLoading;
    private bool _needsReconnect;

    public ObservableCollection<InstalledApp> Apps { get; } = new();

    public ICommand SetModeCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ToggleAppCommand { get; }

    public SplitTunnelViewModel(SettingsService settings, IInstalledApps installedApps, IVpnService vpnService)
    {
        _settings = settings;
        _installedApps = installedApps;
        _vpnService = vpnService;

        // Параметры разметки ("Off", "Bypass", "Only") короче имён SplitTunnelMode.
        SetModeCommand = new Command<string>(mode => SetMode(mode switch
        {
            "Bypass" => SplitTunnelMode.BypassSelected,
            "Only" => SplitTunnelMode.OnlySelected,
            _ => SplitTunnelMode.Off,
        }));
        ClearCommand = new Command(Clear);
        ToggleAppCommand = new Command<InstalledApp>(ToggleApp);
    }

    private SplitTunnelMode Mode => _settings.SplitMode;

    public bool IsOff => Mode == SplitTunnelMode.Off;
    public bool IsBypass => Mode == SplitTunnelMode.BypassSelected;
    public bool IsOnly => Mode == SplitTunnelMode.OnlySelected;

    public bool ShowList => !IsOff;

    /// <summary>
    /// OnlySelected with an empty list shows a warning, which is why Changed re-raises Hint after
    /// toggles and not only after mode changes.
    /// </summary>
    public string Hint => Mode switch
    {
        SplitTunnelMode.BypassSelected => "Отмеченные приложения работают напрямую, все остальные — через VPN.",
        SplitTunnelMode.OnlySelected => _settings.SplitApps.Length == 0
            ? "Отметьте хотя бы одно приложение — иначе подключиться не получится."
            : "Через VPN работают только отмеченные приложения, все остальные — напрямую.",
        _ => "Все приложения работают через VPN.",
    };

    public string SelectedCountText => $"Выбрано: {_settings.SplitApps.Length}";

    public string Search
    {
        get => _search;
        set
        {
            _search = value ?? string.Empty;
            OnPropertyChanged();
            // Every keystroke reapplies the filter over the full list.
            ApplyFilter();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            _isLoading = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Изменения при включённом VPN применятся только после переподключения.</summary>
    public bool NeedsReconnect
    {
        get => _needsReconnect;
        private set
        {
            _needsReconnect = value;
            OnPropertyChanged();
        }
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            IReadOnlyList<InstalledApp> apps = await _installedApps.GetAsync();
            // A set gives constant-time lookups, and duplicate names in settings collapse into
            // one. The sort that follows puts selected apps first, so selected B with unselected A
            // and C gives B, A, C, comparing labels by culture and ignoring case.
            var selected = _settings.SplitApps.ToHashSet();
            foreach (InstalledApp app in apps)
                app.IsSelected = selected.Contains(app.Package);
            // Отмеченные — наверху, остальные по названию.
            _all = apps.OrderByDescending(a => a.IsSelected).ThenBy(a => a.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
            // ApplyFilter uses the current search text, so reloading does not drop an active
            // query.
            ApplyFilter();
        }
        finally
        {
            // Reset in finally so a failing GetAsync still hides the loading state; the exception
            // still reaches the caller.
            IsLoading = false;
        }
    }

    private void SetMode(SplitTunnelMode mode)
    {
        // Choosing the mode that is already set raises nothing and does not set NeedsReconnect.
        if (mode == Mode) return;
        _settings.SplitMode = mode;
        OnPropertyChanged(nameof(IsOff));
        OnPropertyChanged(nameof(IsBypass));
        OnPropertyChanged(nameof(IsOnly));
        OnPropertyChanged(nameof(ShowList));
        Changed();
    }

    private void ToggleApp(InstalledApp? app)
    {
        if (app is null) return;
        app.IsSelected = !app.IsSelected;
        // Отмеченные, но уже удалённые приложения остаются в списке настроек.
        var selected = _settings.SplitApps.ToList();
        // Remove, then Add only when selected. Selecting appends the package once and deselecting
        // leaves it out: from [a, b], toggling b off gives [a], and toggling c on gives [a, b, c].
        selected.Remove(app.Package);
        if (app.IsSelected) selected.Add(app.Package);
        _settings.SplitApps = selected.ToArray();
        Changed();
    }

    // «Сбросить»: снять все отметки и очистить поиск.
    private void Clear()
    {
        foreach (InstalledApp app in _all)
            app.IsSelected = false;
        // Captured before clearing, so resetting an empty selection only clears the search and
        // does not mark a reconnect.
        bool hadSelection = _settings.SplitApps.Length > 0;
        _settings.SplitApps = [];
        // Setting Search also reruns ApplyFilter, which brings back the full list.
        Search = string.Empty;
        if (hadSelection) Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(Hint));
        // While the VPN is off, NeedsReconnect is left unchanged.
        if (_vpnService.IsRunning) NeedsReconnect = true;
    }

    private void ApplyFilter()
    {
        string query = _search.Trim();
        Apps.Clear();
        foreach (InstalledApp app in _all)
        {
            // Labels match by current culture and package names match ordinally, both ignoring
            // case. An empty or whitespace-only query keeps every app.
            if (query.Length == 0
                || app.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || app.Package.Contains(query, StringComparison.OrdinalIgnoreCase))
                Apps.Add(app);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
