/*
 * Holds a fixed, read-only catalog of HTTP API endpoints for the app's view models, sorted into
 * named groups. Each endpoint is an ApiEndpointReference carrying its method, path template,
 * description and access level. Groups are built once when ApiEndpointCatalog is first used, and
 * AllEndpoints is then flattened from them in the same order. Nothing here calls the API; the
 * records only describe it, and path placeholders such as {id} stay as literal text.
 */
namespace AlveTia.App.ViewModels;

/// <summary>
/// Describes one endpoint; the shown catalog uses "Read", "Write" or "Control" for Access, and
/// since Access is a plain string, any other value is also accepted unchecked.
/// </summary>
public sealed record ApiEndpointReference(
    string Method,
    string Path,
    string Description,
    string Access = "Read")
{
    /// <summary>
    /// Joins method and path with one space, e.g. Method "GET" and Path "/api/devices/{id}" give
    /// "GET /api/devices/{id}". Some paths repeat under different methods
    /// ("/api/operations/logbook" is both GET and POST), so this combined text, not Path alone, is
    /// what tells such entries apart.
    /// </summary>
    public string MethodPath => $"{Method} {Path}";
}

/// <summary>
/// Endpoints keeps the order in which the catalog lists them, so display order follows the source
/// order.
/// </summary>
public sealed record ApiEndpointGroup(
    string Name,
    IReadOnlyList<ApiEndpointReference> Endpoints);

/// <summary>
/// Both properties are getter-only statics set by initializers, so the lists are built once per app
/// domain and every caller sees the same instances.
/// </summary>
public static class ApiEndpointCatalog
{
    /// <summary>
    /// Helper that keeps the catalog entries short; leaving out access yields "Read", which is how
    /// every GET entry is written, while each POST, PUT and DELETE entry passes "Write" or
    /// "Control" explicitly.
    /// </summary>
    private static ApiEndpointReference Endpoint(string method, string path, string description, string access = "Read") =>
        new(method, path, description, access);

