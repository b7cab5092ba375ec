/*
 * Declares two immutable records: one holds a zone's raw electrical load, breaker and phase
 * figures, the other its preformatted text, status and recommendation for display.
 */
namespace AlveTia.App.Helpers;

public sealed record ZoneCapacityTargetCandidate(
    int ZoneId,
    string ZoneName,
    double CurrentWatts,
    double CurrentPeakAmps,
    double BreakerAmps,
    int PhaseCount,
    double NominalVoltage,
    bool IsCurrentZone);

/// <summary>
/// Every display value is a string, so numbers must be formatted before construction.
/// </summary>
public sealed record ZoneCapacityTargetSuggestion(
    int ZoneId,
    string ZoneName,
    bool IsCurrentZone,
    string ProjectedLoadText,
    string ProjectedPeakAmpsText,
    string RemainingHeadroomText,
    string UtilizationText,
    string StatusLabel,
    string StatusColor,
    string Recommendation);
