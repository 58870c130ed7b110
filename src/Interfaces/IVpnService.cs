using DalroTo.Services;

namespace DalroTo.Interfaces;

/// <summary>
/// Per-platform VPN engine. The shared app talks to this contract and knows
/// nothing about the mechanism behind it.
/// </summary>
public interface IVpnService
{
    /// <summary>
    /// True once the engine has confirmed the tunnel is up.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Fires when the <see cref="IsRunning"/> answer changes.
    /// </summary>
    event EventHandler<bool>? RunningChanged;

    /// <summary>
    /// Why the most recent failed start attempt failed, for the UI to show. Null when
    /// nothing has failed.
    /// </summary>
    string? LastFailureReason { get; }

    /// <summary>
    /// Whether the OS-level VPN permission is already granted.
    /// </summary>
    bool HasVpnPermission { get; }

    /// <summary>
    /// Brings up the tunnel for the given config.
    /// </summary>
    Task StartAsync(string configPath, VpnStartOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tears the tunnel back down.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Delay probe of a server URL.
    /// </summary>
    Task<long> ProbeDelayAsync(string url);

    /// <summary>
    /// The core's version string.
    /// </summary>
    string CoreVersion { get; }

    /// <summary>
    /// Upload + download byte totals of the running session, or null
    /// when there is nothing to report.
    /// </summary>
    Task<TrafficTotals?> QueryTrafficAsync();

    /// <summary>
    /// The engine's log. Empty when there is nothing to show.
    /// </summary>
    string[] GetLog();

    /// <summary>
    /// Opens the system VPN settings.
    /// </summary>
    void OpenSystemVpnSettings();
}
