/*
 * Mutable response shapes for usage data. They cover period rows, per-scope rows, per-local-hour
 * rows and daily coverage rows. String properties start empty rather than null. CostUsd,
 * DeltaPercent and the parent-zone fields are nullable so that they can be left unset.
 */
namespace AlveTia.Core.Models.Api;

public sealed class UsagePeriodDto
{
    /// <summary>
    /// DateOnly holds no time or zone. Nothing in the class checks that the end falls on or after
    /// the start.
    /// </summary>
    public DateOnly PeriodStartLocal { get; set; }

    public DateOnly PeriodEndLocal { get; set; }

    public string Label { get; set; } = string.Empty;

    public double KwhTotal { get; set; }

    public double KwhMeasured { get; set; }

    public double KwhEstimated { get; set; }

    public double WattsAvg { get; set; }

    public double WattsPeak { get; set; }

    public double CoverageRatio { get; set; }

    public double? CostUsd { get; set; }

    public string SourceKind { get; set; } = string.Empty;

    public double? DeltaPercent { get; set; }
}

public sealed class UsageScopeDto
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public int? ParentZoneId { get; set; }

    public string? ParentZoneName { get; set; }

    public int Depth { get; set; }

    public double KwhTotal { get; set; }

    public double KwhMeasured { get; set; }

    public double KwhEstimated { get; set; }

    public double WattsAvg { get; set; }

    public double WattsPeak { get; set; }

    public double SharePercent { get; set; }

    public double CoverageRatio { get; set; }

    public double? CostUsd { get; set; }

    public string SourceKind { get; set; } = string.Empty;

    public bool IsRolledIntoParent { get; set; }

    public bool IsCoveredByUpstreamMeter { get; set; }
}

public sealed class UsageHourDto
{
    /// <summary>
    /// An int with no range check in this class.
    /// </summary>
    public int LocalHour { get; set; }

    public double KwhTotal { get; set; }

    public double WattsAvg { get; set; }

    public double WattsPeak { get; set; }

    public int DayCount { get; set; }
}

public sealed class UsageCoverageDto
{
    public DateOnly LocalDate { get; set; }

    public string ScopeName { get; set; } = string.Empty;

    /// <summary>
    /// Stored separately from CoverageRatio, and nothing here keeps the three values consistent.
    /// </summary>
    public int CoverageMinutes { get; set; }

    public int ExpectedMinutes { get; set; }

    public double CoverageRatio { get; set; }
}
