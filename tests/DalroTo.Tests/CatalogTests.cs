/*
 * Tests ServerCatalogService by syncing with the test backend and checking which HomeState each
 * kind of answer produces. It also checks how the persisted cache, settings and blocked keys order
 * connection candidates, and how a link import dedupes and selects. Catalogs here are built from
 * fresh stores rather than the container, so each new instance reads whatever earlier saves left
 * on disk. The backend's data files can be swapped around a piece of work to shape its answers.
 */
using DalroTo.Models;
using DalroTo.Services;
using DalroTo.Host;
using Xunit;

namespace DalroTo.Tests;

/// <summary>ServerCatalogService against the backend stand-in, selection and import.</summary>
public class CatalogTests
{
    static ServerCatalogService NewCatalog() => new(new ServerSyncService(new AuthApiClient()), new ServerCacheStore(),
        new LocalServerStore(), new LatencyService(), new SettingsService());

    /// <summary>Runs work with a data file of the backend stand-in replaced.</summary>
    internal static async Task WithBackendFile(string name, string json, Func<Task> work)
    {
        // The file sits beside the test binaries. The original text is written back in finally, so
        // a failing assertion inside work still restores it.
        var path = Path.Combine(AppContext.BaseDirectory, name);
        var saved = File.ReadAllText(path);
        File.WriteAllText(path, json);
        try { await work(); }
        finally { File.WriteAllText(path, saved); }
    }

    [Fact]
    public async Task StateFollowsEachSyncAnswer()
    {
        var catalog = NewCatalog();
        // Forces a sync on each call and returns the state it left, so each step below checks one
        // backend answer.
        async Task<HomeState> Sync() { await catalog.RefreshAsync(true, force: true); return catalog.State; }

        await TestEnvironment.SignOutAsync();
        Assert.Equal(HomeState.Guest, await Sync());

        var email = await TestEnvironment.NewAccountAsync();
        Assert.Equal(HomeState.NoSubscription, await Sync());
        // Before confirmation, the state is still NoSubscription, but UnconfirmedEmail carries the
        // address. It becomes null after the mailed code is confirmed.
        Assert.Equal(email, catalog.UnconfirmedEmail);
        await new AuthApiClient().ConfirmEmailAsync(TestEnvironment.Store.LastCode(email)!);
        Assert.Equal(HomeState.NoSubscription, await Sync());
        Assert.Null(catalog.UnconfirmedEmail);

        // A second account, already full with another device when this one comes.
        email = await TestEnvironment.NewAccountAsync();
        // A limit of 1 with one device already registered leaves no room for this one, so the sync
        // reports DeviceLimit with Max 1 and one listed device.
        TestEnvironment.Store.SetMaxDevices(email, 1);
        TestEnvironment.Store.AddDevice(email, "Ноутбук");
        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(30));
        Assert.Equal(HomeState.DeviceLimit, await Sync());
        Assert.Equal((1, 1), (catalog.DeviceLimitDetails!.Max, catalog.DeviceLimitDetails.Devices.Count));

        // Raising the limit to 2 lets this device in. The 30-day grant shows as 30 days left, and
        // the access counts as recently provisioned.
        TestEnvironment.Store.SetMaxDevices(email, 2);
        Assert.Equal(HomeState.Ready, await Sync());
        Assert.Equal(30, catalog.DaysLeft);
        Assert.True(catalog.RecentlyProvisioned);
        var servers = catalog.Servers.Where(s => s.IsFromAccount).Select(s => s.Key).ToList();
        Assert.NotEmpty(servers);
        // The next start shows the cached list at once.
        var restarted = NewCatalog();
        Assert.Equal(HomeState.Ready, restarted.State);
        Assert.Equal(servers, restarted.Servers.Where(s => s.IsFromAccount).Select(s => s.Key));

        ApiConfig.OverrideIp = "127.0.0.2"; // loopback, where nothing listens
        try { Assert.Equal(HomeState.Offline, await Sync()); }
        finally { ApiConfig.OverrideIp = null; }
        Assert.Equal(servers, catalog.Servers.Where(s => s.IsFromAccount).Select(s => s.Key));

