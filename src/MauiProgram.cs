using DalroTo.WinUI;
using Microsoft.Maui.LifecycleEvents;

namespace DalroTo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Called before the builder is created, so whatever it does happens before any service or
        // window exists.
#if WINDOWS
        DesktopSingleInstance.EnsureFirstOrExit();
#endif
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureLifecycleEvents(events =>
            {
#if WINDOWS
                events.AddWindows(windows =>
                {
                    // Runs for each native window as it is created.
                    windows.OnWindowCreated(DesktopShell.Attach);
                });
#endif
            })
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML FontFamily values refer to.
                fonts.AddFont("Onest-Regular.ttf", "Onest");
                fonts.AddFont("Onest-Medium.ttf", "OnestMedium");
                fonts.AddFont("Onest-SemiBold.ttf", "OnestSemiBold");
                fonts.AddFont("Onest-ExtraBold.ttf", "OnestExtraBold");
                fonts.AddFont("JetBrainsMono-Regular.ttf", "Mono");
                fonts.AddFont("JetBrainsMono-Medium.ttf", "MonoMedium");
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        // Singletons give one shared instance for the whole app. App and the pages therefore see
        // the same cached config and server catalog.
        builder.Services.AddSingleton<Services.SettingsService>();
        builder.Services.AddSingleton<Services.AuthApiClient>();
        builder.Services.AddSingleton<Services.ServerSyncService>();
        builder.Services.AddSingleton<Services.VlessParserService>();
        builder.Services.AddSingleton<Services.LocalServerStore>();
        builder.Services.AddSingleton<Services.LatencyService>();
        builder.Services.AddSingleton<Services.ServerCacheStore>();
        builder.Services.AddSingleton<Services.AppConfigService>();
        builder.Services.AddSingleton<Services.ServerCatalogService>();
        builder.Services.AddSingleton<Services.ConnectReporter>();
        // App casts this to WindowsVpnService to call StopOnExit. Registering another
        // implementation silently skips that call.
        builder.Services.AddSingleton<Interfaces.IVpnService, WinUI.WindowsVpnService>();
        builder.Services.AddSingleton<Interfaces.IInstalledApps, WinUI.NoInstalledApps>();
        // A static call made during startup, before the container is built. It does not depend on
        // any registered service.
        WinUI.WindowsVpnService.RecoverAfterCrash();

        // MainViewModel is a singleton, so its state outlives page instances. The pages and view
        // models below are transient, and each resolution creates a new one.
        builder.Services.AddSingleton<ViewModels.MainViewModel>();
        builder.Services.AddTransient<Views.ConnectPage>();
        builder.Services.AddTransient<ViewModels.ServersViewModel>();
        builder.Services.AddTransient<Views.ServersPage>();
        builder.Services.AddTransient<ViewModels.AddServerViewModel>();
        builder.Services.AddTransient<Views.AddServerPage>();
        builder.Services.AddTransient<ViewModels.SettingsViewModel>();
        builder.Services.AddTransient<Views.SettingsPage>();
        builder.Services.AddTransient<ViewModels.SplitTunnelViewModel>();
        builder.Services.AddTransient<Views.SplitTunnelPage>();
        builder.Services.AddTransient<ViewModels.DiagnosticsViewModel>();
        builder.Services.AddTransient<Views.DiagnosticsPage>();
        builder.Services.AddTransient<ViewModels.DevicesViewModel>();
        builder.Services.AddTransient<Views.DevicesPage>();
        builder.Services.AddTransient<ViewModels.AccountSettingsViewModel>();
        builder.Services.AddTransient<Views.AccountSettingsPage>();
        builder.Services.AddTransient<ViewModels.AccountViewModel>();
        builder.Services.AddTransient<Views.AccountPage>();
        builder.Services.AddTransient<ViewModels.LoginViewModel>();
        builder.Services.AddTransient<Views.AuthPage>();

        builder.Services.AddTransient<ViewModels.RedeemViewModel>();
        builder.Services.AddTransient<Views.RedeemPage>();
        builder.Services.AddTransient<ViewModels.OnboardingViewModel>();
        builder.Services.AddTransient<Views.OnboardingPage>();
        // Ссылка на сервер из командной строки ждёт импорта до первой страницы.
        if (Environment.GetCommandLineArgs().Skip(1).Select(Services.ProxyLink.ExtractFrom).FirstOrDefault(l => l is not null) is { } link)
            Services.IncomingLinkService.Offer(link);
        return builder.Build();
    }
}
