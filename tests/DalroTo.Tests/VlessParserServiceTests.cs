/*
 * Builds core configs from share links with VlessParserService and checks the JSON: the proxy
 * outbound's protocol settings, transport and mux, the effect of a flow override and a connect
 * host, and the inbounds, metrics, DNS and routing rules. Config parses GenerateConfig output
 * using the shared Options, and Proxy takes the first outbound.
 */
using System.Text.Json.Nodes;
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class VlessParserServiceTests
{
    const string Uuid = "a3c1e5f0-7b2d-4e8a-9c6f-1d2e3f4a5b6c";
    const string Reality = $"vless://{Uuid}@n1.example:443?security=reality&pbk=KEY&sni=mask.example&sid=ab&flow=xtls-rprx-vision&type=tcp#N";
    /// <summary>
    /// Only a DNS list is given. The rule count of five below shows that RuDirect is on by default.
    /// </summary>
    static readonly TunnelOptions Options = new(["1.1.1.1"]);

    static JsonNode Config(string link, TunnelOptions? options = null, string? flow = null, string? host = null) =>
        JsonNode.Parse(new VlessParserService().GenerateConfig(link, options ?? Options, flow, host))!;

    static JsonNode Proxy(JsonNode config) => config["outbounds"]![0]!;

    [Fact]
    public void VlessRealityOutboundKeepsFlowWithoutMux()
    {
        var proxy = Proxy(Config(Reality));
        Assert.Equal("proxy", (string?)proxy["tag"]);
        var user = proxy["settings"]!["vnext"]![0]!["users"]![0]!;
        Assert.Equal((Uuid, "xtls-rprx-vision"), ((string?)user["id"], (string?)user["flow"]));
        Assert.Equal("reality", (string?)proxy["streamSettings"]!["security"]);
        Assert.Equal("KEY", (string?)proxy["streamSettings"]!["realitySettings"]!["publicKey"]);
        // With flow xtls-rprx-vision the outbound must have no mux section.
        Assert.Null(proxy["mux"]);
    }

    [Fact]
    public void FlowOverrideAndConnectHostChangeOnlyTheirFields()
    {
        // An empty flow override drops flow from the user, and mux comes back enabled. The connect
        // host replaces only address, and the Reality serverName stays as in the link.
        var proxy = Proxy(Config(Reality, flow: "", host: "203.0.113.7"));
        var server = proxy["settings"]!["vnext"]![0]!;
        Assert.Null(server["users"]![0]!["flow"]);
        Assert.Equal("203.0.113.7", (string?)server["address"]);
        Assert.Equal("mask.example", (string?)proxy["streamSettings"]!["realitySettings"]!["serverName"]);
        Assert.Equal(true, (bool?)proxy["mux"]!["enabled"]);
    }

    [Fact]
    public void EachProtocolGetsItsSettingsAndTransport()
    {
        // The alpn value "h2, http/1.1," must be split on commas, trimmed and stripped of the
        // empty last item, giving two entries.
        var trojan = Proxy(Config("trojan://pw@t.example:443?type=ws&path=/p&host=cdn.example&alpn=h2,%20http/1.1,#T"));
        Assert.Equal("pw", (string?)trojan["settings"]!["servers"]![0]!["password"]);
        Assert.Equal("tls", (string?)trojan["streamSettings"]!["security"]);
        Assert.Equal("[\"h2\",\"http/1.1\"]", trojan["streamSettings"]!["tlsSettings"]!["alpn"]!.ToJsonString());
        Assert.Equal(("/p", "cdn.example"), ((string?)trojan["streamSettings"]!["wsSettings"]!["path"], (string?)trojan["streamSettings"]!["wsSettings"]!["host"]));

        // Here port and aid are JSON strings. The output must hold alterId as the number 1 and no
        // security field, because the payload has no tls key.
        var vmess = Proxy(Config("vmess://" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($$"""{"add":"v.example","port":"443","id":"{{Uuid}}","aid":"1","net":"grpc","serviceName":"g"}"""))));
        Assert.Equal(1, (int?)vmess["settings"]!["vnext"]![0]!["users"]![0]!["alterId"]);
        Assert.Equal("g", (string?)vmess["streamSettings"]!["grpcSettings"]!["serviceName"]);
        Assert.Null(vmess["streamSettings"]!["security"]);

        // This ss link carries method:password in plain text instead of Base64, and it must still
        // parse. Shadowsocks gets no mux.
        var ss = Proxy(Config("ss://aes-128-gcm:pw@s.example:8388#S"));
        Assert.Equal(("shadowsocks", "aes-128-gcm"), ((string?)ss["protocol"], (string?)ss["settings"]!["servers"]![0]!["method"]));
        Assert.Null(ss["mux"]);

        // xhttp with no path parameter gets path "/" and, like Shadowsocks, no mux.
        var xhttp = Proxy(Config($"vless://{Uuid}@x.example:443?security=tls&type=xhttp&mode=packet-up#X"));
        Assert.Equal(("/", "packet-up"), ((string?)xhttp["streamSettings"]!["xhttpSettings"]!["path"], (string?)xhttp["streamSettings"]!["xhttpSettings"]!["mode"]));
        Assert.Null(xhttp["mux"]);
    }

    [Fact]
    public void DesktopInboundsMetricsAndRules()
    {
        var config = Config(Reality, Options with { LogLevel = "debug" });
        Assert.Equal("debug", (string?)config["log"]!["loglevel"]);
        var inbounds = config["inbounds"]!.AsArray();
        // There are two loopback inbounds in this order: HTTP on 20809, then SOCKS on 20808.
        Assert.Equal(["http:20809", "socks:20808"], inbounds.Select(i => $"{i!["protocol"]}:{i["port"]}"));
        Assert.All(inbounds, i => Assert.Equal("127.0.0.1", (string?)i!["listen"]));
        Assert.Equal("127.0.0.1:20886", (string?)config["metrics"]!["listen"]);
        Assert.Equal(true, (bool?)config["policy"]!["system"]!["statsOutboundUplink"]);
        Assert.Equal("[\"1.1.1.1\"]", config["dns"]!["servers"]!.ToJsonString());

        var rules = config["routing"]!["rules"]!.AsArray();
        // Five rules with RuDirect on: the fourth sends RuDirectDomains to direct, and the fifth
        // is a block rule. Turning RuDirect off leaves four.
        Assert.Equal(5, rules.Count);
        Assert.Equal(RuDirectDomains.Domains, rules[3]!["domain"]!.AsArray().Select(d => (string?)d));
        Assert.Equal("direct", (string?)rules[3]!["outboundTag"]);
        Assert.Equal("block", (string?)rules[4]!["outboundTag"]);

        var plain = Config(Reality, Options with { RuDirect = false, CollectStats = false });
        Assert.Equal(4, plain["routing"]!["rules"]!.AsArray().Count);
        Assert.Null(plain["stats"]);
    }
}
