/*
 * Holds one usage report as settable properties: a local date range, string scope, grain and time
 * zone id, a UTC generation time, one totals object, and lists of periods, zones, devices, hourly
 * entries and coverage warnings.
 */
using System;
using System.Collections.Generic;

namespace AlveTia.Core.Models.Api;

public sealed class UsageReportDto
{
    public DateOnly StartLocalDate { get; set; }

    public DateOnly EndLocalDate { get; set; }

    public string Scope { get; set; } = string.Empty;

    public string ScopeName { get; set; } = string.Empty;

    public string Grain { get; set; } = string.Empty;

    public string TimeZoneId { get; set; } = string.Empty;

    public DateTime GeneratedAtUtc { get; set; }

    public bool IncludesEstimatedEnergy { get; set; }

    /// <summary>
    /// Totals and each list start as new empty instances rather than null, though any setter can
    /// still replace them.
    /// </summary>
    public UsageTotalsDto Totals { get; set; } = new();

    public List<UsagePeriodDto> Periods { get; set; } = [];

    public List<UsageScopeDto> Zones { get; set; } = [];

    public List<UsageScopeDto> Devices { get; set; } = [];

    public List<UsageHourDto> HourlyProfile { get; set; } = [];

    public List<UsageCoverageDto> CoverageWarnings { get; set; } = [];
}
