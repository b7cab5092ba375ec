/*
 * Talks to ASIC miners by IP address. It scans address ranges, reads snapshots, runs commands and
 * writes pool configuration. Every call takes a timeout in milliseconds and an optional
 * AsicCredential. Each call returns a result object rather than a bare value.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAsicBridgeClient
{
    Task<AsicScanResult> ScanAsync(IReadOnlyCollection<AsicScanRange> ranges, int timeoutMs, int maxHosts, AsicCredential? credential = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same inputs as ScanAsync, plus an IProgress that receives AsicScanProgress updates
    /// during the scan.
    /// </summary>
    Task<AsicScanResult> ScanWithProgressAsync(IReadOnlyCollection<AsicScanRange> ranges, int timeoutMs, int maxHosts, IProgress<AsicScanProgress> progress, AsicCredential? credential = null, CancellationToken cancellationToken = default);
    Task<AsicSnapshotResult> GetSnapshotAsync(string ipAddress, int timeoutMs, AsicCredential? credential = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// powerLimitWatts is an optional nullable value passed alongside the command string.
    /// </summary>
    Task<AsicCommandResult> ExecuteCommandAsync(string ipAddress, string command, int timeoutMs, AsicCredential? credential = null, double? powerLimitWatts = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pool groups arrive as a read-only, indexable list of AsicMinerPoolGroupConfig entries, so
    /// their order is preserved.
    /// </summary>
    Task<AsicCommandResult> SetPoolsConfigAsync(string ipAddress, int timeoutMs, IReadOnlyList<AsicMinerPoolGroupConfig> poolGroups, AsicCredential? credential = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a structured AsicMinerActionRequest in place of the raw command string that
    /// ExecuteCommandAsync uses.
    /// </summary>
    Task<AsicCommandResult> ExecuteVnishCommandAsync(string ipAddress, AsicMinerActionRequest request, int timeoutMs, AsicCredential? credential = null, CancellationToken cancellationToken = default);
}
