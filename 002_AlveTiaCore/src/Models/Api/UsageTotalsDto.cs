/*
 * Carries summed usage figures: total, measured and estimated kWh, average and peak watts with the
 * peak time, a coverage ratio, a source kind, and optional cost and comparison values.
 */
using System;

namespace AlveTia.Core.Models.Api;

public sealed class UsageTotalsDto
{
    public double KwhTotal { get; set; }

    public double KwhMeasured { get; set; }

    public double KwhEstimated { get; set; }

    public double WattsAvg { get; set; }

    public double WattsPeak { get; set; }

    public DateTime? PeakAtUtc { get; set; }

    public double CoverageRatio { get; set; }

    public string SourceKind { get; set; } = string.Empty;

    /// <summary>
    /// These four nullable values start as null, while the plain doubles above start at zero.
    /// </summary>
    public double? CostUsd { get; set; }

    public double? AvgPriceUsdPerMwh { get; set; }

    public double? PreviousKwhTotal { get; set; }

    public double? DeltaPercent { get; set; }
}
