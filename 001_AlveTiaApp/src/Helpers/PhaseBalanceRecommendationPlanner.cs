/*
 * Turns per-device phase balance items into a ranked list of balancing suggestions for devices and
 * for zones. Build takes the devices at or above the watch threshold and labels each by severity
 * and by how persistent its imbalance is in its trend history. It then adds zone suggestions built
 * from summed phase currents, and sorts and caps the combined list. Each imbalance here is the
 * max-minus-min spread over the mean of the positive phase currents. The improvement estimate
 * repeats that calculation after moving half the gap from the heaviest phase to the lightest.
 */
using AlveTia.App.ViewModels;

namespace AlveTia.App.Helpers;

public sealed class PhaseBalanceRecommendation
{
    /// <summary>
    /// Scope is "Device" or "Zone"; the final ordering compares it as text, so device entries come
    /// before zone entries when all earlier keys tie.
    /// </summary>
    public string Scope { get; init; } = string.Empty;
    public string TargetName { get; init; } = string.Empty;
    public string ZoneName { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public string PersistenceLabel { get; init; } = string.Empty;
    /// <summary>
    /// "-" matches what GetLightestPhase returns when no phase carries current.
    /// </summary>
    public string HeaviestPhase { get; init; } = "-";
    public string LightestPhase { get; init; } = "-";
    public double CurrentImbalancePercent { get; init; }
    public double EstimatedImprovementPercent { get; init; }
    public string Recommendation { get; init; } = string.Empty;
}

public static class PhaseBalanceRecommendationPlanner
{
    /// <summary>
    /// Percent imbalance at which a device or zone enters the list and at which a history point
    /// counts toward persistence; StrongThreshold splits High from Watch severity.
    /// </summary>
    private const double WatchThreshold = 10;
    private const double StrongThreshold = 20;

    public static IReadOnlyList<PhaseBalanceRecommendation> Build(
        IReadOnlyList<PhaseBalanceItem> items,
        IReadOnlyDictionary<int, IReadOnlyList<PhaseBalanceTrendPoint>> trendHistory,
        int maxRecommendations = 8)
    {
        var deviceRecommendations = new List<PhaseBalanceRecommendation>();

        foreach (var item in items.Where(item => item.ImbalancePercent >= WatchThreshold))
        {
            // A device with no history entry gets an empty list and is therefore labelled "Needs
            // confirmation".
            trendHistory.TryGetValue(item.DeviceId, out var history);

            deviceRecommendations.Add(new PhaseBalanceRecommendation
            {
                Scope = "Device",
                TargetName = item.DeviceName,
                ZoneName = item.ZoneName,
                Severity = GetSeverity(item.ImbalancePercent),
                PersistenceLabel = ClassifyTrend(item.ImbalancePercent, history ?? Array.Empty<PhaseBalanceTrendPoint>()),
                HeaviestPhase = item.HeaviestPhase,
                LightestPhase = item.LightestPhase,
                CurrentImbalancePercent = item.ImbalancePercent,
                EstimatedImprovementPercent = EstimateImprovementPercent(
                    item.PhaseA,
                    item.PhaseB,
                    item.PhaseC,
                    item.HeaviestPhase,
                    item.LightestPhase),
                Recommendation = $"Review {item.DeviceName}: redistribute load from phase {item.HeaviestPhase} toward phase {item.LightestPhase}."
            });
        }

        var zoneRecommendations = BuildZoneRecommendations(items);

        // Ranking keys in order: High before Watch, Persistent first, larger imbalance, then Scope
        // and name so ties keep a fixed order. Take keeps at least one entry even when
        // maxRecommendations is 0 or negative.
        return deviceRecommendations
            .Concat(zoneRecommendations)
            .OrderByDescending(item => GetSeverityRank(item.Severity))
            .ThenByDescending(item => item.PersistenceLabel == "Persistent")
            .ThenByDescending(item => item.CurrentImbalancePercent)
            .ThenBy(item => item.Scope)
            .ThenBy(item => item.TargetName)
            .Take(Math.Max(maxRecommendations, 1))
            .ToList();
    }

    public static string ClassifyTrend(double currentImbalancePercent, IReadOnlyList<PhaseBalanceTrendPoint> history)
    {
        if (currentImbalancePercent < WatchThreshold)
            return "Balanced now";

        // Fewer than three history points are too few to judge persistence.
        if (history.Count < 3)
            return "Needs confirmation";

        // Only the six newest points are weighed; the current reading passed in is not counted
        // among them.
        var recentWindow = history
            .OrderByDescending(point => point.TimestampUtc)
            .Take(6)
            .ToList();

        var watchCount = recentWindow.Count(point => point.ImbalancePercent >= WatchThreshold);
        // The share needed is 60 percent, rounded up: six points need 4 at or above the threshold
        // (ceil 3.6), and three points need 2 (ceil 1.8).
        return watchCount >= Math.Ceiling(recentWindow.Count * 0.6)
            ? "Persistent"
            : "Short-term spike";
    }

