/*
 * Loads and saves AsicTesterSettings, appends recent operation errors, and resolves which
 * credential profile and credential apply. SettingsChanged lets listeners react when settings
 * change.
 */
using System.Threading;
using System.Threading.Tasks;
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAsicTesterSettingsService
{
    event EventHandler? SettingsChanged;
    Task<AsicTesterSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AsicTesterSettings settings, CancellationToken cancellationToken = default);
    Task AddRecentErrorAsync(AsicOperationError operationError, CancellationToken cancellationToken = default);
    AsicCredential? ResolveCredential(AsicTesterSettings settings, string? credentialProfileId);
    /// <summary>
    /// Resolution takes the miner's IP and its own optional profile id, and both may be null. The
    /// nullable results let callers handle the case where nothing resolves.
    /// </summary>
    string? ResolveCredentialProfileIdForMiner(AsicTesterSettings settings, string? ipAddress, string? minerCredentialProfileId = null);
    AsicCredential? ResolveCredentialForMiner(AsicTesterSettings settings, string? ipAddress, string? minerCredentialProfileId = null);
}
