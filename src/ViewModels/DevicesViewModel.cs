using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Устройства аккаунта: это отмечено, лишнее можно отвязать.</summary>
public sealed class DevicesViewModel : INotifyPropertyChanged
{
    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private string _limitText = string.Empty;
    private string _message = string.Empty;
    private bool _isMessageError;
    private bool _isBusy;

    public ICommand RemoveCommand { get; }

    public DevicesViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;
        RemoveCommand = new Command<DeviceItem>(async device => await ConfirmRemoveAsync(device));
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

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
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

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    public Color MessageColor => _isMessageError ? Color.FromArgb("#E0503A") : Color.FromArgb("#2FD08A");

    private void SetMessage(string text, bool isError)
    {
        _isMessageError = isError;
        OnPropertyChanged(nameof(MessageColor));
        Message = text;
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var devices = await _auth.GetDevicesAsync();
            Devices.Clear();
            foreach (var device in devices)
                Devices.Add(device);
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

    private async Task ConfirmRemoveAsync(DeviceItem device)
    {
        Page? page = Shell.Current?.CurrentPage;
        if (page is null) return;
        bool remove = await page.DisplayAlertAsync("Отвязать устройство?",
            $"«{device.Name}» больше не сможет подключаться по вашей подписке, пока в нём снова не войдут.",
            "Отвязать", "Отмена");
        if (remove)
            await RemoveAsync(device);
    }

    /// <summary>Отвязывает устройство; затем каталог обновляется — лимит устройств снимается сразу.</summary>
    public async Task RemoveAsync(DeviceItem device)
    {
        IsBusy = true;
        try
        {
            await _auth.DeleteDeviceAsync(device.Id);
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
        await LoadAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
