/*
 * Converts secret strings to and from a protected form, hashes secrets, seeds defaults, and reads
 * secret-backed settings for cloud storage, email, weather, Telegram, Pushover, MQTT, webhooks,
 * mining pools and API keys.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAppSecretsService
{
    string Protect(string plainText);
    string Unprotect(string protectedText);
    string HashSecret(string secret);
    Task SeedDefaultSecretsAsync(CancellationToken cancellationToken = default);
    Task<CloudStorageSettings> GetCloudStorageSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The optional SiteSettings lets a caller pass settings it already holds. When null, the
    /// implementation chooses the source of settings.
    /// </summary>
    Task<EmailDefaultSettings> GetDefaultEmailSettingsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default);
    Task<string?> GetWeatherApiKeyAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default);
    Task<TelegramDefaultSettings> GetTelegramDefaultsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default);
    Task<PushoverDefaultSettings> GetPushoverDefaultsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// These synchronous getters need a SiteSettings, pool or ApiKey instance. Their string results
    /// are nullable, so callers must handle an absent secret.
    /// </summary>
    string? GetWeatherApiKey(SiteSettings settings);
    string? GetMqttPassword(SiteSettings settings);
    string? GetWebhookUrl(SiteSettings settings);
    string? GetDiscordWebhookUrl(SiteSettings settings);
    string? GetMiningPoolApiKey(MiningPool pool);
    string? GetApiKeyValue(ApiKey apiKey);
}
