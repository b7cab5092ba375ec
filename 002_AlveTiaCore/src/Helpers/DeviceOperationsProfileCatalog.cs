/*
 * Reads and writes polling settings held in a device's driver config, a JSON string. Each lookup
 * parses the string again and matches property names without regard to case. Blank, malformed or
 * non-object JSON counts as a missing property, so readers fall back to defaults instead of
 * throwing. Intervals pass through NormalizePollInterval whenever they are shown or written, which
 * keeps them within 5 to 3600 seconds. ApplyTemplateToDriverConfig adds one template's values to
 * whatever object the config already holds and keeps its other properties.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveTia.Core.Helpers;

public static class DeviceOperationsProfileCatalog
{
    /// <summary>
    /// Used only by ApplyTemplateToDriverConfig, so rewritten configs come out indented.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true
    };

    public const string OperationsProfileKey = "OperationsProfile";

    public const string PollingProfileKey = "PollingProfile";

    public const string PollIntervalSecondsKey = "PollIntervalSeconds";

    /// <summary>
    /// Equal to the minimum, so the fallback already sits inside the clamped range.
    /// </summary>
    public const int DefaultPollIntervalSeconds = 5;

    public const int MinimumPollIntervalSeconds = 5;

    public const int MaximumPollIntervalSeconds = 3600;

    public static IReadOnlyList<DeviceOperationsProfileTemplate> Profiles { get; } =
    [
        new DeviceOperationsProfileTemplate(
            Key: "standard-monitoring",
            Name: "Standard Monitoring",
            Description: "Default live operations cadence for ordinary devices.",
            PollIntervalSeconds: 5,
            OperationsProfile: "Standard"),

        new DeviceOperationsProfileTemplate(
            Key: "watch-monitoring",
            Name: "Watch Monitoring",
            Description: "Keeps the device visible while reducing noise for devices under observation.",
            PollIntervalSeconds: 15,
            OperationsProfile: "Watch"),

        new DeviceOperationsProfileTemplate(
            Key: "low-priority",
            Name: "Low Priority",
            Description: "Slower polling for stable devices that do not need second-by-second updates.",
            PollIntervalSeconds: 60,
            OperationsProfile: "Low Priority"),

        new DeviceOperationsProfileTemplate(
            Key: "maintenance-slow",
            Name: "Maintenance Slow Poll",
            Description: "Keeps a light heartbeat during maintenance without hammering equipment.",
            PollIntervalSeconds: 300,
            OperationsProfile: "Maintenance")
    ];

    /// <summary>
    /// The default is whatever entry comes first in Profiles, so reordering that list changes it.
    /// </summary>
    public static DeviceOperationsProfileTemplate DefaultProfile => Profiles[0];

    public static string BuildPreview(DeviceOperationsProfileTemplate template)
    {
        // The interval goes through FormatInterval, so a template value outside the range shows as
        // its clamped value.
        return $"{template.Name}{Environment.NewLine}{template.Description}{Environment.NewLine}Polling cadence: {FormatInterval(template.PollIntervalSeconds)}{Environment.NewLine}Operations profile: {template.OperationsProfile}";
    }

    public static string BuildSummary(string driverConfig)
    {
        // Falls back to "Standard" when the key is missing, blank or whitespace, or when the
        // config cannot be parsed. A non-string value is shown as its raw JSON text.
        var operationsProfile = TryGetString(driverConfig, OperationsProfileKey, out var value)
            ? value
            : "Standard";

        // Example: {"OperationsProfile":"Watch","PollIntervalSeconds":"2"} gives "Watch (5s)",
        // because 2 is clamped up to the minimum.
        var interval = GetEffectivePollIntervalSeconds(driverConfig);
        return $"{operationsProfile} ({FormatInterval(interval)})";
    }

    public static int GetEffectivePollIntervalSeconds(string driverConfig)
    {
        return TryGetPollIntervalSeconds(driverConfig, out var intervalSeconds)
            ? NormalizePollInterval(intervalSeconds)
            : DefaultPollIntervalSeconds;
    }

    /// <summary>
    /// Returns the stored value without clamping. When it returns false, intervalSeconds still
    /// holds the default of 5.
    /// </summary>
    public static bool TryGetPollIntervalSeconds(string driverConfig, out int intervalSeconds)
    {
        intervalSeconds = DefaultPollIntervalSeconds;
        if (!TryGetJsonProperty(driverConfig, PollIntervalSecondsKey, out var property))
        {
            return false;
        }

        // A number is accepted only if it fits an Int32, so a fractional or very large value fails
        // here.
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var parsedIntValue))
        {
            intervalSeconds = parsedIntValue;
            return true;
        }

        // String values are accepted as well, because ApplyTemplateToDriverConfig writes the
        // interval as a string. The invariant culture with NumberStyles.Integer allows a sign and
        // surrounding whitespace.
        if (property.ValueKind == JsonValueKind.String &&
            int.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStringValue))
        {
            intervalSeconds = parsedStringValue;
            return true;
        }

        // Booleans, null, arrays and objects count as no usable interval.
        return false;
    }

    public static string ApplyTemplateToDriverConfig(
        string driverConfig,
        DeviceOperationsProfileTemplate template)
    {
        // A blank, malformed or non-object config is replaced by an empty object, so its earlier
        // content is lost.
        var root = ParseObjectOrNew(driverConfig);
        root[OperationsProfileKey] = template.OperationsProfile;
        root[PollingProfileKey] = template.Key;
        // Stored as an invariant-culture string, which TryGetPollIntervalSeconds reads back
        // through its string branch.
        root[PollIntervalSecondsKey] = NormalizePollInterval(template.PollIntervalSeconds).ToString(CultureInfo.InvariantCulture);
        return root.ToJsonString(s_jsonOptions);
    }

    public static string FormatInterval(int seconds)
    {
        // Clamps first, so 3 prints "5s" and 4000 prints "60m". Likewise 90 gives "1m 30s" and 300
        // gives "5m".
        var normalized = NormalizePollInterval(seconds);
        if (normalized < 60)
        {
            return $"{normalized}s";
        }

        var minutes = normalized / 60;
        var remainder = normalized % 60;
        return remainder == 0 ? $"{minutes}m" : $"{minutes}m {remainder}s";
    }

    private static int NormalizePollInterval(int seconds)
    {
        return Math.Clamp(seconds, MinimumPollIntervalSeconds, MaximumPollIntervalSeconds);
    }

    private static bool TryGetString(string driverConfig, string propertyName, out string value)
    {
        value = string.Empty;
        if (!TryGetJsonProperty(driverConfig, propertyName, out var property))
        {
            return false;
        }

        value = property.ValueKind == JsonValueKind.String ? property.GetString() ?? string.Empty : property.ToString();
        // A value that is empty or whitespace-only counts as missing.
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryGetJsonProperty(string driverConfig, string propertyName, out JsonElement property)
    {
        property = default;
        if (string.IsNullOrWhiteSpace(driverConfig))
        {
            return false;
        }

        try
        {
            // The document is disposed on exit, which is why the match is cloned before it is
            // returned.
            using var document = JsonDocument.Parse(driverConfig);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var candidate in root.EnumerateObject())
            {
                // The first case-insensitive match wins, and any later duplicate is ignored.
                if (!string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                property = candidate.Value.Clone();
                return true;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as an absent property.
            return false;
        }

        return false;
    }

    private static JsonObject ParseObjectOrNew(string driverConfig)
    {
        if (string.IsNullOrWhiteSpace(driverConfig))
        {
            return new JsonObject();
        }

        try
        {
            // Parsing the literal null, an array or a primitive gives no JsonObject, so an empty
            // one is used instead.
            return JsonNode.Parse(driverConfig) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}

/// <summary>
/// A named polling preset: the interval and the operations profile it writes into a device's
/// driver config.
/// </summary>
public sealed record DeviceOperationsProfileTemplate(
    string Key,
    string Name,
    string Description,
    int PollIntervalSeconds,
    string OperationsProfile);
