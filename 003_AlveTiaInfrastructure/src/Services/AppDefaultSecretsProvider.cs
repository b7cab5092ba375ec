using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The built-in secrets used where a site has configured none. They hold no real keys or
/// passwords: every value is empty, except cloud storage, which carries the placeholders of
/// CloudConfig until the site enters its own.
/// </summary>
public sealed class AppDefaultSecretsProvider : IAppDefaultSecretsProvider
{
    public AppDefaultSecrets GetDefaults() => new()
    {
        CloudStorage = new CloudStorageSettings
        {
            ServiceUrl = CloudConfig.ServiceUrl,
            BucketName = CloudConfig.BucketName,
            AccessKey = CloudConfig.AccessKey,
            SecretKey = CloudConfig.SecretKey
        }
    };
}
