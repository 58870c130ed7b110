/*
 * Drives the sign-in, redeem and onboarding view models from the app's container, as the screens
 * would. Commands are started through Execute, and completion is detected by polling the busy
 * flag. Fields are set first, then the submit command reads them, and the asserts check the view
 * model's message. Around that, the stored token and the backend's mailed codes confirm what
 * really happened on the server side.
 */
using System.Windows.Input;
using DalroTo.Services;
using DalroTo.ViewModels;
using Microsoft.Maui.Storage;
using Xunit;

namespace DalroTo.Tests;

/// <summary>Sign-in, redeem and onboarding view models against the backend stand-in.</summary>
public class AuthScreensTests
{
    const string NewPassword = "password2";

    /// <summary>
    /// Execute does not return the async work, so this polls IsBusy every 10 ms until it clears. If
    /// the command is refused without ever setting busy, the loop ends at once.
    /// </summary>
    static async Task Run(ICommand command, Func<bool> busy)
    {
        command.Execute(null);
        while (busy()) await Task.Delay(10);
    }

    /// <summary>
    /// Each Get returns a view model from the container with its email and password set before any
    /// command reads them.
    /// </summary>
    static LoginViewModel Login(string email, string password)
    {
        var vm = AppServices.Get<LoginViewModel>();
        vm.Email = email;
        vm.Password = password;
        return vm;
    }

    [Fact]
    public async Task RegisterThenSignInReachesTheAccount()
    {
        await TestEnvironment.SignOutAsync();
        var email = TestEnvironment.NewEmail();
        var vm = Login(email, TestEnvironment.Password);
        // Register mode also requires PasswordConfirm, which is set to match on the next line.
        vm.SetRegisterModeCommand.Execute(null);
        vm.PasswordConfirm = TestEnvironment.Password;
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.False(vm.HasMessage, vm.Message);

        await TestEnvironment.SignOutAsync();
        var catalog = AppServices.Get<ServerCatalogService>();
        // The catalog is refreshed as a guest first, so IsAuthenticated at the end can only be
        // true if signing in updated it.
        await catalog.RefreshAsync(false, true);
        vm = Login(email, TestEnvironment.Password);
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.False(vm.HasMessage, vm.Message);
        Assert.True(catalog.IsAuthenticated);
    }

    [Fact]
    public async Task WrongPasswordShowsTheBackendsMessage()
    {
        var email = await TestEnvironment.NewAccountAsync();
        await TestEnvironment.SignOutAsync();
        var vm = Login(email, "wrong-password");
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.Equal("Неверная почта или пароль.", vm.Message);
        // A refused login must leave no stored token, checked through an unrelated client
        // instance.
        Assert.Null(await new AuthApiClient().GetStoredTokenAsync());
    }

    [Fact]
    public void InvalidFieldsAreRefusedBeforeAnyCall()
    {
        var vm = Login("", TestEnvironment.Password);
        // Validation runs synchronously inside Execute: IsBusy is still false right after it, and
        // the message is already set, so no backend call was made.
        vm.SubmitCommand.Execute(null);
        Assert.False(vm.IsBusy);
        Assert.Equal("Введите почту.", vm.Message);

        vm = Login(TestEnvironment.NewEmail(), TestEnvironment.Password);
        vm.SetRegisterModeCommand.Execute(null);
        vm.PasswordConfirm = "other-password";
        vm.SubmitCommand.Execute(null);
        Assert.False(vm.IsBusy);
        Assert.Equal("Пароли не совпадают.", vm.Message);
    }

    [Fact]
    public async Task PasswordResetWithTheMailedCodeSignsIn()
    {
        var email = await TestEnvironment.NewAccountAsync();
        await TestEnvironment.SignOutAsync();
        var vm = Login(email, "");
        // In forgot mode, the first submit with only the email asks the backend to mail a reset
        // code, and the code field appears.
        vm.ForgotPasswordCommand.Execute(null);
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.True(vm.ShowResetCodeField);

        vm.ResetCode = TestEnvironment.Store.LastCode(email)!;
        // The second submit sends the code with the new password typed twice. A successful reset
        // leaves a stored token, and a fresh login with the new password proves the change.
        vm.Password = vm.PasswordConfirm = NewPassword;
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.False(vm.HasMessage, vm.Message);
        Assert.NotNull(await new AuthApiClient().GetStoredTokenAsync());
        await new AuthApiClient().LoginAsync(email, NewPassword);
    }

    [Fact]
    public async Task RedeemRefusesAnUnknownCodeAndExtendsAccessWithAnIssuedOne()
    {
        await TestEnvironment.NewAccountAsync();
        var vm = AppServices.Get<RedeemViewModel>();
        vm.Code = "NO-SUCH-CODE";
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.Equal("Код не найден или уже использован.", vm.Message);

        // The store issues a fresh code worth 30 days. Redeeming it must turn on HasSubscription
        // in the shared catalog.
        vm.Code = TestEnvironment.Store.IssueRedeemCode(30);
        await Run(vm.SubmitCommand, () => vm.IsBusy);
        Assert.StartsWith("Готово", vm.Message);
        Assert.True(AppServices.Get<ServerCatalogService>().HasSubscription);
    }

    [Fact]
    public void OnboardingNextAndSkipStoreOnboarded()
    {
        // Removing the key makes the flag read as its default false, so the test starts as on a
        // first launch.
        Preferences.Default.Remove("Onboarded");
        var vm = AppServices.Get<OnboardingViewModel>();
        vm.NextCommand.Execute(null);
        vm.NextCommand.Execute(null);
        // Two Next presses move from index 0 to 2, and the flag is still unset. A third press on
        // the last page keeps index 2 and stores the flag.
        Assert.Equal(2, vm.Index);
        Assert.False(Preferences.Default.Get("Onboarded", false));
        vm.NextCommand.Execute(null);
        Assert.Equal(2, vm.Index);
        Assert.True(Preferences.Default.Get("Onboarded", false));

        Preferences.Default.Remove("Onboarded");
        AppServices.Get<OnboardingViewModel>().SkipCommand.Execute(null);
        Assert.True(Preferences.Default.Get("Onboarded", false));
    }
}
