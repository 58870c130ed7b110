using DalroTo.Services;
using DalroTo.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo.Tests;

// Temporary, in the auth branch only: the registrations these tests need, as MauiProgram.cs
// writes them. The shared AppServices (the program's own container) replaces it on merge.
public static class AppServices
{
    static readonly IServiceProvider Provider = Build();

    static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AuthApiClient>();
        services.AddSingleton<ServerSyncService>();
        services.AddSingleton<LocalServerStore>();
        services.AddSingleton<LatencyService>();
        services.AddSingleton<ServerCacheStore>();
        services.AddSingleton<ServerCatalogService>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RedeemViewModel>();
        services.AddTransient<OnboardingViewModel>();
        return services.BuildServiceProvider();
    }

    public static T Get<T>() where T : notnull => Provider.GetRequiredService<T>();
}
