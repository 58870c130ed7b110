using DalroTo.Services;
using DalroTo.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo.Tests;

// Temporary until MauiProgram builds: the registrations the tests need, as MauiProgram.cs writes them.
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
        .AddSingleton<MainViewModel>()
        .AddTransient<LoginViewModel>()
        .AddTransient<RedeemViewModel>()
        .AddTransient<OnboardingViewModel>()
        .BuildServiceProvider();

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
