/*
 * Gets the site settings record, creating it if needed through GetOrCreateAsync, and persists
 * changes through SaveAsync.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAppSettingsRepository
{
    Task<SiteSettings> GetOrCreateAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(SiteSettings settings, CancellationToken cancellationToken = default);
}
