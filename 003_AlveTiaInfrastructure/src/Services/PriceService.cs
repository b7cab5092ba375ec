using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Polls the electricity price of the site's pricing zone while pricing is on, stores each price,
/// rates it against the site's thresholds, records negative-price periods and watches the feed's
/// health. One instance serves as IPriceService and as the hosted polling loop.
/// </summary>
public sealed class PriceService : BackgroundService, IPriceService
{
    /// <summary>Failed polls in a row after which the feed counts as out.</summary>
    public const int OutageAfterFailedPolls = 3;

    private static readonly TimeSpan s_disabledRecheck = TimeSpan.FromMinutes(1);
    private readonly IErcotPriceScraper _scraper;
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly IHistoryRepository _historyRepository;
    private readonly IDeviceStateService _deviceState;
    private readonly ILogger<PriceService> _logger;

    public PriceService(
        IErcotPriceScraper scraper,
        IDbContextFactory<TalraRaDbContext> contextFactory,
        IHistoryRepository historyRepository,
        IDeviceStateService deviceState,
        ILogger<PriceService> logger)
    {
        _scraper = scraper;
        _contextFactory = contextFactory;
        _historyRepository = historyRepository;
        _deviceState = deviceState;
        _logger = logger;
    }

    public event Action<double>? PriceUpdated;

    public event Action<PriceFeedHealth>? FeedHealthChanged;

    /// <summary>Read from the settings on each call, so a change in Settings counts at once.</summary>
    public bool IsEnabled => LoadSettings()?.PricingEnabled == true;

    public PriceStatus CurrentStatus { get; private set; } = PriceStatus.Normal;

    public double? LastPrice { get; private set; }

    public DateTime? LastUpdate { get; private set; }

    public PriceFeedHealth FeedHealth { get; private set; } = new() { StatusMessage = "No price read yet." };

    /// <summary>The last polled price, or a fresh poll when none has been read yet.</summary>
    public async Task<double?> GetCurrentPriceAsync() => LastPrice ?? await PollAsync(CancellationToken.None);

    /// <summary>The stored prices of the site's pricing zone in the range, oldest first.</summary>
    public async Task<List<PriceSample>> GetHistoryAsync(DateTime start, DateTime endTime)
    {
        var zone = LoadSettings()?.PricingZone ?? "LZ_NORTH";
        await using var db = await _contextFactory.CreateDbContextAsync();
        return await db.PriceSamples
            .AsNoTracking()
            .Where(sample => sample.Zone == zone && sample.TimestampUtc >= start && sample.TimestampUtc <= endTime)
            .OrderBy(sample => sample.TimestampUtc)
            .ToListAsync();
    }

    /// <summary>
    /// One poll: does nothing while pricing is off; otherwise reads the price, stores it, sets the
    /// status and feed health and raises the events. Returns the price, or null when none was read.
    /// </summary>
    internal async Task<double?> PollAsync(CancellationToken cancellationToken)
    {
        var settings = LoadSettings();
        if (settings?.PricingEnabled != true)
        {
            return null;
        }

        var nowUtc = DateTime.UtcNow;
        var price = await _scraper.ScrapPriceAsync(settings.PricingZone, cancellationToken);
        if (price is null)
        {
            RecordFailure(nowUtc);
            return null;
        }

        await using (var db = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            db.PriceSamples.Add(new PriceSample { Zone = settings.PricingZone, TimestampUtc = nowUtc, Price = price.Value });
            await db.SaveChangesAsync(cancellationToken);
        }

        LastPrice = price;
        LastUpdate = nowUtc;
        CurrentStatus = Rate(price.Value, settings, CurrentStatus);
        if (price.Value < settings.NegativePriceThreshold)
        {
            await _historyRepository.AddNegativePriceEventAsync(NegativeEvent(price.Value, settings, nowUtc));
        }

        RecordSuccess(nowUtc);
        PriceUpdated?.Invoke(price.Value);
        return price;
    }

    /// <summary>
    /// Negative below the negative-price threshold, Amazing at or below the amazing threshold, High
    /// from the curtail threshold and until the price falls back to the resume threshold, Normal
    /// otherwise.
    /// </summary>
    internal static PriceStatus Rate(double price, SiteSettings settings, PriceStatus previous)
    {
        if (price < settings.NegativePriceThreshold)
            return PriceStatus.Negative;
        if (price <= settings.AmazingThreshold)
            return PriceStatus.Amazing;
        if (price >= settings.CurtailThreshold || (previous == PriceStatus.High && price > settings.ResumeThreshold))
            return PriceStatus.High;
        return PriceStatus.Normal;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => PollingLoop.RunAsync(
            PollAsync,
            () => LoadSettings() is { PricingEnabled: true } settings
                ? TimeSpan.FromMinutes(Math.Max(settings.PricingPollIntervalMinutes, 0.5))
                : s_disabledRecheck,
            _logger,
            stoppingToken,
            () => RecordFailure(DateTime.UtcNow));

    /// <summary>
    /// The period until the next poll at the site's current load, paid at the price's absolute
    /// value per kWh, as GridBonusCalculator counts it.
    /// </summary>
    private NegativePriceEvent NegativeEvent(double priceMwh, SiteSettings settings, DateTime nowUtc)
    {
        var watts = _deviceState.GetAllReadings().Sum(reading => reading.WattsTotal);
        var minutes = Math.Max(1, (int)Math.Round(settings.PricingPollIntervalMinutes));
        var pricePerKwh = Math.Abs(priceMwh) / 1000.0;
        return new NegativePriceEvent
        {
            Timestamp = nowUtc,
            ZoneId = settings.PricingZone,
            PricePerKwh = (decimal)pricePerKwh,
            DurationMinutes = minutes,
            TotalWatts = watts,
            GridEarnings = (decimal)(watts / 1000.0 * minutes / 60.0 * pricePerKwh)
        };
    }

    private void RecordFailure(DateTime nowUtc)
    {
        var failures = FeedHealth.ConsecutiveFailures + 1;
        var outage = failures >= OutageAfterFailedPolls;
        var changed = outage != FeedHealth.IsOutageActive;
        FeedHealth = new PriceFeedHealth
        {
            IsOutageActive = outage,
            ConsecutiveFailures = failures,
            LastSuccessUtc = FeedHealth.LastSuccessUtc,
            LastFailureUtc = nowUtc,
            StatusMessage = outage
                ? $"Price feed out: {failures} polls in a row failed."
                : $"Price poll failed ({failures} in a row)."
        };
        if (changed)
        {
            FeedHealthChanged?.Invoke(FeedHealth);
        }
    }

    private void RecordSuccess(DateTime nowUtc)
    {
        var changed = FeedHealth.IsOutageActive || FeedHealth.LastSuccessUtc is null;
        FeedHealth = new PriceFeedHealth
        {
            LastSuccessUtc = nowUtc,
            LastFailureUtc = FeedHealth.LastFailureUtc,
            StatusMessage = "Price feed healthy."
        };
        if (changed)
        {
            FeedHealthChanged?.Invoke(FeedHealth);
        }
    }

    private SiteSettings? LoadSettings()
    {
        using var db = _contextFactory.CreateDbContext();
        return db.SiteSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefault();
    }
}
