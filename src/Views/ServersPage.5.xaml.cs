using DalroTo.Models;
using DalroTo.Services;
using DalroTo.Tunnel;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    private readonly ISettingsService _settings;
    private readonly Theme _theme;
    private readonly XrayService _xray;
    private readonly TunDriverService _driver;

    /// <summary>
    /// The list is bound straight to the saved settings' server collection rather than a copy, so
    /// entries come from that collection.
    /// </summary>
    public ServersPage(ISettingsService settings, Theme theme, VpnService vpn,
        XrayService xray, TunDriverService driver)
    {
        _settings = settings;
        _theme = theme;
        InitializeComponent();
        // ServersList only exists after InitializeComponent, so this assignment must stay below
        // it.
        ServersList.ItemsSource = settings.Settings.Data.Servers;
        _xray = xray;
        _driver = driver;
    }

    private sealed class ServerSelection
    {
        internal sealed class Projections
        {
            private static object ToItem(ServerModel server)
            {
                return server;
            }
        }
    }
}
