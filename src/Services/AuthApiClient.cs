/*
 * Wraps the server's auth and account HTTP endpoints and keeps the JWT in SecureStorage under one
 * key. Calls that need no session (login, register, password reset, app config) go through one
 * long-lived client. Account calls build a fresh client per call through
 * CreateAuthorizedClientAsync, which reads the stored token into a Bearer header.
 * HandleAuthResponseAsync stores any token the server returns, so login, register, reset and email
 * change all replace the session, while LogoutAsync only deletes it. Failures mostly surface as
 * InvalidOperationException carrying text from ExtractErrorAsync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

public sealed class AuthApiClient
{
    /// <summary>
    /// Created once with no token, so it never sends an Authorization header; it is used only for
    /// the endpoints that need no session.
    /// </summary>
    private readonly HttpClient _httpClient = NewClient(null);
    private const string TokenKey = "jwt_token";

    /// <summary>
    /// Default timeout for every client built by NewClient; GetWebLoginLinkAsync lowers it on its
    /// own client.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(25);

    // Один обработчик (с запасными адресами) на все клиенты.
    static readonly HttpMessageHandler SharedHandler = new RendezvousFallbackHandler
    {
        InnerHandler = ApiConfig.CreatePinnedHandler(),
    };

    /// <summary>
    /// Builds a client on the shared handler chain. Passing disposeHandler false means disposing a
    /// per-call client in a using statement leaves SharedHandler usable for later calls.
    /// TryAddWithoutValidation adds the device values without parsing them as typed headers.
    /// </summary>
    static HttpClient NewClient(string? token)
    {
        var client = new HttpClient(SharedHandler, disposeHandler: false)
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = RequestTimeout,
        };
        // Данные устройства шлём в каждом клиенте.
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", DeviceIdentity.Id);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Name", DeviceIdentity.Name);
        // The fingerprint header is sent only when the value is non-empty.
        var fp = DeviceIdentity.Fingerprint;
        if (!string.IsNullOrEmpty(fp))
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Fp", fp);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Build", Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString);
        // The carrier is sent only on a mobile network, and it is percent-escaped so that
        // non-ASCII names stay ASCII in the header; for example, a space becomes %20.
        if (ConnectReporter.CurrentNetwork() == "mobile"
            && !string.IsNullOrEmpty(DeviceIdentity.Carrier))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Carrier", Uri.EscapeDataString(DeviceIdentity.Carrier!));
        }

        // A null, empty or whitespace token gives a client with no Authorization header, so
        // authorized calls made after logout reach the server unauthenticated.
        if (!string.IsNullOrWhiteSpace(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }

    /// <summary>
    /// Posts {email, password} as JSON. On success the token is stored and returned; on failure the
    /// exception carries the server's message.
    /// </summary>
    public async Task<string?> LoginAsync(string email, string password)
    {
        var response = await _httpClient.PostAsJsonAsync("api/auth/login", new
        {
            email,
            password,
        });

        return await HandleAuthResponseAsync(response);
    }

    public async Task<string?> RegisterAsync(string email, string password)
    {
        var response = await _httpClient.PostAsJsonAsync("api/auth/register", new
        {
            email,
            password,
        });

        return await HandleAuthResponseAsync(response);
    }

    /// <summary>
    /// Only the status is checked; a success body is ignored.
    /// </summary>
    public async Task RequestPasswordResetAsync(string email)
    {
        var response = await _httpClient.PostAsJsonAsync("api/auth/forgot-password", new { email });
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }
    }

    /// <summary>
    /// A success is handled like login, so the returned token replaces the stored session.
    /// </summary>
    public async Task<string?> ResetPasswordAsync(string email, string code, string newPassword)
    {
        var response = await _httpClient.PostAsJsonAsync("api/auth/reset-password", new
        {
            email,
            code,
            newPassword,
        });

        return await HandleAuthResponseAsync(response);
    }

    public async Task ConfirmEmailAsync(string code)
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync("api/auth/confirm-email", new { code });
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }
    }

    /// <summary>
    /// Returns null when the body has confirmed: true. Otherwise it returns the body's email
    /// string, or null if there is none. A non-JSON success body makes JsonDocument.Parse throw
    /// JsonException to the caller.
    /// </summary>
    public async Task<string?> ResendConfirmationAsync()
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsync("api/auth/resend-confirmation", content: null);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        if (root.TryGetProperty("confirmed", out var confirmed)
            && confirmed.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        return root.TryGetProperty("email", out var email) ? email.GetString() : null;
    }

    /// <summary>
    /// The response must carry a token, which HandleAuthResponseAsync stores; a success without one
    /// still throws. The returned token itself is discarded.
    /// </summary>
    public async Task ChangeEmailAsync(string email)
    {
        using var client = await CreateAuthorizedClientAsync();
        await HandleAuthResponseAsync(await client.PostAsJsonAsync("api/auth/change-email", new { email }));
    }

    /// <summary>
    /// Resolves to null when no token has been stored or after LogoutAsync.
    /// </summary>
    public Task<string?> GetStoredTokenAsync()
    {
        return SecureStorage.Default.GetAsync(TokenKey);
    }

    /// <summary>
    /// 401 and 403 map to null, so callers can treat the session as gone without catching. Other
    /// failures throw HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<AccountStatus?> GetAccountStatusAsync()
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.GetAsync("api/account");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AccountStatus>();
    }

    /// <summary>Активация кода: продлевает подписку и возвращает новую дату окончания.</summary>
    public async Task<DateTimeOffset> RedeemAsync(string code)
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync("api/account/redeem", new { code });
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }

        // ExpiresAt is non-nullable, so the exception fires only when the body itself deserializes
        // to null, for example a literal null.
        var payload = await response.Content.ReadFromJsonAsync<RedeemResponsePayload>();
        return payload?.ExpiresAt ?? throw new InvalidOperationException("Сервер не вернул результат активации.");
    }

    public async Task<string?> CreateTelegramLinkCodeAsync()
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsync("api/account/telegram-link-code", content: null);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }

        // Throws when the body is null or has no code.
        var payload = await response.Content.ReadFromJsonAsync<TelegramLinkCodePayload>();
        return payload?.Code
            ?? throw new InvalidOperationException("Сервер не вернул код.");
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync(
            "api/account/change-password",
            new { currentPassword, newPassword });
        // Failures are translated before the body is read, so a replacement token is looked for
        // only in a success response.
        await EnsureAccountCallSucceededAsync(response);

        // Если сервер вернул новый токен — сохраняем его.
        try
        {
            // An empty body, a missing token or an empty token leaves the stored session as it
            // was.
            var body = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("token", out var newToken))
                {
                    var fresh = newToken.GetString();
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(TokenKey, fresh);
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException) { /* ответ не JSON — ничего не делаем */ }
    }

    /// <summary>
    /// The local token is cleared only after the server confirms deletion; any failure throws
    /// before LogoutAsync and keeps the session.
    /// </summary>
    public async Task DeleteAccountAsync(string password)
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync("api/account/delete", new { password });
        await EnsureAccountCallSucceededAsync(response);
        await LogoutAsync();
    }

    /// <summary>Операции с аккаунтом требуют свежего сервера — 404 читаем понятно.</summary>
    static async Task EnsureAccountCallSucceededAsync(HttpResponseMessage response)
    {
        // Checks run in order: 404 and 405 first, then 401, then the server text. For example, a
        // 401 always yields the session-expired text whatever its body says, while a 400 uses the
        // body through ExtractErrorAsync.
        if (response.IsSuccessStatusCode)
            return;
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.MethodNotAllowed)
        {
            throw new InvalidOperationException(
                "Эта функция станет доступна после обновления сервера. Напишите в поддержку.");
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Сессия закончилась. Войдите в аккаунт заново.");
        throw new InvalidOperationException(await ExtractErrorAsync(response));
    }

    /// <summary>SSO-ссылка для входа на сайте тем же аккаунтом. Null, если не вышло.</summary>
    public async Task<string?> GetWebLoginLinkAsync()
    {
        // Without a stored token this returns null and makes no network call.
        if (string.IsNullOrEmpty(await GetStoredTokenAsync()))
            return null;
        using var client = await CreateAuthorizedClientAsync();
        // Короткий таймаут: зависший запрос не должен надолго задерживать вызывающего.
        client.Timeout = TimeSpan.FromSeconds(8);
        // Any non-success status, timeout, network error or parse error inside this block becomes
        // null rather than an exception.
        try
        {
            var response = await client.PostAsync("api/account/web-login-link", content: null);
            if (!response.IsSuccessStatusCode)
                return null;
            using var document = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync());
            return document.RootElement.TryGetProperty("url", out var url) ? url.GetString() : null;
        }
        catch { return null; /* таймаут, нет сети или ответ не JSON */ }
    }

    /// <summary>
    /// Read with web defaults, so camelCase JSON fields telegramLinked and email bind to these
    /// properties.
    /// </summary>
    public sealed record SupportReportResult(bool TelegramLinked, string Email);

    /// <summary>Сообщение в поддержку вместе с приложенным отчётом.</summary>
    public async Task<SupportReportResult> SendSupportReportAsync(string message, string report)
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync(
            "api/account/support-report", new { message, report });
        await EnsureAccountCallSucceededAsync(response);
        // A null body gives (false, "") instead of throwing.
        return await response.Content
            .ReadFromJsonAsync<SupportReportResult>(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            ?? new SupportReportResult(false, "");
    }

    /// <summary>
    /// True means the batch can be considered handled. Success, 401 and 404 all count, so the
    /// events are not held for a session or endpoint that isn't there. Other statuses return false,
    /// and network exceptions propagate.
    /// </summary>
    public async Task<bool> SendConnectEventsAsync(IReadOnlyList<ConnectEventItem> events)
    {
        // Без входа в аккаунт отправлять некуда — считаем события обработанными.
        if (string.IsNullOrEmpty(await GetStoredTokenAsync()))
            return true;
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.PostAsJsonAsync("api/account/connect-events", events);
        return response.IsSuccessStatusCode
            || response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            || response.StatusCode == System.Net.HttpStatusCode.NotFound;
    }

    /// <summary>
    /// Uses the tokenless client; any non-success status returns null instead of throwing.
    /// </summary>
    public async Task<AppConfig?> GetAppConfigAsync()
    {
        var response = await _httpClient.GetAsync("api/app/config");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<AppConfig>(
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    /// <summary>
    /// Any non-success status, including 401, returns null.
    /// </summary>
    public async Task<ReferralInfo?> GetReferralAsync()
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.GetAsync("api/account/referral");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<ReferralInfo>(
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    // ---- Устройства (привязка подписки) ----

    public async Task<List<DeviceItem>> GetDevicesAsync()
    {
        using var client = await CreateAuthorizedClientAsync();
        var response = await client.GetAsync("api/account/devices");
        // 404 and 405 get a readable message. Other failures throw HttpRequestException, and a
        // null body becomes an empty list.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound
            || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
        {
            throw new InvalidOperationException("Список устройств станет доступен после обновления сервера.");
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<DeviceItem>>() ?? new List<DeviceItem>();
    }

    public async Task DeleteDeviceAsync(Guid id)
    {
        using var client = await CreateAuthorizedClientAsync();
        // The Guid appears in the path in its default hyphenated form.
        var response = await client.DeleteAsync($"api/account/devices/{id}");
        await EnsureAccountCallSucceededAsync(response);
    }

    /// <summary>
    /// Only removes the local token and makes no server call.
    /// </summary>
    public Task LogoutAsync()
    {
        SecureStorage.Default.Remove(TokenKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The caller owns the returned client and disposes it; the shared handler outlives it.
    /// </summary>
    public async Task<HttpClient> CreateAuthorizedClientAsync()
    {
        return NewClient(await GetStoredTokenAsync());
    }

    /// <summary>
    /// On success with a non-blank token, stores the token and then returns it. An error status or
    /// a missing token throws and leaves the stored token unchanged.
    /// </summary>
    private static async Task<string> HandleAuthResponseAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ExtractErrorAsync(response));
        }

        var payload = await response.Content.ReadFromJsonAsync<AuthResponsePayload>();
        if (payload == null || string.IsNullOrWhiteSpace(payload.Token))
        {
            throw new InvalidOperationException("Сервер не вернул токен доступа.");
        }

        await SecureStorage.Default.SetAsync(TokenKey, payload.Token);
        return payload.Token;
    }

    /// <summary>
    /// Turns an error response into user-facing text. It tries, in order: a JSON error object, a
    /// JSON string, short raw text and then status-code text. A failed body read leaves raw empty,
    /// which leads to the status text.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        var raw = string.Empty;
        try { raw = await response.Content.ReadAsStringAsync(); }
        catch { }
        raw = raw.Trim();

        // 1. Контроллеры отдают ошибки плоским объектом {message:"..."} — читаем его
        //    до того как код начнёт выдумывать текст по номеру статуса.
        if (raw.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;

                // Валидация модели .NET: { errors: { field: [msgs] } }
                if (root.TryGetProperty("errors", out var errors) &&
                    errors.ValueKind == JsonValueKind.Object)
                {
                    // Returns the first string message of the first field that has one, taking
                    // fields in JSON order.
                    foreach (var property in errors.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in property.Value.EnumerateArray())
                            {
                                if (item.ValueKind == JsonValueKind.String)
                                {
                                    return item.GetString()!;
                                }
                            }
                        }
                    }
                }

                // Checked after the validation errors, in the order message, detail, title. For
                // example, {"title":"Not Found","status":404} returns "Not Found".
                if (root.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString()!;
                }
                if (root.TryGetProperty("detail", out var detail)
                    && detail.ValueKind == JsonValueKind.String)
                {
                    return detail.GetString()!;
                }
                if (root.TryGetProperty("title", out var title)
                    && title.ValueKind == JsonValueKind.String)
                {
                    return title.GetString()!;
                }
            }
            catch { /* распарсить не вышло — ниже текст по номеру статуса */ }
        }

        // 2. Голая строка в кавычках: пробуем разобрать как JSON-строку,
        //    иначе просто снимаем кавычки.
        else if (raw.StartsWith('"') && raw.EndsWith('"') && raw.Length > 2)
        {
            // The Length > 2 test excludes an empty quoted string. The parser decodes escapes such
            // as \n. If parsing fails, all leading and trailing quotes are trimmed instead.
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.ValueKind == JsonValueKind.String)
                {
                    return document.RootElement.GetString()!;
                }
            }
            catch { }

            return raw.Trim('"');
        }

        // 3. Текст не наш (страница прокси и т.п.) — показываем как есть.
        else if (raw.Length > 0 && raw.Length < 200)
        {
            // A body of 1 to 199 characters is returned verbatim; longer bodies fall through to
            // the status text.
            return raw;
        }

        // 4. По-человечески разбираем классы статусов — крайняя мера.
        var code = (int)response.StatusCode;
        // A JSON object with none of the known fields, or an unparseable one, also lands here. For
        // example, an empty 503 body gives the server-unavailable text, and a 404 falls to the
        // last arm, "Ошибка сервера (404).".
        return code switch
        {
            400 => "Проверьте почту и пароль и попробуйте снова.",
            401 => "Неверная почта или пароль.",
            409 => "Аккаунт с такой почтой уже существует.",
            429 => "Слишком много попыток. Подождите минуту и повторите.",
            _ when code >= 500 => "Сервер временно недоступен. Попробуйте позже.",
            _ => $"Ошибка сервера ({code}).",
        };
    }

    /// <summary>
    /// These are the response shapes read by HandleAuthResponseAsync, RedeemAsync and
    /// CreateTelegramLinkCodeAsync, which use Token, ExpiresAt and Code respectively.
    /// </summary>
    private sealed record AuthResponsePayload(string? Token, string? Email);
    private sealed record RedeemResponsePayload(DateTimeOffset ExpiresAt, string? PlanType);
    private sealed record TelegramLinkCodePayload(string? Code, int ExpiresInSeconds);
}
