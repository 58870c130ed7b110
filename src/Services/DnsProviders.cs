namespace DalroTo.Services;

/// <summary>DNS-провайдеры на выбор: их серверы уходят в dns.servers конфига Xray.</summary>
public static class DnsProviders
{
    public sealed record Provider(string Id, string Name, string[] Servers);

    /// <summary>The first one is the default.</summary>
    public static IReadOnlyList<Provider> All { get; } =
    [
        new("cloudflare", "Cloudflare", ["1.1.1.1", "1.0.0.1"]),
        new("google", "Google", ["8.8.8.8", "8.8.4.4"]),
        new("quad9", "Quad9", ["9.9.9.9", "149.112.112.112"]),
    ];

    public static Provider Find(string? id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>Серверы выбранного провайдера; неизвестный или пустой id — провайдер по умолчанию.</summary>
    public static string[] Resolve(string? provider = null) => Find(provider).Servers;
}
