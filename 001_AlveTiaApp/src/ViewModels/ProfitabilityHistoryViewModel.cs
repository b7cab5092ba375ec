/*
 * Builds a per-day profitability table for the view: for each local calendar day in the lookback
 * window it turns stored electricity prices and site power into power cost and grid bonus through
 * GridBonusCalculator, and stored hash price times pool hashrate into revenue. LoadDataAsync
 * fetches each history once for the whole window plus one extra leading day. It then loops over
 * the days, calling the private helpers, which read those prefetched lists; only the cost fallback
 * goes back to the repository, for stored site energy. Live values fill gaps: current site watts
 * for cost, and, inside CalculateRevenueUsd, pool LastHashrate and the current hash price for
 * today only. Results go into observable properties, newest day first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.App.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTia.App.ViewModels
{
    /// <summary>
    /// Calculates daily revenue / power-cost / profit over a configurable lookback window
    /// so the user can see whether mining was profitable and see historical deltas.
    /// </summary>
    public partial class ProfitabilityHistoryViewModel : ObservableObject
    {
        private readonly IHistoryRepository _historyRepository;
        private readonly IPoolRepository _poolRepository;
        private readonly IDeviceStateService _stateService;
        /// <summary>
        /// Optional; when null, current watts come from summing device state readings instead.
        /// </summary>
        private readonly IEffectivePowerService? _effectivePowerService;
        private readonly IBtcPriceService _btcPriceService;
        private readonly string _zoneId;
        /// <summary>
        /// Always at least 1 after construction, so the day loop runs at least once.
        /// </summary>
        private readonly int _lookbackDays;
        private readonly double _negativePriceThresholdMwh;
        /// <summary>
        /// Only forwarded to GridBonusCalculator; non-positive input is replaced by 2.5.
        /// </summary>
        private readonly double _fallbackPollIntervalMinutes;
        /// <summary>
        /// Flat USD-per-kWh rate used only by the power cost fallback; non-positive input becomes
        /// 0.15.
        /// </summary>
        private readonly double _fallbackCostPerKwh;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<DailyProfitabilityRecord> _dailyRecords = new();

        [ObservableProperty]
        private string _windowDescriptionText = string.Empty;

        [ObservableProperty]
        private string _todayRevenueText = "$0.00";

        [ObservableProperty]
        private string _todayPowerCostText = "$0.00";

        [ObservableProperty]
        private string _todayGridBonusText = "$0.00";

        [ObservableProperty]
        private string _todayProfitText = "$0.00";

        [ObservableProperty]
        private string _todayProfitColor = "#3C9A28";

        [ObservableProperty]
        private bool _isHistoryStatusVisible = true;

        [ObservableProperty]
        private string _historyStatusText = "Loading profitability history...";

        public ProfitabilityHistoryViewModel(IHistoryRepository historyRepository, IPoolRepository poolRepository, IDeviceStateService stateService, IBtcPriceService btcPriceService, string zoneId, int lookbackDays = 30, double negativePriceThresholdMwh = 0, double fallbackPollIntervalMinutes = 2.5, IEffectivePowerService? effectivePowerService = null, double fallbackCostPerKwh = 0.15)
        {
            _historyRepository = historyRepository;
            _poolRepository = poolRepository;
            _stateService = stateService;
            _effectivePowerService = effectivePowerService;
            _btcPriceService = btcPriceService;
            // A null or blank zone id falls back to "LZ_HOUSTON", so price queries always get a
            // zone.
            _zoneId = string.IsNullOrWhiteSpace(zoneId) ? "LZ_HOUSTON" : zoneId;
            // For example, a lookbackDays of 0 or -5 becomes 1, meaning today only.
            _lookbackDays = Math.Max(1, lookbackDays);
            _negativePriceThresholdMwh = negativePriceThresholdMwh;
            _fallbackPollIntervalMinutes = fallbackPollIntervalMinutes > 0 ? fallbackPollIntervalMinutes : 2.5;
            _fallbackCostPerKwh = fallbackCostPerKwh > 0 ? fallbackCostPerKwh : 0.15;
            WindowDescriptionText = $"Zone {_zoneId} - Last {_lookbackDays} days";
        }

        /// <summary>
        /// Loads repository-backed daily history and calculates day-level revenue/cost/profit.
        /// </summary>
        public async Task LoadDataAsync()
        {
            // Every summary field shows a placeholder while loading, so stale numbers are not
            // shown next to the spinner.
            IsLoading = true;
            IsHistoryStatusVisible = true;
            HistoryStatusText = "Loading profitability history...";
            TodayRevenueText = "Loading...";
            TodayPowerCostText = "Loading...";
            TodayGridBonusText = "Loading...";
            TodayProfitText = "Loading...";
            TodayProfitColor = "#CCCCCC";

            try
            {
                var localTodayStart = DateTime.Now.Date;
                // The window ends with today, so it starts lookbackDays - 1 days earlier: with 30
                // days, it starts 29 days before today's local midnight.
                var rangeStartLocal = localTodayStart.AddDays(-(_lookbackDays - 1));
                var rangeStartUtc = rangeStartLocal.ToUniversalTime();
                // One extra day before the window is fetched so the first day can find the hash
                // price and pool hashrate already in effect at its start.
                var historyStartUtc = rangeStartUtc.AddDays(-1);
                var rangeEndUtc = DateTime.UtcNow;

                var priceHistory = await _historyRepository.GetPriceHistoryAsync(
                    _zoneId,
                    historyStartUtc,
                    rangeEndUtc);

                var sitePowerHistory = await _historyRepository.GetSiteHistoryAsync(
                    historyStartUtc,
                    rangeEndUtc);

                var hashPriceHistory = await _historyRepository.GetBtcHashPriceHistoryAsync(
                    historyStartUtc,
                    rangeEndUtc);

                var pools = await _poolRepository.GetPoolsAsync();
                // Only enabled pools count toward revenue, both for history lookups and for the
                // LastHashrate fallback.
                var enabledPools = pools.Where(p => p.Enabled).ToList();

                var poolHistoryMap = new Dictionary<int, List<DataPoint>>();
                foreach (var pool in enabledPools)
                {
                    var poolHashrateHistory = await _poolRepository.GetPoolHashrateHistoryAsync(
                        pool.Id,
                        historyStartUtc,
                        rangeEndUtc);

                    poolHistoryMap[pool.Id] = poolHashrateHistory;
                }

                var currentFallbackWatts = await GetCurrentFallbackWattsAsync();
                // With no stored hash price at all, the current resolved value is appended,
                // stamped with the present time, when it is positive.
                if (hashPriceHistory.Count == 0)
                {
                    var currentHashPrice = ResolveCurrentHashPrice();
                    if (currentHashPrice > 0)
                    {
                        hashPriceHistory.Add(new DataPoint
                        {
                            Timestamp = DateTime.UtcNow,
                            Value = currentHashPrice
                        });
                    }
                }

                var records = new List<DailyProfitabilityRecord>();

                for (var i = 0; i < _lookbackDays; i++)
                {
                    var dayStartLocal = rangeStartLocal.AddDays(i);
                    var dayEndLocal = dayStartLocal.AddDays(1);

                    // Each local day is converted separately, so buckets follow local midnight
                    // rather than UTC midnight.
                    var dayStartUtc = dayStartLocal.ToUniversalTime();
                    var dayEndUtc = dayEndLocal.ToUniversalTime();

                    // A day starting at or after the captured end time has no elapsed time to cost
                    // or earn, so it produces no record.
                    if (dayStartUtc >= rangeEndUtc)
                    {
                        continue;
                    }

                    // Today is cut off at the captured end time, so its revenue and cost cover
                    // only the elapsed part of the day.
                    if (dayEndUtc > rangeEndUtc)
                    {
                        dayEndUtc = rangeEndUtc;
                    }

                    var bonusCalc = GridBonusCalculator.Calculate(
                        priceHistory,
                        sitePowerHistory,
                        dayStartUtc,
                        dayEndUtc,
                        _negativePriceThresholdMwh,
                        currentFallbackWatts,
                        _fallbackPollIntervalMinutes,
                        _zoneId);

                    var powerCostUsd = bonusCalc.PowerCostUsd;
                    // Live hashrate and hash price substitutes are allowed only for today's
                    // bucket; past days with no data earn 0.
                    var revenueUsd = CalculateRevenueUsd(
                        dayStartUtc,
                        dayEndUtc,
                        hashPriceHistory,
                        poolHistoryMap,
                        enabledPools,
                        allowCurrentFallback: dayStartLocal.Date == localTodayStart);

                    // The fallback runs only when the calculator gave no positive cost and the day
                    // has no non-negative price point. A day priced entirely below zero therefore
                    // also takes the fallback path.
                    if (powerCostUsd <= 0 && !HasCostPriceHistory(priceHistory, dayStartUtc, dayEndUtc))
                    {
                        powerCostUsd = await CalculateFallbackPowerCostUsdAsync(
                            dayStartUtc,
                            dayEndUtc,
                            currentFallbackWatts);
                    }
                    var gridBonusUsd = bonusCalc.GridBonusUsd;
                    // For example, revenue 12.50, power cost 4.00 and grid bonus 1.25 give a
                    // profit of 9.75; a zero profit still gets the profit color.
                    var profitUsd = revenueUsd - powerCostUsd + gridBonusUsd;

                    records.Add(new DailyProfitabilityRecord
                    {
                        DateLocal = dayStartLocal,
                        RevenueUsd = revenueUsd,
                        PowerCostUsd = powerCostUsd,
                        GridBonusUsd = gridBonusUsd,
                        ProfitUsd = profitUsd,
                        ProfitColor = profitUsd >= 0 ? "#3C9A28" : "#FF4444"
                    });
                }

                // The collection is refilled in place, newest day first, so bindings to
                // DailyRecords keep the same instance.
                DailyRecords.Clear();
                foreach (var record in records.OrderByDescending(r => r.DateLocal))
                {
                    DailyRecords.Add(record);
                }

                if (DailyRecords.Count == 0)
                {
                    IsHistoryStatusVisible = true;
                    HistoryStatusText = $"No profitability records found in the last {_lookbackDays} days.";
                }
                else
                {
                    IsHistoryStatusVisible = false;
                    HistoryStatusText = string.Empty;
                }

                // Today is looked up in the unsorted list by local date; it is missing only if
                // today's bucket was skipped.
                var today = records.FirstOrDefault(r => r.DateLocal.Date == localTodayStart);
                if (today != null)
                {
                    TodayRevenueText = $"${today.RevenueUsd:F2}";
                    TodayPowerCostText = $"${today.PowerCostUsd:F2}";
                    TodayGridBonusText = $"${today.GridBonusUsd:F2}";
                    TodayProfitText = $"${today.ProfitUsd:F2}";
                    TodayProfitColor = today.ProfitColor;
                }
                else
                {
                    TodayRevenueText = "$0.00";
                    TodayPowerCostText = "$0.00";
                    TodayGridBonusText = "$0.00";
                    TodayProfitText = "$0.00";
                    TodayProfitColor = "#888";
                }
            }
            catch
            {
                // Any exception from fetching or calculating lands here; the table is emptied and
                // every summary shows "Error" instead of partial results.
                TodayRevenueText = "Error";
                TodayPowerCostText = "Error";
                TodayGridBonusText = "Error";
                TodayProfitText = "Error";
                TodayProfitColor = "#FF4444";
                DailyRecords.Clear();
                IsHistoryStatusVisible = true;
                HistoryStatusText = "Unable to load profitability history.";
            }
            finally
            {
                // Runs on success and on failure, so the loading flag is always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns current site watts, preferring the effective power service and otherwise summing
        /// the device state readings, for use when stored power history is missing.
        /// </summary>
        private async Task<double> GetCurrentFallbackWattsAsync()
        {
            if (_effectivePowerService != null)
            {
                var snapshot = await _effectivePowerService.GetSnapshotAsync();
                return snapshot.SiteWatts;
            }

            // With no readings, the sum is 0, which later turns the watts-based cost fallback into
            // 0.
            return _stateService.GetAllReadings().Sum(r => r.WattsTotal);
        }

        /// <summary>
        /// Both ends are inclusive, and negative prices are ignored, so only a zero or positive
        /// price counts as cost data for the day.
        /// </summary>
        private static bool HasCostPriceHistory(List<DataPoint> priceHistory, DateTime dayStartUtc, DateTime dayEndUtc)
        {
            return priceHistory.Any(p => p.Timestamp >= dayStartUtc && p.Timestamp <= dayEndUtc && p.Value >= 0);
        }

        /// <summary>
        /// Historical daily power cost fallback. Prefer stored site energy; if unavailable,
        /// use current site power over the day at the configured fixed fallback rate.
        /// </summary>
        private async Task<double> CalculateFallbackPowerCostUsdAsync(
            DateTime dayStartUtc,
            DateTime dayEndUtc,
            double currentFallbackWatts)
        {
            // An empty or inverted range costs nothing and skips the repository call.
            if (dayEndUtc <= dayStartUtc)
                return 0;

            var storedEnergyWh = await _historyRepository.GetSiteEnergyAsync(dayStartUtc, dayEndUtc);
            if (storedEnergyWh > 0)
            {
                // Stored energy wins over the live estimate: for example, 24,000 Wh is 24 kWh,
                // which at 0.15 per kWh costs 3.60.
                return (storedEnergyWh / 1000.0) * _fallbackCostPerKwh;
            }

            if (currentFallbackWatts <= 0)
                return 0;

            // Assumes the current draw held for the whole bucket: 1,500 W over 10 hours at 0.15
            // costs 1.5 × 10 × 0.15 = 2.25.
            var dayHours = Math.Max(0, (dayEndUtc - dayStartUtc).TotalHours);
            return (currentFallbackWatts / 1000.0) * dayHours * _fallbackCostPerKwh;
        }

        /// <summary>
        /// Calculates total payout revenue (USD) over the window by time-weighting hashrate × hashPrice.
        /// For the current day, missing histories fall back to current values.
        /// </summary>
        private double CalculateRevenueUsd(
            DateTime dayStartUtc,
            DateTime dayEndUtc,
            List<DataPoint> hashPriceHistory,
            Dictionary<int, List<DataPoint>> poolHistoryMap,
            List<MiningPool> enabledPools,
            bool allowCurrentFallback)
        {
            if (dayEndUtc <= dayStartUtc)
                return 0;

            // Points after the day end are dropped and the rest sorted, so the searches below can
            // rely on time order.
            var orderedHashPrice = hashPriceHistory
                .Where(p => p.Timestamp <= dayEndUtc)
                .OrderBy(p => p.Timestamp)
                .ToList();

            var revenueSegments = new List<DataPoint>();

            // The anchor is the last positive hash price at or before the day start, which may
            // come from the extra leading day fetched by the caller.
            var hashPriceAtDayStart = orderedHashPrice
                .LastOrDefault(p => p.Timestamp <= dayStartUtc && p.Value > 0);
            if (hashPriceAtDayStart != null)
            {
                revenueSegments.Add(new DataPoint
                {
                    Timestamp = dayStartUtc,
                    Value = hashPriceAtDayStart.Value
                });
            }
            else
            {
                // With no earlier price, revenue starts at the first positive price inside the
                // day; the time before it earns nothing.
                var firstInDayHashPrice = orderedHashPrice
                    .FirstOrDefault(p => p.Timestamp > dayStartUtc && p.Timestamp < dayEndUtc && p.Value > 0);
                if (firstInDayHashPrice != null)
                {
                    revenueSegments.Add(new DataPoint
                    {
                        Timestamp = firstInDayHashPrice.Timestamp,
                        Value = firstInDayHashPrice.Value
                    });
                }
                else if (allowCurrentFallback)
                {
                    // Only for today, when no stored price reaches the day at all, does the live
                    // hash price cover the whole elapsed day.
                    var currentHashPrice = ResolveCurrentHashPrice();
                    if (currentHashPrice > 0)
                    {
                        revenueSegments.Add(new DataPoint
                        {
                            Timestamp = dayStartUtc,
                            Value = currentHashPrice
                        });
                    }
                }
            }

            // With no price to anchor on, the day earns 0 no matter how much hashrate was
            // recorded.
            if (revenueSegments.Count == 0)
            {
                return 0;
            }

            var anchorStart = revenueSegments[0].Timestamp;
            // Later positive points inside the day split it into segments. Each segment uses its
            // own price until the next point or the day end: a price at midnight and another at
            // noon give two half-day segments.
            revenueSegments.AddRange(orderedHashPrice.Where(p =>
                p.Timestamp > anchorStart && p.Timestamp < dayEndUtc && p.Value > 0));

            double totalRevenueUsd = 0;
            for (int i = 0; i < revenueSegments.Count; i++)
            {
                var segmentStart = revenueSegments[i].Timestamp;
                var segmentEnd = (i + 1) < revenueSegments.Count ? revenueSegments[i + 1].Timestamp : dayEndUtc;

                // Points sharing a timestamp make an empty segment, so only the last of such
                // duplicates contributes.
                if (segmentEnd <= segmentStart)
                    continue;

                var segmentHours = (segmentEnd - segmentStart).TotalDays;
                var hashPrice = revenueSegments[i].Value;
                if (hashPrice <= 0 || segmentHours <= 0)
                    continue;

                double aggregateHashrate = 0;
                // The hashrate of each enabled pool is read at the segment start and summed, so a
                // change inside a segment is not picked up until the next price point.
                foreach (var pool in enabledPools)
                {
                    var poolHashrate = ResolvePoolHashrate(poolHistoryMap, pool.Id, segmentStart, pool.LastHashrate, allowCurrentFallback);
                    aggregateHashrate += poolHashrate;
                }

                totalRevenueUsd += aggregateHashrate * hashPrice * segmentHours;
            }

            return totalRevenueUsd;
        }

        private static double ResolvePoolHashrate(
            Dictionary<int, List<DataPoint>> poolHistoryMap,
            int poolId,
            DateTime timestampUtc,
            double currentFallbackHashrate,
            bool allowCurrentFallback)
        {
            // A pool with no history yields its LastHashrate (clamped at 0) for today, and 0 for
            // past days.
            if (!poolHistoryMap.TryGetValue(poolId, out var history) || history.Count == 0)
            {
                return allowCurrentFallback
                    ? Math.Max(0, currentFallbackHashrate)
                    : 0;
            }

            // Takes the latest reading at or before the timestamp; if there is none,
            // FirstOrDefault yields 0.
            var historicalValue = history
                .Where(p => p.Timestamp <= timestampUtc)
                .OrderByDescending(p => p.Timestamp)
                .Select(p => p.Value)
                .FirstOrDefault();

            // A zero or negative reading is treated like a missing one and goes to the same
            // fallback below.
            if (historicalValue > 0)
            {
                return historicalValue;
            }

            return allowCurrentFallback
                ? Math.Max(0, currentFallbackHashrate)
                : 0;
        }

        /// <summary>
        /// Resolves the current HashPrice, preferring the exchange-provided value and falling back to
        /// the network hashrate/price formula when the provider temporarily returns zero.
        /// </summary>
        private double ResolveCurrentHashPrice()
        {
            // A positive provider hash price is used as is.
            if (_btcPriceService.HashPrice > 0)
                return _btcPriceService.HashPrice;

            // Otherwise it is derived from the current price and network hashrate, but only when
            // both are positive, which also rules out dividing by zero.
            if (_btcPriceService.NetworkHashrate > 0 && _btcPriceService.CurrentPrice > 0)
                return (450.0 * _btcPriceService.CurrentPrice) / _btcPriceService.NetworkHashrate;

            // Returns 0 when nothing usable is available; callers then add no point or segment.
            return 0;
        }
    }
}
