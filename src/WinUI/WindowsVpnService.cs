using DalroTo.Interfaces;
using DalroTo.Services;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
#if WINDOWS
using Microsoft.Win32;
using System.Runtime.InteropServices;
#endif

namespace DalroTo.WinUI;

/// <summary>
/// Движок VPN на Windows: процесс ядра Xray с локальными HTTP/SOCKS прокси
/// (<see cref="DesktopProxy"/>); системный прокси пользователя указывает на HTTP-вход, пока ядро работает.
/// </summary>
public sealed class WindowsVpnService : IVpnService
{
    const int LogCapacity = 500;
    static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    static readonly HttpClient Metrics = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };

    readonly object _gate = new();
    readonly Queue<string> _log = new();
    Process? _core;
    volatile bool _running;
    string? _version;

    public bool IsRunning => _running;

    public event EventHandler<bool>? RunningChanged;

    public string? LastFailureReason { get; private set; }

    // Windows needs no VPN permission: the engine is a local proxy.
    public bool HasVpnPermission => true;

    /// <summary>DOBERMAN_CORE, else the core beside the app.</summary>
    static string CorePath => Environment.GetEnvironmentVariable("DOBERMAN_CORE") is { Length: > 0 } path
        ? path
        : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xray.exe" : "xray");

    public string CoreVersion => _version ??= ReadVersion();

    static string ReadVersion()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(CorePath, ["version"])
            {
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            string? line = process.StandardOutput.ReadLine();
            process.WaitForExit(3000);
            return line?.Trim() ?? string.Empty;
        }
        catch (Win32Exception)
        {
            return string.Empty;
        }
    }

    public async Task StartAsync(string configPath, VpnStartOptions options, CancellationToken cancellationToken = default)
    {
        // The previous core holds the fixed ports.
        StopOnExit();
        LastFailureReason = null;

        var core = new Process
        {
            StartInfo = new ProcessStartInfo(CorePath, ["run", "-c", configPath])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        string? lastLine = null, lastError = null;
        void Keep(string? line, bool error)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            lastLine = line;
            if (error) lastError = line;
            lock (_log)
            {
                _log.Enqueue(line);
                if (_log.Count > LogCapacity) _log.Dequeue();
            }
        }
        core.OutputDataReceived += (_, e) => Keep(e.Data, false);
        core.ErrorDataReceived += (_, e) => Keep(e.Data, true);
        // A core that fails to start explains itself in its last line; a running one on stderr.
        string Reason(bool started)
        {
            core.WaitForExit();
            return started
                ? $"Ядро VPN остановилось (код {core.ExitCode})" + (lastError is null ? "" : ": " + lastError)
                : lastLine ?? $"Ядро завершилось с кодом {core.ExitCode}";
        }
        core.Exited += (_, _) => OnCoreExited(core, () => Reason(true));

        core.Start();
        lock (_gate) _core = core;
        core.BeginOutputReadLine();
        core.BeginErrorReadLine();

        var deadline = DateTime.UtcNow + StartTimeout;
        try
        {
            while (true)
            {
                if (core.HasExited)
                {
                    LastFailureReason = Reason(false);
                    throw new InvalidOperationException(LastFailureReason);
                }
                if (await AcceptsAsync(DesktopProxy.HttpPort, cancellationToken))
                {
                    lock (_gate)
                    {
                        // Without the lock an exit right now would go unreported.
                        if (_core == core && !core.HasExited)
                        {
                            _running = true;
                            break;
                        }
                    }
                    continue;
                }
                if (DateTime.UtcNow > deadline)
                {
                    LastFailureReason = $"Ядро не открыло порт {DesktopProxy.HttpPort}: время ожидания истекло";
                    throw new TimeoutException(LastFailureReason);
                }
                await Task.Delay(100, cancellationToken);
            }
        }
        catch
        {
            lock (_gate)
                if (_core == core) _core = null;
            Kill(core);
            throw;
        }
#if WINDOWS
        SetSystemProxy(core.Id);
#endif
        RunningChanged?.Invoke(this, true);
    }

    static async Task<bool> AcceptsAsync(int port, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>The core stopped by itself: a dropped session, unless the start still waits for it.</summary>
    void OnCoreExited(Process core, Func<string> reason)
    {
        bool wasRunning;
        lock (_gate)
        {
            if (_core != core) return;
            _core = null;
            wasRunning = _running;
            _running = false;
        }
        if (!wasRunning) return;
        LastFailureReason = reason();
#if WINDOWS
        RestoreSystemProxy();
#endif
        RunningChanged?.Invoke(this, false);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        StopOnExit();
        return Task.CompletedTask;
    }

    /// <summary>Synchronous stop for the app's exit; does nothing when nothing runs.</summary>
    public void StopOnExit()
    {
        Process? core;
        bool wasRunning;
        lock (_gate)
        {
            core = _core;
            _core = null;
            wasRunning = _running;
            _running = false;
        }
#if WINDOWS
        RestoreSystemProxy();
#endif
        if (core is not null) Kill(core);
        if (wasRunning) RunningChanged?.Invoke(this, false);
    }

    static void Kill(Process core)
    {
        try
        {
            core.Kill(true);
            core.WaitForExit(3000);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // Already gone.
        }
    }

    /// <summary>Restores the system proxy and ends the core that a crashed run left behind.</summary>
    public static void RecoverAfterCrash()
    {
#if WINDOWS
        using (var backup = Registry.CurrentUser.OpenSubKey(BackupKey))
        {
            if (backup?.GetValue("CorePid") is int pid)
            {
                try
                {
                    using var orphan = Process.GetProcessById(pid);
                    if (orphan.ProcessName.Equals(Path.GetFileNameWithoutExtension(CorePath), StringComparison.OrdinalIgnoreCase))
                        orphan.Kill();
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // It has ended meanwhile.
                }
            }
        }
        RestoreSystemProxy();
#endif
    }

    public async Task<long> ProbeDelayAsync(string url)
    {
        try
        {
            using var client = new HttpClient(new HttpClientHandler
            {
                Proxy = new WebProxy($"http://127.0.0.1:{DesktopProxy.HttpPort}"),
                UseProxy = true
            }) { Timeout = TimeSpan.FromSeconds(10) };
            var watch = Stopwatch.StartNew();
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return response.IsSuccessStatusCode ? watch.ElapsedMilliseconds : -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    public async Task<TrafficTotals?> QueryTrafficAsync()
    {
        if (!_running) return null;
        try
        {
            using var vars = JsonDocument.Parse(await Metrics.GetStringAsync($"http://127.0.0.1:{DesktopProxy.MetricsPort}/debug/vars"));
            var proxy = vars.RootElement.GetProperty("stats").GetProperty("outbound").GetProperty("proxy");
            return new TrafficTotals(proxy.GetProperty("uplink").GetInt64(), proxy.GetProperty("downlink").GetInt64());
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string[] GetLog()
    {
        lock (_log) return _log.ToArray();
    }

    public void OpenSystemVpnSettings() => _ = Launcher.Default.OpenAsync(new Uri("ms-settings:network-proxy"));

#if WINDOWS
    const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    // The user's own proxy values while ours is set; its presence marks an unfinished session.
    const string BackupKey = @"Software\Doberman\ProxyBackup";
    static readonly string[] ProxyValues = ["ProxyEnable", "ProxyServer", "ProxyOverride"];

    [DllImport("wininet.dll")]
    static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);

    static void SetSystemProxy(int corePid)
    {
        using var settings = Registry.CurrentUser.CreateSubKey(InternetSettings);
        using var backup = Registry.CurrentUser.CreateSubKey(BackupKey);
        // A backup left by an unfinished session already holds the user's values.
        if (backup.GetValue("Saved") is null)
        {
            foreach (var name in ProxyValues)
                if (settings.GetValue(name) is { } value)
                    backup.SetValue(name, value, settings.GetValueKind(name));
            backup.SetValue("Saved", 1, RegistryValueKind.DWord);
        }
        backup.SetValue("CorePid", corePid, RegistryValueKind.DWord);
        settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        settings.SetValue("ProxyServer", $"127.0.0.1:{DesktopProxy.HttpPort}");
        settings.SetValue("ProxyOverride", "localhost;127.*;10.*;192.168.*;<local>");
        NotifyProxyChanged();
    }

    static void RestoreSystemProxy()
    {
        using (var backup = Registry.CurrentUser.OpenSubKey(BackupKey))
        {
            if (backup?.GetValue("Saved") is null) return;
            using var settings = Registry.CurrentUser.CreateSubKey(InternetSettings);
            foreach (var name in ProxyValues)
            {
                if (backup.GetValue(name) is { } value)
                    settings.SetValue(name, value, backup.GetValueKind(name));
                else
                    settings.DeleteValue(name, false);
            }
        }
        Registry.CurrentUser.DeleteSubKeyTree(BackupKey, false);
        NotifyProxyChanged();
    }

    static void NotifyProxyChanged()
    {
        // INTERNET_OPTION_SETTINGS_CHANGED, then INTERNET_OPTION_REFRESH.
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
    }
#endif
}
