/*
 * Commits pending changes in one call, returning an integer, and can be cancelled by token.
 */
namespace AlveTia.Core.Interfaces;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