        // An empty server list from the backend gives NoLocations and drops every account server.
        await WithBackendFile("servers.json", "[]", async () => Assert.Equal(HomeState.NoLocations, await Sync()));
        Assert.DoesNotContain(catalog.Servers, s => s.IsFromAccount);
    }

    [Fact]
    public void SelectionModesDecideTheCandidatesInOrder()
    {
        string[] names = ["Германия 1", "Германия 2", "Германия · белые списки", "Германия 4", "Германия 5", "Германия 6", "Финляндия"];
        // Seeds the cache with these names, so the catalog built below starts with them as account
        // servers.
        new ServerCacheStore().Save(names.Select(n => new ServerModel { Name = n }));
        var settings = new SettingsService { LastGoodKey = "api:Германия 6" };
        settings.MarkBlocked("api:Германия 5");
        var catalog = NewCatalog();
        var ours = catalog.Servers.Where(s => names.Contains(s.Name)).ToList();
        // Pings are set in list order. Demoting ours[3], together with blocking Германия 5 and the
        // last good key on Германия 6, decides the order below.
        int[] pings = [80, 40, 20, 10, 5, 300, 1];
        for (int i = 0; i < ours.Count; i++) ours[i].PingMs = pings[i];
        ours[3].Demoted = true;
        int changes = 0, connects = 0;
        catalog.SelectionChanged += (_, _) => changes++;
        EventHandler connect = (_, _) => connects++;
        string Order() => string.Join(", ", catalog.GetConnectionCandidates().Where(ours.Contains).Select(s => s.Name));

        catalog.UseAutoServer();
        // In auto mode, the last good server leads even with the slowest ping. The demoted server
        // and then the blocked one come last.
        Assert.Equal("Германия 6, Финляндия, Германия 2, Германия 1, Германия · белые списки, Германия 4, Германия 5", Order());
        catalog.SelectCountry("Германия");
        // Choosing a country keeps only its servers in the same order, so Финляндия drops out.
        Assert.Equal("Германия 6, Германия 2, Германия 1, Германия · белые списки, Германия 4, Германия 5", Order());
        QuickConnect.Requested += connect;
        // Selecting a single server with connect narrows the candidates to it and raises
        // QuickConnect.Requested once. Each of the three selection calls raised SelectionChanged,
        // giving 3.
        catalog.Select(ours[0], connect: true);
        QuickConnect.Requested -= connect;
        Assert.Equal("Германия 1", Order());
        Assert.Equal((false, null, 3, 1), (catalog.AutoServer, catalog.SelectedCountry, changes, connects));
        // Clears the seeded cache so later catalogs do not start with these names.
        new ServerCacheStore().Clear();
    }

    [Fact]
    public async Task ALinkImportedTwiceIsKeptOnceAndSelected()
    {
        var catalog = AppServices.Get<ServerCatalogService>();
        const string link = "vless://0b5e6c1a-9d7f-4e2b-8a3c-5f6e7d8c9b0a@127.0.0.1:24443?security=none&type=tcp";
        // The import must run on the host's UI thread, where it can show alerts.
        static Task<bool> Import(string text) => HostPlatform.Invoke(() => ImportFlow.ImportAsync(text, true));

        // The link is found inside surrounding text, and only "Мой" becomes the name. Importing
        // the same link again with another name is accepted but kept once, under the first name.
        Assert.True(await Import($"Ключ: {link}#Мой — пользуйтесь"));
        Assert.True(await Import(link + "#Другое имя"));
        // A link that cannot be used is refused with an alert.
        var refused = Import("https://example.com/");
        HostPlatform.RunUntilIdle();
        Assert.Contains("Не удалось добавить сервер", AppServices.App.Render());
        AppServices.App.Execute("OK");
        Assert.False(await refused);

        // StartsWith is used because the stored link may carry a name fragment after the base
        // link.
        var imported = Assert.Single(catalog.Servers, s => s.VlessLink.StartsWith(link));
        Assert.Equal("Мой", imported.Name);
        Assert.Same(imported, catalog.SelectedServer);
        Assert.Single(new LocalServerStore().Load(), s => s.Key == imported.Key);
    }
}
