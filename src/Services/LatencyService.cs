using DalroTo.Models;

namespace DalroTo.Services;

/// <summary>
/// Пинг узлов в фоне: время TCP-соединения с адресом из ссылки. PingMs меняется не в UI-потоке.
/// </summary>
public sealed class LatencyService
{
    /// <summary>Measures every server, or with <paramref name="all"/> false only those not yet measured.</summary>
    public Task MeasureAsync(IEnumerable<ServerModel> servers, bool all) =>
        Task.WhenAll(servers
            .Where(s => !s.IsPinging && s.Parsed is not null && (all || s.PingMs == ServerModel.PingUnknown))
            .ToList()
            .Select(s =>
            {
                s.IsPinging = true;
                return Task.Run(() => PingAsync(s));
            }));

    private static async Task PingAsync(ServerModel server)
    {
        var parsed = server.Parsed!;
        var probe = await NodeProbe.ProbeAsync(parsed.Host, parsed.Port, parsed.ServerName, default, useTls: false);
        server.PingMs = probe.TcpOk ? (int)probe.TcpMs : ServerModel.PingTimeout;
        server.IsPinging = false;
    }
}
