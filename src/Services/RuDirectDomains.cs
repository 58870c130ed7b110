/*
 * Holds the domain rules, in the "domain:" form of xray routing rules, for traffic sent directly
 * instead of through the tunnel. A "domain:" entry matches the named domain and all its
 * subdomains. Top-level entries such as "domain:ru" therefore cover whole zones, and the rest name
 * single sites, content hosts and payment services.
 */
namespace DalroTo.Services;

/// <summary>
/// Домены российских ресурсов в синтаксисе xray routing-rule (v2fly geosite), трафик к которым
/// идёт напрямую, минуя туннель.
/// </summary>
public static class RuDirectDomains
{
    /// <summary>
    /// Internationalized top-level domains are written in their ASCII "xn--" punycode form, the
    /// form the rule matches on.
    /// </summary>
    public static readonly string[] Domains =
    {
        "domain:ru", "domain:su", "domain:xn--p1ai", "domain:xn--p1acf",
        "domain:xn--80asehdb", "domain:xn--c1avg", "domain:xn--80aswg",
        "domain:xn--80adxhks", "domain:moscow", "domain:xn--d1acj3b",
        "domain:vk.com", "domain:userapi.com", "domain:vkuseraudio.net", "domain:mycdn.me",
        "domain:yandex.com", "domain:yandex.net", "domain:yastatic.net", "domain:yandexcloud.net",
        "domain:avito.st", "domain:wbstatic.net", "domain:sberbank.com", "domain:tbank.ru",
        "domain:premier.one", "domain:boomstream.com", "domain:boosty.to",
        "domain:paymaster.pro", "domain:unitpay.me", "domain:paykeeper.pro", "domain:robokassa.com",
        "domain:paybox.money", "domain:payture.com", "domain:liqpay.com", "domain:m-pos.pro",
        "domain:cloudpayments.com", "domain:best2pay.com", "domain:tinkoffpay.com",
        "domain:interkassa.com", "domain:webmoney.com", "domain:payanyway.com", "domain:metib.online",
        "domain:gateline.net", "domain:cryptocloud.plus", "domain:rukassa.is", "domain:enot.io",
        "domain:wata.pro", "domain:payselection.com", "domain:walletone.com", "domain:aaio.so",
        "domain:atol.online", "domain:freekassa.com", "domain:kassa.ai", "domain:moedelo.org"
    };
}
