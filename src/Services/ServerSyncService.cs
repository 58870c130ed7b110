using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalroTo.Models;

namespace DalroTo.Services;

/// <summary>Лимит устройств подписки и устройства, которые его заняли.</summary>
public sealed record DeviceLimitDetails(int Max, IReadOnlyList<DeviceItem> Devices);

/// <summary>
/// One answer of the server sync. Servers is filled for Ready only; ExpiresAt and ProvisionedAt
/// come with a 200 answer, Message and UnconfirmedEmail with a 403.
/// </summary>
public sealed record SyncResult(
    HomeState State,
    IReadOnlyList<ServerModel> Servers,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? ProvisionedAt = null,
    string? Message = null,
    string? UnconfirmedEmail = null,
    DeviceLimitDetails? DeviceLimit = null);

/// <summary>Список серверов аккаунта: GET api/account/servers, каждый ответ — своё состояние.</summary>
public sealed class ServerSyncService
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly AuthApiClient _api;

    public ServerSyncService(AuthApiClient api) => _api = api;

    /// <summary>Never throws: no answer, a server error or an unreadable body is Offline.</summary>
    public async Task<SyncResult> SyncAsync()
    {
        try
        {
            // Без входа спрашивать нечего — и без сети гость остаётся гостем.
            if (string.IsNullOrEmpty(await _api.GetStoredTokenAsync()))
                return new SyncResult(HomeState.Guest, []);

            using var client = await _api.CreateAuthorizedClientAsync();
            using var response = await client.GetAsync("api/account/servers");
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var list = await response.Content.ReadFromJsonAsync<ServersPayload>(Web);
                    var servers = list?.Servers ?? [];
                    return new SyncResult(servers.Count > 0 ? HomeState.Ready : HomeState.NoLocations,
                        servers, list?.ExpiresAt, list?.ProvisionedAt);
                case HttpStatusCode.Unauthorized:
                    return new SyncResult(HomeState.Guest, []);
                case HttpStatusCode.Forbidden:
                    var denied = await response.Content.ReadFromJsonAsync<DeniedPayload>(Web);
                    return new SyncResult(HomeState.NoSubscription, [],
                        Message: denied?.Message, UnconfirmedEmail: denied?.UnconfirmedEmail);
                case HttpStatusCode.Conflict:
                    var limit = await response.Content.ReadFromJsonAsync<LimitPayload>(Web);
                    return new SyncResult(HomeState.DeviceLimit, [],
                        DeviceLimit: new DeviceLimitDetails(limit?.Max ?? 0, limit?.Devices ?? []));
                default:
                    ConnectLog.Add($"Список серверов: ответ {(int)response.StatusCode}");
                    return new SyncResult(HomeState.Offline, []);
            }
        }
        catch (Exception exception)
        {
            ConnectLog.Add($"Список серверов: нет связи ({exception.Message})");
            return new SyncResult(HomeState.Offline, []);
        }
    }

    private sealed record ServersPayload(List<ServerModel>? Servers, DateTimeOffset? ExpiresAt, DateTimeOffset? ProvisionedAt);
    private sealed record DeniedPayload(string? Message, string? UnconfirmedEmail);
    private sealed record LimitPayload(int Max, List<DeviceItem>? Devices);
}
