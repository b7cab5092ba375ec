using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

/// <summary>
/// Every send method reports failure through its return value.
/// </summary>
public interface IAlertService
{
    /// <summary>Sends a message to Telegram. The optional override parameters let a
    /// caller use connectivity-test settings without persisting them first. The
    /// ThreadId override targets a single topic inside a Topics-enabled group.</summary>
    Task<bool> SendTelegramMessageAsync(string message, string? overrideChatId = null, string? overrideToken = null, string? overrideThreadId = null);

    /// <summary>
    /// Sends an email. When <paramref name="settingsOverride"/> is supplied the
    /// settings come from it; otherwise the saved settings are used.
    /// <paramref name="isHtml"/> sends the body as HTML.
    /// <paramref name="attachments"/> is an optional set of report attachments.
    /// </summary>
    Task<bool> SendEmailAsync(
        string subject,
        string body,
        SiteSettings? settingsOverride = null,
        bool isHtml = false,
        IReadOnlyCollection<ReportAttachment>? attachments = null);

    /// <summary>
    /// Sends a connectivity-test email and reports the result.
    /// </summary>
    Task<EmailSendResult> TestEmailAsync(
        string subject,
        string body,
        SiteSettings? settingsOverride = null);

    /// <summary>
    /// Sends a message to a Discord channel through a webhook URL. The optional
    /// override lets a caller use a connectivity-test webhook without
    /// persisting it first.
    /// </summary>
    Task<bool> SendDiscordMessageAsync(string message, string? webhookUrlOverride = null);

    /// <summary>
    /// Unlike the other channels this returns nothing, so a caller cannot tell whether the
    /// notification was shown.
    /// </summary>
    void ShowDesktopNotification(string title, string message);
    /// <summary>
    /// EncryptString and DecryptString are meant as a pair, so a value stored through one is read
    /// back through the other.
    /// </summary>
    string EncryptString(string plainText);
    string DecryptString(string cipherText);
}
