using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// BTC price in USD, network hashrate (TH/s) and difficulty from the public mempool.space API,
/// and the hash price worked out from them: USD per TH/s per day, at 3.125 BTC a block and 144
/// blocks a day, as the profitability figures elsewhere count it.
/// </summary>
public sealed class BtcPriceService : IBtcPriceService
{
    public const string PricesUrl = "https://mempool.space/api/v1/prices";
    public const string HashrateUrl = "https://mempool.space/api/v1/mining/hashrate/3d";
    private const double BtcPerDay = 3.125 * 144;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly ILogger<BtcPriceService> _logger;

    public BtcPriceService(
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<TalraRaDbContext> contextFactory,
        ILogger<BtcPriceService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Receives the price, the hash price and the network hashrate.</summary>
    public event Action<double, double, double>? PricesUpdated;

    public double CurrentPrice { get; private set; }
    public double NetworkHashrate { get; private set; }
    public double HashPrice { get; private set; }
    public double Difficulty { get; private set; }
    public DateTime? LastUpdated { get; private set; }

    public bool IsEnabled
    {
        get
        {
            using var db = _contextFactory.CreateDbContext();
            return db.SiteSettings.AsNoTracking().OrderBy(s => s.Id).Select(s => s.BtcPriceEnabled).FirstOrDefault();
        }
    }

    /// <summary>
    /// Refreshes the figures while BTC pricing is on; a failed call keeps the previous figures.
    /// </summary>
    public async Task UpdatePricesAsync()
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(BtcPriceService));
            var prices = await client.GetFromJsonAsync<PricesPayload>(PricesUrl);
            var mining = await client.GetFromJsonAsync<HashratePayload>(HashrateUrl);
            if (prices is null || mining is null || prices.Usd <= 0 || mining.CurrentHashrate <= 0)
            {
                _logger.LogWarning("BTC price service returned no usable figures.");
                return;
            }

            CurrentPrice = prices.Usd;
            NetworkHashrate = mining.CurrentHashrate / 1e12;
            Difficulty = mining.CurrentDifficulty;
            HashPrice = BtcPerDay * CurrentPrice / NetworkHashrate;
            LastUpdated = DateTime.UtcNow;
            PricesUpdated?.Invoke(CurrentPrice, HashPrice, NetworkHashrate);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "BTC price could not be read.");
        }
    }

    private sealed record PricesPayload([property: JsonPropertyName("USD")] double Usd);

    /// <summary>currentHashrate is in H/s.</summary>
    private sealed record HashratePayload(
        [property: JsonPropertyName("currentHashrate")] double CurrentHashrate,
        [property: JsonPropertyName("currentDifficulty")] double CurrentDifficulty);
}
