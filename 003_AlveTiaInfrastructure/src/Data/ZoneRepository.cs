/*
 * Stores and loads Zone entities through a context factory. Each method creates its own
 * short-lived context and disposes it before returning, so no change tracking carries over between
 * calls. Entities that come back are no longer tracked by any context. GetAllAsync orders zones in
 * memory rather than in the query.
 */
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTia.Infrastructure.Data
{
    public class ZoneRepository : IZoneRepository
    {
        /// <summary>
        /// Used in place of a single injected context, so each call gets a fresh context and
        /// concurrent calls do not share one.
        /// </summary>
        private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

        public ZoneRepository(IDbContextFactory<TalraRaDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<Zone?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            return await context.Zones.FirstOrDefaultAsync(z => z.Id == id, cancellationToken);
        }

        public async Task<List<Zone>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Loads the whole Zones table before ordering, so the cost grows with the table's
            // size.
            var zones = await context.Zones.ToListAsync(cancellationToken);
            // Sort on the client.
            return ZoneOrdering.SortForDisplay(zones).ToList();
        }

        public async Task SaveAsync(Zone zone, CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Update attaches the detached zone and marks it modified. If its key still has the
            // default value, EF treats it as new and inserts it.
            context.Zones.Update(zone);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
