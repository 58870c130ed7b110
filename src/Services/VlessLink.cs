using System;
using System.Collections.Generic;

namespace DalroTo.Services;

/// <summary>
/// Ссылка подключения vless://... — разбирается в параметры подключения.
/// Формат: vless://UUID@host:port?параметры#Имя
/// </summary>
public sealed record VlessLink(
    string UserId,
    string Host,
    int Port,
    string Name,
    string Encryption,
    string Security,
    string Network,
    string Flow,
    string ServerName,
    string PublicKey,
    string ShortId,
    string SpiderX,
    string Fingerprint,
    string Alpn,
    string Path,
    string HostHeader,
    string ServiceName,
    string Mode,
    /// <summary>Ссылка без #имени — по ней считается ключ профиля.</summary>
    string Identity)
{
    /// <summary>
    /// Стабильный ключ профиля: первые 16 символов SHA-256 (в hex) от Identity.
    /// </summary>
    public string ProfileKey =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Identity)))[..16];

    /// <summary>
    /// IPv6 hosts contain colons and get their brackets back here, since Parse strips them; for
    /// example, host ::1 on port 443 gives [::1]:443.
    /// </summary>
    public string Endpoint => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
    public bool IsReality => Security.Equals("reality", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Combines protection and transport; for example, security tls with network ws gives "TLS ·
    /// WS". Any security other than reality or tls gets the no-TLS label.
    /// </summary>
    public string ProtocolLabel =>
        (IsReality ? "Reality" : Security.Equals("tls", StringComparison.OrdinalIgnoreCase)
            ? "TLS" : "без шифрования TLS") + " · " + Network.ToUpperInvariant();

    /// <summary>Текст вообще похож на vless-ссылку?</summary>
    public static bool LooksLikeVless(string? text) =>
        !string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("vless://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Вырезает vless://-ссылку из вольного текста — например,
    /// из письма «подключитесь: vless://…». Обрезает хвостовую пунктуацию.</summary>
    public static string? ExtractFrom(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Only the first occurrence counts, and the match ignores case.
        var idx = text.IndexOf("vless://", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }
        int end = idx;
        while (end < text.Length && !char.IsWhiteSpace(text[end])
                                  && text[end] != '"' && text[end] != '\'' && text[end] != '<')
        {
            end++;
        }
        return text[idx..end].TrimEnd(',', ';', ')', '.');
    }

    public static bool TryParse(string link, out VlessLink? result, out string? error)
    {
        try
        {
            // Exceptions of any type other than the three filtered below pass through TryParse
            // unchanged.
            result = Parse(link);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or UriFormatException)
        {
            result = null;
            error = ex.Message;
            return false;
        }
    }

    public static VlessLink Parse(string link)
    {
        // Пользователь мог вставить не только саму ссылку, а всё сообщение — вырезаем её
        var extracted = ExtractFrom(link) ?? link?.Trim();
        if (string.IsNullOrWhiteSpace(extracted) || !Uri.TryCreate(extracted, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Это не похоже на vless://-ссылку.");
        }

        // The user info is unescaped here; Validate later requires it to parse as a GUID.
        var userId = Uri.UnescapeDataString(uri.UserInfo);
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("В ссылке нет UUID пользователя (часть перед @).");
        }

        // IdnHost — адрес в ASCII (Punycode для международных доменов); квадратные скобки IPv6 убираем.
        var host = uri.IdnHost.Trim('[', ']');
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("В ссылке нет адреса сервера.");
        }

        // A link without an explicit port gets 443.
        var port = uri.Port > 0 ? uri.Port : 443;
        if (port > 65535)
        {
            throw new ArgumentException("Некорректный порт в ссылке.");
        }

        var query = ParseQuery(uri.Query);
        // Blank values count as missing and are trimmed, so with ?sni=&host=x the server name
        // falls back to x.
        string Param(string name, string fallback = "") =>
            query.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : fallback;

        // Security and transport are lowercased here because Validate compares the transport
        // against its list exactly.
        var security = Param("security", "none").ToLowerInvariant();
        var network = Param("type", "tcp").ToLowerInvariant();
        // 'raw' — устаревшее название обычного TCP
        if (network == "raw")
        {
            network = "tcp";
        }

        // Without a #fragment, the profile name becomes the host.
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        if (string.IsNullOrEmpty(name))
        {
            name = host;
        }

        var parsed = new VlessLink(
            UserId: userId,
            Host: host,
            Port: port,
            Name: name,
            Encryption: Param("encryption", "none"),
            Security: security,
            Network: network,
            Flow: Param("flow"),
            // если sni не задан, берём host
            ServerName: Param("sni", Param("host")),
            PublicKey: Param("pbk"),
            ShortId: Param("sid"),
            SpiderX: Param("spx"),
            Fingerprint: Param("fp", "chrome"),
            Alpn: Param("alpn"),
            Path: Param("path"),
            HostHeader: Param("host"),
            ServiceName: Param("serviceName"),
            Mode: Param("mode"),
            // Реквизиты (userId/host/port/ключи) — без #имя: переименование профиля не меняет его личности
            Identity: extracted.Split('#')[0]);

        // Validation runs on the finished record, so Parse never returns one that fails these
        // checks.
        Validate(parsed);
        return parsed;
    }

    private static void Validate(VlessLink link)
    {
        if (!Guid.TryParse(link.UserId, out _))
        {
            throw new ArgumentException("UUID в ссылке имеет неверный формат.");
        }

        // Reality needs both pbk and a server name, and the server name may have come from host
        // when sni was blank.
        if (link.IsReality)
        {
            if (string.IsNullOrWhiteSpace(link.PublicKey))
            {
                throw new ArgumentException("Для Reality в ссылке не хватает публичного ключа (pbk).");
            }
            if (string.IsNullOrWhiteSpace(link.ServerName))
            {
                throw new ArgumentException("Для Reality в ссылке не хватает домена маскировки (sni).");
            }
        }
        else if (!link.Security.Equals("tls", StringComparison.OrdinalIgnoreCase)
                 && !link.Security.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Тип защиты «{link.Security}» не поддерживается.");
        }

        // The comparison is case-sensitive, which works only because Parse already lowercased
        // Network.
        string[] supportedTransports = ["tcp", "ws", "grpc", "httpupgrade", "xhttp"];
        if (!Array.Exists(supportedTransports, network => network == link.Network))
        {
            throw new NotSupportedException($"Транспорт «{link.Network}» не поддерживается.");
        }
    }

    /// <summary>
    /// Keys match regardless of case, and a repeated key keeps its last value. A key without '='
    /// maps to an empty string, which Param then treats as absent.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var value = kv.Length == 2 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
            result[key] = value;
        }
        return result;
    }
}
