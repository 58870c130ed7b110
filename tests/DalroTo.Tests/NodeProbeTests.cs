/*
 * Checks NodeProbe.ProbeAsync against a loopback listener on an OS-chosen port. A plain TCP probe
 * counts as alive. A TLS probe connects but fails the handshake, so it is not alive. Once the
 * listener stops, the same port reports no TCP connection.
 */
using System.Net;
using System.Net.Sockets;
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class NodeProbeTests
{
    [Fact]
    public async Task ClosedPortIsUnreachableAndOpenPortWithoutTlsIsDropped()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener accepts and hangs up at once: TCP works, a TLS handshake cannot.
        _ = Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); });
        var plain = await NodeProbe.ProbeAsync("127.0.0.1", port, "", default, useTls: false);
        var tls = await NodeProbe.ProbeAsync("127.0.0.1", port, "node.example", default, useTls: true);
        listener.Stop();
        // This probe runs after Stop, so the refused connection must give TcpOk false.
        var closed = await NodeProbe.ProbeAsync("127.0.0.1", port, "", default, useTls: true);

        Assert.True(plain.Alive);
        Assert.True(tls is { TcpOk: true, TlsOk: false, Alive: false });
        Assert.False(closed.TcpOk);
        Assert.False(closed.Alive);
    }
}
