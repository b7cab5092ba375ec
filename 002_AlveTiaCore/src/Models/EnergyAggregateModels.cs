namespace AlveTia.Core.Models;

public enum EnergyGrain
{
    Hour,
    Day
}

public enum EnergyScopeKind
{
    Site,
    Zone,
    Device
}

/// <summary>
/// Values are bit flags; combine with |, and never add a zero member that would read as All.
/// </summary>
[Flags]
public enum EnergyBackfillSources
{
    LocalHistory = 1,
    CloudArchive = 2,
    All = LocalHistory | CloudArchive,
    Local = LocalHistory,
    Cloud = CloudArchive,
    Archive = CloudArchive
}

/// <summary>Rows written for a day, and periods left alone because they hold better data.</summary>
public sealed record EnergyAggregationOutcome(int RowsWritten, int ProtectedPeriods);

/// <summary>Local dates to rebuild, and from which sources.</summary>
public class EnergyBackfillRequest
{
    public DateOnly StartLocalDate { get; set; }
    public DateOnly EndLocalDate { get; set; }
    public EnergyBackfillSources Sources { get; set; } = EnergyBackfillSources.All;
    /// <summary>Rebuilds days that already have rollups too.</summary>
    public bool Overwrite { get; set; }
}

public class EnergyBackfillResult
{
    public int DaysProcessed { get; set; }
    public int DaysSkipped { get; set; }
    public int DaysFromArchive { get; set; }
    public int RowsWritten { get; set; }
    public int ProtectedPeriods { get; set; }
    public bool IsPartial { get; set; }
    public string? WarningMessage { get; set; }
}

public class EnergyBackfillProgress
{
    public DateOnly CurrentDate { get; set; }
    public int DaysCompleted { get; set; }
    public int TotalDays { get; set; }
    public int RowsWritten { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Energy of one scope (site, zone or device) over one site-local hour or day. A scope, grain and
/// period start identify a row.
/// </summary>
public class EnergyRollup
{
    public int Id { get; set; }
    public EnergyGrain Grain { get; set; }
    public EnergyScopeKind ScopeKind { get; set; }
    /// <summary>Zone or device id; 0 for the site.</summary>
    public int ScopeId { get; set; }
    public int? ParentZoneId { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public DateOnly LocalDate { get; set; }
    /// <summary>Site-local hour of an hourly row; null for a day.</summary>
    public int? LocalHour { get; set; }
    public double WhMeasured { get; set; }
    public double WhEstimated { get; set; }
    public double WhTotal { get; set; }
    public double WattsAvg { get; set; }
    public double WattsMin { get; set; }
    public double WattsPeak { get; set; }
    public DateTime? PeakAtUtc { get; set; }
    public int CoverageMinutes { get; set; }
    public int ExpectedMinutes { get; set; }
    public PowerSourceKind SourceKind { get; set; }
    public double? AvgPriceUsdPerMwh { get; set; }
    public double? CostUsdActual { get; set; }
    public DateTime AggregatedAtUtc { get; set; }
}
