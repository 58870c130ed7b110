using DalroTo.Host;
using Microsoft.Extensions.DependencyInjection;

namespace DalroTo.Tests;

/// <summary>The program itself, started on the host stand-in: services and view models come from its container.</summary>
public static class AppServices
{
    public static readonly HostApp App = HostApp.Start(MauiProgram.CreateMauiApp);

    /// <summary>What the screen showed right after the first start, before any test acted.</summary>
    public static readonly string StartScreen = App.Render();

    public static T Get<T>() where T : notnull
    {
        var services = App.Services;
        return HostPlatform.Invoke(() => services.GetRequiredService<T>());
    }
}
