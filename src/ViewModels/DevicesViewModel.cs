using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Устройства аккаунта: это отмечено, лишнее можно отвязать.</summary>
public sealed class DevicesViewModel : FormViewModel
{
    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private string _limitText = string.Empty;

    public ICommand RemoveCommand { get; }

    public DevicesViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;
        RemoveCommand = new Command<DeviceItem>(async device => await RemoveAsync(device));
    }

    public ObservableCollection<DeviceItem> Devices { get; } = new();

    public string LimitText
    {
        get => _limitText;
        private set
        {
            _limitText = value;
            OnPropertyChanged();
        }
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var devices = await _auth.GetDevicesAsync();
            // The list is replaced only after fetching succeeds, so a failed load keeps the old
            // entries.
            Devices.Clear();
            foreach (var device in devices)
                Devices.Add(device);
            // The count comes from the loaded list, not from the status. If the status is null or
            // the limit is 0, no line is shown.
            int max = (await _auth.GetAccountStatusAsync())?.MaxDevices ?? 0;
            LimitText = max > 0 ? $"Устройств на подписке: {Devices.Count} из {max}." : string.Empty;
        }
        catch (Exception exception)
        {
            SetMessage(MainViewModel.FriendlyError(exception), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Отвязывает устройство после подтверждения; затем каталог обновляется — лимит устройств снимается сразу.</summary>
    private async Task RemoveAsync(DeviceItem device)
    {
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;
        bool remove = await page.DisplayAlertAsync("Отвязать устройство?",
            $"«{device.Name}» больше не сможет подключаться по вашей подписке, пока в нём снова не войдут.",
            "Отвязать", "Отмена");
        if (!remove) return;

        IsBusy = true;
        try
        {
            await _auth.DeleteDeviceAsync(device.Id);
            // Refreshing the catalog right away lifts the device-limit state once a slot is free.
            await _catalog.RefreshAsync(true, true);
            SetMessage($"«{device.Name}» отвязано.", false);
        }
        catch (Exception exception)
        {
            SetMessage(MainViewModel.FriendlyError(exception), true);
        }
        finally
        {
            IsBusy = false;
        }
        // Reloads whether or not the removal succeeded, to show the server's current list. A load
        // error replaces the success message.
        await LoadAsync();
    }
}
