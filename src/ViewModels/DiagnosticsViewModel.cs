using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DalroTo.Interfaces;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Диагностика: журнал подключений и ядра, и он же — отчёт в поддержку вместе с сообщением.</summary>
public sealed class DiagnosticsViewModel : FormViewModel
{
    private readonly IVpnService _vpnService;
    private readonly AuthApiClient _auth;

    private string _supportMessage = string.Empty;

    public ICommand SendCommand { get; }

    public DiagnosticsViewModel(IVpnService vpnService, AuthApiClient auth)
    {
        _vpnService = vpnService;
        _auth = auth;
        SendCommand = new Command(async () => await SendAsync());
        // Built once: log lines written after the page opens are neither shown nor sent.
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

    private string BuildReport()
    {
        var report = new StringBuilder();
        report.AppendLine($"Приложение: {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})");
        report.AppendLine($"Ядро: {_vpnService.CoreVersion}");
        report.AppendLine($"Устройство: {DeviceIdentity.Id}");
        report.AppendLine($"Сеть: {ConnectReporter.CurrentNetwork()}");
        report.AppendLine($"VPN: {(_vpnService.IsRunning ? "включён" : "выключен")}");
        // The failure line appears only when the service has a reason.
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
        // Null becomes "" and whitespace-only text counts as empty.
        string text = SupportMessage?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            SetMessage("Опишите, что случилось.", true);
            return;
        }

        IsBusy = true;
        try
        {
            // The same snapshot the page shows is sent, so the user sees exactly what goes out.
            AuthApiClient.SupportReportResult result = await _auth.SendSupportReportAsync(text, Report);
            // The message is cleared only after a successful send; on failure it stays for a
            // retry.
            SupportMessage = string.Empty;
            // Where the reply goes: Telegram if linked, otherwise the email if known, otherwise a
            // generic line.
            SetMessage(result.TelegramLinked
                ? "Отчёт отправлен. Ответ придёт в Telegram."
                : string.IsNullOrEmpty(result.Email)
                    ? "Отчёт отправлен. Мы ответим как можно скорее."
                    : $"Отчёт отправлен. Ответ придёт на {result.Email}.", false);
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
}
