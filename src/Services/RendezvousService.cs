/*
 * Counts consecutive API network failures and, once enough pile up, reads the public web view of a
 * Telegram channel for the last posted IPv4 address and stores it in ApiConfig.OverrideIp. The
 * handler in the HTTP pipeline feeds RecordSuccess and RecordFailureAsync. The shared static
 * counters and a stored last-attempt time keep discovery to one run at a time and once per
 * cooldown.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

/// <summary>
/// Обработчик запросов к API: удачный ответ сбрасывает счётчик сбоев, сетевая ошибка
/// увеличивает его и может запустить поиск резервного адреса.
/// </summary>
public sealed class RendezvousFallbackHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // Any response counts as success, error status codes included; only thrown transport
            // exceptions count as failures.
            var response = await base.SendAsync(request, ct);
            RendezvousService.RecordSuccess();
            return response;
        }
        catch (Exception ex) when (ex is HttpRequestException
            || ex is IOException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A timeout throws TaskCanceledException while the caller's token is not cancelled, so
            // it counts as a failure, but the caller's own cancellation does not. The same
            // exception is rethrown after discovery, so the request still fails.
            await RendezvousService.RecordFailureAsync();
            throw;
        }
    }
}

/// <summary>
/// Резервный поиск адреса API: после нескольких сбоев подряд (не чаще раза в <see cref="Cooldown"/>)
/// читается публичная лента Telegram-канала, и последний опубликованный там адрес становится
/// адресом API.
/// </summary>
public static class RendezvousService
{
    private const string ChannelHandle = "examplechannel";
    private const int FailureThreshold = 3;
    private const string LastAttemptKey = "RendezvousLastAttemptUtc";

    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(15);

    private static readonly Regex IpPattern = new(
        @"DOBERMAN_API_IP=(?:<[^>]*>)?(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})",
        RegexOptions.Compiled);

    private static int _failureCount;
    private static int _inFlight;

    public static void RecordSuccess() => Interlocked.Exchange(ref _failureCount, 0);

    public static async Task RecordFailureAsync()
    {
        // With a threshold of 3, the first two failures return here, and the third and later ones
        // go on.
        if (Interlocked.Increment(ref _failureCount) < FailureThreshold)
            return;

        if (!CooldownElapsed())
            return;

        // The flag flips from 0 to 1 atomically, so callers that arrive during a running discovery
        // see 1 and return.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return;

        try
        {
            await DiscoverAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private static bool CooldownElapsed()
    {
        var lastTicks = Preferences.Default.Get(LastAttemptKey, 0L);
        if (lastTicks == 0L)
            return true;

        // If the last attempt was 10 minutes ago, 10 is not more than 15 and this returns false;
        // after 16 minutes it returns true.
        return DateTime.UtcNow - new DateTime(lastTicks, DateTimeKind.Utc) > Cooldown;
    }

    private static async Task DiscoverAsync()
    {
        // The time is stored before fetching, so a failed or slow fetch still starts the cooldown.
        Preferences.Default.Set(LastAttemptKey, DateTime.UtcNow.Ticks);

        var ip = await TryFetchFromChannelAsync(ChannelHandle);
        if (ip is null)
            return;

        if (ip == ApiConfig.OverrideIp)
            return;

        ApiConfig.OverrideIp = ip;
        // Resetting the count after switching addresses means three new failures are needed before
        // the next discovery.
        Interlocked.Exchange(ref _failureCount, 0);
    }

    private static async Task<string?> TryFetchFromChannelAsync(string channel)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var page = await client.GetStringAsync("https://t.me/s/" + channel);
            // The pattern allows one HTML tag between the marker and the address, and the last
            // match on the page wins.
            var candidate = IpPattern.Matches(page).LastOrDefault()?.Groups[1].Value;

            if (candidate is null || !IPAddress.TryParse(candidate, out var address))
                return null;

            return IsUsableAddress(address) ? candidate : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Только публичный IPv4: без loopback, частных и link-local диапазонов.</summary>
    private static bool IsUsableAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
            return false;

        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
            return false;

        // For example, 172.20.x.x and 169.254.x.x are rejected, while 172.32.x.x and 169.1.x.x are
        // accepted.
        return bytes[0] switch
        {
            0 or 10 or 127 => false,
            169 => bytes[1] != 254,
            172 => bytes[1] is < 16 or > 31,
            192 => bytes[1] != 168,
            _ => true
        };
    }
}
