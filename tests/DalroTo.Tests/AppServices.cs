using DalroTo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo.Tests;

// Temporary (account branch only): the registrations AccountPageTests needs, as MauiProgram writes
// them. The lead's AppServices replaces this file.
public static class AppServices
{
    private static readonly IServiceProvider Services = new ServiceCollection()
        .AddSingleton<SettingsService>()
        .AddSingleton<AuthApiClient>()
        .AddSingleton<ServerSyncService>()
        .AddSingleton<LocalServerStore>()
        .AddSingleton<LatencyService>()
        .AddSingleton<ServerCacheStore>()
        .AddSingleton<ServerCatalogService>()
        .AddTransient<ViewModels.DevicesViewModel>()
        .AddTransient<ViewModels.AccountSettingsViewModel>()
        .AddTransient<ViewModels.AccountViewModel>()
        .BuildServiceProvider();

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
