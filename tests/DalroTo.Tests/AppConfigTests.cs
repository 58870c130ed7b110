/*
 * Swaps the backend's app config for one where both the Android minimum and the Windows latest
 * build are far above this build. It refreshes once and then checks that a second service, loading
 * only the cache, reaches the same update state. It also checks that a refresh raises
 * AppLinks.Changed once and derives the link flags from which URLs are non-empty.
 */
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

public class AppConfigTests
{
    [Fact]
    public Task ANewerWindowsBuildShowsTheUpdateBannerAndStaysCached() => CatalogTests.WithBackendFile("appconfig.json", """
        { "minVersionCode": 999999, "latestVersionCode": 0, "latestVersionName": "", "apkUrl": "", "buyUrl": "https://doberman.invalid/buy",
          "supportUrl": "", "termsUrl": "", "privacyUrl": "", "notice": "", "windowsLatestVersionCode": 999999,
          "windowsLatestVersionName": "9.9", "windowsSetupUrl": "https://doberman.invalid/setup.exe" }
        """, async () =>
    {
        var config = new AppConfigService(new AuthApiClient());
        int changed = 0;
        // AppLinks.Changed is reached through the type, so the handler is removed right after the
        // refresh to keep later tests from counting into it.
        EventHandler onChanged = (_, _) => changed++;
        AppLinks.Changed += onChanged;
        await config.RefreshAsync(true);
        AppLinks.Changed -= onChanged;

        // This service never refreshes, so it can only know the values that the first service's
        // refresh saved.
        var cached = new AppConfigService(new AuthApiClient());
        cached.LoadCached();
        foreach (var c in new[] { config, cached })
        {
            // The Android minimum does not apply on Windows.
            Assert.Equal((false, true, "9.9", "https://doberman.invalid/setup.exe"), (c.RequiresUpdate, c.UpdateAvailable, c.LatestVersionName, c.DownloadUrl));
        }
        Assert.Equal(1, changed);
        // A non-empty buyUrl gives HasBuy. The empty supportUrl leaves HasSupport false.
        Assert.True(AppLinks.HasBuy);
        Assert.False(AppLinks.HasSupport);
    });
}
