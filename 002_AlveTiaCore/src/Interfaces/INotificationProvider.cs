/*
 * A named notification channel with an enabled flag. It sends a message with an optional title.
 */
namespace AlveTia.Core.Interfaces;

public interface INotificationProvider
{
    string Name { get; }
    bool IsEnabled { get; }

    Task SendNotificationAsync(string message, string? title = null);
}
