namespace AlveTia.Infrastructure.Data;

/// <summary>
/// Cloudflare R2 stored things
/// </summary>
public static class CloudConfig
{
    /// <summary>
    /// R2 Service url
    /// </summary>
    public const string ServiceUrl = "https://YOUR_ACCOUNT_ID.r2.cloudflarestorage.com";
    /// <summary>
    /// bucket name
    /// </summary>
    public const string BucketName = "power-monitor-app";
    /// <summary>
    /// access key
    /// </summary>
    public const string AccessKey = "YOUR_ACCESS_KEY";
    /// <summary>
    /// secret access key
    /// </summary>
    public const string SecretKey = "YOUR_SECRET_KEY";
}
