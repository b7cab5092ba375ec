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
