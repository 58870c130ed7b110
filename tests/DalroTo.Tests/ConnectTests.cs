/*
 * Runs real connects end to end. A fixture starts the built core as a VPN node on port 24443, and
 * the tests connect the app's MainViewModel to it through three servers. One server works, one
 * points at a closed port, and one uses an id the node refuses. Each test makes a fresh account
 * with access, syncs the swapped server list, selects one server, and connects while generating
 * traffic through the local proxy. It then checks the view model's status, the VPN service, and
 * the connect events the backend recorded for that account.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DalroTo.Host;
using DalroTo.Interfaces;
using DalroTo.Services;
using DalroTo.ViewModels;
using DalroTo.WinUI;
using Microsoft.Maui.Controls;
using Xunit;

namespace DalroTo.Tests;

/// <summary>The VPN node (stubs/node.json) played by the built core, for the tests of one class.</summary>
public sealed class NodeFixture : IDisposable
{
    public static readonly string Core = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xray.exe" : "xray");
    private readonly Process _node;

    public NodeFixture()
    {
        // The config for the node's listener comes from the stubs folder.
        _node = Process.Start(new ProcessStartInfo(Core, ["run", "-c", Path.Combine(TestEnvironment.Stubs, "node.json")]) { RedirectStandardOutput = true })!;
        // Output is redirected and read into an empty handler, so the core's log is drained and
        // never fills the pipe.
        _node.OutputDataReceived += (_, _) => { };
        _node.BeginOutputReadLine();
        // Waits up to 100 × 100 ms, about 10 s, for the node to accept. If it never does, the
        // constructor returns anyway and the connects below fail.
        for (int i = 0; i < 100 && !Accepts(24443); i++) Thread.Sleep(100);
    }

    public static bool Accepts(int port)
    {
        // A completed TCP connect to the loopback port counts as accepting. A refused connect
        // throws SocketException and gives false.
        using var client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Kills the node and waits for it to exit, so the port is free when the fixture is
        // disposed.
        _node.Kill();
        _node.WaitForExit();
    }
}

/// <summary>The connect job through MainViewModel: the account's server, the core, the node.</summary>
public class ConnectTests : IClassFixture<NodeFixture>
{
    /// <summary>
    /// The node accepts connects for one of these ids. The other is used by the server named "Чужой
    /// ключ", which the node refuses.
    /// </summary>
    private const string Id = "a3c1e5f0-7b2d-4e8a-9c6f-1d2e3f4a5b6c", OtherId = "7d4f2b9c-1e3a-4c5d-8f6b-0a9e8d7c6b5a";
    /// <summary>
    /// Port 0 lets the system pick a free port, which is released at once, so "Выключенный" points
    /// where nothing listens.
    /// </summary>
    private static readonly int ClosedPort = FreePort();
    /// <summary>
    /// Builds the backend's server list as JSON: three entries with a fresh id each, whose name
    /// doubles as the country, and a vless link to the loopback host with the given id and port.
    /// </summary>
    private static readonly string Servers = "[" + string.Join(",", new[] { ("Узел", Id, 24443), ("Выключенный", Id, ClosedPort), ("Чужой ключ", OtherId, 24443) }
        .Select(s => $$"""{ "id": "{{Guid.NewGuid()}}", "name": "{{s.Item1}}", "country": "{{s.Item1}}", "vlessLink": "vless://{{s.Item2}}@127.0.0.1:{{s.Item3}}?security=none&type=tcp#n" }""")) + "]";

    /// <summary>
    /// These come from the app's container, so they are the same instances the UI uses and are
    /// shared across tests.
    /// </summary>
    private readonly IVpnService _vpn = AppServices.Get<IVpnService>();
    private readonly ServerCatalogService _catalog = AppServices.Get<ServerCatalogService>();
    private readonly MainViewModel _vm = AppServices.Get<MainViewModel>();
    /// <summary>
    /// The current test's account, used only to filter the backend's recorded events to this test.
    /// </summary>
    private string _email = "";

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A fresh account with access, the named server of the list selected, then a connect. The
    /// built-in probe's host does not resolve here, so the tunnel check relies on counted traffic:
    /// the test's own requests through the local proxy to the backend as `localhost` (127.0.0.0/8
    /// would be routed direct, past the node).
    /// </summary>
    private async Task ConnectAsync(string server)
    {
        _email = await TestEnvironment.NewAccountAsync();
        TestEnvironment.Store.GrantAccess(_email, DateTimeOffset.UtcNow.AddDays(30));
        // The swapped server list is only in place during this refresh. The selection below picks
        // from what it loaded.
        await CatalogTests.WithBackendFile("servers.json", Servers, () => HostPlatform.InvokeAsync(() => _catalog.RefreshAsync(true, true)));
        HostPlatform.Invoke(() => _catalog.Select(_catalog.Servers.Single(s => s.Name == server)));

        // The backend URL is taken from the environment, and only its host is rewritten.
        var far = new UriBuilder(Environment.GetEnvironmentVariable("DOBERMAN_API_URL")!) { Host = "localhost" }.Uri;
        // Requests go through the app's local HTTP proxy with a 2-second limit, so each probe ends
        // quickly whether or not the tunnel is up.
        using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{DesktopProxy.HttpPort}") }) { Timeout = TimeSpan.FromSeconds(2) };
        // A connect that another test's QuickConnect started on the shared model ends first.
        for (int i = 0; i < 300 && _vm.IsConnecting; i++) await Task.Delay(100);
        // While the connect runs, one request through the proxy is sent every 200 ms once the core
        // is running. Proxy or timeout errors are ignored, because only the counted traffic
        // matters.
        var connect = HostPlatform.InvokeAsync(_vm.ConnectToSelectionAsync);
        while (!connect.IsCompleted)
        {
            if (_vpn.IsRunning)
                try { (await client.GetAsync(far)).Dispose(); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            await Task.Delay(200);
        }
        await connect;
        // Drains the UI work the connect queued, so status and message are final before asserting.
        HostPlatform.RunUntilIdle();
    }

    private async Task<string[]> ReportedAsync(int count)
    {
        // Polls for up to 50 × 100 ms until the backend has the expected number of events for this
        // account. Each event is then mapped to "ok", or to its failure text, or "" if that is
        // null.
        for (int i = 0; i < 50 && TestEnvironment.Store.ConnectEvents.Count(e => e.Email == _email) < count; i++) await Task.Delay(100);
        return TestEnvironment.Store.ConnectEvents.Where(e => e.Email == _email).Select(e => e.Ok ? "ok" : e.Failure ?? "").ToArray();
    }

    [Fact]
    public async Task ConnectRunsThroughTheNodeAndDisconnectStopsTheCore()
    {
        await ConnectAsync("Узел");
        Assert.True(_vm.IsConnected, _vm.Message);
        Assert.Equal("Узел", _catalog.ActiveServer?.Name);
        var traffic = await _vpn.QueryTrafficAsync();
        Assert.True(traffic is { Uplink: > 0, Downlink: > 0 });
        Assert.Equal(["ok"], await ReportedAsync(1));

        // While connected, the connect command disconnects. After it, the core is stopped and the
        // proxy port no longer accepts.
        HostPlatform.Invoke(() => _vm.ConnectCommand.Execute(null));
        HostPlatform.RunUntilIdle();
        Assert.False(_vpn.IsRunning);
        Assert.False(NodeFixture.Accepts(DesktopProxy.HttpPort));
        Assert.Equal(("Защита выключена", null), (_vm.StatusText, _catalog.ActiveServer));
    }

    [Fact]
    public async Task TheCoreExitingByItselfTurnsRunningIntoError()
    {
        await ConnectAsync("Узел");
        Assert.True(_vm.IsConnected, _vm.Message);
        ((Process)typeof(WindowsVpnService).GetField("_core", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_vpn)!).Kill();
        for (int i = 0; i < 50 && !_vm.ShowHelp; i++) await Task.Delay(100);
        Assert.Equal(("Не подключилось", "Соединение прервалось. Нажмите на кнопку, чтобы подключиться снова.", null),
            (_vm.StatusText, _vm.Message, _catalog.ActiveServer));
        Assert.StartsWith("Ядро VPN остановилось", _vpn.LastFailureReason);
    }

    [Fact]
    public async Task ANodeThatIsDownIsBlamedOnTheNetwork()
    {
        await ConnectAsync("Выключенный");
        Assert.Equal("Не подключилось", _vm.StatusText);
        Assert.StartsWith("Ваша сеть не пропускает соединение с нашими серверами.", _vm.Message);
        Assert.False(_vpn.IsRunning);
        // A closed port is reported to the backend as "unreachable", and the user is told their
        // network is at fault.
        Assert.Equal(["unreachable"], await ReportedAsync(1));
    }

    [Fact]
    public async Task ANodeRefusingTheIdIsRetriedOnceWhileAccessIsNew()
    {
        await ConnectAsync("Чужой ключ");
        Assert.Equal("Не подключилось", _vm.StatusText);
        Assert.StartsWith("Сервер пока не пускает это устройство", _vm.Message);
        Assert.False(_vpn.IsRunning);
        // Access was granted just now: after a pause, a second pass.
        Assert.Equal(["rejected", "rejected"], await ReportedAsync(2));
    }

    [Fact]
    public async Task ABadConfigFailsTheStartWithTheCoresMessage()
    {
        var path = Path.Combine(TestEnvironment.DataDirectory, "bad-config.json");
        // The tun inbound fails to load in this core, so start fails. The core's message must
        // reach both the exception and LastFailureReason exactly.
        File.WriteAllText(path, """{ "inbounds": [ { "tag": "tun-in", "protocol": "tun" } ], "outbounds": [] }""");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _vpn.StartAsync(path, VpnStartOptions.Default));
        Assert.Equal($"Failed to start: failed to load config {path}: unknown inbound protocol: tun", error.Message);
        Assert.Equal(error.Message, _vpn.LastFailureReason);
        Assert.False(_vpn.IsRunning);
    }
}
