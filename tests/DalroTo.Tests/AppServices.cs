using DalroTo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo.Tests;

// Temporary (home branch only): the registrations HomePageTests needs, as MauiProgram writes them.
// The lead's AppServices replaces this file.
public static class AppServices
{
    private static readonly IServiceProvider Services = new ServiceCollection()
        .AddSingleton<SettingsService>()
        .AddSingleton<AuthApiClient>()
        .AddSingleton<ServerSyncService>()
        .AddSingleton<VlessParserService>()
        .AddSingleton<LocalServerStore>()
        .AddSingleton<LatencyService>()
        .AddSingleton<ServerCacheStore>()
        .AddSingleton<AppConfigService>()
        .AddSingleton<ServerCatalogService>()
        .AddSingleton<ConnectReporter>()
        .AddSingleton<Interfaces.IVpnService, WinUI.WindowsVpnService>()
        .AddSingleton<ViewModels.MainViewModel>()
        .BuildServiceProvider();

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
