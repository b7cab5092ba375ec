/*
 * What a maintenance window covers, where Pool is an alias of MiningPool.
 */
namespace AlveTia.Core.Models;

public enum MaintenanceScope
{
    Site,
    Zone,
    Device,
    MiningPool,
    Pool = MiningPool
}
