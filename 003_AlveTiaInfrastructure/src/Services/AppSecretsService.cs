/*
 * Resolves each credential the program uses by reading the site's settings through the settings
 * repository, unprotecting the stored value and falling back to the built-in defaults when it is
 * blank. Encryption and decryption are handed to the injected protector; this class only chooses
 * which value wins. SeedDefaultSecretsAsync copies defaults into empty settings fields, protecting
 * the secret ones, and saves only when a written value is non-empty. The async getters accept
 * already-loaded settings so they can skip the repository call; the synchronous getters need them
 * passed in.
 */
using System.Security.Cryptography;
using System.Text;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Protects secrets through the ISecretProtector and resolves each credential from the site's
/// settings, falling back to the built-in defaults where the site has none.
/// </summary>
public sealed class AppSecretsService : IAppSecretsService
{
    /// <summary>
    /// Performs all protection and unprotection; HashSecret does not use it.
    /// </summary>
    private readonly ISecretProtector _protector;
    private readonly IAppDefaultSecretsProvider _defaultsProvider;
    private readonly IAppSettingsRepository _settingsRepository;

    public AppSecretsService(
        ISecretProtector protector,
        IAppDefaultSecretsProvider defaultsProvider,
        IAppSettingsRepository settingsRepository)
    {
        _protector = protector;
        _defaultsProvider = defaultsProvider;
        _settingsRepository = settingsRepository;
    }

