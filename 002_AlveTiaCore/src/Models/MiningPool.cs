namespace AlveTia.Core.Models;

/// <summary>
/// Numbers are explicit because they are stored; Watcher stays 99, apart from the pools.
/// </summary>
public enum MiningPoolType
{
    Luxor = 0,
    Braiins = 1,
    F2Pool = 2,
    Viabtc = 3,
    Ocean = 4,
    SpiderPool = 5,
    NiceHash = 6,
    SpiderPoolObserver = 7,
    Watcher = 99
}

public enum PoolStatus
{
    Online,
    Offline,
    Degraded
}
