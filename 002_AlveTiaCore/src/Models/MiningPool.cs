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
    Antpool = 8,
    Crusio = 9,
    Watcher = 99,
    BraiinsPool = Braiins,
    F2pool = F2Pool,
    ViaBtc = Viabtc,
    OCEAN = Ocean
}

public enum PoolStatus
{
    Online,
    Offline,
    Degraded,
    Active = Online,
    Warning = Degraded
}

/// <summary>
/// A watched pool account. Hashrates are in TH/s; MiningProfileCatalog converts them to the
/// profile's own unit.
/// </summary>
public class MiningPool
{
    public int Id { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public MiningPoolType Type { get; set; }
    /// <summary>Plain key as entered; stored protected in ApiKeyEncrypted.</summary>
    public string ApiKey { get; set; } = string.Empty;
    public string ApiKeyEncrypted { get; set; } = string.Empty;
    /// <summary>Account, sub-account or watcher URL, depending on the pool type.</summary>
    public string Identifier { get; set; } = string.Empty;
    /// <summary>Regular expression whose Zone group maps a worker name to a zone.</summary>
    public string WorkerNamePattern { get; set; } = string.Empty;
    public string MiningProfileCode { get; set; } = "BTC";
    public double ExpectedHashrate { get; set; }
    public double LastHashrate { get; set; }
    public DateTime? LastUpdated { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>One poll of a pool: hashrate in TH/s, active workers and status.</summary>
public class PoolHistory
{
    public int Id { get; set; }
    public int PoolId { get; set; }
    public DateTime Timestamp { get; set; }
    public double Hashrate { get; set; }
    public int ActiveWorkers { get; set; }
    public PoolStatus Status { get; set; }
}

/// <summary>A worker seen on a pool, optionally assigned to a zone.</summary>
public class Worker
{
    public int Id { get; set; }
    public int PoolId { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Hashrate { get; set; }
    public WorkerStatus Status { get; set; }
    public DateTime LastSeen { get; set; }
    public int? ZoneId { get; set; }
}

/// <summary>A worker as a pool reports it.</summary>
public class WorkerDto
{
    public string Name { get; set; } = string.Empty;
    public double Hashrate { get; set; }
    public WorkerStatus Status { get; set; }
    public DateTime? LastSeen { get; set; }
}

/// <summary>A pool's status as its source reports it; Workers is null when the source lists none.</summary>
public class PoolStatusDto
{
    public double Hashrate { get; set; }
    public int ActiveWorkers { get; set; }
    public PoolStatus Status { get; set; }
    public List<WorkerDto>? Workers { get; set; }
}
