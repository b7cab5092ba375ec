/*
 * Zone storage: lookup by id, which gives null when the zone is absent, listing all zones, and
 * saving one.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IZoneRepository
{
    Task<Zone?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<List<Zone>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Zone zone, CancellationToken cancellationToken = default);
}
