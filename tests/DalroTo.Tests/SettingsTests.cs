/*
 * Tests settings persistence and how settings reach the running app. Values written by one
 * SettingsService are read by a new one. Settings page toggles feed VlessParserService config. The
 * autostart switch round-trips. Only mode with no apps chosen stops a connect. The diagnostics
 * report lands in the backend store. These tests share the app started through AppServices.App and
 * its MainViewModel, so the ones that change shared settings put them back at the end.
 */
using System.Text.Json.Nodes;
using DalroTo.Host;
using DalroTo.Interfaces;
using DalroTo.Services;
using DalroTo.ViewModels;
using DalroTo.Views;
using DalroTo.Views.Components;
using DalroTo.WinUI;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Xunit;

namespace DalroTo.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveANewInstance()
    {
        // Second is built without any save call, so each setter and flow call on first must be
        // stored at once.
        var first = new SettingsService { SplitApps = ["a.exe"], Dns = "quad9", DebugLog = true, RuDirect = false, LastGoodKey = "api:A" };
        first.SetFlowOverride("api:A", "");
        first.SetFlowOverride("api:B", "xtls-rprx-vision");
        // Clearing must remove the api:B entry, so GetFlowOverride later gives null rather than
        // the value set just before.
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

    // The page builds its view model with new SettingsViewModel(): services come from the running app.
    static SettingsViewModel NewSettingsViewModel()
    {
        // Touching AppServices.App makes sure the app has started before the view model resolves
        // its services.
        _ = AppServices.App;
        return HostPlatform.Invoke(() => new SettingsViewModel());
    }

    [Fact]
    public void SettingsPageTogglesReachTheNextCoreConfig()
    {
        // vm and settings are separate objects. RuDirect and DebugLog set on the view model must
        // still show up in settings.BuildTunnelOptions, so both must read the same stored
        // settings.
        var vm = NewSettingsViewModel();
        (vm.RuDirect, vm.DebugLog) = (false, true);
        var settings = new SettingsService { Dns = "google" };
        Assert.Equal("Google", vm.DnsName);

        var config = JsonNode.Parse(AppServices.Get<VlessParserService>().GenerateConfig(
            "vless://0b5e6c1a-9d7f-4e2b-8a3c-5f6e7d8c9b0a@127.0.0.1:24443?security=none&type=tcp", settings.BuildTunnelOptions(), null, null))!;
        Assert.Equal("debug", (string?)config["log"]!["loglevel"]);
        Assert.Equal(["8.8.8.8", "8.8.4.4"], config["dns"]!["servers"]!.AsArray().Select(s => (string?)s));
        // With RuDirect off, no rule that carries a domain list may point to direct.
        Assert.DoesNotContain(config["routing"]!["rules"]!.AsArray(), r => r!["domain"] is not null && (string?)r["outboundTag"] == "direct");
        (vm.RuDirect, vm.DebugLog, settings.Dns) = (true, false, "cloudflare");
    }

    [Fact]
    public void StartWithWindowsSwitchKeepsTheSchedulerTask()
    {
        _ = AppServices.App;
        var page = HostPlatform.Invoke(() => new SettingsPage());
        // The row is found by its label text, so renaming that label breaks this lookup.
        var row = page.GetVisualTreeDescendants().OfType<ToggleRow>().First(r => r.LabelText == "Запускать вместе с Windows");
        var toggle = row.GetVisualTreeDescendants().OfType<Switch>().Single();

        HostPlatform.Invoke(() => toggle.IsToggled = true);
        Assert.True(toggle.IsToggled);
        // A new view model reads StartWithWindows afresh, so this checks the stored state rather
        // than the switch itself.
        Assert.True(NewSettingsViewModel().StartWithWindows);

        HostPlatform.Invoke(() => toggle.IsToggled = false);
        Assert.False(NewSettingsViewModel().StartWithWindows);
    }

    [Fact]
    public async Task OnlySelectedAppsWithNoneChosenBlocksConnecting()
    {
        var email = await TestEnvironment.NewAccountAsync();
        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(30));
        var catalog = AppServices.Get<ServerCatalogService>();
        await HostPlatform.InvokeAsync(() => catalog.RefreshAsync(true, true, true));
        Assert.Equal(HomeState.Ready, catalog.State);

        var split = new SplitTunnelViewModel(AppServices.Get<SettingsService>(), new NoInstalledApps(), AppServices.Get<IVpnService>());
        split.SetModeCommand.Execute("Only");
        Assert.True(split.IsOnly);
        var main = AppServices.Get<MainViewModel>();
        // A connect that another test's QuickConnect started on the shared model ends first.
        for (int i = 0; i < 300 && main.IsConnecting; i++) await Task.Delay(100);
        HostPlatform.Invoke(() => main.ConnectCommand.Execute(null));
        // RunUntilIdle lets the command's queued UI work finish before Message is read. The mode
        // goes back to Off right after, so later connects are not blocked.
        HostPlatform.RunUntilIdle();
        split.SetModeCommand.Execute("Off");

        Assert.Equal("В настройках выбран режим «Только выбранные приложения», но ни одно приложение не отмечено.", main.Message);
        Assert.True(main.IsMessageError);
        Assert.False(AppServices.Get<IVpnService>().IsRunning);
    }

    [Fact]
    public async Task SupportReportCarriesTheConnectLog()
    {
        var email = await TestEnvironment.NewAccountAsync();
        ConnectLog.Add("report-marker " + email);
        var vm = new DiagnosticsViewModel(AppServices.Get<IVpnService>(), AppServices.Get<AuthApiClient>());
        vm.SupportMessage = "Не подключается";
        // SendCommand finishes asynchronously, and the loop polls IsBusy every 10 ms until it
        // does.
        vm.SendCommand.Execute(null);
        while (vm.IsBusy) await Task.Delay(10);

        // Filtering by the fresh e-mail keeps reports that other tests left in the shared store
        // out of the match.
        var report = Assert.Single(TestEnvironment.Store.SupportReports, r => r.Email == email);
        Assert.Equal("Не подключается", report.Message);
        Assert.Contains("report-marker " + email, report.Report);
        Assert.Equal($"Отчёт отправлен. Ответ придёт на {email}.", vm.Message);
    }
}
