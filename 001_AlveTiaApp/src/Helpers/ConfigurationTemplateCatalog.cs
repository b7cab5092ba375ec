/*
 * Holds fixed in-memory catalogs of starter site profiles, device driver configurations and alert
 * rules, and turns each kind into preview text. All three lists are built once, the first time the
 * class is touched. Each site profile calls a private factory that fills a SiteSettings object and
 * then attaches one default scan range. Each driver template turns a key/value dictionary into
 * indented JSON. Lookups match keys without regard to case; when nothing matches, they hand back
 * the first entry of the list and return false.
 */
using System.Text.Json;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

/// <summary>
/// Static and stateless apart from the lists, so every caller sees the same template instances.
/// </summary>
public static class ConfigurationTemplateCatalog
{
    /// <summary>
    /// Static field initializers run in the order they appear. This field must stay above
    /// DriverConfigs so that the indented options already exist when CreateDriverTemplate
    /// serializes each config.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Each entry's Settings object is built when the list is created, so its scan range setup has
    /// already run before any caller reads it. TryGetSiteProfile falls back to index 0, so the
    /// local-operations entry is the default.
    /// </summary>
    public static IReadOnlyList<ConfigurationProfileTemplate> SiteProfiles { get; } =
    [
        new ConfigurationProfileTemplate(
            "local-operations",
            "Local Operations Baseline",
            "Desktop-first site with local dashboard, normal polling, manual pricing/weather setup, and a single starter scan range.",
            "SiteSettings",
            CreateLocalOperationsSettings()),

        new ConfigurationProfileTemplate(
            "mining-curtailment",
            "Mining Curtailment Site",
            "Mining-oriented preset with ERCOT pricing, BTC metrics, conservative curtail/restore thresholds, and dashboard visibility enabled.",
            "SiteSettings",
            CreateMiningCurtailmentSettings()),

        new ConfigurationProfileTemplate(
            "integration-ready",
            "Integration Ready Site",
            "Local API, dashboard, MQTT, webhook template, and standard discovery settings for sites that hand data to other tools.",
            "SiteSettings",
            CreateIntegrationReadySettings())
    ];

    /// <summary>
    /// Every config dictionary is stored as indented JSON text in JsonPayload rather than as a
    /// dictionary. The http-pdu-default-admin entry is typed as DeviceType.SnmpPdu, like the two
    /// SNMP entries. TryGetDriverConfig falls back to index 0, the first SNMP entry.
    /// </summary>
    public static IReadOnlyList<DeviceDriverConfigTemplate> DriverConfigs { get; } =
    [
        CreateDriverTemplate(
            "apc-snmp-pdu",
            "APC SNMP PDU",
            "SNMP PDU template using the common APC power OID and public community.",
            DeviceType.SnmpPdu,
            new Dictionary<string, string>
            {
                ["Oid"] = ".1.3.6.1.4.1.318.1.1.12.1.16.0",
                ["Community"] = "public"
            }),

        CreateDriverTemplate(
            "snmp-private-community",
            "SNMP PDU - Private Community",
            "SNMP PDU template using the common APC power OID and private community.",
            DeviceType.SnmpPdu,
            new Dictionary<string, string>
            {
                ["Oid"] = ".1.3.6.1.4.1.318.1.1.12.1.16.0",
                ["Community"] = "private"
            }),

        CreateDriverTemplate(
            "http-pdu-default-admin",
            "HTTP PDU Default Admin",
            "HTTP PDU credential template for devices that use admin/admin until changed.",
            DeviceType.SnmpPdu,
            new Dictionary<string, string>
            {
                ["Username"] = "admin",
                ["Password"] = "admin"
            }),

        CreateDriverTemplate(
            "modbus-tcp-meter",
            "Modbus TCP Meter Starter",
            "Starter Modbus template for documenting unit, register, and data type expectations before driver-specific tuning.",
            DeviceType.Modbus,
            new Dictionary<string, string>
            {
                ["UnitId"] = "1",
                ["Register"] = "0",
                ["DataType"] = "Float32"
            })
    ];

