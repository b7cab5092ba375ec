namespace AlveTia.Core.Models;

public enum RuleScope
{
    Site,
    Zone,
    Device,
    MiningPool,
    Pool = MiningPool
}

public enum RuleComparison
{
    Above,
    Below,
    GreaterThanOrEqual,
    LessThanOrEqual
}

/// <summary>
/// DeviceOffline is fixed at 3, leaving 2 unused; later members count on from it, so LowHashrate is
/// 4.
/// </summary>
public enum AlertType
{
    Power,
    Voltage,
    DeviceOffline = 3,
    LowHashrate,
    StepwiseDrop,
    BreakevenAlert,
    EfficiencyAlert,
    DeadMiner,
    HighPower = Power,
    MiningLowHashrate = LowHashrate,
    MiningEfficiencyWarning = EfficiencyAlert
}

/// <summary>A condition watched on a scope or target that raises an alert.</summary>
public class AlertRule
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public AlertType Type { get; set; }
    public RuleScope Scope { get; set; }
    /// <summary>The zone, device or pool watched; null for the site.</summary>
    public int? TargetId { get; set; }
    public RuleComparison Comparison { get; set; }
    public double Threshold { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>An alert raised by a rule; suppressed when its target was under maintenance.</summary>
public class AlertEvent
{
    public int Id { get; set; }
    public int? RuleId { get; set; }
    public AlertType Type { get; set; }
    public RuleScope Scope { get; set; }
    public int? TargetId { get; set; }
    public string Message { get; set; } = string.Empty;
    public double TriggerValue { get; set; }
    public DateTime TriggeredAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    /// <summary>
    /// Follows ResolvedAt. It is stored (the setter is for the database only) so that queries can
    /// filter on it.
    /// </summary>
    public bool IsResolved { get => ResolvedAt != null; private set { } }
    public bool IsSuppressed { get; set; }
    public string? SuppressionReason { get; set; }
    public int? MaintenanceWindowId { get; set; }
}
