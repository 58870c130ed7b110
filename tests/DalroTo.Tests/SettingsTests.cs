using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveANewInstance()
    {
        var first = new SettingsService { SplitApps = ["a.exe"], Dns = "quad9", DebugLog = true, RuDirect = false, LastGoodKey = "api:A" };
        first.SetFlowOverride("api:A", "");
        first.SetFlowOverride("api:B", "xtls-rprx-vision");
        first.ClearFlowOverride("api:B");
        first.MarkBlocked("api:C");

        var second = new SettingsService();
        Assert.Equal(["a.exe"], second.SplitApps);
        Assert.Equal("api:A", second.LastGoodKey);
        // "" (no flow) stays distinct from no override at all.
        Assert.Equal("", second.GetFlowOverride("api:A"));
        Assert.Null(second.GetFlowOverride("api:B"));
        Assert.True(second.IsBlocked("api:C"));
        var options = second.BuildTunnelOptions();
        Assert.Equal(DnsProviders.Resolve("quad9"), options.DnsServers);
        Assert.Equal("debug", options.LogLevel);
        Assert.False(options.RuDirect);
        (second.Dns, second.DebugLog, second.RuDirect, second.SplitApps) = ("cloudflare", false, true, []);
    }
}
