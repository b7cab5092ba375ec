/*
 * Contract for user messages at success, warning and error level, plus a general notification with
 * optional attribution.
 */
namespace AlveTia.App.Interfaces;

public interface INotificationService
{
    void ShowSuccess(string title, string message);
    void ShowWarning(string title, string message);
    void ShowError(string title, string message);
    void ShowNotification(string title, string message, string? attribution = null);
}
