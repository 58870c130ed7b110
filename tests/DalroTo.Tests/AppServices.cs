using DalroTo.Host;
using DalroTo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace DalroTo.Tests;

// Temporary (servers branch only): the registrations LocationsTests needs, as MauiProgram writes
// them, in an app whose window holds a one-page Shell. The lead's AppServices replaces this file.
public static class AppServices
{
    private static readonly HostApp App = HostApp.Start(() =>
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<ShellApp>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<AuthApiClient>();
        builder.Services.AddSingleton<ServerSyncService>();
        builder.Services.AddSingleton<VlessParserService>();
        builder.Services.AddSingleton<LocalServerStore>();
        builder.Services.AddSingleton<LatencyService>();
        builder.Services.AddSingleton<ServerCacheStore>();
        builder.Services.AddSingleton<AppConfigService>();
        builder.Services.AddSingleton<ServerCatalogService>();
        builder.Services.AddSingleton<ConnectReporter>();
        builder.Services.AddSingleton<Interfaces.IVpnService, WinUI.WindowsVpnService>();
        builder.Services.AddSingleton<ViewModels.MainViewModel>();
        builder.Services.AddTransient<ViewModels.ServersViewModel>();
        builder.Services.AddTransient<ViewModels.AddServerViewModel>();
        return builder.Build();
    });

    public static T Get<T>() where T : notnull
    {
        var services = App.Services;
        return HostPlatform.Invoke(() => services.GetRequiredService<T>());
    }

    private sealed class ShellApp : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) =>
            new(new Shell { Items = { new ShellContent { Route = "servers", Content = new ContentPage() } } });
    }
}
