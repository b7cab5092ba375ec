/*
 * How much a cloud restore brings back, where the last two names are aliases.
 */
namespace AlveTia.Core.Models;

public enum CloudRestoreMode
{
    SettingsOnly,
    SettingsAndRecentData,
    SettingsAndAllHistory,
    FullDatabase,
    SettingsAndRecentMetrics = SettingsAndRecentData,
    SettingsAndAllRecordedHistory = SettingsAndAllHistory
}