    /// <summary>
    /// The preview shows each rule's threshold, its dwell time in seconds and its cooldown in
    /// minutes, next to the scope, type and comparison enums.
    /// </summary>
    public static IReadOnlyList<AlertRuleTemplate> AlertRules { get; } =
    [
        new AlertRuleTemplate(
            "site-high-power",
            "Site High Power Watch",
            "Site-level high-power rule draft for catching sustained whole-site load above 50 kW.",
            RuleScope.Site,
            AlertType.HighPower,
            RuleComparison.GreaterThanOrEqual,
            50000,
            120,
            30,
            true),

        new AlertRuleTemplate(
            "device-offline",
            "Device Offline Watch",
            "Device-level offline rule draft for alerting when a selected device has been missing for two minutes.",
            RuleScope.Device,
            AlertType.DeviceOffline,
            RuleComparison.GreaterThanOrEqual,
            120,
            120,
            30,
            true),

        new AlertRuleTemplate(
            "mining-low-hashrate",
            "Mining Pool Low Hashrate",
            "Mining-pool rule draft for reviewing a pool when hashrate stays below the configured target.",
            RuleScope.MiningPool,
            AlertType.MiningLowHashrate,
            RuleComparison.LessThanOrEqual,
            90,
            180,
            30,
            true),

        new AlertRuleTemplate(
            "site-efficiency-watch",
            "Site Efficiency Watch",
            "Site-level mining efficiency rule draft for warning when W/TH rises above the expected envelope.",
            RuleScope.Site,
            AlertType.MiningEfficiencyWarning,
            RuleComparison.GreaterThanOrEqual,
            40,
            300,
            60,
            true)
    ];

    public static string BuildProfilePreview(ConfigurationProfileTemplate template)
    {
        // A blank line separates the description from the settings text, which
        // ConfigurationProfileMapper produces from the template's Settings object.
        return template.Description + Environment.NewLine + Environment.NewLine +
               ConfigurationProfileMapper.BuildPreviewText(template.Settings);
    }

    public static string BuildDriverConfigPreview(DeviceDriverConfigTemplate template)
    {
        // The preview has the name and description, a blank line, the device type enum name, and
        // then the stored JSON as is, with its indentation kept.
        return $"{template.Name}{Environment.NewLine}{template.Description}{Environment.NewLine}{Environment.NewLine}" +
               $"Compatible Device Type: {template.DeviceType}{Environment.NewLine}" +
               $"Driver Config:{Environment.NewLine}{template.JsonPayload}";
    }

    public static string BuildAlertRulePreview(AlertRuleTemplate template)
    {
        // N0 adds group separators in the current culture and drops decimals. For the
        // site-high-power rule, assuming it stores 50000, 120 and 30, an en-US machine shows
        // "Comparison: GreaterThanOrEqual 50,000" and "Dwell: 120s | Cooldown: 30m".
        return $"{template.Name}{Environment.NewLine}{template.Description}{Environment.NewLine}{Environment.NewLine}" +
               $"Scope: {template.Scope}{Environment.NewLine}" +
               $"Type: {template.Type}{Environment.NewLine}" +
               $"Comparison: {template.Comparison} {template.Threshold:N0}{Environment.NewLine}" +
               $"Dwell: {template.DwellTimeSeconds:N0}s | Cooldown: {template.CooldownMinutes:N0}m";
    }

