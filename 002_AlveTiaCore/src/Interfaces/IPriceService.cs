/*
 * Provides the current price, price history, status and feed health, plus PriceUpdated and
 * FeedHealthChanged events. LastPrice and LastUpdate are nullable, so callers must allow for no
 * price yet.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IPriceService
{
    Task<double?> GetCurrentPriceAsync();
    Task<List<PriceSample>> GetHistoryAsync(DateTime start, DateTime endTime);
    bool IsEnabled { get; }
    PriceStatus CurrentStatus { get; }
    
    double? LastPrice { get; }
    DateTime? LastUpdate { get; }
    PriceFeedHealth FeedHealth { get; }

    event Action<double>? PriceUpdated;
    event Action<PriceFeedHealth>? FeedHealthChanged;
}
