/*
 * Builds the server-rendered HTML for the miners and usage pages, sharing one stylesheet and one
 * header. PageHeader writes the document head, inlines PageStyle and highlights the nav link that
 * matches the page's path. Each generator then appends its own body and closes the markup itself.
 * The miners page resolves its services from a fresh scope, renders the context strip, and embeds
 * a JSON snapshot that a client script draws and then refetches from /miners/data on a timer. The
 * usage page asks IEnergyUsageService for the requested range and writes a filter form, a
 * per-period table and export links that carry the same range.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The miners and usage pages, in the dashboard's colours and navigation.
/// </summary>
public partial class ApiService
{
    /// <summary>
    /// A verbatim string, so it needs no escaping; PageHeader inlines it into every page, and the
    /// .nav a.active rule styles whichever link PageHeader marks.
    /// </summary>
    private const string PageStyle = @"
        :root { --bg:#111315; --panel:#1a1d21; --border:#2b323a; --text:#edf1f5; --muted:#9ba7b4; --ok:#77b748; --warn:#f0a63b; --danger:#ea5a5a; }
        body { margin:0; background:#111315; color:var(--text); font-family:'Segoe UI','Helvetica Neue',Arial,sans-serif; }
        .page { max-width:1500px; margin:0 auto; padding:20px; }
        .title { margin:0; font-size:28px; }
        .nav { display:flex; gap:10px; margin:12px 0 18px; }
        .nav a { color:var(--muted); text-decoration:none; padding:6px 12px; border:1px solid var(--border); border-radius:999px; }
        .nav a.active { color:var(--text); background:var(--panel); }
        .muted { color:var(--muted); }
        .dashboard-context { display:grid; grid-template-columns:repeat(auto-fit,minmax(180px,1fr)); gap:12px; margin-bottom:18px; }
        .context-card { background:var(--panel); border:1px solid var(--border); border-radius:12px; padding:12px; }
        .context-label { color:var(--muted); font-size:12px; text-transform:uppercase; }
        .context-value { font-size:20px; font-weight:600; margin:4px 0; }
        .context-meta { color:var(--muted); font-size:12px; }
        .accent-ok { color:var(--ok); } .accent-warn { color:var(--warn); } .accent-danger { color:var(--danger); }
        .card { background:var(--panel); border:1px solid var(--border); border-radius:12px; padding:14px; margin-bottom:14px; }
        table { width:100%; border-collapse:collapse; }
        th, td { padding:8px; border-bottom:1px solid var(--border); text-align:left; }
        th { color:var(--muted); font-size:12px; text-transform:uppercase; }
        td.right, th.right { text-align:right; }
        form { display:flex; flex-wrap:wrap; gap:10px; align-items:end; }
        input, select, button { background:var(--bg); color:var(--text); border:1px solid var(--border); border-radius:8px; padding:6px 10px; }
        a.export { color:var(--text); margin-right:12px; }";

    /// <summary>
    /// Leaves div.page and body open, so every caller must append the closing tags. Site name and
    /// title go through Encode, and activePath is compared exactly: "/usage" marks only the Usage
    /// link, while "/usage/" would mark none.
    /// </summary>
    private static string PageHeader(string siteName, string pageTitle, string activePath) => $@"<!DOCTYPE html>
<html lang='en'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>{Encode(siteName)} - {Encode(pageTitle)}</title>
    <style>{PageStyle}</style>
</head>
<body>
    <div class='page'>
        <h1 class='title'>{Encode(siteName)}</h1>
        <nav class='nav' aria-label='Local dashboard navigation'>
            <a{(activePath == "/" ? " class='active'" : string.Empty)} href='/'>Dashboard</a>
            <a{(activePath == "/miners" ? " class='active'" : string.Empty)} href='/miners'>Miners</a>
            <a{(activePath == "/usage" ? " class='active'" : string.Empty)} href='/usage'>Usage</a>
        </nav>";

    /// <summary>
    /// The miners page: the context strip, then the fleet table drawn by the page's script from the
    /// miners payload, which it fetches again from /miners/data at the refresh interval.
    /// </summary>
    private async Task<string> GenerateMinersHtmlAsync()
    {
        // The scope is disposed when the method returns, so the DbContext and the services
        // resolved from it live only for this one render.
        using var scope = _serviceProvider.CreateScope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<TalraRaDbContext>();
        // With no SiteSettings row, a default-constructed SiteSettings supplies the site name
        // instead of failing.
        var siteSettings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SiteSettings();
        // GetService is used rather than GetRequiredService because either service may be
        // unregistered; a missing one resolves to null rather than throwing.
        var actionService = services.GetService<IAsicMinerActionService>();
        var settingsService = services.GetService<IAsicTesterSettingsService>();
        // Preference order is the action service's live fleet, then the saved settings'
        // FleetMiners, then an empty list when neither service exists.
        IReadOnlyList<AsicFleetMinerState> miners = actionService is not null
            ? await actionService.GetFleetAsync()
            : settingsService is not null ? (await settingsService.LoadAsync()).FleetMiners : [];
        var strip = await RenderMinersHtml(DateTime.UtcNow, services, db, siteSettings, miners);
        // Web defaults produce camelCase names, which the script reads as data.meta.fleetMeta,
        // m.ipAddress and so on; the JSON is spliced directly into the script as an object
        // literal.
        var payload = JsonSerializer.Serialize(await BuildLocalMinersDataAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web));

        // Inside this verbatim string "" emits a single double quote, so the script's escape class
        // becomes [&<>'"]. Only render schedules the next fetch, after refreshSeconds × 1000 ms,
        // so a non-ok response ends the refresh chain.
        return PageHeader(siteSettings.SiteName, "Miners", "/miners") + strip + @"
        <section class='card'>
            <div class='muted' id='fleetMeta'></div>
            <table>
                <thead><tr><th>Miner</th><th>Zone</th><th>Profile</th><th>State</th><th class='right'>Hashrate</th><th class='right'>Power</th><th>Last seen</th><th>Error</th></tr></thead>
                <tbody id='minerRows'></tbody>
            </table>
        </section>
    </div>
    <script>
        const escapeHtml = (value) => String(value ?? '').replace(/[&<>'""]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', ""'"": '&#39;', '""': '&quot;' }[c]));
        function render(data) {
            document.getElementById('fleetMeta').textContent = `${data.meta.fleetMeta} Updated ${data.lastUpdatedDisplay}.`;
            document.getElementById('minerRows').innerHTML = data.miners.length === 0
                ? ""<tr><td colspan='8' class='muted'>No miners in the fleet.</td></tr>""
                : data.miners.map((m) => `<tr><td>${escapeHtml(m.ipAddress)}<div class='muted'>${escapeHtml(m.firmware)}</div></td><td>${escapeHtml(m.zone)}</td><td>${escapeHtml(m.profile)}</td><td>${escapeHtml(m.state)}</td><td class='right'>${escapeHtml(m.hashrateDisplay)}</td><td class='right'>${escapeHtml(m.powerDisplay)}</td><td>${escapeHtml(m.lastSeen)}</td><td>${escapeHtml(m.latestError)}</td></tr>`).join('');
            setTimeout(async () => {
                const response = await fetch('/miners/data');
                if (response.ok) render(await response.json());
            }, data.refreshSeconds * 1000);
        }
        render(" + payload + @");
    </script>
</body>
</html>";
    }

    /// <summary>The usage page: the period table of the range and the export links for it.</summary>
    private async Task<string> GenerateUsageHtmlAsync(UsageQuery query)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var siteSettings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SiteSettings();
        // GetRequiredService throws if no IEnergyUsageService is registered, unlike the optional
        // services on the miners page.
        var report = await scope.ServiceProvider.GetRequiredService<IEnergyUsageService>().GetUsageAsync(query);
        // The grain is lowercased so that Weekly becomes "weekly", matching the select's option
        // values. This query string is reused, after escaping, for the export links.
        var range = string.Create(CultureInfo.InvariantCulture, $"start={query.StartLocalDate:yyyy-MM-dd}&end={query.EndLocalDate:yyyy-MM-dd}&grain={query.Grain.ToString().ToLowerInvariant()}");
        var html = new StringBuilder(PageHeader(siteSettings.SiteName, "Usage", "/usage"));
        // Wh is divided by 1000 and formatted with N2 under the invariant culture, so 12345 Wh
        // shows as "12.35 kWh". The "$" before {cost:N2} is a literal dollar sign, and the cost
        // part appears only when CostUsd has a value.
        html.Append(CultureInfo.InvariantCulture, $@"
        <section class='card'>
            <form method='get' action='/usage'>
                <label>From <input type='date' name='start' value='{query.StartLocalDate:yyyy-MM-dd}'></label>
                <label>To <input type='date' name='end' value='{query.EndLocalDate:yyyy-MM-dd}'></label>
                <label>Grain <select name='grain'>{GrainOption("daily", query.Grain)}{GrainOption("weekly", query.Grain)}{GrainOption("monthly", query.Grain)}</select></label>
                <button type='submit'>Show</button>
            </form>
        </section>
        <section class='card'>
            <h2>{Encode(report.ScopeName)}: {report.Totals.WhTotal / 1000:N2} kWh{(report.Totals.CostUsd is { } cost ? $", ${cost:N2}" : string.Empty)}</h2>
            <div class='muted'>Time zone {Encode(report.TimeZoneId)}</div>
            <table>
                <thead><tr><th>Period</th><th class='right'>Energy</th><th class='right'>Average</th><th class='right'>Peak</th><th class='right'>Cost</th><th class='right'>Coverage</th></tr></thead>
                <tbody>");
        // Each period becomes one row: a missing cost shows "--", and CoverageRatio is scaled to a
        // percentage with F0, so 0.9 shows as "90%".
        foreach (var period in report.Periods)
        {
            html.Append(CultureInfo.InvariantCulture, $@"
                    <tr><td>{Encode(period.Label)}</td><td class='right'>{period.WhTotal / 1000:N2} kWh</td><td class='right'>{FormatPowerAuto(period.WattsAvg)}</td><td class='right'>{FormatPowerAuto(period.WattsPeak)}</td><td class='right'>{(period.CostUsd is { } periodCost ? $"${periodCost:N2}" : "--")}</td><td class='right'>{period.CoverageRatio * 100:F0}%</td></tr>");
        }

        // The placeholder row spans all six columns so the table keeps its shape when the range is
        // empty.
        if (report.Periods.Count == 0)
        {
            html.Append(@"
                    <tr><td colspan='6' class='muted'>No usage recorded in this range.</td></tr>");
        }

        html.Append(@"
                </tbody>
            </table>
        </section>
        <section class='card'>Export: ");
        foreach (var format in new[] { "csv", "html", "xlsx", "pdf" })
        {
            // Every & in the query is written as &amp; because it sits inside an HTML attribute;
            // the browser decodes it back to a plain query string such as format=csv&start=….
            html.Append(CultureInfo.InvariantCulture, $"<a class='export' href='/api/usage/export?format={format}&amp;{range.Replace("&", "&amp;", StringComparison.Ordinal)}'>{format.ToUpperInvariant()}</a>");
        }

        // Closes the div.page and body that PageHeader left open.
        return html.Append(@"
        </section>
    </div>
</body>
</html>").ToString();
    }

    /// <summary>
    /// The enum name is compared ignoring case, so "monthly" gets the selected attribute when the
    /// query's grain is Monthly.
    /// </summary>
    private static string GrainOption(string value, UsagePeriodGrain selected)
        => $"<option value='{value}'{(string.Equals(value, selected.ToString(), StringComparison.OrdinalIgnoreCase) ? " selected" : string.Empty)}>{value}</option>";
}
