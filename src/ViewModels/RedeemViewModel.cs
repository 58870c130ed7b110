using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Экран «Код доступа»: активация кода, полученного при покупке.</summary>
public sealed class RedeemViewModel : INotifyPropertyChanged
{
    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private string _code = string.Empty;
    private string _message = string.Empty;
    private bool _isMessageError;
    private bool _isBusy;

    public ICommand SubmitCommand { get; }
    public ICommand BuyCommand { get; }

    public RedeemViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;
        SubmitCommand = new Command(async () => await SubmitAsync());
        BuyCommand = new Command(async () => await AppLinks.OpenBuyAsync());
    }

    public string Code
    {
        get => _code;
        set
        {
            _code = value ?? string.Empty;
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

    public bool HasMessage => !string.IsNullOrWhiteSpace(_message);

    public Color MessageColor => _isMessageError ? Color.FromArgb("#E0503A") : Color.FromArgb("#2FD08A");

    public bool HasBuy => AppLinks.HasBuy;

    private void SetMessage(string text, bool isError)
    {
        _isMessageError = isError;
        OnPropertyChanged(nameof(MessageColor));
        Message = text;
    }

    private async Task SubmitAsync()
    {
        if (_isBusy) return;

        string code = Code.Trim();
        if (code.Length == 0)
        {
            SetMessage("Введите код доступа.", true);
            return;
        }

        IsBusy = true;
        try
        {
            DateTimeOffset expiresAt = await _auth.RedeemAsync(code);
            Code = string.Empty;
            SetMessage($"Готово — доступ открыт до {expiresAt.ToLocalTime():dd.MM.yyyy}.", false);
            await _catalog.RefreshAsync(true, true, true);
        }
        catch (Exception exception)
        {
            SetMessage(exception is InvalidOperationException
                ? exception.Message
                : "Нет связи с сервисом. Проверьте интернет и повторите.", true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
