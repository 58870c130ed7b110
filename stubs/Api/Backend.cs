// Backend stand-in: the HTTP routes of the stand-in for the Doberman API server, as the client's
// AuthApiClient calls them, plus the server-list sync (GET api/account/servers). State lives in
// BackendStore; app config and servers come from appconfig.json and servers.json beside it.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static DalroTo.Api.BackendStore;

namespace DalroTo.Api;

public sealed class Backend
{
    public required WebApplication App { get; init; }
    public required BackendStore Store { get; init; }

    public static Task<Backend> StartAsync(string url) => StartAsync(["--urls", url]);

    public static async Task<Backend> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new BackendStore();
        Map(app, store);
        await app.StartAsync();
        Console.WriteLine("[api] backend stand-in listening on " + string.Join(", ", app.Urls));
        return new Backend { App = app, Store = store };
    }

    internal sealed record Creds(string? Email, string? Password);
    internal sealed record EmailBody(string? Email);
    internal sealed record ResetBody(string? Email, string? Code, string? NewPassword);
    internal sealed record CodeBody(string? Code);
    internal sealed record PasswordChange(string? CurrentPassword, string? NewPassword);
    internal sealed record PasswordBody(string? Password);
    internal sealed record ReportBody(string? Message, string? Report);

    static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    const string NoSubscription = "Подписка не активна.";

    // The data files beside it start with a comment that says what they are.
    static JsonNode? Beside(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)),
        null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });

    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    static string? EmailError(string email) => EmailPattern.IsMatch(email) ? null : "Укажите корректный адрес почты.";

    static string? PasswordError(string? password) =>
        password?.Length >= 8 ? null : "Пароль должен быть не короче 8 символов.";

    /// <summary>Validation errors in the shape ASP.NET gives them: { errors: { field: [msg] } }.</summary>
    static IResult? Invalid(params (string Field, string? Error)[] checks)
    {
        var errors = checks.Where(c => c.Error != null).ToDictionary(c => c.Field, c => new[] { c.Error! });
        return errors.Count == 0 ? null : Results.ValidationProblem(errors);
    }

    static object DeviceJson(Device d, string currentKey) =>
        new { id = d.Id, name = d.Name, createdAt = d.CreatedAt, lastSeenAt = d.LastSeenAt, isCurrent = d.Key == currentKey };

    static string DeviceKey(HttpContext ctx) => ctx.Request.Headers["X-Device-Id"].ToString();

    static void Map(WebApplication app, BackendStore store)
    {
        IResult Anonymous(Func<IResult> work)
        {
            lock (store.Gate) return work();
        }

        // Authorized calls: the bearer token names the account; the device headers register the
        // device while the account is under its maximum.
        IResult Authorized(HttpContext ctx, Func<Account, IResult> work)
        {
            lock (store.Gate)
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ") || !store.Tokens.TryGetValue(header[7..].Trim(), out var account))
                    return Error(401, "Войдите в аккаунт.");
                var key = DeviceKey(ctx);
                var name = ctx.Request.Headers["X-Device-Name"].ToString();
                var device = account.Devices.Find(d => d.Key == key);
                if (device != null)
                {
                    device.LastSeenAt = DateTimeOffset.UtcNow;
                    if (name.Length > 0) device.Name = name;
                }
                else if (key.Length > 0 && account.Devices.Count < account.MaxDevices)
                {
                    account.Devices.Add(new Device { Key = key, Name = name.Length > 0 ? name : "Устройство" });
                }

                return work(account);
            }
        }

        IResult Signed(Account account) => Results.Ok(new { token = store.IssueToken(account), email = account.Email });

        app.MapPost("api/auth/register", (Creds body) => Anonymous(() =>
        {
            var email = Normalize(body.Email);
            if (Invalid(("email", EmailError(email)), ("password", PasswordError(body.Password))) is { } invalid)
                return invalid;
            if (store.Accounts.ContainsKey(email))
                return Error(409, "Аккаунт с такой почтой уже существует.");
            var account = new Account { Email = email, Password = body.Password! };
            store.Accounts[email] = account;
            account.ConfirmCode = store.Mail(email, "код подтверждения");
            return Signed(account);
        }));

        app.MapPost("api/auth/login", (Creds body) => Anonymous(() =>
            store.Accounts.TryGetValue(Normalize(body.Email), out var account) && account.Password == body.Password
                ? Signed(account)
                : Error(401, "Неверная почта или пароль.")));

        app.MapPost("api/auth/forgot-password", (EmailBody body) => Anonymous(() =>
        {
            var email = Normalize(body.Email);
            if (Invalid(("email", EmailError(email))) is { } invalid)
                return invalid;
            // An unknown address gets the same answer, so the call does not tell which addresses exist.
            if (store.Accounts.TryGetValue(email, out var account))
                account.ResetCode = store.Mail(email, "код для сброса пароля");
            return Results.Ok(new { });
        }));

        app.MapPost("api/auth/reset-password", (ResetBody body) => Anonymous(() =>
        {
            if (!store.Accounts.TryGetValue(Normalize(body.Email), out var account)
                || account.ResetCode is null || account.ResetCode != body.Code?.Trim())
                return Error(400, "Неверный или устаревший код.");
            if (Invalid(("newPassword", PasswordError(body.NewPassword))) is { } invalid)
                return invalid;
            account.Password = body.NewPassword!;
            account.ResetCode = null;
            store.RevokeTokens(account);
            return Signed(account);
        }));

        app.MapPost("api/auth/confirm-email", (HttpContext ctx, CodeBody body) => Authorized(ctx, account =>
        {
            if (account.Confirmed)
                return Results.Ok(new { confirmed = true });
            if (account.ConfirmCode is null || account.ConfirmCode != body.Code?.Trim())
                return Error(400, "Неверный код. Проверьте письмо или запросите новый код.");
            // Confirming the address grants no trial: access comes only from a purchase.
            account.Confirmed = true;
            account.ConfirmCode = null;
            return Results.Ok(new { confirmed = true });
        }));

        app.MapPost("api/auth/resend-confirmation", (HttpContext ctx) => Authorized(ctx, account =>
        {
            if (account.Confirmed)
                return Results.Ok(new { confirmed = true });
            account.ConfirmCode = store.Mail(account.Email, "код подтверждения");
            return Results.Ok(new { confirmed = false, email = account.Email });
        }));

        app.MapPost("api/auth/change-email", (HttpContext ctx, EmailBody body) => Authorized(ctx, account =>
        {
            var email = Normalize(body.Email);
            if (Invalid(("email", EmailError(email))) is { } invalid)
                return invalid;
            if (email != account.Email && store.Accounts.ContainsKey(email))
                return Error(409, "Аккаунт с такой почтой уже существует.");
            store.Accounts.Remove(account.Email);
            account.Email = email;
            store.Accounts[email] = account;
            account.Confirmed = false;
            account.ConfirmCode = store.Mail(email, "код подтверждения");
            return Signed(account);
        }));

        app.MapGet("api/account", (HttpContext ctx) => Authorized(ctx, account => Results.Ok(new
        {
            email = account.Email,
            planType = account.PlanType,
            expiresAt = account.ExpiresAt,
            hasActiveAccess = account.HasAccess,
            maxDevices = account.MaxDevices,
            devicesUsed = account.Devices.Count,
        })));

        app.MapPost("api/account/redeem", (HttpContext ctx, CodeBody body) => Authorized(ctx, account =>
        {
            if (!store.RedeemCodes.Remove(body.Code?.Trim().ToUpperInvariant() ?? "", out var days))
                return Error(400, "Код не найден или уже использован.");
            var from = account.HasAccess ? account.ExpiresAt!.Value : DateTimeOffset.UtcNow;
            Extend(account, from.AddDays(days));
            return Results.Ok(new { expiresAt = account.ExpiresAt, planType = account.PlanType });
        }));

        // The Telegram bot that takes this code is not part of the stand-in.
        app.MapPost("api/account/telegram-link-code", (HttpContext ctx) => Authorized(ctx, _ =>
            Results.Ok(new { code = RandomToken(4), expiresInSeconds = 600 })));

        app.MapPost("api/account/change-password", (HttpContext ctx, PasswordChange body) => Authorized(ctx, account =>
        {
            if (account.Password != body.CurrentPassword)
                return Error(400, "Текущий пароль указан неверно.");
            if (Invalid(("newPassword", PasswordError(body.NewPassword))) is { } invalid)
                return invalid;
            account.Password = body.NewPassword!;
            store.RevokeTokens(account);
            return Results.Ok(new { token = store.IssueToken(account) });
        }));

        app.MapPost("api/account/delete", (HttpContext ctx, PasswordBody body) => Authorized(ctx, account =>
        {
            if (account.Password != body.Password)
                return Error(400, "Неверный пароль.");
            store.RevokeTokens(account);
            store.Accounts.Remove(account.Email);
            return Results.Ok(new { });
        }));

        // The site that takes this link (the app opens it in the browser) is not part of the stand-in.
        app.MapPost("api/account/web-login-link", (HttpContext ctx) => Authorized(ctx, _ =>
            Results.Ok(new { url = "https://doberman.invalid/login?code=" + RandomToken(16) })));

        app.MapPost("api/account/support-report", (HttpContext ctx, ReportBody body) => Authorized(ctx, account =>
        {
            store.AddReport(new SupportReport(account.Email, body.Message ?? "", body.Report ?? "", DateTimeOffset.UtcNow));
            return Results.Ok(new { telegramLinked = false, email = account.Email });
        }));

        app.MapPost("api/account/connect-events", (HttpContext ctx, List<ConnectEvent> events) => Authorized(ctx, account =>
        {
            store.AddEvents(events.Select(e => e with { Email = account.Email }));
            return Results.Ok(new { });
        }));

        app.MapGet("api/app/config", () => Results.Json(Beside("appconfig.json")));

        app.MapGet("api/account/referral", (HttpContext ctx) => Authorized(ctx, account => Results.Ok(new
        {
            code = account.ReferralCode,
            siteLink = "https://doberman.invalid/r/" + account.ReferralCode,
            botLink = "https://t.me/examplebot?start=" + account.ReferralCode,
            invited = 0,
            paid = 0,
            bonusDays = 7,
        })));

        app.MapGet("api/account/devices", (HttpContext ctx) => Authorized(ctx, account =>
            Results.Ok(account.Devices.Select(d => DeviceJson(d, DeviceKey(ctx))).ToList())));

        app.MapDelete("api/account/devices/{id:guid}", (HttpContext ctx, Guid id) => Authorized(ctx, account =>
        {
            account.Devices.RemoveAll(d => d.Id == id);
            return Results.NoContent();
        }));

        // Server-list sync: 403 without access (unconfirmedEmail while the address awaits its code),
        // 409 when this device would go over the account's maximum, else the list from servers.json.
        app.MapGet("api/account/servers", (HttpContext ctx) => Authorized(ctx, account =>
        {
            if (!account.HasAccess)
                return Results.Json(new { message = NoSubscription, unconfirmedEmail = account.Confirmed ? null : account.Email },
                    statusCode: 403);
            var key = DeviceKey(ctx);
            if (key.Length > 0 && !account.Devices.Exists(d => d.Key == key))
                return Results.Json(new
                {
                    message = $"На подписке уже {account.Devices.Count} из {account.MaxDevices} устройств. Отвяжите одно из них.",
                    max = account.MaxDevices,
                    devices = account.Devices.Select(d => DeviceJson(d, key)),
                }, statusCode: 409);
            return Results.Ok(new
            {
                servers = Beside("servers.json"),
                expiresAt = account.ExpiresAt,
                provisionedAt = account.ProvisionedAt,
            });
        }));
    }
}
