/*
 * Returns one EffectivePowerSnapshot on request, with no state or events.
 */
namespace AlveTia.Core.Interfaces;

public interface IEffectivePowerService
{
    Task<Models.EffectivePowerSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
