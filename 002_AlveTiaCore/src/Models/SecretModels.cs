namespace AlveTia.Core.Models;

/// <summary>
/// The built-in values used where a site has configured none. They hold no real keys: empty
/// values, and placeholders for cloud storage.
/// </summary>
public class AppDefaultSecrets
{
    public CloudStorageSettings CloudStorage { get; set; } = new();
    public EmailDefaultSettings Email { get; set; } = new();
    public TelegramDefaultSettings Telegram { get; set; } = new();
    public PushoverDefaultSettings Pushover { get; set; } = new();
    public string WeatherApiKey { get; set; } = string.Empty;
}

/// <summary>Connection to the S3-compatible bucket that holds backups and archived history.</summary>
public class CloudStorageSettings
{
    public string ServiceUrl { get; set; } = string.Empty;
    public string BucketName { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
}

public class EmailDefaultSettings
{
    public bool Enabled { get; set; }
    public string SmtpServer { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string ToAddress { get; set; } = string.Empty;
}

public class TelegramDefaultSettings
{
    public bool Enabled { get; set; }
    public string BotToken { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
    /// <summary>Topic inside a Topics-enabled group; empty for the main chat.</summary>
    public string MessageThreadId { get; set; } = string.Empty;
}

public class PushoverDefaultSettings
{
    public bool Enabled { get; set; }
    public string ApiToken { get; set; } = string.Empty;
    public string UserKey { get; set; } = string.Empty;
}

/// <summary>A key that lets an outside caller use the REST API; the value is stored protected.</summary>
public class ApiKey
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string KeyEncrypted { get; set; } = string.Empty;
    public string KeyHash { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>Whether a test e-mail was accepted, and the server's answer when not.</summary>
public class EmailSendResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
