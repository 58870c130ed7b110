using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Настройки аккаунта: смена пароля, вход на сайте и удаление аккаунта.</summary>
public sealed class AccountSettingsViewModel : FormViewModel
{
    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _newPasswordConfirm = string.Empty;
    private string _deletePassword = string.Empty;

    public ICommand ChangePasswordCommand { get; }
    public ICommand WebLoginCommand { get; }
    public ICommand DeleteAccountCommand { get; }

    public AccountSettingsViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;
        ChangePasswordCommand = new Command(async () => await ChangePasswordAsync());
        WebLoginCommand = new Command(async () => await OpenWebLoginAsync());
        DeleteAccountCommand = new Command(async () => await DeleteAccountAsync());
    }

    public string CurrentPassword
    {
        get => _currentPassword;
        set
        {
            _currentPassword = value;
            OnPropertyChanged();
        }
    }

    public string NewPassword
    {
        get => _newPassword;
        set
        {
            _newPassword = value;
            OnPropertyChanged();
        }
    }

    public string NewPasswordConfirm
    {
        get => _newPasswordConfirm;
        set
        {
            _newPasswordConfirm = value;
            OnPropertyChanged();
        }
    }

    public string DeletePassword
    {
        get => _deletePassword;
        set
        {
            _deletePassword = value;
            OnPropertyChanged();
        }
    }

    private async Task ChangePasswordAsync()
    {
        // Ignores a second tap while a request is running.
        if (IsBusy) return;
        // Checks run in order and only the first failure is shown. The 8-character minimum matches
        // the one on the sign-up form.
        string? error = CurrentPassword.Length == 0 ? "Введите текущий пароль."
            : NewPassword.Length < 8 ? "Пароль — не короче 8 символов."
            : NewPassword != NewPasswordConfirm ? "Пароли не совпадают."
            : null;
        if (error is not null)
        {
            SetMessage(error, true);
            return;
        }

        IsBusy = true;
        try
        {
            await _auth.ChangePasswordAsync(CurrentPassword, NewPassword);
            // Fields are cleared only after the server accepts the change; on failure they stay so
            // the user can retry.
            CurrentPassword = NewPassword = NewPasswordConfirm = string.Empty;
            SetMessage("Пароль изменён.", false);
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

    private async Task OpenWebLoginAsync()
    {
        string? url;
        try
        {
            url = await _auth.GetWebLoginLinkAsync();
        }
        catch (Exception exception)
        {
            SetMessage(MainViewModel.FriendlyError(exception), true);
            return;
        }
        // A null or empty link counts as a failure, the same as an exception.
        if (string.IsNullOrEmpty(url))
        {
            SetMessage("Не удалось получить ссылку для входа. Повторите чуть позже.", true);
            return;
        }
        await AppLinks.OpenAsync(url);
    }

    /// <summary>Удаляет аккаунт по паролю; затем приложение выходит из него и возвращается в профиль.</summary>
    private async Task DeleteAccountAsync()
    {
        // Ignores a second tap while a deletion is running.
        if (IsBusy) return;
        if (DeletePassword.Length == 0)
        {
            SetMessage("Введите пароль, чтобы удалить аккаунт.", true);
            return;
        }

        IsBusy = true;
        try
        {
            await _auth.DeleteAccountAsync(DeletePassword);
        }
        catch (Exception exception)
        {
            SetMessage(MainViewModel.FriendlyError(exception), true);
            // The return skips the refresh and navigation below, so they run only after a
            // successful deletion.
            return;
        }
        finally
        {
            // IsBusy is reset before the catalog refresh and navigation, so those steps run
            // without the busy indicator.
            IsBusy = false;
        }
        DeletePassword = string.Empty;
        await _catalog.RefreshAsync(true, true);
        // With no current Shell the page stays where it is.
        if (Shell.Current is { } shell)
            await shell.GoToAsync("//account");
    }
}
