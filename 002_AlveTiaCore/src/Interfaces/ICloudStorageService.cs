/*
 * Moves files between local and remote paths, lists directories and files under a prefix, deletes
 * remote paths, and tests the connection. Transfers and the connection test report success as a
 * bool, while DeleteFilesAsync returns no status.
 */
namespace AlveTia.Core.Interfaces;

public interface ICloudStorageService
{
    Task<bool> UploadFileAsync(string localPath, string remotePath, CancellationToken cancellationToken = default);
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
    Task<List<string>> ListDirectoriesAsync(string prefix, CancellationToken cancellationToken = default);
    Task<List<string>> ListFilesAsync(string prefix, CancellationToken cancellationToken = default);
    Task<bool> DownloadFileAsync(string remotePath, string localPath, CancellationToken cancellationToken = default);
    Task DeleteFilesAsync(IReadOnlyList<string> remotePaths, CancellationToken cancellationToken = default);
}
