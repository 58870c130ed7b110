using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;

namespace DalroTo.Services;

/// <summary>
/// Result of a node check. For a node without TLS, TlsOk repeats TcpOk and TlsMs stays null.
/// </summary>
public sealed record NodeProbeResult(bool TcpOk, long TcpMs, bool TlsOk, long? TlsMs, string? Error)
{
    public bool Alive => TcpOk && TlsOk;

    public string Describe() =>
        !TcpOk ? $"TCP не отвечает ({Error})"
        : !TlsOk ? $"TCP {TcpMs} мс, TLS не прошёл ({Error})"
        : TlsMs is { } tls ? $"TCP {TcpMs} мс, TLS {tls} мс"
        : $"TCP {TcpMs} мс";
}

/// <summary>Проверка узла в обход туннеля: TCP-соединение, затем TLS-рукопожатие с SNI.</summary>
public static class NodeProbe
{
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Never throws on network errors; only a cancelled <paramref name="ct"/> ends it with
    /// OperationCanceledException. Each step has its own time limit.
    /// </summary>
    public static async Task<NodeProbeResult> ProbeAsync(string host, int port, string serverName,
        CancellationToken ct, bool useTls = true)
    {
        using var tcp = new TcpClient();
        var watch = Stopwatch.StartNew();
        try
        {
            using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cap.CancelAfter(StepTimeout);
            await tcp.ConnectAsync(host, port, cap.Token);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            return new NodeProbeResult(false, 0, false, null, Reason(exception));
        }
        long tcpMs = watch.ElapsedMilliseconds;
        if (!useTls)
            return new NodeProbeResult(true, tcpMs, true, null, null);

        watch.Restart();
        try
        {
            using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cap.CancelAfter(StepTimeout);
            // Reality nodes show the certificate of the site they mask as, so the chain is not checked.
            using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrEmpty(serverName) ? host : serverName,
            }, cap.Token);
            return new NodeProbeResult(true, tcpMs, true, watch.ElapsedMilliseconds, null);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            return new NodeProbeResult(true, tcpMs, false, null, Reason(exception));
        }
    }

    private static string Reason(Exception exception) =>
        exception is OperationCanceledException ? "нет ответа" : exception.GetBaseException().Message;
}
