/*
 * Reads status and the worker list for a MiningPool; the status result is nullable.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IMinerSource
{
    Task<PoolStatusDto?> GetStatusAsync(MiningPool pool, CancellationToken ct = default);
    Task<List<WorkerDto>> GetWorkersAsync(MiningPool pool, CancellationToken ct);
}
