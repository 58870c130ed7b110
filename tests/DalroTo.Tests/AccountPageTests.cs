using DalroTo.Host;
using DalroTo.Services;
using DalroTo.ViewModels;
using Microsoft.Maui;
using Xunit;

namespace DalroTo.Tests;

/// <summary>The account tab, account settings and devices against the backend stand-in.</summary>
public class AccountPageTests
{
    readonly AuthApiClient _api = new();
    readonly ServerCatalogService _catalog = AppServices.Get<ServerCatalogService>();

    static void Run(Action action)
    {
        HostPlatform.Invoke(action);
        HostPlatform.RunUntilIdle();
    }

    [Fact]
    public async Task AccountTabShowsTheGuestThenTheAccountAndLogsOut()
    {
        var vm = AppServices.Get<AccountViewModel>();
        await TestEnvironment.SignOutAsync();
        await _catalog.RefreshAsync(true, true);
        await vm.RefreshAsync();
        Assert.Equal((true, false, "", false), (vm.IsGuest, vm.ShowSubscriptionCard, vm.Email, vm.HasReferral));

        // Signing in refreshes the catalog; the tab then reads the account.
        var email = await TestEnvironment.NewAccountAsync();
        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(10));
        await _catalog.RefreshAsync(true, true);
        await vm.RefreshAsync();
        Assert.Equal((false, true, email, true), (vm.IsGuest, vm.HasActiveAccess, vm.Email, vm.HasReferral));
        Assert.Equal("осталось 10 дней", vm.DaysLeftText);

        vm.LogoutCommand.Execute(null);
        await _catalog.RefreshAsync(false); // joins the sync the logout started
        Assert.Equal(HomeState.Guest, _catalog.State);
        Assert.True(vm.IsGuest);
        Assert.Null(await _api.GetStoredTokenAsync());
    }

    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneNoLonger()
    {
        var email = await TestEnvironment.NewAccountAsync();
        var vm = AppServices.Get<AccountSettingsViewModel>();
        vm.CurrentPassword = TestEnvironment.Password;
        vm.NewPassword = "new-password";
        vm.NewPasswordConfirm = "other-password";
        Run(() => vm.ChangePasswordCommand.Execute(null));
        Assert.Equal("Пароли не совпадают.", vm.Message);

        vm.NewPasswordConfirm = "new-password";
        Run(() => vm.ChangePasswordCommand.Execute(null));
        Assert.Equal("Пароль изменён.", vm.Message);
        // The session goes on with the token the change returned.
        Assert.Equal(email, (await _api.GetAccountStatusAsync())!.Email);

        await TestEnvironment.SignOutAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(email, TestEnvironment.Password));
        await _api.LoginAsync(email, "new-password");
    }

    [Fact]
    public async Task DeletingTheAccountTakesThePasswordAndSignsOut()
    {
        var email = await TestEnvironment.NewAccountAsync();
        var vm = AppServices.Get<AccountSettingsViewModel>();
        vm.DeletePassword = "wrong-password";
        Run(() => vm.DeleteAccountCommand.Execute(null));
        Assert.Equal("Неверный пароль.", vm.Message);
        Assert.NotNull(await _api.GetStoredTokenAsync());

        vm.DeletePassword = TestEnvironment.Password;
        Run(() => vm.DeleteAccountCommand.Execute(null));
        Assert.Null(await _api.GetStoredTokenAsync());
        Assert.Equal(HomeState.Guest, _catalog.State);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(email, TestEnvironment.Password));
    }

    [Fact]
    public async Task RemovingADeviceLiftsTheDeviceLimit()
    {
        var email = await TestEnvironment.NewAccountAsync();
        TestEnvironment.Store.SetMaxDevices(email, 1);
        TestEnvironment.Store.AddDevice(email, "Ноутбук");
        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(30));
        await _catalog.RefreshAsync(true, true);
        Assert.Equal(HomeState.DeviceLimit, _catalog.State);

        var vm = AppServices.Get<DevicesViewModel>();
        await vm.LoadAsync();
        var laptop = Assert.Single(vm.Devices);
        Assert.False(laptop.IsCurrent);

        Run(() => vm.RemoveCommand.Execute(laptop));
        Run(() => ((HostApp)IPlatformApplication.Current!).Dialogs.Answer("Отвязать"));
        Assert.Equal(HomeState.Ready, _catalog.State);
        Assert.True(Assert.Single(vm.Devices).IsCurrent);
    }
}
