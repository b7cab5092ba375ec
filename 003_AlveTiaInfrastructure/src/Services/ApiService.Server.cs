/*
 * Builds and runs a Kestrel web host that serves HTML dashboard pages and JSON or file API routes
 * on up to two ports, taken from the stored site settings. StartAsync reads the settings once and
 * binds each enabled port. It then adds a middleware that calls IsServedOn to answer 404 to any
 * path asked for on the wrong port, and maps the routes through MapRoutes; StopAsync tears the
 * host down. Each handler opens its own scope on the program's container, so no scoped service is
 * shared between requests. The usage page and the usage export both go through
 * ParseUsageRangeAsync, which turns query-string dates and a grain into a UsageQuery or an error
 * message.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The program's local web server: the dashboard pages on the web server port and the REST API on
/// the API port, as the site settings turn each on. Handlers resolve the program's services from
/// its own container, one scope per request.
/// </summary>
public partial class ApiService
{
    /// <summary>
    /// Handlers create their scopes from this provider; the services registered in the slim
    /// builder's own container are not used by them.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ApiService> _logger;
    /// <summary>
    /// Set only after a successful start, so a failed start leaves it null and StopAsync then has
    /// nothing to stop.
    /// </summary>
    private WebApplication? _app;

    public ApiService(IServiceProvider serviceProvider, ILogger<ApiService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>True while the web server is listening.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Listens on WebServerPort when the web server is on and on ApiPort when the API is on; with
    /// both off nothing listens. A port that cannot be bound is logged and the program goes on.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        SiteSettings settings;
        // The settings are read in a short-lived scope that is disposed before the host is built;
        // with no settings row, the defaults of a new SiteSettings decide which sides are on.
        using (var scope = _serviceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken) ?? new SiteSettings();
        }

        if (!settings.IsWebServerEnabled && !settings.ApiEnabled)
        {
            _logger.LogInformation("Web server and API are both off; nothing listens.");
            return;
        }

        // A null port means that side is off; IsServedOn compares the connection's local port with
        // these values, and an int never equals null, so no path is served for a disabled side.
        var pagePort = settings.IsWebServerEnabled ? settings.WebServerPort : (int?)null;
        var apiPort = settings.ApiEnabled ? settings.ApiPort : (int?)null;
        var builder = WebApplication.CreateSlimBuilder();
        // Leaves the web host with no log providers of its own; this class writes its messages
        // through the injected logger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // OfType<int> drops the null (off) ports, and Distinct binds a shared number once:
            // pages and API both on 8080 give one listener, and IsServedOn then lets both page and
            // API paths through it.
            foreach (var port in new[] { pagePort, apiPort }.OfType<int>().Distinct())
            {
                kestrel.ListenAnyIP(port);
            }
        });

        var app = builder.Build();
        // Added before the route handlers run, so a request on the wrong port gets an empty 404
        // and never reaches a handler.
        app.Use(async (context, next) =>
        {
            if (!IsServedOn(context.Request.Path, context.Connection.LocalPort, pagePort, apiPort))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await next(context);
        });
        MapRoutes(app);

        // Ports are bound inside app.StartAsync; the host is kept and IsRunning set only if that
        // succeeds.
        try
        {
            await app.StartAsync(cancellationToken);
            _app = app;
            IsRunning = true;
            _logger.LogInformation("Web server listening: pages on {PagePort}, API on {ApiPort}.", pagePort?.ToString(CultureInfo.InvariantCulture) ?? "off", apiPort?.ToString(CultureInfo.InvariantCulture) ?? "off");
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Web server could not listen on its ports; the dashboard and API stay off.");
            // The host that could not bind is disposed, and _app is not assigned, so IsRunning
            // stays false and StopAsync ignores it.
            await app.DisposeAsync();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app is null)
        {
            return;
        }

        // Stops before disposing, then clears the fields, so a second call, or a later StartAsync,
        // starts from the not-running state.
        await _app.StopAsync(cancellationToken);
        await _app.DisposeAsync();
        _app = null;
        IsRunning = false;
    }

    /// <summary>
    /// Pages belong to the page port and /api to the API port; the API routes the pages' own
    /// scripts and links call (zone history, usage export) are served on the page port too.
    /// </summary>
    private static bool IsServedOn(PathString path, int localPort, int? pagePort, int? apiPort)
    {
        // False whenever the page side is off, because pagePort is then null.
        var onPagePort = localPort == pagePort;
        // Every non-/api path (pages, /miners/data, /usage, /dashboard/zones/order) is served only
        // on the page port.
        if (!path.StartsWithSegments("/api"))
        {
            return onPagePort;
        }

        // StartsWithSegments matches whole segments and ignores case, while the EndsWith test is
        // ordinal and case-sensitive; Value is non-null here because the /api test already
        // matched. For example, /api/zones/5/history passes on the page port, but /api/zones/5
        // passes there only when the page port is also the API port.
        var usedByPages = path.StartsWithSegments("/api/usage/export")
            || (path.StartsWithSegments("/api/zones") && path.Value!.EndsWith("/history", StringComparison.Ordinal));
        return localPort == apiPort || (onPagePort && usedByPages);
    }

    private void MapRoutes(IEndpointRouteBuilder app)
    {
        // Page routes return generated HTML with an explicit UTF-8 content type.
        app.MapGet("/", async () => Results.Content(await GenerateDashboardHtmlAsync(), "text/html; charset=utf-8"));
        app.MapGet("/miners", async () => Results.Content(await GenerateMinersHtmlAsync(), "text/html; charset=utf-8"));
        app.MapGet("/miners/data", async () => Results.Ok(await BuildLocalMinersDataAsync()));
        // The usage page validates the range first and answers 400 with the parse message before
        // any HTML is generated.
        app.MapGet("/usage", async (string? start, string? end, string? grain) =>
        {
            var range = await ParseUsageRangeAsync(start, end, grain);
            return range.Error is not null
                ? Results.BadRequest(range.Error)
                : Results.Content(await GenerateUsageHtmlAsync(range.Query!), "text/html; charset=utf-8");
        });
        // The posted JSON body binds to ZoneOrderRequest.
        app.MapPost("/dashboard/zones/order", SaveZoneOrderAsync);

        // The int route constraint rejects non-numeric ids during routing, so the handler never
        // receives one.
        app.MapGet("/api/zones/{id:int}/history", GetZoneHistoryAsync);
        app.MapGet("/api/stats/site", GetSiteStats);
        app.MapGet("/api/stats/mining", GetMiningStats);
        // Health and status build the same overview snapshot and return only parts of it.
        app.MapGet("/api/overview", async (CancellationToken ct) => Results.Ok(await BuildOverviewSnapshotAsync(ct)));
        app.MapGet("/api/health", async (CancellationToken ct) => Results.Ok((await BuildOverviewSnapshotAsync(ct)).Health));
        app.MapGet("/api/status", async (CancellationToken ct) =>
        {
            var overview = await BuildOverviewSnapshotAsync(ct);
            return Results.Ok(new { overview.Health, overview.Power, overview.Devices });
        });
        app.MapGet("/api/usage/export", ExportUsageAsync);
        // Integration endpoints are mapped into this same host, so the port filter above applies
        // to them as well.
        MapIntegrationEndpoints(app);
    }

    /// <summary>The body of the dashboard's reorder request.</summary>
    private sealed record ZoneOrderRequest(int? ParentZoneId, List<int> OrderedZoneIds);

    private async Task<IResult> SaveZoneOrderAsync(ZoneOrderRequest request)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // A body without a list is treated as an empty list; a false result from
        // SaveSiblingOrderAsync becomes a 400.
        return await ZoneOrderPersistence.SaveSiblingOrderAsync(db, request.ParentZoneId, request.OrderedZoneIds ?? [])
            ? Results.NoContent()
            : Results.BadRequest("The order must name each zone under that parent once.");
    }

    /// <summary>
    /// Power (the default), voltage or environment history of a zone in [start, end], as the
    /// dashboard chart reads it: timestamps in UTC ISO form.
    /// </summary>
    private async Task<IResult> GetZoneHistoryAsync(int id, DateTime? start, DateTime? end, string? metric)
    {
        // Missing end means now, and missing start means one hour before end: end 10:00Z alone
        // gives 09:00Z to 10:00Z. Equal start and end pass the check below.
        var endUtc = ToUtc(end) ?? DateTime.UtcNow;
        var startUtc = ToUtc(start) ?? endUtc.AddHours(-1);
        if (endUtc < startUtc)
        {
            return Results.BadRequest("end is before start.");
        }

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The zone is checked first so that an unknown id answers 404 instead of an empty series.
        if (!await db.Zones.AnyAsync(zone => zone.Id == id))
        {
            return Results.NotFound($"No zone {id}.");
        }

        var history = scope.ServiceProvider.GetRequiredService<IHistoryRepository>();
        // The metric is matched case-insensitively, and only the repository method for that metric
        // is called; an unknown metric yields null, which becomes a 400.
        var points = (metric ?? "power").ToLowerInvariant() switch
        {
            "power" => await history.GetZoneHistoryAsync(id, startUtc, endUtc),
            "voltage" => await history.GetZoneVoltageHistoryAsync(id, startUtc, endUtc),
            "environment" => await history.GetZoneEnvironmentHistoryAsync(id, startUtc, endUtc),
            _ => null
        };
        return points is null
            ? Results.BadRequest("metric must be power, voltage or environment.")
            : Results.Ok(Points(points));
    }

    /// <summary>The usage report of a range composed and written as csv (the period table), html, xlsx or pdf.</summary>
    private async Task<IResult> ExportUsageAsync(string? format, string? start, string? end, string? grain)
    {
        // Uses the same parsing as the /usage page, so a range is accepted or rejected the same
        // way in both places.
        var range = await ParseUsageRangeAsync(start, end, grain);
        if (range.Error is not null)
        {
            return Results.BadRequest(range.Error);
        }

        using var scope = _serviceProvider.CreateScope();
        var query = range.Query!;
        // Widens the breakdown to All for exports, replacing the Periods and Zones that
        // ParseUsageRangeAsync sets.
        query.Breakdown = UsageBreakdown.All;
        var report = await scope.ServiceProvider.GetRequiredService<IEnergyUsageService>().GetUsageAsync(query);
        var document = UsageReportComposer.Compose(report);
        // The file name is built from the start and end local dates in yyyy-MM-dd form; each
        // format appends its own extension.
        var fileName = $"usage-{query.StartLocalDate:yyyy-MM-dd}-{query.EndLocalDate:yyyy-MM-dd}";
        // The format defaults to csv and is matched case-insensitively; csv returns the composed
        // document's first attachment as-is, and html encodes the HTML body as UTF-8.
        return (format ?? "csv").ToLowerInvariant() switch
        {
            "csv" => Results.File(document.Attachments[0].Content, "text/csv", fileName + ".csv"),
            "html" => Results.File(Encoding.UTF8.GetBytes(document.HtmlBody), "text/html", fileName + ".html"),
            "xlsx" => WriteDocument(scope.ServiceProvider.GetRequiredService<IXlsxReportWriter>(), document, fileName),
            "pdf" => WriteDocument(scope.ServiceProvider.GetRequiredService<IPdfReportWriter>(), document, fileName),
            _ => Results.BadRequest("format must be csv, html, xlsx or pdf.")
        };
    }

    /// <summary>
    /// The writer supplies the bytes, the content type and the file extension together.
    /// </summary>
    private static IResult WriteDocument(IReportDocumentWriter writer, ReportDocument document, string fileName)
        => Results.File(writer.Render(document), writer.ContentType, fileName + writer.FileExtension);

    /// <summary>
    /// A site usage query for local dates yyyy-MM-dd (by default the last seven days of the site's
    /// clock) and a grain (daily, weekly or monthly); stored prices are costed when pricing is on,
    /// the site's flat rate otherwise.
    /// </summary>
    private async Task<(UsageQuery? Query, string? Error)> ParseUsageRangeAsync(string? start, string? end, string? grain)
    {
        using var scope = _serviceProvider.CreateScope();
        var usage = scope.ServiceProvider.GetRequiredService<IEnergyUsageService>();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SiteSettings();
        // "Today" comes from the site's clock held by the usage service, not from the server's
        // DateTime.
        var today = (await usage.GetSiteClockAsync()).Today();

        // Only exact yyyy-MM-dd parses; a single-digit month or day, or an added time part, gives
        // null.
        DateOnly? Parse(string? text) => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        var endDate = string.IsNullOrWhiteSpace(end) ? today : Parse(end);
        // The default start is six days before end, which gives seven days inclusive; when start
        // is blank and end failed to parse, the start is null as well.
        var startDate = string.IsNullOrWhiteSpace(start) ? endDate?.AddDays(-6) : Parse(start);
        UsagePeriodGrain? periodGrain = (grain ?? "daily").ToLowerInvariant() switch
        {
            "daily" => UsagePeriodGrain.Daily,
            "weekly" => UsagePeriodGrain.Weekly,
            "monthly" => UsagePeriodGrain.Monthly,
            _ => null
        };

        // The checks run in this order, so a bad date is reported before an inverted range, and an
        // inverted range before an unknown grain.
        if (startDate is null || endDate is null)
            return (null, "start and end must be dates in the form yyyy-MM-dd.");
        if (endDate < startDate)
            return (null, "end is before start.");
        if (periodGrain is null)
            return (null, "grain must be daily, weekly or monthly.");

        // The flat rate is always filled in; it is the cost basis only when pricing is off.
        return (new UsageQuery
        {
            ScopeKind = EnergyScopeKind.Site,
            StartLocalDate = startDate.Value,
            EndLocalDate = endDate.Value,
            Grain = periodGrain.Value,
            Breakdown = UsageBreakdown.Periods | UsageBreakdown.Zones,
            CostMode = settings.PricingEnabled ? UsageCostMode.PriceWeighted : UsageCostMode.Flat,
            FlatRateUsdPerKwh = settings.CostPerKwh
        }, null);
    }

    /// <summary>
    /// A Local time is converted to UTC, while Unspecified and Utc values are relabelled as UTC
    /// without shifting: an unspecified 10:00 stays 10:00 UTC.
    /// </summary>
    private static DateTime? ToUtc(DateTime? value)
        => value is not { } time ? null : time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
}
