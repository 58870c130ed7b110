using DalroTo.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DalroTo.Services;

/// <summary>Добавление своего сервера по ссылке: в хранилище, в список локаций и, по желанию, в выбор.</summary>
public static class ImportFlow
{
    /// <summary>
    /// Adds the link's server (a link already added is kept once) and with
    /// <paramref name="select"/> makes it the selected location. False, with an alert, when the
    /// link cannot be used. Never throws.
    /// </summary>
    public static async Task<bool> ImportAsync(string link, bool select)
    {
        string? error;
        try
        {
            var services = IPlatformApplication.Current!.Services;
            var store = services.GetRequiredService<LocalServerStore>();
            var catalog = services.GetRequiredService<ServerCatalogService>();
            if (ProxyLink.TryParse(link, out var parsed, out error))
            {
                var server = new ServerModel
                {
                    Name = parsed!.Name,
                    Host = parsed.Host,
                    VlessLink = ProxyLink.ExtractFrom(link) ?? link.Trim(),
                    IsImported = true,
                };
                store.Add(server);
                catalog.ReloadImported();
                if (select && catalog.Servers.FirstOrDefault(s => s.Key == server.Key) is { } added)
                    catalog.Select(added);
                return true;
            }
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }

        ConnectLog.Add($"Сервер по ссылке не добавлен: {error}");
        try
        {
            if (Shell.Current?.CurrentPage is { } page)
                await page.DisplayAlertAsync("Не удалось добавить сервер", error, "OK");
        }
        catch
        {
            // Без окна сообщение остаётся только в журнале.
        }
        return false;
    }
}
