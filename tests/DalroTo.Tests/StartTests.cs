/*
 * Drives the started app through its text render. The first screen must be onboarding. After
 * sign-out and a catalog refresh, the shield tab shows the guest home with a sign-in prompt.
 * Tapping Войти opens the login page, and back returns from it.
 */
using DalroTo.Host;
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

/// <summary>The app started through MauiProgram.CreateMauiApp() on the host stand-in.</summary>
public class StartTests
{
    [Fact]
    public async Task FirstStartShowsOnboardingThenTheGuestHome()
    {
        Assert.Contains("== OnboardingPage ==", AppServices.StartScreen);

        await TestEnvironment.SignOutAsync();
        await HostPlatform.InvokeAsync(() => AppServices.Get<ServerCatalogService>().RefreshAsync(true, true));
        var app = AppServices.App;
        if (app.Render().Contains("== OnboardingPage =="))
            app.Execute("tap Пропустить");
        var home = app.Execute("tab shield");
        Assert.Contains("== Главная ==", home);
        Assert.Contains("Войдите в аккаунт", home);
        Assert.Contains("== Вход ==", app.Execute("tap Войти"));
        app.Execute("back");
    }
}
