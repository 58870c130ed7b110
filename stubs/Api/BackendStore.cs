// Backend stand-in: the in-memory state of the stand-in for the Doberman API server (accounts,
// tokens, mailed codes, devices, redeem codes, reports, connect events). The subscription stays a
// paywall: only GrantAccess and IssueRedeemCode, called in-process by a test, give access; no HTTP
// route calls them.
using System.Security.Cryptography;

namespace DalroTo.Api;

public sealed record SupportReport(string Email, string Message, string Report, DateTimeOffset At);

public sealed record ConnectEvent(
    string Email, Guid? ServerId, bool Ok, string? Failure, string Network, string? Carrier, string AppVersion, long At);

public sealed class BackendStore
{
    internal sealed class Device
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Key { get; init; }
        public required string Name { get; set; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
    }

    internal sealed class Account
    {
        public required string Email { get; set; }
        public required string Password { get; set; }
        public bool Confirmed { get; set; }
        public string? ConfirmCode { get; set; }
        public string? ResetCode { get; set; }
        public string PlanType { get; set; } = "none";
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? ProvisionedAt { get; set; }
        public int MaxDevices { get; set; } = 3;
        public List<Device> Devices { get; } = new();
        public string ReferralCode { get; } = RandomToken(4);
        public bool HasAccess => ExpiresAt > DateTimeOffset.UtcNow;
    }

    internal readonly object Gate = new();
    internal readonly Dictionary<string, Account> Accounts = new();
    internal readonly Dictionary<string, Account> Tokens = new();
    internal readonly Dictionary<string, int> RedeemCodes = new();
    readonly List<SupportReport> _reports = new();
    readonly List<ConnectEvent> _events = new();
    readonly Dictionary<string, string> _lastCode = new();

    // ---- for tests, in-process only ----

    /// <summary>Gives the account access until the given time (a purchase, as the real backend records it).</summary>
    public void GrantAccess(string email, DateTimeOffset until)
    {
        lock (Gate) Extend(Accounts[Normalize(email)], until);
    }

    /// <summary>Creates a one-time redeem code worth the given days.</summary>
    public string IssueRedeemCode(int days)
    {
        var code = RandomToken(5);
        lock (Gate) RedeemCodes[code] = days;
        return code;
    }

    public void SetMaxDevices(string email, int max)
    {
        lock (Gate) Accounts[Normalize(email)].MaxDevices = max;
    }

    /// <summary>Registers another device on the account, as a sign-in elsewhere would.</summary>
    public void AddDevice(string email, string name)
    {
        lock (Gate) Accounts[Normalize(email)].Devices.Add(new Device { Key = RandomToken(16), Name = name });
    }

    /// <summary>The last code mailed to the address (confirmation or password reset), or null.</summary>
    public string? LastCode(string email)
    {
        lock (Gate) return _lastCode.GetValueOrDefault(Normalize(email));
    }

    public IReadOnlyList<ConnectEvent> ConnectEvents
    {
        get { lock (Gate) return _events.ToList(); }
    }

    public IReadOnlyList<SupportReport> SupportReports
    {
        get { lock (Gate) return _reports.ToList(); }
    }

    // ---- used by the routes, under Gate ----

    internal static string Normalize(string? email) => (email ?? "").Trim().ToLowerInvariant();

    internal static string RandomToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    internal string IssueToken(Account account)
    {
        var token = RandomToken(32);
        Tokens[token] = account;
        return token;
    }

    internal void RevokeTokens(Account account)
    {
        foreach (var token in Tokens.Where(t => t.Value == account).Select(t => t.Key).ToList())
            Tokens.Remove(token);
    }

    /// <summary>Stands in for mail: the letter is one line on the console.</summary>
    internal string Mail(string email, string what)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _lastCode[email] = code;
        Console.WriteLine($"[mail] to {email}: {what} {code}");
        return code;
    }

    internal static void Extend(Account account, DateTimeOffset until)
    {
        if (!account.HasAccess)
            account.ProvisionedAt = DateTimeOffset.UtcNow;
        account.ExpiresAt = until;
        account.PlanType = "paid";
    }

    internal void AddReport(SupportReport report)
    {
        _reports.Add(report);
        Console.WriteLine($"[support] from {report.Email}: {report.Message} (отчёт: {report.Report.Length} символов)");
    }

    internal void AddEvents(IEnumerable<ConnectEvent> events) => _events.AddRange(events);
}