    /// <summary>
    /// Fifteen groups, from "Core" to "Giga Telemetry And Control". Entries are grouped by feature
    /// rather than by URL prefix, e.g. "/api/stats/mining" and "/api/miners" sit under "Mining",
    /// and "/api/devices/{deviceId}/gigaair/..." sits under the Giga group rather than "Devices".
    /// </summary>
    public static IReadOnlyList<ApiEndpointGroup> Groups { get; } =
    [
        new ApiEndpointGroup("Core",
        [
            Endpoint("GET", "/api/health", "Integration health summary."),
            Endpoint("GET", "/api/overview", "Site overview across power, devices, alerts, pricing, mining, and storage."),
            Endpoint("GET", "/api/status", "System health, total power, and live device summary."),
            Endpoint("GET", "/api/settings", "Integration-safe site configuration.")
        ]),
        new ApiEndpointGroup("Site",
        [
            Endpoint("GET", "/api/stats/site", "Site-wide statistics and performance metrics."),
            Endpoint("GET", "/api/site/energy", "Total site energy kWh for a time range."),
            Endpoint("GET", "/api/site/history", "Site power or voltage history.")
        ]),
        new ApiEndpointGroup("Devices",
        [
            Endpoint("GET", "/api/devices", "Real-time metrics for all devices with live readings."),
            Endpoint("GET", "/api/devices/health", "Device health summary with deterministic status reasons."),
            Endpoint("GET", "/api/devices/{id}", "Device metadata and current reading without driver secrets."),
            Endpoint("GET", "/api/devices/{id}/health", "Detailed health state for one device."),
            Endpoint("GET", "/api/devices/{id}/history", "Device power or voltage history."),
            Endpoint("GET", "/api/devices/{id}/outlets", "Read-only PDU outlet status and saved outlet labels.")
        ]),
        new ApiEndpointGroup("Zones",
        [
            Endpoint("GET", "/api/zones", "Zone hierarchy and aggregated stats."),
            Endpoint("GET", "/api/zones/{id}", "Zone metadata, child IDs, device IDs, worker IDs, and live metrics."),
            Endpoint("GET", "/api/zones/{id}/history", "Zone power or voltage history.")
        ]),
        new ApiEndpointGroup("Mining",
        [
            Endpoint("GET", "/api/mining/pools", "Mining pool status and hashrate."),
            Endpoint("GET", "/api/mining/workers", "Worker status across all pools."),
            Endpoint("GET", "/api/mining/pools/{id}/workers", "Worker status for one pool."),
            Endpoint("GET", "/api/mining/pools/{id}/history", "Pool hashrate history."),
            Endpoint("GET", "/api/mining/hashprice/history", "BTC hashprice history."),
            Endpoint("GET", "/api/stats/mining", "Mining operation statistics and efficiency data."),
            Endpoint("GET", "/api/miners", "Tester ASIC miner fleet telemetry."),
            Endpoint("POST", "/api/miners/{ipAddress}/refresh", "Refresh one tester ASIC miner.", "Control"),
            Endpoint("POST", "/api/miners/{ipAddress}/command", "Run a supported tester ASIC miner command.", "Control"),
            Endpoint("POST", "/api/miners/bulk-command", "Run a supported tester ASIC miner command for selected IP addresses.", "Control")
        ]),
        new ApiEndpointGroup("Pricing",
        [
            Endpoint("GET", "/api/price", "Current electricity price and thresholds."),
            Endpoint("GET", "/api/price/history", "Electricity price history for a zone."),
            Endpoint("GET", "/api/price/negative-events", "Negative-price event history.")
        ]),
        new ApiEndpointGroup("Weather",
        [
            Endpoint("GET", "/api/weather", "Current weather conditions."),
            Endpoint("GET", "/api/weather/history", "Weather temperature history.")
        ]),
        new ApiEndpointGroup("Alerts",
        [
            Endpoint("GET", "/api/alerts/rules", "Configured alert rules."),
            Endpoint("GET", "/api/alerts/events", "Active or historical alert events.")
        ]),
        new ApiEndpointGroup("Operations",
        [
            Endpoint("GET", "/api/operations/logbook", "Filterable operations logbook notes."),
            Endpoint("POST", "/api/operations/logbook", "Create a logbook note.", "Write"),
            Endpoint("PUT", "/api/operations/logbook/{id}", "Update a logbook note.", "Write"),
            Endpoint("POST", "/api/operations/logbook/{id}/resolve", "Resolve a logbook note.", "Write")
        ]),
        new ApiEndpointGroup("Energy Usage",
        [
            Endpoint("GET", "/api/usage", "Daily, weekly, or monthly energy usage by site, zone, or device."),
            Endpoint("GET", "/api/usage/hourly", "Twenty-four hour load profile for one local date."),
            Endpoint("GET", "/api/usage/range", "Earliest and latest dates that have usage aggregates."),
            Endpoint("GET", "/api/usage/export", "Download usage as csv, html, xlsx, or pdf.")
        ]),
        new ApiEndpointGroup("Storage",
        [
            Endpoint("GET", "/api/storage/metrics", "Database size and reclaimable storage metrics."),
            Endpoint("GET", "/api/storage/forecast", "Storage growth and cloud archive forecast.")
        ]),
        new ApiEndpointGroup("Discovery",
        [
            Endpoint("GET", "/api/discovery/inbox", "Discovery inbox devices and onboarding status.")
        ]),
        new ApiEndpointGroup("Reports",
        [
            Endpoint("GET", "/api/reports/scheduled", "List scheduled reports."),
            Endpoint("POST", "/api/reports/scheduled", "Create a scheduled report.", "Write"),
            Endpoint("DELETE", "/api/reports/scheduled/{id}", "Delete a scheduled report.", "Write"),
            Endpoint("POST", "/api/reports/scheduled/{id}/run", "Trigger report execution.", "Write"),
            Endpoint("GET", "/api/reports/types", "List available report types.")
        ]),
        new ApiEndpointGroup("Environment",
        [
            Endpoint("POST", "/api/environment", "Ingest external environmental sensor data.", "Write")
        ]),
        new ApiEndpointGroup("Giga Telemetry And Control",
        [
            Endpoint("GET", "/api/devices/{deviceId}/gigaair/telemetry", "Read Giga Air telemetry."),
            Endpoint("GET", "/api/devices/{deviceId}/gigahydro/telemetry", "Read Giga Hydro telemetry."),
            Endpoint("POST", "/api/devices/{deviceId}/gigaair/fan/speed", "Set Giga Air fan speed.", "Control"),
            Endpoint("POST", "/api/devices/{deviceId}/gigaair/fan/mode", "Set Giga Air fan mode.", "Control"),
            Endpoint("POST", "/api/devices/{deviceId}/gigaair/temperature/min", "Set Giga Air minimum temperature.", "Control"),
            Endpoint("POST", "/api/devices/{deviceId}/gigaair/temperature/max", "Set Giga Air maximum temperature.", "Control"),
            Endpoint("POST", "/api/devices/{deviceId}/gigaair/temperature/scale", "Set Giga Air temperature scale.", "Control")
        ])
    ];

    /// <summary>
    /// Must stay declared after Groups: static initializers run in textual order, so if moved
    /// above, Groups would still be null here and SelectMany would throw during type
    /// initialization. ToList builds the flat list once, giving 57 entries in group order (4 Core,
    /// then 3 Site, 6 Devices, and so on); later changes to the lists in Groups would not reach
    /// this copy, though the records themselves are shared.
    /// </summary>
    public static IReadOnlyList<ApiEndpointReference> AllEndpoints { get; } =
        Groups.SelectMany(group => group.Endpoints).ToList();
}
