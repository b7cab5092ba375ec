namespace AlveTia.Core.Models;

/// <summary>
/// The single settings row of a site (Id 1): identity, polling, pricing thresholds, web server,
/// API, weather, BTC price, MQTT, backup and environment options.
/// </summary>
public class SiteSettings
{
    public int Id { get; set; }
    public Guid SiteId { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public bool SetupCompleted { get; set; }
    /// <summary>Time zone id of the site; empty uses the host's zone (see SiteClock.FromId).</summary>
    public string? TimeZoneId { get; set; }
    public int RefreshRateSeconds { get; set; } = 5;
    public int DiscoveryTimeoutMs { get; set; } = 1500;
    /// <summary>Legacy text form of ScanRanges, kept in step with them.</summary>
    public string DiscoveryCidrRanges { get; set; } = string.Empty;
    public ICollection<ScanRange> ScanRanges { get; set; } = new List<ScanRange>();
    public double CostPerKwh { get; set; } = 0.15;
    public double MaxSitePowerWatts { get; set; }

    // Pricing: thresholds are USD per MWh.
    public bool PricingEnabled { get; set; }
    public string PricingProvider { get; set; } = "ERCOT";
    public string PricingZone { get; set; } = "LZ_NORTH";
    public double PricingPollIntervalMinutes { get; set; } = 2.5;
    public int PricingReminderIntervalMinutes { get; set; } = 30;
    public int PricingSummaryIntervalMinutes { get; set; } = 60;
    public double CurtailThreshold { get; set; } = 50;
    public double ResumeThreshold { get; set; } = 50;
    public double AmazingThreshold { get; set; } = 20;
    public double NegativePriceThreshold { get; set; }
    public bool AutoCurtailEnabled { get; set; }
    public bool IsCurtailed { get; set; }

    // Local web dashboard and REST API.
    public bool IsWebServerEnabled { get; set; } = true;
    public int WebServerPort { get; set; } = 8080;
    public bool ApiEnabled { get; set; }
    public int ApiPort { get; set; } = 5000;

    public bool WeatherEnabled { get; set; }
    /// <summary>"metric" or "imperial".</summary>
    public string WeatherUnits { get; set; } = "metric";
    public double WeatherLatitude { get; set; }
    public double WeatherLongitude { get; set; }

    public bool BtcPriceEnabled { get; set; }
    public int BtcPricePollIntervalMinutes { get; set; } = 5;

    public bool MqttEnabled { get; set; }
    public bool MqttEmbeddedBrokerEnabled { get; set; }
    public string MqttBroker { get; set; } = "localhost";
    public int MqttPort { get; set; } = 1883;
    public string MqttTopicPrefix { get; set; } = "talrara";
    public bool MqttSubscribeEnabled { get; set; }
    public string MqttSubscribeTopic { get; set; } = "talrara/sensors/+/temperature";
    public string WebhookTemplate { get; set; } = string.Empty;

    public string BackupFrequency { get; set; } = "Daily";
    public int BackupRetentionCount { get; set; } = 10;

    // Notification channels, cloud storage and secrets. Columns ending in Encrypted hold values
    // protected by IAppSecretsService.Protect; empty means the built-in default applies.
    public string WeatherApiKeyEncrypted { get; set; } = string.Empty;
    public string MqttUser { get; set; } = string.Empty;
    public string MqttPasswordEncrypted { get; set; } = string.Empty;
    public string WebhookUrlEncrypted { get; set; } = string.Empty;
    public string DiscordWebhookUrlEncrypted { get; set; } = string.Empty;
    public bool EmailEnabled { get; set; }
    public string EmailSmtpServer { get; set; } = string.Empty;
    public int EmailPort { get; set; } = 587;
    public string EmailUser { get; set; } = string.Empty;
    public string EmailPasswordEncrypted { get; set; } = string.Empty;
    public string EmailFromAddress { get; set; } = string.Empty;
    public string EmailToAddress { get; set; } = string.Empty;
    public bool TelegramEnabled { get; set; }
    public string TelegramBotTokenEncrypted { get; set; } = string.Empty;
    public string TelegramChatId { get; set; } = string.Empty;
    public string TelegramMessageThreadId { get; set; } = string.Empty;
    public bool PushoverEnabled { get; set; }
    public string PushoverApiTokenEncrypted { get; set; } = string.Empty;
    public string PushoverUserKeyEncrypted { get; set; } = string.Empty;
    public string CloudServiceUrl { get; set; } = string.Empty;
    public string CloudBucketName { get; set; } = string.Empty;
    public string CloudAccessKeyEncrypted { get; set; } = string.Empty;
    public string CloudSecretKeyEncrypted { get; set; } = string.Empty;

    public bool EnvironmentMonitoringEnabled { get; set; }
    /// <summary>Names of the devices that read the hot and cold aisle temperatures.</summary>
    public string? HotAisleDeviceName { get; set; }
    public string? ColdAisleDeviceName { get; set; }
}
