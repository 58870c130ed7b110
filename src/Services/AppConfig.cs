/*
 * Holds version thresholds, links and a notice in one positional record with value equality.
 */
namespace DalroTo.Services;

/// <summary>
/// When omitted, the Windows code defaults to 0, its name to empty, its setup URL to null.
/// </summary>
public sealed record AppConfig(
    int MinVersionCode,
    int LatestVersionCode,
    string LatestVersionName,
    string ApkUrl,
    string BuyUrl,
    string SupportUrl,
    string TermsUrl,
    string PrivacyUrl,
    string Notice,
    int WindowsLatestVersionCode = 0,
    string WindowsLatestVersionName = "",
    string? WindowsSetupUrl = null);
