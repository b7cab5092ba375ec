/*
 * Immutable result of a phase balance check, set once through init accessors. Any text property
 * left out of the initializer keeps its placeholder, such as "Unknown" or "-", and numeric values
 * default to 0.
 */
namespace AlveTia.App.Helpers;

public sealed class PhaseBalanceAssessment
{
    public double ImbalancePercent { get; init; }
    public string QualityLabel { get; init; } = "Unknown";
    public string QualityColor { get; init; } = "#888888";
    public string Recommendation { get; init; } = "No phase recommendation available.";
    public string HeaviestPhase { get; init; } = "-";
    public string LightestPhase { get; init; } = "-";
    public double VoltageSpread { get; init; }
    public double AverageCurrent { get; init; }
    public double PowerFactor { get; init; }
    public int QualityScore { get; init; }
}
