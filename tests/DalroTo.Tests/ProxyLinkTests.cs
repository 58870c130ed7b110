using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class ProxyLinkTests
{
    [Fact]
    public void LinkInsideAMessageIsFound() =>
        Assert.Equal("trojan://pw@h.example:443#x", ProxyLink.ExtractFrom("Ключ: trojan://pw@h.example:443#x — подключайтесь"));
}
