/*
 * Immutable record bundling a zone's numeric id with preformatted text for power, capacity,
 * headroom, maintenance and planner advice.
 */
namespace AlveTia.App.Helpers;

/// <summary>
/// Positional record: instances with identical fields compare equal, and copies can change single
/// fields via with-expressions.
/// </summary>
public sealed record ZoneLogbookShortcutContext(
    int ZoneId,
    string ZoneName,
    string FormattedPower,
    string PowerSourceLabel,
    string CapacitySummaryDisplay,
    string HeadroomDisplay,
    string HeadroomStatus,
    string MaintenanceStatusText,
    string PlannerRecommendation);
