/*
 * Runs the account client against the live test backend through registration, the stored token,
 * access status, error messages, e-mail confirmation and connect-event reporting. Each test starts
 * from a fresh account made by TestEnvironment. It then changes the backend's store directly, by
 * granting access, reading mailed codes or listing recorded events, and checks that the client
 * reports those changes back. The token survives beyond one client instance, so a test's sign-in
 * or sign-out is seen by any later client.
 */
using DalroTo.Models;
using DalroTo.Services;
using Xunit;

namespace DalroTo.Tests;

/// <summary>AuthApiClient and ConnectReporter against the backend stand-in.</summary>
public class AccountTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own client, but the
    /// token it keeps is the stored one.
    /// </summary>
    readonly AuthApiClient _api = new();

    [Fact]
    public async Task RegisterStoresTheTokenAndSendsItWithAccountCalls()
    {
        var email = TestEnvironment.NewEmail();
        // Registration both returns the token and keeps it, so the status calls below are
        // authenticated without passing it again.
        var token = await _api.RegisterAsync(email, TestEnvironment.Password);

        Assert.Equal(token, await _api.GetStoredTokenAsync());
        var status = await _api.GetAccountStatusAsync();
        Assert.Equal(email, status!.Email);
        Assert.False(status.HasActiveAccess);

        // Access is granted straight in the backend's store, and the next status read must carry
        // that exact expiry back.
        var until = DateTimeOffset.UtcNow.AddDays(30);
        TestEnvironment.Store.GrantAccess(email, until);
        status = await _api.GetAccountStatusAsync();
        Assert.True(status!.HasActiveAccess);
        Assert.Equal(until, status.ExpiresAt);
    }

    [Fact]
    public async Task ServerErrorsReachTheUserAsTheirMessages()
    {
        var email = await TestEnvironment.NewAccountAsync();
        await TestEnvironment.SignOutAsync();

        // Awaits the call, requires it to throw InvalidOperationException, and returns that
        // exception's message, so each assertion compares the backend's text as the user would see
        // it.
        async Task<string> Error(Func<Task> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;
        Assert.Equal("Неверная почта или пароль.", await Error(() => _api.LoginAsync(email, "wrong-password")));
        Assert.Equal("Аккаунт с такой почтой уже существует.", await Error(() => _api.RegisterAsync(email, TestEnvironment.Password)));
        Assert.Equal("Укажите корректный адрес почты.", await Error(() => _api.RegisterAsync("no-at-sign", TestEnvironment.Password)));
        Assert.Equal("Пароль должен быть не короче 8 символов.", await Error(() => _api.RegisterAsync(TestEnvironment.NewEmail(), "short")));
        Assert.Null(await _api.GetStoredTokenAsync());
    }

    [Fact]
    public async Task EmailIsConfirmedWithTheMailedCode()
    {
        var email = await TestEnvironment.NewAccountAsync();
        Assert.Equal(email, await _api.ResendConfirmationAsync());
        var code = TestEnvironment.Store.LastCode(email)!;

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _api.ConfirmEmailAsync(((int.Parse(code) + 1) % 1_000_000).ToString("D6")));
        await _api.ConfirmEmailAsync(code);
        Assert.Null(await _api.ResendConfirmationAsync());
    }

    [Fact]
    public async Task ConnectEventsOfAccountServersReachTheBackend()
    {
        var email = await TestEnvironment.NewAccountAsync();
        var reporter = new ConnectReporter(_api);
        var server = new ServerModel { ServerId = Guid.NewGuid() };
        // On success the failure text is dropped, so the backend records this event as (true,
        // null).
        reporter.Record(server, true, "ignored on success");
        reporter.Record(server, false, "timeout");
        // An imported server with no ServerId is never reported: only the two events of the
        // account server reach the backend.
        reporter.Record(new ServerModel { IsImported = true }, true, null);

        await reporter.FlushAsync();
        await reporter.FlushAsync();

        var events = TestEnvironment.Store.ConnectEvents.Where(e => e.Email == email).ToList();
        Assert.Equal([(true, null), (false, "timeout")], events.Select(e => (e.Ok, e.Failure)));
        Assert.All(events, e => Assert.Equal(server.ServerId, e.ServerId));
    }
}
