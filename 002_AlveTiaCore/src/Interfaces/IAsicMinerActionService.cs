/*
 * Acts on ASIC miners: it lists fleet state, refreshes one miner by IP, runs a request on one
 * miner, and runs a bulk request. Single-miner calls return AsicMinerActionResult, and the bulk
 * call returns AsicMinerBulkActionResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAsicMinerActionService
{
    Task<IReadOnlyList<AsicFleetMinerState>> GetFleetAsync(CancellationToken cancellationToken = default);
    Task<AsicMinerActionResult> RefreshMinerAsync(string ipAddress, CancellationToken cancellationToken = default);
    Task<AsicMinerActionResult> ExecuteCommandAsync(string ipAddress, AsicMinerActionRequest request, CancellationToken cancellationToken = default);
    Task<AsicMinerBulkActionResult> ExecuteBulkAsync(AsicMinerBulkActionRequest request, CancellationToken cancellationToken = default);
}