    private static ConfigurationProfileTemplate? FindSiteProfile(string key)
    {
        // Ordinal, case-insensitive match, so "Mining-Curtailment" finds the mining-curtailment
        // entry. A null key matches nothing and gives null rather than throwing.
        return SiteProfiles.FirstOrDefault(template => string.Equals(template.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetSiteProfile(string key, out ConfigurationProfileTemplate template)
    {
        // The out value is never null: when the key is unknown, it is set to the first profile, so
        // callers that ignore the return value still get a usable template.
        template = FindSiteProfile(key) ?? SiteProfiles[0];
        // The search runs a second time here; the result only reports whether the key really
        // matched.
        return FindSiteProfile(key) != null;
    }

    public static bool TryGetDriverConfig(string key, out DeviceDriverConfigTemplate template)
    {
        // Same fallback as TryGetSiteProfile: for an unknown key, such as "modbus", the template
        // is the first driver entry and the method returns false.
        template = DriverConfigs.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            ?? DriverConfigs[0];
        return DriverConfigs.Any(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used only while DriverConfigs is being built, so it depends on s_jsonOptions already being
    /// set.
    /// </summary>
    private static DeviceDriverConfigTemplate CreateDriverTemplate(
        string key,
        string name,
        string description,
        DeviceType deviceType,
        IReadOnlyDictionary<string, string> config)
    {
        // The dictionary is serialized once here. For the Modbus starter, every value, including
        // "1" and "0", is written as a JSON string, not a number.
        return new DeviceDriverConfigTemplate(
            key,
            name,
            description,
            deviceType,
            JsonSerializer.Serialize(config, s_jsonOptions));
    }

    /// <summary>
    /// Properties left out of the initializer keep whatever SiteSettings sets by default. Curtail
    /// and resume thresholds are both 50 here, unlike the mining profile.
    /// </summary>
    private static SiteSettings CreateLocalOperationsSettings()
    {
        return WithDefaultScanRange(new SiteSettings
        {
            SiteName = "Local Operations Site",
            RefreshRateSeconds = 5,
            DiscoveryTimeoutMs = 1500,
            CostPerKwh = 0.15,
            ApiEnabled = false,
            ApiPort = 5000,
            IsWebServerEnabled = true,
            WebServerPort = 8080,
            WeatherEnabled = false,
            WeatherUnits = "metric",
            PricingEnabled = false,
            PricingZone = "LZ_NORTH",
            PricingPollIntervalMinutes = 2.5,
            CurtailThreshold = 50,
            ResumeThreshold = 50,
            AmazingThreshold = 20,
            BtcPriceEnabled = false,
            BtcPricePollIntervalMinutes = 5,
            MqttEnabled = false,
            MqttEmbeddedBrokerEnabled = false,
            MqttTopicPrefix = "talrara",
            MqttSubscribeEnabled = false,
            MqttSubscribeTopic = "talrara/sensors/+/temperature",
            BackupFrequency = "Daily",
            BackupRetentionCount = 10,
            MaxSitePowerWatts = 0,
            AutoCurtailEnabled = false
        });
    }

    private static SiteSettings CreateMiningCurtailmentSettings()
    {
        // This profile does not set ApiPort, MqttEmbeddedBrokerEnabled or the MQTT subscribe
        // settings, so they keep the SiteSettings defaults. Curtail 75 and resume 45 leave a
        // 30-point gap between the two thresholds.
        return WithDefaultScanRange(new SiteSettings
        {
            SiteName = "Mining Curtailment Site",
            RefreshRateSeconds = 5,
            DiscoveryTimeoutMs = 2000,
            CostPerKwh = 0.08,
            ApiEnabled = false,
            IsWebServerEnabled = true,
            WebServerPort = 8080,
            WeatherEnabled = true,
            WeatherUnits = "imperial",
            PricingEnabled = true,
            PricingProvider = "ERCOT",
            PricingZone = "LZ_NORTH",
            PricingPollIntervalMinutes = 2.5,
            CurtailThreshold = 75,
            ResumeThreshold = 45,
            AmazingThreshold = 20,
            NegativePriceThreshold = 0,
            PricingReminderIntervalMinutes = 30,
            PricingSummaryIntervalMinutes = 60,
            BtcPriceEnabled = true,
            BtcPricePollIntervalMinutes = 5,
            MqttEnabled = false,
            MqttTopicPrefix = "talrara",
            BackupFrequency = "Daily",
            BackupRetentionCount = 14,
            AutoCurtailEnabled = false
        });
    }

    private static SiteSettings CreateIntegrationReadySettings()
    {
        // The only profile that enables the API, MQTT with subscriptions, and a webhook template.
        return WithDefaultScanRange(new SiteSettings
        {
            SiteName = "Integration Ready Site",
            RefreshRateSeconds = 5,
            DiscoveryTimeoutMs = 1500,
            CostPerKwh = 0.15,
            ApiEnabled = true,
            ApiPort = 5000,
            IsWebServerEnabled = true,
            WebServerPort = 8080,
            WeatherEnabled = false,
            PricingEnabled = false,
            MqttEnabled = true,
            MqttEmbeddedBrokerEnabled = false,
            MqttBroker = "localhost",
            MqttPort = 1883,
            MqttTopicPrefix = "talrara",
            MqttSubscribeEnabled = true,
            MqttSubscribeTopic = "talrara/sensors/+/temperature",
            WebhookTemplate = "{\"event\":\"{{event}}\",\"target\":\"{{target}}\",\"message\":\"{{message}}\"}",
            BackupFrequency = "Daily",
            BackupRetentionCount = 10
        });
    }

    /// <summary>
    /// Changes the object passed in and returns that same instance, so it can wrap the object
    /// initializer inline.
    /// </summary>
    private static SiteSettings WithDefaultScanRange(SiteSettings settings)
    {
        settings.ScanRanges = new List<ScanRange>
        {
            new()
            {
                StartIp = "192.168.1.1",
                EndIp = "192.168.1.254",
                Label = "Primary LAN",
                Enabled = true
            }
        };
        // Runs after ScanRanges is assigned so that the helper works from the new range list;
        // swapping these two steps would sync against the old list.
        DiscoveryRangeHelper.SyncLegacyTextFromScanRanges(settings);
        return settings;
    }
}
