/*
 * Turns the server catalog into country groups for the locations screen and passes the user's
 * choices back to ServerCatalogService, reconnecting through MainViewModel when a connection is
 * already up. Catalog events can come from background threads, so collection, selection and state
 * changes are each posted to the main thread. Collection changes are merged so that a burst of
 * them causes one Rebuild. Rebuild regroups the servers and then ApplySelection marks the current
 * choice. State flags such as IsGuest and IsOffline are re-raised whenever the catalog's
 * state-related properties change, and MoreCommand lets the user remove an imported server.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DalroTo.Models;
using DalroTo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace DalroTo.ViewModels;

/// <summary>
/// Экран «Локации»: страны из каталога (добавленные вами — последними), автовыбор,
/// выбор страны или сервера и пустые состояния, когда локаций нет.
/// </summary>
public sealed class ServersViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Serves both as the action-sheet button text and as the value the result is compared with, so
    /// both uses must stay the same string.
    /// </summary>
    private const string RemoveAction = "Удалить сервер";

    private readonly ServerCatalogService _catalog;
    private readonly MainViewModel _main;
    private readonly LocalServerStore _local;
    private bool _isRefreshing;
    /// <summary>
    /// Guards RefreshAsync separately from IsRefreshing, because the bound view can set
    /// IsRefreshing on its own.
    /// </summary>
    private bool _refreshBusy;
    /// <summary>
    /// True while a Rebuild is already posted to the main thread. CollectionChanged events that
    /// arrive in the meantime post nothing more.
    /// </summary>
    private bool _rebuildQueued;
    private string _message = string.Empty;
    private bool _isMessageError;

    public ServersViewModel(ServerCatalogService catalog, MainViewModel main, LocalServerStore local)
    {
        _catalog = catalog;
        _main = main;
        _local = local;

        RefreshCommand = new Command(async () => await RefreshAsync());
        SelectAutoCommand = new Command(async () => await ChooseAsync(_catalog.UseAutoServer));
        SelectCountryCommand = new Command<CountryGroup>(async group => await ChooseAsync(() =>
        {
            // Одна точка страны — подключаемся сразу; несколько — выбирается страна целиком (как на главном).
            if (group.Entries.Count == 1)
                _catalog.Select(group.Entries[0], connect: true);
            else
                _catalog.SelectCountry(group.Name);
        }));
        // Calls Select without the connect argument that the one-entry country path passes.
        SelectCommand = new Command<ServerModel>(async server => await ChooseAsync(() => _catalog.Select(server)));
        ToggleCountryCommand = new Command<CountryGroup>(group => group.IsExpanded = !group.IsExpanded);
        MoreCommand = new Command<ServerModel>(async server => await MoreAsync(server));
        LoginCommand = new Command(async () => await Shell.Current.GoToAsync("AuthPage"));
        RedeemCommand = new Command(async () => await Shell.Current.GoToAsync("RedeemPage"));
        BuyCommand = new Command(async () => await AppLinks.OpenBuyAsync());
        OpenDevicesCommand = new Command(async () => await Shell.Current.GoToAsync("DevicesPage"));

        // Список меняется и фоновым потоком (обновление) — пересобираем один раз на главном.
        _catalog.Servers.CollectionChanged += (_, _) => QueueRebuild();
        _catalog.SelectionChanged += (_, _) => MainThread.BeginInvokeOnMainThread(ApplySelection);
        _catalog.PropertyChanged += (_, e) =>
        {
            // Only these catalog properties feed IsGuest, IsNoSubscription, NoSubscriptionHint,
            // IsDeviceLimit and IsOffline; changes to any other property are ignored here.
            if (e.PropertyName is "State" or "HasServers" or "AccessDeniedMessage" or "UnconfirmedEmail")
                MainThread.BeginInvokeOnMainThread(RaiseStateProperties);
        };
        AppLinks.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(HasBuy)));
        // Fills the groups right away instead of waiting for the first catalog change.
        Rebuild();
    }

    public ObservableCollection<CountryGroup> Countries { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand SelectAutoCommand { get; }
    public ICommand SelectCountryCommand { get; }
    public ICommand SelectCommand { get; }
    public ICommand ToggleCountryCommand { get; }
    public ICommand MoreCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand RedeemCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand OpenDevicesCommand { get; }

    public bool IsAuto => _catalog.AutoServer;

    public bool HasServers => Countries.Count > 0;

    public string CountText
    {
        get
        {
            int n = Countries.Count;
            int lastTwo = n % 100, last = n % 10;
            // Picks the Russian plural form. The teens 11 to 14 are checked first, then a last
            // digit of 1, then 2 to 4. For example, 1 and 21 take the first form, 3 and 24 take
            // the second, and 11, 12 and 25 take the third.
            string word = lastTwo is >= 11 and <= 14 ? "локаций" : last == 1 ? "локация" : last is >= 2 and <= 4 ? "локации" : "локаций";
            // Zero locations show no text at all rather than a zero count.
            return n == 0 ? string.Empty : $"{n} {word}";
        }
    }

    public bool IsGuest => _catalog.State == HomeState.Guest;

    public bool IsNoSubscription => _catalog.State == HomeState.NoSubscription;

    /// <summary>
    /// An unconfirmed email takes priority over MainViewModel's general no-subscription text.
    /// </summary>
    public string NoSubscriptionHint => _catalog.UnconfirmedEmail is { } email
        ? $"Подтвердите почту {email} кодом из письма на главном экране — и включится пробный день."
        : _main.NoSubscriptionText;

    public bool HasBuy => AppLinks.HasBuy;

    public bool IsDeviceLimit => _catalog.State == HomeState.DeviceLimit;

    // Сервис недоступен или список локаций пуст — как на главном экране.
    public bool IsOffline => _catalog.State is HomeState.Offline or HomeState.NoLocations;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            OnPropertyChanged();
        }
    }

    public string Message
    {
        get => _message;
        private set
        {
            _message = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasMessage));
        }
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(_message);

    public Color MessageColor => _isMessageError ? Color.FromArgb("#E0503A") : Color.FromArgb("#83828B");

    /// <summary>Обновление при каждом появлении экрана: без индикатора и не чаще, чем разрешает каталог.</summary>
    public Task QuietRefreshAsync() => _catalog.RefreshAsync(true);

    private async Task RefreshAsync()
    {
        // RefreshView runs the command again when IsRefreshing turns true; one refresh at a time.
        if (_refreshBusy) return;
        _refreshBusy = true;
        IsRefreshing = true;
        // Clears any earlier message so that an old warning does not outlive a successful refresh.
        SetMessage(string.Empty, false);
        try
        {
            await _catalog.RefreshAsync(true, true, true);
            // Offline with servers still present means the saved list is on screen. Offline with
            // no servers is left to the IsOffline empty state instead of a message.
            if (_catalog.State == HomeState.Offline && _catalog.Servers.Count > 0)
                SetMessage("Нет связи с сервисом. Показан сохранённый список.", true);
        }
        finally
        {
            _refreshBusy = false;
            IsRefreshing = false;
        }
    }

    private async Task ChooseAsync(Action select)
    {
        // The selection runs before any await, so the catalog already holds the new choice when
        // ConnectToSelectionAsync is called.
        select();
        // Новый выбор переподключает, только если соединение уже есть.
        if (_main.IsConnected)
            await _main.ConnectToSelectionAsync();
    }

    private async Task MoreAsync(ServerModel server)
    {
        // Действия есть только у своего сервера: его можно удалить.
        if (!server.IsImported || Shell.Current?.CurrentPage is not { } page) return;
        // Any result other than the remove button, including Cancel or dismissing the sheet,
        // leaves the server in place.
        if (await page.DisplayActionSheetAsync(server.PrimaryLabel, "Отмена", RemoveAction) != RemoveAction) return;
        // The server is removed from the local store before ReloadImported, so the reload sees the
        // store without it.
        _local.Remove(server);
        _catalog.ReloadImported();
        SetMessage($"Сервер «{server.PrimaryLabel}» удалён.", false);
    }

    private void SetMessage(string text, bool isError)
    {
        // The colour flag is set and announced before Message, so a binding that reacts to the
        // Message change already sees the matching colour.
        _isMessageError = isError;
        OnPropertyChanged(nameof(MessageColor));
        Message = text;
    }

    private void QueueRebuild()
    {
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        MainThread.BeginInvokeOnMainThread(Rebuild);
    }

    private void Rebuild()
    {
        _rebuildQueued = false;
        // Expanded country names are remembered here because every group object is recreated
        // below.
        var expanded = Countries.Where(g => g.IsExpanded).Select(g => g.Name).ToHashSet();
        foreach (var group in Countries)
            group.Detach();
        Countries.Clear();
        // ToList takes a snapshot of the catalog list before grouping. The imported country sorts
        // last and the others sort by their smallest SortOrder: groups whose minimums are 5 and 2
        // come out as 2, then 5, then the imported group.
        foreach (var group in _catalog.Servers.ToList().GroupBy(s => s.CountryKey)
                     .OrderBy(g => g.Key == ServerModel.ImportedCountry ? 1 : 0).ThenBy(g => g.Min(s => s.SortOrder)))
        {
            // Свои серверы видны сразу: у каждого есть «⋯».
            Countries.Add(new CountryGroup(group.Key, group.ToList())
            {
                IsExpanded = group.Key == ServerModel.ImportedCountry || expanded.Contains(group.Key),
            });
        }
        // Selection flags live on the new group and entry objects, so they must be applied again
        // after every rebuild.
        ApplySelection();
        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(CountText));
    }

    private void ApplySelection()
    {
        // Отмечена выбранная страна либо страна и строка выбранного сервера.
        var server = _catalog is { AutoServer: false, SelectedCountry: null } ? _catalog.SelectedServer : null;
        foreach (var group in Countries)
        {
            group.IsSelected = _catalog.SelectedCountry == group.Name || (server is not null && group.Entries.Contains(server));
            foreach (var entry in group.Entries)
                entry.IsSelected = ReferenceEquals(entry, server);
        }
        OnPropertyChanged(nameof(IsAuto));
    }

    private void RaiseStateProperties()
    {
        OnPropertyChanged(nameof(IsGuest));
        OnPropertyChanged(nameof(IsNoSubscription));
        OnPropertyChanged(nameof(NoSubscriptionHint));
        OnPropertyChanged(nameof(IsDeviceLimit));
        OnPropertyChanged(nameof(IsOffline));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
