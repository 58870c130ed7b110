using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;

namespace DalroTo.ViewModels;

/// <summary>
/// Общее у экранов, что обращаются к сервису по кнопке: индикатор на время запроса и строка
/// сообщения — ошибка красным, успех зелёным.
/// </summary>
public abstract class FormViewModel : INotifyPropertyChanged
{
    private string _message = string.Empty;
    private bool _isMessageError;
    private bool _isBusy;

    /// <summary>
    /// Only indicates state; each screen checks it itself to ignore repeated taps.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        protected set
        {
            _isBusy = value;
            OnPropertyChanged();
        }
    }

    public string Message
    {
        get => _message;
        protected set
        {
            _message = value;
            OnPropertyChanged();
            // HasMessage derives from the text, so it is announced with every change.
            OnPropertyChanged(nameof(HasMessage));
        }
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(_message);

    public Color MessageColor => _isMessageError ? Color.FromArgb("#E0503A") : Color.FromArgb("#2FD08A");

    protected void SetMessage(string text, bool isError)
    {
        // The colour is set and announced before the text, so new text appears in its own colour.
        // Setting Message directly keeps the colour from the last SetMessage.
        _isMessageError = isError;
        OnPropertyChanged(nameof(MessageColor));
        Message = text;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