    public string Protect(string plainText) => _protector.Protect(plainText);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);

    /// <summary>The SHA-256 of the UTF-8 text, as upper-case hex; used to compare keys without storing them.</summary>
    public string HashSecret(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// Stores, protected, each default secret the site has no value for, and saves the settings
    /// only when something was written.
    /// </summary>
    public async Task SeedDefaultSecretsAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsRepository.GetOrCreateAsync(cancellationToken);
        var defaults = _defaultsProvider.GetDefaults();
        var changed = false;

        // Each field goes through Seed; a field that already holds any non-empty value is kept
        // exactly as stored.
        settings.WeatherApiKeyEncrypted = Seed(settings.WeatherApiKeyEncrypted, defaults.WeatherApiKey, protect: true);
        settings.EmailPasswordEncrypted = Seed(settings.EmailPasswordEncrypted, defaults.Email.Password, protect: true);
        settings.TelegramBotTokenEncrypted = Seed(settings.TelegramBotTokenEncrypted, defaults.Telegram.BotToken, protect: true);
        settings.PushoverApiTokenEncrypted = Seed(settings.PushoverApiTokenEncrypted, defaults.Pushover.ApiToken, protect: true);
        settings.PushoverUserKeyEncrypted = Seed(settings.PushoverUserKeyEncrypted, defaults.Pushover.UserKey, protect: true);
        settings.CloudAccessKeyEncrypted = Seed(settings.CloudAccessKeyEncrypted, defaults.CloudStorage.AccessKey, protect: true);
        settings.CloudSecretKeyEncrypted = Seed(settings.CloudSecretKeyEncrypted, defaults.CloudStorage.SecretKey, protect: true);
        // The service URL and bucket name are written as given, matching
        // GetCloudStorageSettingsAsync, which reads them without Unprotect.
        settings.CloudServiceUrl = Seed(settings.CloudServiceUrl, defaults.CloudStorage.ServiceUrl, protect: false);
        settings.CloudBucketName = Seed(settings.CloudBucketName, defaults.CloudStorage.BucketName, protect: false);

        // With no field changed, nothing is saved, so repeated calls on a seeded site do not
        // write.
        if (changed)
        {
            await _settingsRepository.SaveAsync(settings, cancellationToken);
        }

        // Seed is a local function that sets the enclosing changed flag. A field counts as changed
        // only when the value it writes has a length above zero, so an empty plain default written
        // into an empty field does not force a save.
        string Seed(string current, string defaultValue, bool protect)
        {
            if (!string.IsNullOrEmpty(current))
            {
                return current;
            }

            var value = protect ? Protect(defaultValue) : defaultValue;
            changed |= value.Length > 0;
            return value;
        }
    }

    /// <summary>The site's bucket when it has entered one, otherwise the defaults.</summary>
    public async Task<CloudStorageSettings> GetCloudStorageSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Each part falls back on its own: a site that has entered only a bucket name gets the
        // default URL and keys together with its own bucket.
        var settings = await _settingsRepository.GetOrCreateAsync(cancellationToken);
        var defaults = _defaultsProvider.GetDefaults().CloudStorage;
        return new CloudStorageSettings
        {
            ServiceUrl = Or(settings.CloudServiceUrl, defaults.ServiceUrl),
            BucketName = Or(settings.CloudBucketName, defaults.BucketName),
            AccessKey = Or(Unprotect(settings.CloudAccessKeyEncrypted), defaults.AccessKey),
            SecretKey = Or(Unprotect(settings.CloudSecretKeyEncrypted), defaults.SecretKey)
        };
    }

    /// <summary>The site's mail server when one is set, otherwise the default e-mail settings.</summary>
    public async Task<EmailDefaultSettings> GetDefaultEmailSettingsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default)
    {
        settings ??= await _settingsRepository.GetOrCreateAsync(cancellationToken);
        // Whether the site has its own mail setup is judged by the SMTP server alone; once a
        // server is set, every e-mail field comes from the site, even a blank one.
        if (string.IsNullOrWhiteSpace(settings.EmailSmtpServer))
        {
            return _defaultsProvider.GetDefaults().Email;
        }

        return new EmailDefaultSettings
        {
            Enabled = settings.EmailEnabled,
            SmtpServer = settings.EmailSmtpServer,
            Port = settings.EmailPort,
            User = settings.EmailUser,
            Password = Unprotect(settings.EmailPasswordEncrypted),
            FromAddress = settings.EmailFromAddress,
            ToAddress = settings.EmailToAddress
        };
    }

    public async Task<string?> GetWeatherApiKeyAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default)
        => GetWeatherApiKey(settings ?? await _settingsRepository.GetOrCreateAsync(cancellationToken));

    /// <summary>The site's bot when it has a token, otherwise the default Telegram settings.</summary>
    public async Task<TelegramDefaultSettings> GetTelegramDefaultsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default)
    {
        settings ??= await _settingsRepository.GetOrCreateAsync(cancellationToken);
        // Telegram is judged by the unprotected token, so a stored value that unprotects to blank
        // falls back to the defaults.
        var token = Unprotect(settings.TelegramBotTokenEncrypted);
        if (string.IsNullOrWhiteSpace(token))
        {
            return _defaultsProvider.GetDefaults().Telegram;
        }

        return new TelegramDefaultSettings
        {
            Enabled = settings.TelegramEnabled,
            BotToken = token,
            ChatId = settings.TelegramChatId,
            MessageThreadId = settings.TelegramMessageThreadId
        };
    }

    /// <summary>The site's Pushover application when it has a token, otherwise the defaults.</summary>
    public async Task<PushoverDefaultSettings> GetPushoverDefaultsAsync(SiteSettings? settings = null, CancellationToken cancellationToken = default)
    {
        settings ??= await _settingsRepository.GetOrCreateAsync(cancellationToken);
        // Only the token decides; with a token present, a blank user key is returned as it is
        // rather than taken from the defaults.
        var token = Unprotect(settings.PushoverApiTokenEncrypted);
        if (string.IsNullOrWhiteSpace(token))
        {
            return _defaultsProvider.GetDefaults().Pushover;
        }

        return new PushoverDefaultSettings
        {
            Enabled = settings.PushoverEnabled,
            ApiToken = token,
            UserKey = Unprotect(settings.PushoverUserKeyEncrypted)
        };
    }

    /// <summary>
    /// Takes the site's key first, then the default; if both are blank, the result is null.
    /// </summary>
    public string? GetWeatherApiKey(SiteSettings settings)
        => NullIfEmpty(Or(Unprotect(settings.WeatherApiKeyEncrypted), _defaultsProvider.GetDefaults().WeatherApiKey));

    /// <summary>
    /// The MQTT password and webhook URLs have no defaults: a blank value becomes null.
    /// </summary>
    public string? GetMqttPassword(SiteSettings settings) => NullIfEmpty(Unprotect(settings.MqttPasswordEncrypted));

    public string? GetWebhookUrl(SiteSettings settings) => NullIfEmpty(Unprotect(settings.WebhookUrlEncrypted));

    public string? GetDiscordWebhookUrl(SiteSettings settings) => NullIfEmpty(Unprotect(settings.DiscordWebhookUrlEncrypted));

    /// <summary>The protected key of the pool, or the plain key it was entered with when none is stored.</summary>
    public string? GetMiningPoolApiKey(MiningPool pool) => NullIfEmpty(Or(Unprotect(pool.ApiKeyEncrypted), pool.ApiKey));

    public string? GetApiKeyValue(ApiKey apiKey) => NullIfEmpty(Unprotect(apiKey.KeyEncrypted));

    /// <summary>
    /// Whitespace-only counts as missing, both here and in NullIfEmpty.
    /// </summary>
    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
