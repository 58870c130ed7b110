/*
 * Exercises ProxyLink on vless, vmess, trojan and ss share links, on finding a link inside free
 * text, and on the exact Russian message TryParse returns for each malformed input. B64 wraps text
 * as UTF-8 Base64, so the VMess and Shadowsocks links carry real JSON or method:password payloads.
 */
using System.Text;
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class ProxyLinkTests
{
    const string Uuid = "a3c1e5f0-7b2d-4e8a-9c6f-1d2e3f4a5b6c";

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void EachKindOfShareLinkIsParsed()
    {
        // The percent-encoded fragment must come back decoded as Name, and pbk, sni and sid map to
        // PublicKey, ServerName and ShortId.
        var vless = ProxyLink.Parse($"vless://{Uuid}@n1.example:443?security=reality&pbk=KEY&sni=mask.example&sid=ab&flow=xtls-rprx-vision&type=tcp#%D0%9D%D0%BE%D0%B4%D0%B0");
        Assert.Equal(("vless", "n1.example", 443, "Нода", Uuid, "xtls-rprx-vision"), (vless.Scheme, vless.Host, vless.Port, vless.Name, vless.UserId, vless.Flow));
        Assert.True(vless.IsReality && vless.SupportsFlowFallback);
        Assert.Equal(("KEY", "mask.example", "ab"), (vless.PublicKey, vless.ServerName, vless.ShortId));

        // The JSON has a numeric port but a string aid. The result must hold AlterId as the int 2,
        // with the host field landing in ServerName.
        var vmess = ProxyLink.Parse("vmess://" + B64($$"""{"add":"v.example","port":8443,"id":"{{Uuid}}","aid":"2","net":"ws","path":"/ws","host":"cdn.example","tls":"tls","ps":"VM"}"""));
        Assert.Equal(("vmess", "v.example", 8443, "VM", 2, "ws", "/ws", "cdn.example"), (vmess.Scheme, vmess.Host, vmess.Port, vmess.Name, vmess.AlterId, vmess.Network, vmess.Path, vmess.ServerName));

        // The userinfo p%40ss must be unescaped to p@ss, and Security comes out as tls although
        // the link has no security parameter.
        var trojan = ProxyLink.Parse("trojan://p%40ss@t.example:443?type=grpc&serviceName=svc#T");
        Assert.Equal(("trojan", "p@ss", "tls", "grpc", "svc"), (trojan.Scheme, trojan.Password, trojan.Security, trojan.Network, trojan.ServiceName));

        // The password itself holds a colon, so only the first colon may split method from
        // password. The IPv6 host loses its brackets in Host but keeps them in Endpoint.
        var ss = ProxyLink.Parse("ss://" + B64("aes-256-gcm:pa:ss") + "@[2001:db8::1]:8388#SS");
        Assert.Equal(("shadowsocks", "2001:db8::1", 8388, "aes-256-gcm", "pa:ss", "[2001:db8::1]:8388"), (ss.Scheme, ss.Host, ss.Port, ss.Method, ss.Password, ss.Endpoint));

        // Renaming a server keeps its profile key.
        Assert.Equal(trojan.ProfileKey, ProxyLink.Parse("trojan://p%40ss@t.example:443?type=grpc&serviceName=svc#Other").ProfileKey);
    }

    [Fact]
    public void LinkInsideAMessageIsFound()
    {
        // The trailing ")." and the words after it must be cut from the extracted link. Text with
        // no supported scheme gives null.
        Assert.Equal("trojan://pw@h.example:443#x", ProxyLink.ExtractFrom("Ключ: trojan://pw@h.example:443#x). Подключайтесь"));
        Assert.Null(ProxyLink.ExtractFrom("просто текст"));
        Assert.Equal("h.example", ProxyLink.Parse("Вот: trojan://pw@h.example:443#x").Host);
    }

    [Theory]
    [InlineData("", "Ссылка на сервер пуста.")]
    [InlineData("http://x.example", "Поддерживаются ссылки vless://, trojan://, vmess:// и ss://.")]
    [InlineData("trojan://@t.example:443", "В Trojan-ссылке нет пароля.")]
    [InlineData("trojan://pw@t.example:443?security=reality&sni=a.example", "Для Reality в ссылке не хватает публичного ключа (pbk) или домена маскировки (sni).")]
    [InlineData("trojan://pw@t.example:443?type=kcp", "Транспорт «kcp» не поддерживается.")]
    [InlineData("vmess://%%%", "VMess-ссылка содержит некорректный Base64/JSON.")]
    [InlineData("ss://YWVzOnB3@s.example:8388/?plugin=obfs", "Shadowsocks-плагины пока не поддерживаются. Используйте обычную ss://-ссылку без plugin.")]
    [InlineData("ss://YWVzOnB3@s.example:99999", "Некорректный порт в ссылке.")]
    [InlineData("vless://not-a-uuid@v.example:443", "UUID в ссылке имеет неверный формат.")]
    public void BadLinksReportWhatIsWrong(string link, string error)
    {
        // A failure must return false, a null link and the matching message together.
        Assert.False(ProxyLink.TryParse(link, out var parsed, out var message));
        Assert.Null(parsed);
        Assert.Equal(error, message);
    }
}
