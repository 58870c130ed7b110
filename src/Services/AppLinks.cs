using Microsoft.Maui.ApplicationModel;

namespace DalroTo.Services;

/// <summary>Внешние ссылки из конфига приложения: покупка, поддержка, условия, конфиденциальность.</summary>
public static class AppLinks
{
    public static string? BuyUrl { get; private set; }
    public static string? SupportUrl { get; private set; }
    public static string? TermsUrl { get; private set; }
    public static string? PrivacyUrl { get; private set; }

    public static bool HasBuy => !string.IsNullOrWhiteSpace(BuyUrl);
    public static bool HasSupport => !string.IsNullOrWhiteSpace(SupportUrl);

    /// <summary>Raised after a config is applied; the banner and the buttons read it again.</summary>
    public static event EventHandler? Changed;

    internal static void Apply(AppConfig config)
    {
        BuyUrl = config.BuyUrl;
        SupportUrl = config.SupportUrl;
        TermsUrl = config.TermsUrl;
        PrivacyUrl = config.PrivacyUrl;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static Task OpenBuyAsync() => OpenAsync(BuyUrl);

    /// <summary>Opens the link in the browser; an empty or bad link does nothing. Never throws.</summary>
    public static async Task OpenAsync(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception exception)
        {
            ConnectLog.Add($"Ссылка не открылась: {exception.Message}");
        }
    }
}
