using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Stores maintenance windows. A window is active from its start until it is ended or its planned
/// end passes.
/// </summary>
public sealed class MaintenanceService : IMaintenanceService
{
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

    public MaintenanceService(IDbContextFactory<TalraRaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<MaintenanceWindow> StartMaintenanceAsync(
        MaintenanceScope scope,
        int? targetId,
        string? targetName,
        TimeSpan? duration,
        string reason,
        string? notes = null,
        string? createdBy = null,
        CancellationToken cancellationToken = default)
    {
        var nowUtc = DateTime.UtcNow;
        var window = new MaintenanceWindow
        {
            Scope = scope,
            TargetId = targetId,
            TargetName = targetName,
            Reason = reason,
            Notes = notes,
            CreatedBy = createdBy,
            StartedAtUtc = nowUtc,
            EndsAtUtc = duration.HasValue ? nowUtc + duration.Value : null
        };

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        context.MaintenanceWindows.Add(window);
        await context.SaveChangesAsync(cancellationToken);
        return window;
    }

    /// <summary>
    /// Returns false for an unknown window or one already ended; its first end stays recorded.
    /// </summary>
    public async Task<bool> EndMaintenanceAsync(int maintenanceWindowId, string? endedBy = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var window = await context.MaintenanceWindows.FindAsync([maintenanceWindowId], cancellationToken);
        if (window is null || window.EndedAtUtc is not null)
        {
            return false;
        }

        window.EndedAtUtc = DateTime.UtcNow;
        window.EndedBy = endedBy;
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<IReadOnlyList<MaintenanceWindow>> GetActiveWindowsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await Active(context, DateTime.UtcNow)
            .OrderByDescending(w => w.StartedAtUtc)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<MaintenanceWindow>> GetRecentWindowsAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.MaintenanceWindows
            .AsNoTracking()
            .OrderByDescending(w => w.StartedAtUtc)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<MaintenanceWindow?> FindActiveWindowAsync(MaintenanceScope scope, int? targetId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await Active(context, DateTime.UtcNow)
            .Where(w => w.Scope == scope && w.TargetId == targetId)
            .OrderByDescending(w => w.StartedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private static IQueryable<MaintenanceWindow> Active(TalraRaDbContext context, DateTime nowUtc)
        => context.MaintenanceWindows
            .AsNoTracking()
            .Where(w => w.EndedAtUtc == null && (w.EndsAtUtc == null || w.EndsAtUtc > nowUtc));
}
