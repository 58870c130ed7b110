/*
 * Immutable records holding referral statistics and account plan state.
 */
namespace DalroTo.Services;

public sealed record ReferralInfo(
    string Code,
    string SiteLink,
    string BotLink,
    int Invited,
    int Paid,
    int BonusDays);

/// <summary>
/// MaxDevices and DevicesUsed default to zero when omitted.
/// </summary>
public sealed record AccountStatus(
    string Email,
    string PlanType,
    DateTimeOffset? ExpiresAt,
    bool HasActiveAccess,
    int MaxDevices = 0,
    int DevicesUsed = 0);
