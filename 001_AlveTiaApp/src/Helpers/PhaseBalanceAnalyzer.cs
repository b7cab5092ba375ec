/*
 * Scores the electrical quality of one three-phase reading from its per-phase currents, voltages,
 * power factor and online flag, and turns the score into a display assessment. Evaluate keeps only
 * the phases carrying current and derives the current imbalance and voltage spread from them. It
 * then subtracts penalties from 100 and maps the clamped score to a label and color through the
 * local classify function. BuildRecommendation picks one text from the same measurements, using
 * its own thresholds, which differ from the scoring bands.
 */
using AlveTia.Core.Models.Obnefen;

namespace AlveTia.App.Helpers;

public static class PhaseBalanceAnalyzer
{
    public static PhaseBalanceAssessment Evaluate(ObnefenReading reading)
    {
        // Phases with zero or negative current are dropped, so an unloaded phase neither becomes
        // the lightest phase nor pulls down the average.
        var phases = new[]
        {
            new PhaseMetric("A", reading.AmpsA, reading.VoltsA),
            new PhaseMetric("B", reading.AmpsB, reading.VoltsB),
            new PhaseMetric("C", reading.AmpsC, reading.VoltsC)
        }.Where(p => p.Current > 0).ToList();

        // With no loaded phase no ratio can be computed, so only the power factor and a fixed
        // score are set: 70 when online, 40 when offline.
        if (phases.Count == 0)
        {
            return new PhaseBalanceAssessment
            {
                PowerFactor = reading.PowerFactor,
                QualityScore = reading.IsOnline ? 70 : 40,
                QualityLabel = reading.IsOnline ? "Limited Data" : "Offline",
                QualityColor = reading.IsOnline ? "#F4C95D" : "#FF6B6B",
                Recommendation = reading.IsOnline
                    ? "Live telemetry is present, but no active phase current is available yet."
                    : "Device is offline. Restore telemetry before trusting phase recommendations."
            };
        }

        var averageCurrent = phases.Average(p => p.Current);
        var maxCurrent = phases.Max(p => p.Current);
        var minCurrent = phases.Min(p => p.Current);
        // The spread is taken relative to the mean: currents 10, 12 and 14 give (14 - 10) / 12 =
        // 33.3 percent, which falls in the top penalty band.
        var imbalancePercent = averageCurrent > 0 ? ((maxCurrent - minCurrent) / averageCurrent) * 100.0 : 0;

        // With fewer than two loaded phases that report a voltage, the spread stays 0 and costs
        // nothing.
        var voltagePhases = phases.Where(p => p.Voltage > 0).ToList();
        var voltageSpread = voltagePhases.Count > 1
            ? voltagePhases.Max(p => p.Voltage) - voltagePhases.Min(p => p.Voltage)
            : 0;

        var score = 100;
        if (!reading.IsOnline) score -= 35;
        if (imbalancePercent >= 25) score -= 35;
        else if (imbalancePercent >= 15) score -= 22;
        else if (imbalancePercent >= 10) score -= 10;

        if (voltageSpread >= 12) score -= 20;
        else if (voltageSpread >= 6) score -= 10;

        // A power factor of 0 or below is treated as not reported and brings no penalty.
        if (reading.PowerFactor > 0 && reading.PowerFactor < 0.80) score -= 18;
        else if (reading.PowerFactor > 0 && reading.PowerFactor < 0.90) score -= 10;

        // Penalties can exceed 100: offline, 33 percent imbalance, a 12 volt spread and power
        // factor 0.75 give 100 - 35 - 35 - 20 - 18 = -8, clamped to 0 (Critical).
        score = Math.Clamp(score, 0, 100);

        // On equal currents the stable sorts pick the earlier phase in A, B, C order as both
        // heaviest and lightest.
        var heaviestPhase = phases.OrderByDescending(p => p.Current).First().Name;
        var lightestPhase = phases.OrderBy(p => p.Current).First().Name;
        var (label, color) = classify(score);
        var recommendation = BuildRecommendation(imbalancePercent, voltageSpread, reading.PowerFactor, heaviestPhase, lightestPhase, reading.IsOnline);

        return new PhaseBalanceAssessment
        {
            ImbalancePercent = imbalancePercent,
            VoltageSpread = voltageSpread,
            AverageCurrent = averageCurrent,
            PowerFactor = reading.PowerFactor,
            QualityScore = score,
            QualityLabel = label,
            QualityColor = color,
            Recommendation = recommendation,
            HeaviestPhase = heaviestPhase,
            LightestPhase = lightestPhase
        };

        static (string Label, string Color) classify(int score) => score switch
        {
            >= 90 => ("Excellent", "#7ED957"),
            >= 75 => ("Healthy", "#A7D96B"),
            >= 55 => ("Watch", "#F4C95D"),
            >= 35 => ("Warning", "#F2994A"),
            _ => ("Critical", "#FF6B6B")
        };
    }

    private static string BuildRecommendation(
        double imbalancePercent,
        double voltageSpread,
        double powerFactor,
        string heaviestPhase,
        string lightestPhase,
        bool isOnline)
    {
        // The first matching rule wins, so being offline hides every other finding, and a 20
        // percent imbalance is reported ahead of any voltage or power factor issue.
        if (!isOnline)
            return "Device is offline. Restore live telemetry before making balancing changes.";

        if (imbalancePercent >= 20)
            return $"Shift load away from phase {heaviestPhase} toward phase {lightestPhase}. This device is showing a strong current imbalance.";

        if (imbalancePercent >= 10)
            return $"Monitor phase {heaviestPhase} and consider redistributing circuits toward phase {lightestPhase} during the next maintenance window.";

        if (voltageSpread >= 8)
            return "Voltage spread is elevated. Check upstream terminations, supply quality, and recent panel work before the imbalance worsens.";

        if (powerFactor > 0 && powerFactor < 0.90)
            return "Power factor is lower than expected. Review harmonics, supply quality, and any recent equipment changes on this feed.";

        return "Phase loading looks balanced. No balancing action is recommended right now.";
    }

    private sealed record PhaseMetric(string Name, double Current, double Voltage);
}
