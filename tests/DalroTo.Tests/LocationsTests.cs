/*
 * Drives ServersViewModel and AddServerViewModel from the container against a swapped server list.
 * It checks grouping by country, expanding groups on the rendered page, and how auto, country and
 * single-server selection set the home location title. It also checks adding, listing and deleting
 * an imported server and refusing a bad link. Every action runs on the host's UI thread and is
 * followed by running it until idle.
 */
using DalroTo.Host;
using DalroTo.Models;
using DalroTo.Services;
using DalroTo.ViewModels;
using Microsoft.Maui;
using Xunit;

namespace DalroTo.Tests;

/// <summary>The locations page's view model and adding a server by link.</summary>
public class LocationsTests
{
    /// <summary>
    /// Runs the action on the UI thread and then drains queued work, so bindings and follow-up
    /// tasks have finished when the caller asserts.
    /// </summary>
    private static void Run(Action action)
    {
        HostPlatform.Invoke(action);
        HostPlatform.RunUntilIdle();
    }

    private static void Add(string link)
    {
        var add = AppServices.Get<AddServerViewModel>();
        // Setting the text alone validates the link. No message means it parsed, and only then is
        // it added.
        Run(() => add.LinkText = link);
        Assert.False(add.HasMessage);
        Run(() => add.AddCommand.Execute(null));
    }

    /// <summary>
    /// Builds one backend server entry with the given name, port and sortOrder. All entries share
    /// one id and the loopback host.
    /// </summary>
    private static string Node(string name, int port, int order) =>
        $$"""{"name":"{{name}}","icon":"🇩🇪","sortOrder":{{order}},"vlessLink":"vless://0b6b3c2e-9a43-4a5e-8d7f-3c2b1a0f9e8d@127.0.0.1:{{port}}?security=none&type=tcp"}""";

    [Fact]
    public async Task CountriesFromTheSyncedCatalogSetTheHomeLocation()
    {
        var email = await TestEnvironment.NewAccountAsync();
        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(30));
        var main = AppServices.Get<MainViewModel>();
        var vm = AppServices.Get<ServersViewModel>();
        // The entries are listed in reverse. Their sortOrder values 1 to 3 let the test check that
        // the countries come out ordered.
        var servers = $"[{Node("Финляндия", 24441, 3)},{Node("Германия 2", 24442, 2)},{Node("Германия 1", 24443, 1)}]";
        await CatalogTests.WithBackendFile("servers.json", servers, () =>
        {
            Run(() => vm.RefreshCommand.Execute(null));
            // On the page, the country's expand button shows and hides its servers.
            var app = AppServices.App;
            // Onboarding is skipped first if it is showing, because the tab commands need the main
            // pages.
            if (app.Render().Contains("== OnboardingPage =="))
                app.Execute("tap Пропустить");
            // On the servers tab a country starts collapsed. "▾" expands it to show Германия 2,
            // and "▴" hides it again.
            Assert.DoesNotContain("Германия 2", app.Execute("tab servers"));
            Assert.Contains("Германия 2", app.Execute("tap ▾"));
            Assert.DoesNotContain("Германия 2", app.Execute("tap ▴"));
            return Task.CompletedTask;
        });

        // The imported-servers group is filtered out. The two synced countries remain, Германия
        // first.
        Assert.Equal(["Германия", "Финляндия"], vm.Countries.Select(g => g.Name).Where(n => n != ServerModel.ImportedCountry));
        var (germany, finland) = (vm.Countries[0], vm.Countries[1]);
        // Германия holds two servers, so it offers a choice. Финляндия holds one.
        Assert.True(germany.HasChoice && !finland.HasChoice);

        Run(() => vm.SelectAutoCommand.Execute(null));
        Assert.True(vm.IsAuto);
        Assert.Equal("Автовыбор", main.LocationTitle);

        // Choosing a country turns off auto and titles the home location with the country.
        Run(() => vm.SelectCountryCommand.Execute(germany));
        Assert.True(germany.IsSelected && !vm.IsAuto);
        Assert.Equal("Германия", main.LocationTitle);

        // Choosing the second German entry selects only that entry, keeps its country selected,
        // and titles the home location with the server's name.
        Run(() => vm.SelectCommand.Execute(germany.Entries[1]));
        Assert.True(germany.IsSelected && germany.Entries[1].IsSelected && !germany.Entries[0].IsSelected);
        Assert.Equal(germany.Entries[1].Name, main.LocationTitle);
    }

    [Fact]
    public void AnImportedServerIsListedAndRemovedFromItsMenu()
    {
        var vm = AppServices.Get<ServersViewModel>();
        Add("ss://YWVzOnB3@127.0.0.1:24445#third");
        var server = vm.Countries.Single(g => g.Name == ServerModel.ImportedCountry).Entries.Single(s => s.Name == "third");

        // The entry's menu opens as a dialog, answered with the delete option through the host's
        // dialogs.
        Run(() => vm.MoreCommand.Execute(server));
        var host = (HostApp)IPlatformApplication.Current!;
        Run(() => host.Dialogs.Answer("Удалить сервер"));
        Assert.DoesNotContain(vm.Countries.SelectMany(g => g.Entries), s => s.Name == "third");
        // Deleting removes the server from both the view model's groups and the local store.
        Assert.DoesNotContain(AppServices.Get<LocalServerStore>().Load(), s => s.Name == "third");
    }

    [Fact]
    public void ABadLinkIsRefusedWithItsMessage()
    {
        var add = AppServices.Get<AddServerViewModel>();
        var stored = AppServices.Get<LocalServerStore>().Load().Count;
        const string error = "UUID в ссылке имеет неверный формат.";
        // Setting the text is enough to show the error and hide the preview.
        Run(() => add.LinkText = "vless://not-a-uuid@v.example:443");
        Assert.Equal(error, add.Message);
        Assert.False(add.HasPreview);

        // Adding after the error keeps the same message, and the stored count taken before the
        // attempt is unchanged.
        Run(() => add.AddCommand.Execute(null));
        Assert.Equal(error, add.Message);
        Assert.Equal(stored, AppServices.Get<LocalServerStore>().Load().Count);
    }
}
