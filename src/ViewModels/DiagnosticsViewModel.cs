using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DalroTo.Interfaces;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Диагностика: журнал подключений и ядра, и он же — отчёт в поддержку вместе с сообщением.</summary>
public sealed class DiagnosticsViewModel : INotifyPropertyChanged
{
    private readonly IVpnService _vpnService;
    private readonly AuthApiClient _auth;

    private string _supportMessage = string.Empty;
    private string _message = string.Empty;
    private bool _isMessageError;
    private bool _isBusy;

    public ICommand SendCommand { get; }

    public DiagnosticsViewModel(IVpnService vpnService, AuthApiClient auth)
    {
        _vpnService = vpnService;
        _auth = auth;
        SendCommand = new Command(async () => await SendAsync());
        Report = BuildReport();
    }

    /// <summary>Снимок на момент открытия страницы: это и показывается, и уходит в поддержку.</summary>
    public string Report { get; }

    public string SupportMessage
    {
        get => _supportMessage;
        set
        {
            _supportMessage = value;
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

    private string BuildReport()
    {
        var report = new StringBuilder();
        report.AppendLine($"Приложение: {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})");
        report.AppendLine($"Ядро: {_vpnService.CoreVersion}");
        report.AppendLine($"Устройство: {DeviceIdentity.Id}");
        report.AppendLine($"Сеть: {ConnectReporter.CurrentNetwork()}");
        report.AppendLine($"VPN: {(_vpnService.IsRunning ? "включён" : "выключен")}");
        if (_vpnService.LastFailureReason is { } reason)
            report.AppendLine($"Последняя ошибка: {reason}");
        report.AppendLine();
        report.AppendLine("Журнал подключения:");
        foreach (string line in ConnectLog.Lines())
            report.AppendLine(line);
        report.AppendLine();
        report.AppendLine("Журнал ядра:");
        foreach (string line in _vpnService.GetLog())
            report.AppendLine(line);
        return report.ToString();
    }

    private async Task SendAsync()
    {
        if (IsBusy) return;
        string text = SupportMessage?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            SetMessage("Опишите, что случилось.", true);
            return;
        }

        IsBusy = true;
        try
        {
            AuthApiClient.SupportReportResult result = await _auth.SendSupportReportAsync(text, Report);
            SupportMessage = string.Empty;
            SetMessage(result.TelegramLinked
                ? "Отчёт отправлен. Ответ придёт в Telegram."
                : string.IsNullOrEmpty(result.Email)
                    ? "Отчёт отправлен. Мы ответим как можно скорее."
                    : $"Отчёт отправлен. Ответ придёт на {result.Email}.", false);
        }
        catch (Exception exception)
        {
            // As on the home screen: server texts as they are, anything else is a connection problem.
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
