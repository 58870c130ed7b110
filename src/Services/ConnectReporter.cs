using System.Text.Json;
using DalroTo.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

public sealed record ConnectEventItem(
    Guid? ServerId,
    bool Ok,
    string? Failure,
    string Network,
    string? Carrier,
    string AppVersion,
    long At);

/// <summary>
/// Collects connect successes and failures for servers of a purchased account on the
/// device and uploads them in batches, together with the active network (Wi-Fi vs mobile).
/// </summary>
public sealed class ConnectReporter
{
    private const string QueueKey = "connect_events_queue";
    private const int MaxQueued = 50;
    private static readonly object Gate = new();
    private AuthApiClient _api;
    private int _sending;

    public ConnectReporter(AuthApiClient api) => _api = api;

    /// <summary>Queues an event for a connection via a purchased account (trial connects are ignored).</summary>
    public void Record(ServerModel server, bool ok, string? failure)
    {
        // Events are only kept for servers that come from an account.
        if (!server.IsFromAccount)
            return;

        var network = CurrentNetwork();
        var ev = new ConnectEventItem(
            server.ServerId,
            ok,
            ok ? null : failure,
            network,
            network == "mobile" ? DeviceIdentity.Carrier : null,
            AppInfo.Current.VersionString,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        lock (Gate)
        {
            var q = Load();
            q.Add(ev);
            // Keeps only the newest 50 events, dropping the oldest first, so stored preferences
            // stay bounded while offline.
            if (q.Count > MaxQueued)
                q.RemoveRange(0, q.Count - MaxQueued);
            Save(q);
        }
    }

    /// <summary>Sends the queued events; frees the queue only once the server accepted them.</summary>
    public async Task FlushAsync()
    {
        // Only one flush runs at a time; a second call while a send is in flight returns at once
        // instead of uploading the same batch twice.
        if (Interlocked.Exchange(ref _sending, 1) == 1)
            return;
        try
        {
            List<ConnectEventItem> batch;
            lock (Gate)
                batch = Load().Take(20).ToList();
            if (batch.Count == 0)
                return;
            if (await _api.SendConnectEventsAsync(batch))
            {
                lock (Gate)
                {
                    var q = Load();
                    // Removes each sent event once, by record value equality, so events queued
                    // after the batch was read are kept even if the queue was trimmed meanwhile.
                    foreach (var sent in batch)
                        q.Remove(sent);
                    Save(q);
                }
            }
        }
        catch
        {
            // ignored — events stay queued for the next attempt
        }
        finally
        {
            Interlocked.Exchange(ref _sending, 0);
        }
    }

    internal static string CurrentNetwork()
    {
        try
        {
            var profiles = Connectivity.Current.ConnectionProfiles;
            // Wi-Fi or Ethernet wins over cellular when several profiles are active.
            if (profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet))
                return "wifi";
            if (profiles.Contains(ConnectionProfile.Cellular))
                return "mobile";
        }
        catch
        {
            // ignored
        }

        return "other";
    }

    private static List<ConnectEventItem> Load()
    {
        try
        {
            var raw = Preferences.Default.Get(QueueKey, string.Empty);
            return string.IsNullOrEmpty(raw)
                ? new List<ConnectEventItem>()
                : JsonSerializer.Deserialize<List<ConnectEventItem>>(raw) ?? new List<ConnectEventItem>();
        }
        catch
        {
            // A corrupt or unreadable stored queue is treated as empty and is overwritten on the
            // next save.
            return new List<ConnectEventItem>();
        }
    }

    private static void Save(List<ConnectEventItem> queue) =>
        Preferences.Default.Set(QueueKey, JsonSerializer.Serialize(queue));
}
