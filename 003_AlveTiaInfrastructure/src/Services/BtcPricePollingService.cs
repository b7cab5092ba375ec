/*
 * Runs PollAsync inside PollingLoop.RunAsync and passes it PollInterval, so the delay between
 * polls comes from the first SiteSettings row. Each poll asks the BTC price service to refresh and
 * writes one BtcPriceSample only when the service's LastUpdated moved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Refreshes the BTC figures at the site's BTC poll interval and stores each new reading as a
/// BtcPriceSample, the series behind the hash-price history.
/// </summary>
public sealed class BtcPricePollingService : BackgroundService
{
    private readonly IBtcPriceService _btcPriceService;
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly ILogger<BtcPricePollingService> _logger;

    public BtcPricePollingService(
        IBtcPriceService btcPriceService,
        IDbContextFactory<TalraRaDbContext> contextFactory,
        ILogger<BtcPricePollingService> logger)
    {
        _btcPriceService = btcPriceService;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Refreshes once and stores a sample when the figures were renewed.</summary>
    internal async Task PollAsync(CancellationToken cancellationToken)
    {
        // The timestamp is captured before the refresh. A refresh that was skipped, failed or
        // returned unusable figures leaves LastUpdated unchanged, so no row is written for it.
        var previous = _btcPriceService.LastUpdated;
        await _btcPriceService.UpdatePricesAsync();
        if (_btcPriceService.LastUpdated is not { } updated || updated == previous)
        {
            return;
        }

        // Each poll gets a new context from the factory, disposed when the poll ends.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        db.BtcPriceSamples.Add(new BtcPriceSample
        {
            TimestampUtc = updated,
            PriceUsd = _btcPriceService.CurrentPrice,
            NetworkHashrate = _btcPriceService.NetworkHashrate,
            Difficulty = _btcPriceService.Difficulty,
            HashPrice = _btcPriceService.HashPrice
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => PollingLoop.RunAsync(PollAsync, PollInterval, _logger, stoppingToken);

    private TimeSpan PollInterval()
    {
        using var db = _contextFactory.CreateDbContext();
        // Reads the first row by Id; with no rows this gives 0, and Math.Max raises 0 or a
        // negative value to a one-minute interval.
        var minutes = db.SiteSettings.AsNoTracking().OrderBy(s => s.Id).Select(s => s.BtcPricePollIntervalMinutes).FirstOrDefault();
        return TimeSpan.FromMinutes(Math.Max(minutes, 1));
    }
}
