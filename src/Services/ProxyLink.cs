/*
 * Normalizes vless, vmess, trojan and ss share links into one immutable record. ExtractFrom finds
 * the first link inside arbitrary text. Parse lowercases the scheme and hands the link to a
 * per-scheme parser; vless goes through VlessLink.Parse and FromVless. TryParse turns the listed
 * exception types into an error message. Trojan uses System.Uri plus the shared Common builder and
 * query helpers, vmess decodes a Base64 JSON body, and ss is split by hand with SplitEndpoint. For
 * the schemes parsed here, Identity is the link up to its first '#', so renaming a server leaves
 * ProfileKey unchanged.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace DalroTo.Services;

/// <summary>
/// Protocol-neutral proxy endpoint normalized from vless, vmess, trojan and ss share links.
/// </summary>
public sealed record ProxyLink(
    string Scheme,
    string Host,
    int Port,
    string Name,
    string Identity,
    string Security = "none",
    string Network = "tcp",
    string ServerName = "",
    string Fingerprint = "chrome",
    string Alpn = "",
    string Path = "",
    string HostHeader = "",
    string ServiceName = "",
    string Mode = "",
    string Flow = "",
    string UserId = "",
    string Encryption = "none",
    string PublicKey = "",
    string ShortId = "",
    string SpiderX = "",
    string Password = "",
    string Method = "",
    int AlterId = 0)
{
    /// <summary>Stable, non-reversible handle derived from the link identity.</summary>
    public string ProfileKey => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Identity)))[..16];
    /// <summary>
    /// A colon in Host marks an IPv6 literal, whose brackets UriHost and SplitEndpoint strip, so
    /// they are added back: host "::1" and port 443 give "[::1]:443".
    /// </summary>
    public string Endpoint => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
    public bool IsReality => Security.Equals("reality", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reality counts as TLS here, so callers checking UsesTls also cover Reality endpoints.
    /// </summary>
    public bool UsesTls => IsReality || Security.Equals("tls", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Scheme and Network are compared case-sensitively; trojan and vmess networks are lowercased
    /// by NormalizeNetwork.
    /// </summary>
    public bool SupportsFlowFallback => Scheme == "vless" && IsReality && Network == "tcp";
    /// <summary>
    /// Shadowsocks gets no suffix; otherwise, for example, vmess with tls over ws reads "VMess ·
    /// TLS · WS", and any security other than reality or tls shows "без TLS".
    /// </summary>
    public string ProtocolLabel => Scheme switch
    {
        "vless" => "VLESS",
        "vmess" => "VMess",
        "trojan" => "Trojan",
        "shadowsocks" => "Shadowsocks",
        _ => Scheme
    } + (Scheme == "shadowsocks" ? "" : $" · {(IsReality ? "Reality" : Security.Equals("tls", StringComparison.OrdinalIgnoreCase) ? "TLS" : "без TLS")} · {Network.ToUpperInvariant()}");

    /// <summary>
    /// Cheap, side-effect-free check that only locates a link via <see cref="ExtractFrom"/>,
    /// so a malformed string never throws.
    /// </summary>
    public static bool LooksLikeSupported(string text) => ExtractFrom(text) is not null;

    /// <summary>
    /// Finds the first supported proxy link anywhere in <paramref name="text"/>, including invite
    /// messages that wrap it. Returns <c>null</c> when there is none.
    /// </summary>
    public static string? ExtractFrom(string text)
    {
        // Null, empty and whitespace input return null before any search.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var start = new[] { "vless://", "vmess://", "trojan://", "ss://" }
            .Select(s => text.IndexOf(s, StringComparison.OrdinalIgnoreCase))
            .Where(i => i >= 0)
            .DefaultIfEmpty(-1)
            .Min();
        if (start < 0)
            return null;

        // The link ends at whitespace, a quote or '<', so links inside quoted or HTML text stop at
        // their delimiter.
        var end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) &&
               text[end] is not ('"' or '\'' or '<'))
            end++;

        return text[start..end].TrimEnd(',', ';', ')', '.');
    }

    /// <summary>
    /// Only the listed exception types are caught; any other exception propagates. error receives
    /// the exception's user-facing message.
    /// </summary>
    public static bool TryParse(string link, out ProxyLink? result, out string? error)
    {
        try
        {
            result = Parse(link);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or UriFormatException or JsonException or FormatException)
        {
            result = null;
            error = ex.Message;
            return false;
        }
    }

    public static ProxyLink Parse(string link)
    {
        // If no link is found, the trimmed input is used, so the scheme switch still reports the
        // unsupported-scheme message. Null input ends at the empty-link ArgumentException.
        link = ExtractFrom(link) ?? link?.Trim()!;
        if (string.IsNullOrWhiteSpace(link))
            throw new ArgumentException("Ссылка на сервер пуста.");

        var schemeEnd = link.IndexOf("://", StringComparison.Ordinal);
        var scheme = schemeEnd > 0 ? link[..schemeEnd].ToLowerInvariant() : string.Empty;
        return scheme switch
        {
            "vless" => FromVless(VlessLink.Parse(link)),
            "trojan" => ParseTrojan(link),
            "vmess" => ParseVmess(link),
            "ss" => ParseShadowsocks(link),
            _ => throw new NotSupportedException("Поддерживаются ссылки vless://, trojan://, vmess:// и ss://.")
        };
    }

    /// <summary>
    /// Fields are copied positionally; Password, Method and AlterId keep their defaults.
    /// </summary>
    private static ProxyLink FromVless(VlessLink l) => new(
        "vless", l.Host, l.Port, l.Name, l.Identity, l.Security, l.Network, l.ServerName,
        l.Fingerprint, l.Alpn, l.Path, l.HostHeader, l.ServiceName, l.Mode, l.Flow, l.UserId,
        l.Encryption, l.PublicKey, l.ShortId, l.SpiderX);

    private static ProxyLink ParseTrojan(string raw)
    {
        var uri = RequireUri(raw, "trojan");
        var query = Query(uri.Query);
        // The Trojan password is the unescaped URI user info.
        var password = Uri.UnescapeDataString(uri.UserInfo);
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("В Trojan-ссылке нет пароля.");
        // The identity excludes the fragment. Security defaults to "tls" in Common when the query
        // has none.
        var parsed = Common("trojan", uri, query, password, raw.Split('#')[0]);
        // Common lowercases Security, so "TLS" passes this check.
        if (parsed.Security is not ("tls" or "reality" or "none"))
            throw new NotSupportedException($"Тип защиты «{parsed.Security}» не поддерживается.");
        if (!parsed.IsReality)
            return parsed;
        // ServerName may come from the host parameter through Common's fallback. Reality requires
        // both it and pbk.
        if (string.IsNullOrWhiteSpace(Get(query, "pbk")) || string.IsNullOrWhiteSpace(parsed.ServerName))
            throw new ArgumentException("Для Reality в ссылке не хватает публичного ключа (pbk) или домена маскировки (sni).");
        return parsed with { PublicKey = Get(query, "pbk"), ShortId = Get(query, "sid"), SpiderX = Get(query, "spx") };
    }

    private static ProxyLink ParseVmess(string raw)
    {
        // The Base64 body starts after the scheme, with the fragment removed.
        var encoded = raw["vmess://".Length..].Split('#')[0].Trim();
        JsonDocument document;
        try
        {
            // Decoder and JSON errors are rethrown as one ArgumentException, so TryParse reports a
            // fixed message.
            document = JsonDocument.Parse(Encoding.UTF8.GetString(DecodeBase64(encoded)));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new ArgumentException("VMess-ссылка содержит некорректный Base64/JSON.");
        }
        // Every value is copied into a string before the document is disposed.
        using (document)
        {
            var root = document.RootElement;
            // A JSON number such as port 443 becomes "443" via ToString. A missing key or a
            // non-object root yields the fallback, but a present empty value yields "" (unlike
            // Get).
            string Text(string key, string fallback = "") => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var value)
                ? value.ToString().Trim()
                : fallback;
            var host = Text("add");
            var id = Text("id");
            // The id must parse as a Guid.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out _))
                throw new ArgumentException("В VMess-ссылке не хватает адреса или корректного UUID.");
            // An absent port defaults to 443; a present invalid port throws.
            var port = ParsePort(Text("port", "443"));
            var network = NormalizeNetwork(Text("net", "tcp"));
            // Only "tls" (any case) enables TLS; any other value, including "reality", becomes
            // "none".
            var tls = Text("tls").Equals("tls", StringComparison.OrdinalIgnoreCase) ? "tls" : "none";
            var name = Text("ps", host);
            var fingerprint = Text("fp", "chrome");
            var sni = Text("sni", Text("host"));
            var alpn = Text("alpn");
            var path = Text("path");
            var hostHeader = Text("host");
            var serviceName = Text("serviceName");
            var mode = Text("mode");
            // A non-numeric aid silently becomes 0.
            var alterId = int.TryParse(Text("aid", "0"), out var parsedAlterId) ? parsedAlterId : 0;
            return new ProxyLink(
                "vmess", host, port, name, raw.Split('#')[0], tls, network, sni, fingerprint, alpn,
                path, hostHeader, serviceName, mode, Encryption: Text("scy", "auto"),
                UserId: id, AlterId: alterId);
        }
    }

    private static ProxyLink ParseShadowsocks(string raw)
    {
        // The order matters: the fragment name is taken first, plugins are rejected, and the query
        // and trailing slash are removed before the Base64 test.
        var link = raw["ss://".Length..];
        var hash = link.IndexOf('#');
        var name = hash < 0 ? string.Empty : Uri.UnescapeDataString(link[(hash + 1)..]).Trim();
        if (hash >= 0) link = link[..hash];
        if (link.Contains("plugin=", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Shadowsocks-плагины пока не поддерживаются. Используйте обычную ss://-ссылку без plugin.");
        var query = link.IndexOf('?');
        if (query >= 0) link = link[..query];
        link = link.TrimEnd('/');
        // Without '@', the whole "method:password@host:port" is treated as Base64.
        if (!link.Contains('@'))
        {
            try { link = Encoding.UTF8.GetString(DecodeBase64(link)); }
            catch (FormatException) { throw new ArgumentException("Некорректная ss://-ссылка."); }
        }
        // The last '@' is used so a password containing '@' still splits correctly.
        var at = link.LastIndexOf('@');
        if (at <= 0) throw new ArgumentException("Некорректная ss://-ссылка.");
        var credentials = Uri.UnescapeDataString(link[..at]);
        // User info without a colon is treated as Base64 of "method:password".
        if (!credentials.Contains(':'))
        {
            try { credentials = Encoding.UTF8.GetString(DecodeBase64(credentials)); }
            catch (FormatException) { throw new ArgumentException("В Shadowsocks-ссылке не указан метод и пароль."); }
        }
        // The first colon splits, so the password may contain ':'. Both method and password must
        // be non-empty.
        var colon = credentials.IndexOf(':');
        if (colon <= 0 || colon == credentials.Length - 1)
            throw new ArgumentException("В Shadowsocks-ссылке не указан метод или пароль.");
        var (host, port) = SplitEndpoint(link[(at + 1)..]);
        return new ProxyLink("shadowsocks", host, port, string.IsNullOrEmpty(name) ? host : name,
            raw.Split('#')[0], Method: credentials[..colon], Password: credentials[(colon + 1)..]);
    }

    /// <summary>
    /// Bracketed IPv6 "[2001:db8::1]:443" gives host "2001:db8::1" and port text "443"; other forms
    /// split at the last colon.
    /// </summary>
    private static (string Host, int Port) SplitEndpoint(string endpoint)
    {
        string host;
        string portText;
        if (endpoint.StartsWith('['))
        {
            var close = endpoint.IndexOf("]:", StringComparison.Ordinal);
            if (close < 0) throw new ArgumentException("Некорректный адрес сервера в ссылке.");
            host = endpoint[1..close];
            portText = endpoint[(close + 2)..];
        }
        else
        {
            var colon = endpoint.LastIndexOf(':');
            if (colon <= 0) throw new ArgumentException("В ссылке не указан порт сервера.");
            host = endpoint[..colon];
            portText = endpoint[(colon + 1)..];
        }
        // CheckHostName rejects anything that is not a DNS name or IP literal.
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            throw new ArgumentException("Некорректный адрес сервера в ссылке.");
        return (host, ParsePort(portText));
    }

    /// <summary>
    /// Security defaults to "tls", sni falls back to the host parameter, and Encryption is fixed to
    /// "none".
    /// </summary>
    private static ProxyLink Common(string scheme, Uri uri, Dictionary<string, string> query,
        string password, string identity) => new(
        scheme, UriHost(uri), UriPort(uri), UriName(uri), identity,
        Get(query, "security", "tls").ToLowerInvariant(),
        NormalizeNetwork(Get(query, "type", "tcp")),
        Get(query, "sni", Get(query, "host")),
        Get(query, "fp", "chrome"),
        Get(query, "alpn"),
        Get(query, "path"),
        Get(query, "host"),
        Get(query, "serviceName"),
        Get(query, "mode"),
        Encryption: "none",
        Password: password);

    private static Uri RequireUri(string raw, string expected)
    {
        // The link must be an absolute URI whose scheme matches, ignoring case.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Некорректная {expected}://-ссылка.");
        return uri;
    }

    private static string UriHost(Uri uri)
    {
        if (string.IsNullOrWhiteSpace(uri.IdnHost))
            throw new ArgumentException("В ссылке нет адреса сервера.");
        // IdnHost gives the ASCII form of international names; brackets are trimmed from IPv6
        // hosts.
        return uri.IdnHost.Trim('[', ']');
    }

    /// <summary>
    /// Uri.Port is -1 when a link omits the port and the scheme has no known default, so 443 is
    /// used instead.
    /// </summary>
    private static int UriPort(Uri uri) => uri.Port is > 0 and <= 65535 ? uri.Port : 443;

    private static int ParsePort(string text)
    {
        // Accepts only 1 to 65535; anything else throws ArgumentException.
        if (!int.TryParse(text, out var port) || port is <= 0 or > 65535)
            throw new ArgumentException("Некорректный порт в ссылке.");
        return port;
    }

    private static string UriName(Uri uri)
    {
        // An empty or missing fragment falls back to the host as the display name.
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        return string.IsNullOrEmpty(name) ? UriHost(uri) : name;
    }

    /// <summary>
    /// "raw" is an alias for tcp. Other transports throw NotSupportedException, which TryParse
    /// reports.
    /// </summary>
    private static string NormalizeNetwork(string network) => network.ToLowerInvariant() switch
    {
        "raw" => "tcp",
        "tcp" or "ws" or "grpc" or "httpupgrade" or "xhttp" => network.ToLowerInvariant(),
        var other => throw new NotSupportedException($"Транспорт «{other}» не поддерживается.")
    };

    /// <summary>
    /// Whitespace-only values count as missing and yield the fallback.
    /// </summary>
    private static string Get(Dictionary<string, string> query, string name, string fallback = "") =>
        query.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    private static Dictionary<string, string> Query(string query)
    {
        // Keys match case-insensitively, and a later duplicate overwrites an earlier one.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any '=' inside the value; a key without '='
            // maps to "".
            var item = part.Split('=', 2);
            values[Uri.UnescapeDataString(item[0])] = item.Length == 2 ? Uri.UnescapeDataString(item[1]) : "";
        }
        return values;
    }

    private static byte[] DecodeBase64(string value)
    {
        // The URL-safe alphabet is mapped back to the standard one.
        value = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: length 10 gets (4 - 2) % 4 = 2 '='
        // characters, and length 8 gets none.
        value = value.PadRight(value.Length + ((4 - (value.Length % 4)) % 4), '=');
        // Invalid input throws FormatException, which the callers convert or TryParse catches.
        return Convert.FromBase64String(value);
    }
}