    private static IEnumerable<PhaseBalanceRecommendation> BuildZoneRecommendations(IReadOnlyList<PhaseBalanceItem> items)
    {
        // Blank zone names are skipped, and grouping uses default string equality, so names that
        // differ only in case form separate zones.
        return items
            .Where(item => !string.IsNullOrWhiteSpace(item.ZoneName))
            .GroupBy(item => item.ZoneName)
            .Select(group =>
            {
                var phaseA = group.Sum(item => item.PhaseA);
                var phaseB = group.Sum(item => item.PhaseB);
                var phaseC = group.Sum(item => item.PhaseC);
                // Summing each phase across the zone lets opposite device imbalances cancel, so a
                // zone can stay below the threshold while its devices do not.
                var imbalancePercent = CalculateImbalancePercent(phaseA, phaseB, phaseC);

                if (imbalancePercent < WatchThreshold)
                    return null;

                var heaviestPhase = GetHeaviestPhase(phaseA, phaseB, phaseC);
                var lightestPhase = GetLightestPhase(phaseA, phaseB, phaseC);
                // The contributor named in the text is the device drawing the most current on the
                // zone's heaviest phase.
                var heaviestContributor = group
                    .OrderByDescending(item => GetPhaseCurrent(item, heaviestPhase))
                    .FirstOrDefault();

                return new PhaseBalanceRecommendation
                {
                    Scope = "Zone",
                    TargetName = group.Key,
                    ZoneName = group.Key,
                    Severity = GetSeverity(imbalancePercent),
                    PersistenceLabel = "Zone aggregate",
                    HeaviestPhase = heaviestPhase,
                    LightestPhase = lightestPhase,
                    CurrentImbalancePercent = imbalancePercent,
                    EstimatedImprovementPercent = EstimateImprovementPercent(phaseA, phaseB, phaseC, heaviestPhase, lightestPhase),
                    Recommendation = heaviestContributor == null
                        ? $"Review zone {group.Key}: redistribute load from phase {heaviestPhase} toward phase {lightestPhase}."
                        : $"Review zone {group.Key}: {heaviestContributor.DeviceName} is the largest phase {heaviestPhase} contributor; move load toward phase {lightestPhase}."
                };
            })
            .Where(recommendation => recommendation != null)
            .Select(recommendation => recommendation!);
    }

    private static double EstimateImprovementPercent(
        double phaseA,
        double phaseB,
        double phaseC,
        string heaviestPhase,
        string lightestPhase)
    {
        var currentImbalance = CalculateImbalancePercent(phaseA, phaseB, phaseC);
        // Balanced input, including all phases at zero, gives no improvement.
        if (currentImbalance <= 0)
            return 0;

        var adjusted = new Dictionary<string, double>
        {
            ["A"] = Math.Max(phaseA, 0),
            ["B"] = Math.Max(phaseB, 0),
            ["C"] = Math.Max(phaseC, 0)
        };

        // Phase names other than A, B or C, such as "-", yield 0.
        if (!adjusted.TryGetValue(heaviestPhase, out var heaviestValue) ||
            !adjusted.TryGetValue(lightestPhase, out var lightestValue))
        {
            return 0;
        }

        // Example: with 30, 20 and 10 amps, A heaviest and C lightest, 10 amps move and give 20,
        // 20, 20; the imbalance drops from 100 to 0, so the estimate is 100 points.
        var shiftMagnitude = Math.Max((heaviestValue - lightestValue) / 2.0, 0);
        if (shiftMagnitude <= 0)
            return 0;

        adjusted[heaviestPhase] = Math.Max(heaviestValue - shiftMagnitude, 0);
        adjusted[lightestPhase] = lightestValue + shiftMagnitude;

        var improvedImbalance = CalculateImbalancePercent(adjusted["A"], adjusted["B"], adjusted["C"]);
        return Math.Max(currentImbalance - improvedImbalance, 0);
    }

    private static double CalculateImbalancePercent(double phaseA, double phaseB, double phaseC)
    {
        // Non-positive phases are left out, so a single loaded phase gives max equal to min and 0
        // percent.
        var phases = new[] { phaseA, phaseB, phaseC }
            .Where(value => value > 0)
            .ToList();

        if (phases.Count == 0)
            return 0;

        var average = phases.Average();
        if (average <= 0)
            return 0;

        return ((phases.Max() - phases.Min()) / average) * 100.0;
    }

    /// <summary>
    /// Ties go to the earlier letter because the sort is stable.
    /// </summary>
    private static string GetHeaviestPhase(double phaseA, double phaseB, double phaseC)
        => new[]
        {
            ("A", phaseA),
            ("B", phaseB),
            ("C", phaseC)
        }.OrderByDescending(item => item.Item2).First().Item1;

    /// <summary>
    /// Zero phases are skipped; if none is positive, the default tuple has a null name and "-" is
    /// returned.
    /// </summary>
    private static string GetLightestPhase(double phaseA, double phaseB, double phaseC)
        => new[]
        {
            ("A", phaseA),
            ("B", phaseB),
            ("C", phaseC)
        }
        .Where(item => item.Item2 > 0)
        .OrderBy(item => item.Item2)
        .FirstOrDefault().Item1 ?? "-";

    /// <summary>
    /// Unknown phase names read as 0 current.
    /// </summary>
    private static double GetPhaseCurrent(PhaseBalanceItem item, string phase) => phase switch
    {
        "A" => item.PhaseA,
        "B" => item.PhaseB,
        "C" => item.PhaseC,
        _ => 0
    };

    /// <summary>
    /// Callers only pass values at or above WatchThreshold, so in practice only High and Watch come
    /// out of this method.
    /// </summary>
    private static string GetSeverity(double imbalancePercent)
        => imbalancePercent >= StrongThreshold ? "High" : "Watch";

    private static int GetSeverityRank(string severity) => severity switch
    {
        "High" => 2,
        "Watch" => 1,
        _ => 0
    };
}
