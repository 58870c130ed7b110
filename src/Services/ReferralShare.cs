/*
 * Builds an invitation text from the site link and bot link of a ReferralInfo and hands it to the
 * MAUI Share API, which opens the system share sheet. CanShare reports whether at least one link
 * is present, and Text and ShareAsync expect a non-null info.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace DalroTo.Services;

/// <summary>
/// Отправка пригласительной ссылки – через системное окно «Поделиться» Windows (WinRT
/// DataTransferManager из MAUI), чтобы можно было выбрать Telegram, мессенджер или почту.
/// </summary>
public static class ReferralShare
{
    public static bool CanShare(ReferralInfo? info) =>
        info is not null && (!string.IsNullOrEmpty(info.SiteLink) || !string.IsNullOrEmpty(info.BotLink));

    public static string Text(ReferralInfo info)
    {
        var lines = new List<string>
        {
            $"Пользуюсь Doberman — интернет на телефоне работает стабильно. По моей ссылке {info.BonusDays} дней бесплатно:"
        };
        if (!string.IsNullOrEmpty(info.SiteLink)) lines.Add(info.SiteLink);
        // Without a site link the bot link stands alone on its line; with both links it gets a
        // lead-in, so the text has three lines: the intro, the site link and the lead-in line with
        // the bot link.
        if (!string.IsNullOrEmpty(info.BotLink)) lines.Add(string.IsNullOrEmpty(info.SiteLink)
            ? info.BotLink
            : $"Или через Telegram: {info.BotLink}");
        return string.Join("\n", lines);
    }

    public static Task ShareAsync(ReferralInfo info) =>
        Share.Default.RequestAsync(new ShareTextRequest
        {
            Title = "Пригласить друга в Doberman",
            Text = Text(info)
        });
}
