/*
 * Immutable record holding a notification's category, title, message and attribution text.
 */
#pragma warning disable IDE0079 // Remove unnecessary suppression

namespace AlveTia.App.Services;

internal sealed record AppNotificationContent(
    string Category,
    string Title,
    string Message,
    string Attribution
);
