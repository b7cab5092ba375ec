using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Helpers;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Stores the zones' display order through ZoneOrdering, for the dashboard page and the zone
/// views.
/// </summary>
public static class ZoneOrderPersistence
{
    /// <summary>Renumbers every parent's children 10, 20, 30… and saves only when something changed.</summary>
    public static async Task NormalizeDisplayOrdersAsync(TalraRaDbContext dbContext, CancellationToken cancellationToken = default)
    {
        var zones = await dbContext.Zones.ToListAsync(cancellationToken);
        if (ZoneOrdering.NormalizeDisplayOrders(zones))
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Saves the order of one parent's children (null for the top level). Returns false, saving
    /// nothing, unless the ids name each of those children exactly once.
    /// </summary>
    public static async Task<bool> SaveSiblingOrderAsync(
        TalraRaDbContext dbContext,
        int? parentZoneId,
        IReadOnlyList<int> orderedZoneIds,
        CancellationToken cancellationToken = default)
    {
        var zones = await dbContext.Zones.ToListAsync(cancellationToken);
        if (!ZoneOrdering.ApplySiblingOrder(zones, parentZoneId, orderedZoneIds))
        {
            return false;
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }
}
