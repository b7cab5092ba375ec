/*
 * Holds fixed operator-facing state texts as constants. SuppressedAlerts uses singular wording
 * only for a count of exactly 1, so 0 yields "0 active alerts are suppressed by maintenance."
 */
namespace AlveTia.App.Helpers;

public static class OperatorStateLabels
{
    public const string NoTelemetry = "No telemetry yet";
    public const string Online = "Online";
    public const string Offline = "Offline";
    public const string Maintenance = "Maintenance";
    public const string NoCurrentIssues = "No current issues detected.";
    public const string NoEnabledDevicesConfigured = "No enabled devices configured.";

    public static string SuppressedAlerts(int count)
        => count == 1
            ? "1 active alert is suppressed by maintenance."
            : $"{count} active alerts are suppressed by maintenance.";
}
