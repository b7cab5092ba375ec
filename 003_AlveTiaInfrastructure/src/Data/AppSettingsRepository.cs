using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Data;

/// <summary>
/// Holds the site's single settings row (Id 1) with its scan ranges.
/// </summary>
public class AppSettingsRepository : IAppSettingsRepository
{
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

    public AppSettingsRepository(IDbContextFactory<TalraRaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns the first settings row, or stores and returns a new one (Id 1, a new SiteId and the
    /// defaults of SiteSettings) when the table is empty.
    /// </summary>
    public async Task<SiteSettings> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var settings = await context.SiteSettings
            .AsNoTracking()
            .Include(s => s.ScanRanges)
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (settings is not null)
        {
            return settings;
        }

        settings = new SiteSettings { Id = 1, SiteId = Guid.NewGuid() };
        context.SiteSettings.Add(settings);
        await context.SaveChangesAsync(cancellationToken);
        return settings;
    }

    public async Task SaveAsync(SiteSettings settings, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Update inserts the row (and new scan ranges) when its key is unset and overwrites it
        // otherwise.
        context.SiteSettings.Update(settings);
        await context.SaveChangesAsync(cancellationToken);
    }
}
