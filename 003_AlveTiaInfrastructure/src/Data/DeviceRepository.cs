/*
 * Reads and writes Device rows through EF Core, opening a new context from the factory in every
 * method and disposing it before returning. Devices handed out are no longer tracked once their
 * context is gone, so saving goes through a separate context.
 */
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Models;
using AlveTia.Core.Interfaces;

namespace AlveTia.Infrastructure.Data
{
    // مستودع وحدات التحكم الفعلي الذي يتصل بقاعدة بيانات SQLite
    // Controller repository backed by Entity Framework Core
    public class DeviceRepository : IDeviceRepository
    {
        private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

        public DeviceRepository(IDbContextFactory<TalraRaDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<Device?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Yields null when no device has this id.
            return await context.Devices.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        }

        public async Task<List<Device>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            return await context.Devices.ToListAsync(cancellationToken);
        }

        public async Task SaveAsync(Device device, CancellationToken cancellationToken = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Update marks the device as modified so every column is written; with a generated
            // key, a device whose Id is still 0 is inserted instead.
            context.Devices.Update(device);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
