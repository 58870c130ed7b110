/*
 * Defines immutable option records for a VPN session and for the tunnel engine; each record's
 * shared Default takes its DNS servers from DnsProviders.Resolve and record defaults elsewhere.
 */
namespace DalroTo.Services;

/// <summary>VPN session options (DNS, split-tunnel, kill-switch,…).</summary>
public sealed record VpnStartOptions(
    string[] DnsServers,
    SplitTunnelMode SplitMode = SplitTunnelMode.Off,
    string[]? AppPackages = null,
    bool KillSwitch = false,
    string ServerLabel = "",
    bool NotificationStats = true)
{
    /// <summary>
    /// Set once during type initialization, so every read of Default returns the same instance.
    /// </summary>
    public static VpnStartOptions Default { get; } = new(DnsProviders.Resolve());
}

/// <summary>Tunnel engine options.</summary>
public sealed record TunnelOptions(
    string[] DnsServers,
    string LogLevel = "warning",
    bool CollectStats = true,
    int Mtu = 1400,
    bool RuDirect = true)
{
    /// <summary>
    /// Resolved separately from VpnStartOptions.Default, through its own call.
    /// </summary>
    public static TunnelOptions Default { get; } = new(DnsProviders.Resolve());
}
