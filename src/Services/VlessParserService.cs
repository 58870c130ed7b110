/*
 * Turns a proxy link into an indented Xray JSON config string. The link is parsed and passed with
 * TunnelOptions to BuildConfig, which assembles the log, DNS, outbound and routing sections.
 * BuildConfig adds the RU-direct rule and stats sections only when the options ask for them.
 * BuildProxyOutbound builds the "proxy" outbound for the link's scheme, transport and security
 * layer. AdaptForDesktopProxy runs last and overwrites the inbounds with loopback HTTP and SOCKS
 * listeners. ResolveConnectHostAsync is separate and optional: a caller can resolve the server's
 * IP first and pass it in as connectHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTo.Services;

/// <summary>
/// Переводит «звено» в конфигурацию <b>Xray</b>: TUN-инбаунд, DNS, маршрутизация,
/// а также локальные HTTP (20809) и SOCKS5 (20808) прокси на loopback.
/// Протоколы — <b>VLESS</b>, <b>VMess</b>, <b>Trojan</b>, <b>Shadowsocks</b>;
/// сетевые уровни — ws, httpupgrade, xhttp, grpc; доп.&#160;слой — TLS или REALITY.
/// Для VLESS выставляет поле <c>flow</c>.
/// </summary>
public sealed class VlessParserService
{
    /// <summary>
    /// Uses TunnelOptions.Default with no flow override and no pre-resolved address, so Xray
    /// connects to the link's own host.
    /// </summary>
    public string GenerateConfig(string vlessLink)
        => GenerateConfig(vlessLink, TunnelOptions.Default);

    /// <param name="flowOverride">
    /// Подменяет <c>flow</c> звена (только для VLESS).
    /// </param>
    /// <param name="connectHost">
    /// IP-адрес вместо домена звена (см. <see cref="ResolveConnectHostAsync"/>).
    /// SNI и Host заголовок остаются доменными.
    /// </param>
    public string GenerateConfig(
        string vlessLink, TunnelOptions options, string? flowOverride = null, string? connectHost = null)
        => BuildConfig(ProxyLink.Parse(vlessLink), options, flowOverride, connectHost);

    /// <summary>
    /// Разрешает домен системным резолвером. 4 с — дальше без IP, по домену.
    /// Для IP-адреса — <c>null</c> (резолвить нечего).
    /// </summary>
    public static async Task<string?> ResolveConnectHostAsync(string host, CancellationToken ct = default)
    {
        if (IPAddress.TryParse(host, out _))
            return null;
        try
        {
            // The linked source fires on either the caller's token or the 4-second timer, and
            // disposing it stops the timer.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var addresses = await Dns.GetHostAddressesAsync(host, timeout.Token);
            // Prefers IPv4 and falls back to the first address of any family. If the lookup
            // returns an empty list, ip is null and the method returns null.
            var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                     ?? addresses.FirstOrDefault();
            ConnectLog.Add(ip is null
                ? $"DNS {host}: системный резолвер не вернул адрес"
                : $"DNS {host} -> {ip} (мимо туннеля)");
            return ip?.ToString();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter sends only the internal timeout here. If the caller's token was
            // cancelled, the exception propagates to the caller.
            ConnectLog.Add($"DNS {host}: не ответил за 4 с — подключаемся по домену как есть");
            return null;
        }
        catch (SocketException e)
        {
            // Resolver failures also yield null, so the caller falls back to the domain instead of
            // failing.
            ConnectLog.Add($"DNS {host}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Sections are created in a fixed order. Later steps index into them by position, and the
    /// final step replaces the inbounds.
    /// </summary>
    private static string BuildConfig(
        ProxyLink link, TunnelOptions options, string? flowOverride, string? connectHost)
    {
        // The proxy outbound must stay first in the array, because Xray sends traffic that matches
        // no routing rule to the first outbound. Routing rules are checked top-down: port 53 goes
        // to DNS, UDP 443 is blocked, private ranges go direct, and any IPv6 address is blocked.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = options.LogLevel },

            ["dns"] = new JsonObject
            {
                ["servers"] = ToArray(options.DnsServers),
                ["queryStrategy"] = "UseIPv4"
            },

            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["tag"] = "tun-in",
                    ["protocol"] = "tun",
                    ["settings"] = new JsonObject
                    {
                        ["name"] = "tun0",
                        ["mtu"] = options.Mtu
                    },
                    ["sniffing"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["destOverride"] = ToArray(["http", "tls", "quic"]),
                        ["routeOnly"] = false
                    }
                }
            },

            ["outbounds"] = new JsonArray
            {
                BuildProxyOutbound(link, flowOverride, connectHost),
                new JsonObject
                {
                    ["tag"] = "direct",
                    ["protocol"] = "freedom",
                    ["settings"] = new JsonObject { ["domainStrategy"] = "UseIP" }
                },
                new JsonObject
                {
                    ["tag"] = "block",
                    ["protocol"] = "blackhole",
                    ["settings"] = new JsonObject()
                },
                new JsonObject
                {
                    ["tag"] = "dns-out",
                    ["protocol"] = "dns",
                    ["settings"] = new JsonObject()
                }
            },

            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = new JsonArray
                {
                    new JsonObject { ["type"] = "field", ["port"] = "53", ["outboundTag"] = "dns-out" },
                    new JsonObject
                    {
                        ["type"] = "field", ["network"] = "udp", ["port"] = "443", ["outboundTag"] = "block"
                    },
                    new JsonObject
                    {
                        ["type"] = "field",
                        ["ip"] = ToArray([
                            "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8",
                            "169.254.0.0/16", "fc00::/7", "fe80::/10"]),
                        ["outboundTag"] = "direct"
                    },
                    new JsonObject { ["type"] = "field", ["ip"] = ToArray(["::/0"]), ["outboundTag"] = "block" }
                }
            }
        };

        // Index 3 places the domain list after the private-range rule and before the "::/0" block
        // rule. Moving this insert shifts which rule wins for matching traffic.
        if (options.RuDirect)
            ((JsonArray)root["routing"]!["rules"]!).Insert(3, new JsonObject
            {
                ["type"] = "field",
                ["domain"] = ToArray(RuDirectDomains.Domains),
                ["outboundTag"] = "direct"
            });

        // The empty "stats" object turns on Xray's stats service. The policy flags make it count
        // uplink and downlink bytes per outbound.
        if (options.CollectStats)
        {
            root["stats"] = new JsonObject();
            root["policy"] = new JsonObject
            {
                ["system"] = new JsonObject
                {
                    ["statsOutboundUplink"] = true,
                    ["statsOutboundDownlink"] = true
                }
            };
        }

        // This must run after the tree is complete, because it replaces the whole "inbounds" array
        // built above and adds "metrics".
        AdaptForDesktopProxy(root);

        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Заменяет инбаунды локальными HTTP (127.0.0.1:20809) и SOCKS5
    /// (127.0.0.1:20808) прокси и включает метрики на 127.0.0.1:20886.
    /// </summary>
    private static void AdaptForDesktopProxy(JsonObject config)
    {
        // Each call returns a new node because a System.Text.Json node can belong to only one
        // parent. Sharing one instance between both inbounds would throw.
        static JsonObject Sniffing() => new()
        {
            ["enabled"] = true,
            ["destOverride"] = ToArray(["http", "tls", "quic"]),
            ["routeOnly"] = false
        };

        config["inbounds"] = new JsonArray
        {
            new JsonObject
            {
                ["tag"] = "http-in",
                ["listen"] = "127.0.0.1",
                ["port"] = DesktopProxy.HttpPort,
                ["protocol"] = "http",
                ["sniffing"] = Sniffing()
            },
            new JsonObject
            {
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["port"] = DesktopProxy.SocksPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["udp"] = true },
                ["sniffing"] = Sniffing()
            }
        };
        // Xray takes the metrics listen value as a single "host:port" string.
        config["metrics"] = new JsonObject
        {
            ["tag"] = "metrics",
            ["listen"] = $"127.0.0.1:{DesktopProxy.MetricsPort}"
        };
    }

    /// <summary>
    /// Исходящий прокси-узел по звену. Сетевой уровень — <c>streamSettings.network</c>:
    /// ws/httpupgrade/xhttp — с путём и Host, xhttp ещё и с <c>mode</c>, grpc — в
    /// <c>grpcSettings</c>. Дополнительный слой — TLS или REALITY — настраивается через
    /// <c>streamSettings.security</c>. Для VLESS поле <c>flow</c> берём из звена
    /// (или из подмены); мультиплекс (mux) с flow=xtls-rprx-vision не включаем.
    /// </summary>
    private static JsonObject BuildProxyOutbound(ProxyLink link, string? flowOverride, string? connectHost)
    {
        // flow — только у VLESS.
        var flow = link.Scheme == "vless"
            ? (flowOverride ?? link.Flow)
            : string.Empty;
        // The network is copied as given. Only ws, httpupgrade, xhttp and grpc get extra settings
        // below, and any other value gets none.
        var stream = new JsonObject { ["network"] = link.Network };

        // REALITY takes precedence over the Security string. A link that is neither REALITY nor
        // "tls" in any letter case gets no "security" key.
        if (link.IsReality)
        {
            stream["security"] = "reality";
            var reality = new JsonObject
            {
                ["serverName"] = link.ServerName,
                ["publicKey"] = link.PublicKey,
                ["shortId"] = link.ShortId,
                ["fingerprint"] = link.Fingerprint
            };
            // spiderX is written only when it is non-empty.
            if (!string.IsNullOrEmpty(link.SpiderX)) reality["spiderX"] = link.SpiderX;
            stream["realitySettings"] = reality;
        }
        else if (link.Security.Equals("tls", StringComparison.OrdinalIgnoreCase))
        {
            stream["security"] = "tls";
            var tls = new JsonObject
            {
                ["serverName"] = link.ServerName,
                ["fingerprint"] = link.Fingerprint
            };
            // A value like "h2, http/1.1," becomes ["h2","http/1.1"]: entries are trimmed and
            // empty ones are dropped.
            if (!string.IsNullOrEmpty(link.Alpn))
                tls["alpn"] = ToArray(link.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            stream["tlsSettings"] = tls;
        }

        // The match is case-sensitive, so only these exact lowercase names get transport settings.
        switch (link.Network)
        {
            case "ws":
                stream["wsSettings"] = WithHost(new JsonObject { ["path"] = PathOrRoot(link) }, link);
                break;
            case "httpupgrade":
                stream["httpupgradeSettings"] = WithHost(new JsonObject { ["path"] = PathOrRoot(link) }, link);
                break;
            case "xhttp":
                var xhttp = WithHost(new JsonObject { ["path"] = PathOrRoot(link) }, link);
                if (!string.IsNullOrEmpty(link.Mode)) xhttp["mode"] = link.Mode;
                stream["xhttpSettings"] = xhttp;
                break;
            case "grpc":
                // grpc uses a service name and gets no path or Host header.
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = link.ServiceName };
                break;
        }

        // «address» — куда коннектится Xray: обычно домен звена, а при
        // заданном connectHost — готовый IP (тот же сервер, тот же SNI/Host).
        var server = new JsonObject { ["address"] = connectHost ?? link.Host, ["port"] = link.Port };
        JsonObject settings;
        // VLESS and VMess nest the server under "vnext" with a users array. Trojan and Shadowsocks
        // use "servers" with credentials on the server object itself.
        switch (link.Scheme)
        {
            case "vless":
                var user = new JsonObject { ["id"] = link.UserId, ["encryption"] = link.Encryption };
                // An empty flow, including every non-VLESS link, leaves the key out entirely.
                if (!string.IsNullOrEmpty(flow)) user["flow"] = flow;
                server["users"] = new JsonArray { user };
                settings = new JsonObject { ["vnext"] = new JsonArray { server } };
                break;
            case "vmess":
                server["users"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["id"] = link.UserId,
                        ["alterId"] = link.AlterId,
                        ["security"] = link.Encryption
                    }
                };
                settings = new JsonObject { ["vnext"] = new JsonArray { server } };
                break;
            case "trojan":
                server["password"] = link.Password;
                settings = new JsonObject { ["servers"] = new JsonArray { server } };
                break;
            case "shadowsocks":
                server["method"] = link.Method;
                server["password"] = link.Password;
                settings = new JsonObject { ["servers"] = new JsonArray { server } };
                break;
            // An unknown scheme fails here, so GenerateConfig throws and no config is produced.
            default:
                throw new NotSupportedException($"Протокол «{link.Scheme}» не поддерживается.");
        }

        var outbound = new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = link.Scheme,
            ["settings"] = settings,
            ["streamSettings"] = stream
        };
        // mux несовместим с flow=xtls-rprx-vision и с транспортом xhttp
        if (link.Scheme != "shadowsocks" && flow != "xtls-rprx-vision" && link.Network != "xhttp")
            outbound["mux"] = new JsonObject { ["enabled"] = true, ["concurrency"] = 8 };
        // Example: VMess over ws gets mux with concurrency 8. VLESS with flow "xtls-rprx-vision",
        // any xhttp link and any Shadowsocks link get no "mux" key.
        return outbound;
    }

    /// <summary>
    /// A missing path becomes "/", so "/ws" stays "/ws" while an empty path gives "/".
    /// </summary>
    private static string PathOrRoot(ProxyLink link)
        => string.IsNullOrEmpty(link.Path) ? "/" : link.Path;

    /// <summary>
    /// Mutates and returns the same object. The Host header is added only when the link sets one.
    /// </summary>
    private static JsonObject WithHost(JsonObject settings, ProxyLink link)
    {
        if (!string.IsNullOrEmpty(link.HostHeader)) settings["host"] = link.HostHeader;
        return settings;
    }

    /// <summary>
    /// Copies each string into a new array, and an empty input gives an empty array. A fresh array
    /// is needed for each use because one node cannot have two parents.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var arr = new JsonArray();
        foreach (var v in values)
            arr.Add(v);
        return arr;
    }
}
