/*
 * Runs the app's single window: it forces the dark theme, shows cached config at once while a
 * refresh starts without being awaited, and sizes and centres the window on the main display.
 * Closing the window asks the VPN service to stop, and each resume refreshes the server catalog
 * and the config again.
 */
using DalroTo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Dark;
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? activationState)
    {
        // Сразу показать кэшированный конфиг, обновить в фоне.
        var cfg = IPlatformApplication.Current?.Services.GetService<AppConfigService>();
        cfg?.LoadCached();
        cfg?.RefreshAsync(true);

        var window = new Microsoft.Maui.Controls.Window(new AppShell());
        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
        double screenWidth = display.Width / display.Density;
        double screenHeight = display.Height / display.Density;
        window.Title = "Doberman";
        window.Width = 440;
        // Sizes are in device-independent units, from pixels divided by density. For example,
        // 1920x1080 at density 1.5 gives 1280x720, so Height = min(860, 630) = 630, MinimumHeight
        // = 560, X = 420 and Y = (720 - 48 - 630) / 2 = 21.
        window.Height = Math.Min(860, screenHeight - 90);
        window.MinimumWidth = 400;
        window.MinimumHeight = Math.Min(560, window.Height);
        window.X = Math.Max(0, (screenWidth - window.Width) / 2);
        window.Y = Math.Max(0, (screenHeight - 48 - window.Height) / 2);
        // The `as` cast yields null for any other IVpnService implementation, so StopOnExit is
        // then skipped.
        window.Destroying += (_, _) =>
            (IPlatformApplication.Current?.Services.GetService<Interfaces.IVpnService>() as WinUI.WindowsVpnService)
                ?.StopOnExit();
        window.Resumed += (_, _) =>
        {
            var catalog = IPlatformApplication.Current?.Services
                .GetService<ServerCatalogService>();
            // The second argument is true only while the catalog holds an unconfirmed email.
            catalog?.RefreshAsync(true, catalog.UnconfirmedEmail is not null);
            IPlatformApplication.Current?.Services.GetService<AppConfigService>()?.RefreshAsync(false);
        };
        return window;
    }
}
