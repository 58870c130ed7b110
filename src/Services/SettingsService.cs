using System.Text.Json;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

/// <summary>
/// Настройки пользователя. Каждое свойство читает и пишет Preferences напрямую, поэтому любые
/// экземпляры видят одно и то же значение.
/// </summary>
public sealed class SettingsService
{
    private const string BlockedKey = "BlockedServers";
    private const string FlowKey = "FlowOverrides";

    private static IPreferences Store => Preferences.Default;

    public bool AutoConnect
    {
        get => Store.Get(nameof(AutoConnect), false);
        set => Store.Set(nameof(AutoConnect), value);
    }

    // Kill switch and split tunnelling are mobile toggles; on Windows they stay off by default.
    public bool KillSwitch
    {
        get => Store.Get(nameof(KillSwitch), false);
        set => Store.Set(nameof(KillSwitch), value);
    }

    public SplitTunnelMode SplitMode
    {
        get => (SplitTunnelMode)Store.Get(nameof(SplitMode), (int)SplitTunnelMode.Off);
        set => Store.Set(nameof(SplitMode), (int)value);
    }

    public string[] SplitApps
    {
        get => Read<string[]>(nameof(SplitApps)) ?? [];
        set => Write(nameof(SplitApps), value);
    }

    /// <summary>Id провайдера из <see cref="DnsProviders"/>.</summary>
    public string Dns
    {
        get => Store.Get(nameof(Dns), DnsProviders.All[0].Id);
        set => Store.Set(nameof(Dns), value);
    }

    public bool NotificationStats
    {
        get => Store.Get(nameof(NotificationStats), true);
        set => Store.Set(nameof(NotificationStats), value);
    }

    /// <summary>Российские сайты — напрямую, мимо туннеля.</summary>
    public bool RuDirect
    {
        get => Store.Get(nameof(RuDirect), true);
        set => Store.Set(nameof(RuDirect), value);
    }

    public bool DebugLog
    {
        get => Store.Get(nameof(DebugLog), false);
        set => Store.Set(nameof(DebugLog), value);
    }

    /// <summary>Key of the node that last connected, or null.</summary>
    public string? LastGoodKey
    {
        get => Store.Get<string?>(nameof(LastGoodKey), null);
        set
        {
            if (value is null) Store.Remove(nameof(LastGoodKey));
            else Store.Set(nameof(LastGoodKey), value);
        }
    }

    public int SuccessfulConnects
    {
        get => Store.Get(nameof(SuccessfulConnects), 0);
        set => Store.Set(nameof(SuccessfulConnects), value);
    }

    public bool ReferralNudgeDone
    {
        get => Store.Get(nameof(ReferralNudgeDone), false);
        set => Store.Set(nameof(ReferralNudgeDone), value);
    }

    // Узлы, через которые трафик не пошёл: в очереди подключения они уходят в хвост.
    public bool IsBlocked(string key) => Blocked.Contains(key);

    public void MarkBlocked(string key)
    {
        var blocked = Blocked;
        if (blocked.Add(key)) Write(BlockedKey, blocked);
    }

    public void ClearBlocked(string key)
    {
        var blocked = Blocked;
        if (blocked.Remove(key)) Write(BlockedKey, blocked);
    }

    private HashSet<string> Blocked => Read<HashSet<string>>(BlockedKey) ?? [];

    /// <summary>
    /// Saved flow for a node: null means no override (use the link's flow); "" means no flow.
    /// </summary>
    public string? GetFlowOverride(string key) => Flows.TryGetValue(key, out var flow) ? flow : null;

    public void SetFlowOverride(string key, string flow)
    {
        var flows = Flows;
        flows[key] = flow;
        Write(FlowKey, flows);
    }

    public void ClearFlowOverride(string key)
    {
        var flows = Flows;
        if (flows.Remove(key)) Write(FlowKey, flows);
    }

    private Dictionary<string, string> Flows => Read<Dictionary<string, string>>(FlowKey) ?? [];

    public TunnelOptions BuildTunnelOptions() =>
        new(DnsProviders.Resolve(Dns), LogLevel: DebugLog ? "debug" : "warning", RuDirect: RuDirect);

    private static T? Read<T>(string key)
    {
        try
        {
            return Store.Get<string?>(key, null) is { } json ? JsonSerializer.Deserialize<T>(json) : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static void Write<T>(string key, T value) => Store.Set(key, JsonSerializer.Serialize(value));
}
