/*
 * Runs a live dashboard page. A one-second DispatcherTimer runs only while the page is active.
 * Each tick re-reads enabled devices, live readings, the effective power snapshot, energy history,
 * weather, market price and mining pools, and turns them into the strings and colors the view
 * binds to. A separate structure load builds the zone tree, a flat zone list and a device-to-zone
 * map, and runs again when zone or device change messages arrive; each tick then rolls readings up
 * that tree. The _isActive flag is checked again after awaits so leaving the page stops further
 * updates, and _isRefreshing keeps ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App;
using AlveTia.App.Helpers;
using AlveTia.App.Dialogs;
using AlveTia.App.Interfaces;
using AlveTia.App.Messages;
using AlveTia.App.Services;
using AlveTia.App.Views;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Core.Helpers;
using AlveTia.Infrastructure.Data;
using System.Text.Json;

namespace AlveTia.App.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable, IPageLifecycleAware
{
    private readonly IDeviceStateService _stateService;
    private readonly IServiceProvider _serviceProvider;
    private readonly DispatcherTimer _timer;
    private readonly IWeatherService _weatherService;
    private readonly IPriceService _priceService;
    private readonly IEffectivePowerService _effectivePowerService;
    private readonly IBtcPriceService _btcPriceService;
    private readonly DailyProfitabilityService _dailyProfitabilityService;
    private readonly IAsicFleetMonitorService _asicFleetMonitorService;
    /// <summary>
    /// Set for the length of one RefreshDashboardAsync run, so a timer tick that fires while the
    /// previous run is still awaiting returns at once.
    /// </summary>
    private bool _isRefreshing;
    
    // Site Power
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSitePowerEstimated))]
    private PowerSourceKind _sitePowerSourceKind;

    /// <summary>
    /// True for both kinds that include an ASIC estimate. The NotifyPropertyChangedFor attribute on
    /// the backing field raises the change for this property whenever SitePowerSourceKind is set.
    /// </summary>
    public bool IsSitePowerEstimated => SitePowerSourceKind is PowerSourceKind.MeasuredPlusEstimated or PowerSourceKind.EstimatedAsic;

    [ObservableProperty]
    private string _siteTotalPower = "0 W";

    [ObservableProperty]
    private string _sitePowerSourceLabel = "No power source";
    
    // Device Status
    [ObservableProperty]
    private int _onlineDevicesCount;

    [ObservableProperty]
    private int _offlineDevicesCount;

    [ObservableProperty]
    private int _healthyDevicesCount;

    [ObservableProperty]
    private int _watchDevicesCount;

    [ObservableProperty]
    private int _criticalDevicesCount;

    [ObservableProperty]
    private string _deviceHealthSummary = "No device health data yet.";
    
    // Energy Consumption
    [ObservableProperty]
    private string _todayEnergy = "0.00 kWh";

    [ObservableProperty]
    private string _monthEnergy = "0.00 kWh";

    /// <summary>
    /// Unformatted site watts from the effective power snapshot, kept next to the formatted
    /// SiteTotalPower string.
    /// </summary>
    [ObservableProperty]
    private double _rawSitePower;
    
    // Weather
    [ObservableProperty]
    private string _currentTemperature = "--";
    
    [ObservableProperty]
    private string _feelsLikeTemperature = "--";
    
    [ObservableProperty]
    private string _windInfo = "";
    
    [ObservableProperty]
    private string _windGustInfo = "";

    [ObservableProperty]
    private string _weatherDescription = "";

    [ObservableProperty]
    private bool _isWeatherEnabled;

    [ObservableProperty]
    private bool _isGigaAirWeatherAutomationNoticeVisible;

    [ObservableProperty]
    private string _gigaAirWeatherAutomationNoticeText = string.Empty;

    [ObservableProperty]
    private string _gigaAirWeatherAutomationNoticeDetail = string.Empty;

    /// <summary>
    /// Minimum age of the cached Giga Air automation settings before
    /// RefreshGigaAirWeatherAutomationNoticeAsync reads them from the database again.
    /// </summary>
    private static readonly TimeSpan GigaAirAutomationNoticeRefreshInterval = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Fallback per-kWh rate used when no live price applies. It starts at 0.15 and is replaced by
    /// SiteSettings.CostPerKwh each time LoadStructureAsync finds a settings row.
    /// </summary>
    private double _costPerKwh = 0.15;
    
    [ObservableProperty]
    private string _currentCostPerHour = "$0.00/hr";
    
    [ObservableProperty]
    private string _todayCost = "$0.00";

    [ObservableProperty]
    private bool _isPricingEnabled;

    [ObservableProperty]
    private string _marketPrice = "$0.00";

    [ObservableProperty]
    private string _marketZone = "LZ_NORTH";

    [ObservableProperty]
    private PriceStatus _marketStatus;
    
    // Mining Pool
    [ObservableProperty]
    private string _totalPoolHashrate = "--";

    [ObservableProperty]
    private string _totalPoolHashrateColor = "#F7931A";

    [ObservableProperty]
    private int _poolCount;

    [ObservableProperty]
    private string _siteEfficiency = "--";

    [ObservableProperty]
    private string _siteEfficiencyColor = "#888";

    [ObservableProperty]
    private string _dailyRevenue = "--";

    [ObservableProperty]
    private string _dailyProfit = "--";

    [ObservableProperty]
    private string _dailyProfitColor = "#888";

    [ObservableProperty]
    private string _dailyProfitabilityNote = string.Empty;

    /// <summary>
    /// Rebuilt in place by ReplaceMiningProfileSummaries on every successful pool refresh, so
    /// bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<MiningProfileSummaryViewModel> MiningProfiles { get; } = [];

    [ObservableProperty]
    private bool _isBtcProfitabilityAvailable;
    
    // Environment
    [ObservableProperty]
    private bool _isEnvironmentEnabled;

    [ObservableProperty]
    private string _hotAisleTemp = "--";

    [ObservableProperty]
    private string _hotAisleTempColor = "Gray";

    [ObservableProperty]
    private string _coldAisleTemp = "--";

    [ObservableProperty]
    private string _coldAisleTempColor = "Gray";

    // Chart
    [ObservableProperty]
    private DeviceChartViewModel _selectedDeviceChart;

    [ObservableProperty]
    private ZoneSummaryViewModel _selectedZone;

    /// <summary>
    /// Top of the zone tree. It holds zones with no parent, or zones whose parent id is not among
    /// the loaded zones; child zones hang off their parent's SubZones.
    /// </summary>
    public ObservableCollection<ZoneSummaryViewModel> RootZones { get; } = new();

    private readonly IHistoryRepository _historyRepository;
    private readonly IChartingService _chartingService;
    private readonly IPoolRepository _poolRepository;

    /// <summary>
    /// Always starts with a "Whole Site" entry, followed by one entry per zone in _flatZones order.
    /// UpdateChartSources rebuilds it after each structure load.
    /// </summary>
    public ObservableCollection<ChartSourceItem> ChartSources { get; } = [];

    [ObservableProperty]
    private ChartSourceItem _selectedChartSource;
    
    /// <summary>
    /// True only between OnNavigatedTo and OnNavigatedFrom. Async work checks it after awaits and
    /// stops once the page is left.
    /// </summary>
    private bool _isActive;

    /// <summary>
    /// Every zone view model in display order. The refresh loop uses it to push the unit setting to
    /// each zone.
    /// </summary>
    private List<ZoneSummaryViewModel> _flatZones = [];
    /// <summary>
    /// Maps each device id to the id of the zone that directly contains it. UpdateZoneStats skips
    /// readings for devices not found here.
    /// </summary>
    private Dictionary<int, int> _deviceToZoneMap = [];
    private bool _hasLoadedStructure;
    /// <summary>
    /// Starts true so the first navigation loads the structure. It stays true if a load stops early
    /// because the page went inactive, so the next OnNavigatedTo tries again.
    /// </summary>
    private bool _needsStructureReload = true;

    /// <summary>
    /// Cache for the Giga Air notice. It is refreshed when empty, when the Giga Air device count
    /// changes, or after GigaAirAutomationNoticeRefreshInterval.
    /// </summary>
    private GigaAirWeatherAutomationSettings? _cachedGigaAirAutomationSettings;
    private int _cachedGigaAirDeviceCount;
    private DateTime _lastGigaAirAutomationNoticeRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// Stores the injected services, subscribes to zone and device change messages, and creates the
    /// stopped one-second timer. Nothing runs until OnNavigatedTo.
    /// </summary>
    public DashboardViewModel(
        IDeviceStateService stateService, 
        IServiceProvider serviceProvider,
        IHistoryRepository historyRepository,
        IChartingService chartingService,
        IWeatherService weatherService,
        IPriceService priceService,
        IPoolRepository poolRepository,
        IEffectivePowerService effectivePowerService,
        IBtcPriceService btcPriceService,
        DailyProfitabilityService dailyProfitabilityService,
        IAsicFleetMonitorService asicFleetMonitorService)
    {
        _stateService = stateService;
        _serviceProvider = serviceProvider;
        _historyRepository = historyRepository;
        _chartingService = chartingService;
        _weatherService = weatherService;
        _priceService = priceService;
        _poolRepository = poolRepository;
        _effectivePowerService = effectivePowerService;
        _btcPriceService = btcPriceService;
        _dailyProfitabilityService = dailyProfitabilityService;
        _asicFleetMonitorService = asicFleetMonitorService;

        // WeakReferenceMessenger holds recipients weakly. Either message only flags a reload, and
        // starts one at once if the page is showing.
        WeakReferenceMessenger.Default.Register<ZonesChangedMessage>(this, (r, m) =>
        {
            QueueStructureReload();
        });

        WeakReferenceMessenger.Default.Register<DevicesChangedMessage>(this, (r, m) =>
        {
            QueueStructureReload();
        });

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        
        // The timer runs on the dispatcher thread, so each tick starts a refresh there. Overlap
        // and exceptions are handled inside RefreshDashboardAsync.
        _timer.Tick += async (s, e) => await RefreshDashboardAsync();
    }

    /// <summary>
    /// Starts the timer if it is stopped, loads the zone structure when it was never loaded or was
    /// flagged stale, and runs one refresh at once without waiting for the first tick. The load and
    /// the refresh are not awaited, so they can interleave.
    /// </summary>
    public void OnNavigatedTo()
    {
        _isActive = true;
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
        if (!_hasLoadedStructure || _needsStructureReload)
        {
            _ = LoadStructureAsync();
        }
        _ = RefreshDashboardAsync();
    }

    /// <summary>
    /// Stops ticking and marks the page inactive. Any refresh already in flight stops at its next
    /// _isActive check.
    /// </summary>
    public void OnNavigatedFrom()
    {
        _isActive = false;
        _timer.Stop();
    }

    public void Dispose()
    {
        _timer?.Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Always records that a reload is needed. The actual load runs now only if the page is active;
    /// otherwise it waits for OnNavigatedTo.
    /// </summary>
    private void QueueStructureReload()
    {
        _needsStructureReload = true;
        if (_isActive)
        {
            _ = LoadStructureAsync();
        }
    }
    
    /// <summary>
    /// Reads zones with their devices and the site settings in a fresh DI scope, then rebuilds
    /// RootZones, _flatZones, _deviceToZoneMap and ChartSources on the dispatcher. The done flags
    /// are set only when the whole sequence completes.
    /// </summary>
    private async Task LoadStructureAsync()
    {
        if (!_isActive) return;

        // A new scope gives this load its own DbContext, separate from the one used by the refresh
        // loop.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // Display orders are normalized in the database before the zones are read, so the sort
        // below sees the normalized values.
        await Infrastructure.Services.ZoneOrderPersistence.NormalizeDisplayOrdersAsync(dbContext);
        var zones = await dbContext.Zones.Include(z => z.Devices).ToListAsync();
        var settings = await dbContext.SiteSettings.FirstOrDefaultAsync();
        if (settings != null) _costPerKwh = settings.CostPerKwh;
        // If the page was left during the database reads, the rebuild is skipped and
        // _needsStructureReload stays true.
        if (!_isActive) return;

        // Update on UI thread
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // All three structures are cleared and rebuilt together, so the zone tree, the flat
            // list and the device map stay consistent with one another.
            RootZones.Clear();
            _flatZones.Clear();
            _deviceToZoneMap.Clear();

            // View models are created up front, keyed by zone id, so a child can find its parent's
            // view model wherever the parent falls in the sort.
            var zoneDict = zones.ToDictionary(z => z.Id, z => new ZoneSummaryViewModel
            {
                Id = z.Id,
                Name = z.Name,
                TotalDevices = z.Devices.Count,
                BreakerAmps = z.BreakerAmps,
                PhaseCount = z.PhaseCount,
                NominalVoltage = z.NominalVoltage
            });

            // Build flat list and device map
            foreach (var zone in ZoneOrdering.SortForDisplay(zones))
            {
                var vm = zoneDict[zone.Id];
                _flatZones.Add(vm);
                
                foreach (var device in zone.Devices)
                {
                    _deviceToZoneMap[device.Id] = zone.Id;
                }
                
                // Level comes from the parent's Level at this point, so a child gets the correct
                // depth only if its parent was visited earlier in SortForDisplay's order. A parent
                // id with no matching zone makes the zone a root.
                if (zone.ParentZoneId.HasValue && zoneDict.TryGetValue(zone.ParentZoneId.Value, out var parent))
                {
                    vm.Level = parent.Level + 1;
                    parent.SubZones.Add(vm);
                }
                else
                {
                    RootZones.Add(vm);
                }
            }
            
            // Rebuilding chart sources here keeps the zone picker in step with the new zone list
            // and may trigger a chart load through OnSelectedChartSourceChanged.
            UpdateChartSources();
        });
        
        _hasLoadedStructure = true;
        _needsStructureReload = false;
    }
    
    /// <summary>
    /// Entry point for every tick and for OnNavigatedTo. It returns when inactive or when a run is
    /// still going, and routes any exception that escapes the core to HandleRefreshError. The flag
    /// is cleared in finally, so a failed run does not block later ticks.
    /// </summary>
    private async Task RefreshDashboardAsync()
    {
        if (!_isActive || _isRefreshing)
            return;

        _isRefreshing = true;

        try
        {
            await RefreshDashboardCoreAsync();
        }
        catch (Exception ex)
        {
            HandleRefreshError(ex);
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// One full pass that recomputes every dashboard value. It runs the steps in order: device
    /// counts and site power, cost, energy history, weather, pricing, pools and profitability, zone
    /// stats, and a chart refresh on every fifth completed pass. Several steps catch their own
    /// errors so one failing source does not blank the rest.
    /// </summary>
    private async Task RefreshDashboardCoreAsync()
    {
        if (!_isActive) return;

        var isImperial = App.IsImperial;

        // The unit setting is copied onto every zone view model each pass, so a change to
        // App.IsImperial shows up within a second.
        foreach (var zone in _flatZones)
        {
            zone.IsImperial = isImperial;
        }

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        // Only enabled devices count. Their ids filter the live readings below and drive the
        // health summary.
        var devices = await db.Devices
            .AsNoTracking()
            .Where(d => d.Enabled)
            .ToListAsync();
            
        var settings = await db.SiteSettings
            .AsNoTracking()
            .FirstOrDefaultAsync();

        // Checked again after each await because navigation can happen while a query is pending.
        if (!_isActive) return;
        await RefreshGigaAirWeatherAutomationNoticeAsync(db, devices);
        if (!_isActive) return;

        var enabledDeviceIds = devices.Select(d => d.Id).ToHashSet();
        // Readings from disabled or deleted devices are dropped. ToDictionary below throws on a
        // duplicate DeviceId, which would end this pass through HandleRefreshError.
        var readings = _stateService.GetAllReadings()
            .Where(r => enabledDeviceIds.Contains(r.DeviceId))
            .ToList();
        var effectivePower = await _effectivePowerService.GetSnapshotAsync();
        var readingsByDevice = readings.ToDictionary(r => r.DeviceId);
        // Site watts come from the effective power snapshot, not from summing readings. They feed
        // power, cost, efficiency and profitability alike.
        var totalSiteWatts = effectivePower.SiteWatts;

        int online = 0;
        int offline = 0;

        // The counts cover only devices that have a reading. An enabled device with no reading is
        // counted in neither.
        foreach (var r in readings)
        {
            if (r.IsOnline) online++;
            else offline++;
        }

        RawSitePower = totalSiteWatts;
        SiteTotalPower = UnitHelper.FormatPower(totalSiteWatts);
        SitePowerSourceKind = effectivePower.SiteSourceKind;
        SitePowerSourceLabel = GetPowerSourceLabel(effectivePower.SiteSourceKind);
        OnlineDevicesCount = online;
        OfflineDevicesCount = offline;
        UpdateDeviceHealthSummary(devices, readingsByDevice);
        
        // Cost calculation - use live pricing when available, otherwise fall back to DB cost
        double effectiveCostPerKwh = _costPerKwh;
        // A live price replaces the stored rate only when the price service is enabled and has a
        // value. LastPrice is divided by 1000, so 45.00 becomes a 0.045 rate. A negative result
        // keeps the stored rate.
        if (_priceService.IsEnabled && _priceService.LastPrice.HasValue)
        {
            double liveCostKwh = _priceService.LastPrice.Value / 1000.0;
            if (liveCostKwh >= 0)
                effectiveCostPerKwh = liveCostKwh;
        }
        // kW times rate. For example, 3000 W at 0.15 gives 3 × 0.15 = "$0.45/hr".
        CurrentCostPerHour = $"${(totalSiteWatts / 1000.0 * effectiveCostPerKwh):F2}/hr";
        
        // Day and month boundaries are taken in local time, then converted to UTC for the history
        // query. "Today" starts at local midnight and the month starts at local 00:00 on day 1.
        var now = DateTime.UtcNow;
        var localNow = DateTime.Now;
        var local = localNow.Date;
        var utcStart = local.ToUniversalTime();
        var monthStart = new DateTime(localNow.Year, localNow.Month, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
        
        try
        {
            // Energy comes back in Wh and is shown in kWh. TodayCost applies the same rate as the
            // hourly cost, so 2500 Wh at 0.15 shows "$0.38".
            var todayWh = await _historyRepository.GetSiteEnergyAsync(utcStart, now);
            var monthWh = await _historyRepository.GetSiteEnergyAsync(monthStart, now);
            
            if (!_isActive) return;
            
            TodayEnergy = $"{todayWh / 1000.0:F2} kWh";
            MonthEnergy = $"{monthWh / 1000.0:F2} kWh";
            TodayCost = $"${todayWh / 1000.0 * effectiveCostPerKwh:F2}";
        }
        catch (Exception histEx)
        {
            // A history failure shows placeholders only for these three values. The error is
            // rate-limited through its own timestamp, and the rest of the pass continues.
            TodayEnergy = "Unavailable";
            MonthEnergy = "Unavailable";
            TodayCost = "--";
            LogThrottledRefreshException("Dashboard energy history refresh failed", histEx, ref _lastEnergyErrorUtc);
        }

        // Weather
        IsWeatherEnabled = _weatherService.IsEnabled;
        // Weather errors are swallowed, and a null result leaves the previous weather text
        // unchanged.
        if (IsWeatherEnabled)
        {
            try
            {
                var weather = await _weatherService.GetCurrentWeatherAsync();
                if (!_isActive) return;
                if (weather != null)
                {
                    double tempC = weather.Temperature;
                    double feelsLikeC = weather.FeelsLike;
                    // The factors 3.6 and 2.23694 treat WindSpeed and WindGust as metres per
                    // second, converting to km/h and mph. Temperatures are treated as Celsius.
                    double windKmh = weather.WindSpeed * 3.6;
                    double gustKmh = weather.WindGust * 3.6;

                    if (isImperial)
                    {
                        var tempF = tempC * 9.0 / 5.0 + 32.0;
                        var feelsLikeF = feelsLikeC * 9.0 / 5.0 + 32.0;
                        var windMph = weather.WindSpeed * 2.23694;
                        var gustMph = weather.WindGust * 2.23694;

                        CurrentTemperature = $"{tempF:F1}\u00b0F";
                        FeelsLikeTemperature = $"Feels like {feelsLikeF:F1}\u00b0F";
                        WindInfo = $"Wind: {windMph:F1} mph {GetWindDirection(weather.WindDeg)}";
                        // The gust line is blank when the gust is zero or negative.
                        WindGustInfo = weather.WindGust > 0 ? $"Gusts: {gustMph:F1} mph" : "";
                    }
                    else
                    {
                        CurrentTemperature = $"{tempC:F1}\u00b0C";
                        FeelsLikeTemperature = $"Feels like {feelsLikeC:F1}\u00b0C";
                        WindInfo = $"Wind: {windKmh:F1} km/h {GetWindDirection(weather.WindDeg)}";
                        WindGustInfo = weather.WindGust > 0 ? $"Gusts: {gustKmh:F1} km/h" : "";
                    }
                    WeatherDescription = weather.Description;
                }
            }
            catch { }
        }

        IsPricingEnabled = _priceService.IsEnabled;
        if (IsPricingEnabled)
        {
            // Zone and price both show "--" until the price service has a value. GetPricingZone
            // opens its own scope and queries synchronously.
            MarketZone = _priceService.LastPrice.HasValue
                ? GetPricingZone()
                : "--";

            MarketPrice = _priceService.LastPrice.HasValue
                ? $"${_priceService.LastPrice.Value:F2}"
                : "--";
            
            MarketStatus = _priceService.CurrentStatus;
        }

        // Mining Pool Aggregation
        try
        {
            // Pool work has its own catch. Any failure in pools, profile building, profitability
            // or the environment flag resets the mining values but still lets zone stats run.
            var pools = await _poolRepository.GetPoolsAsync();
            if (!_isActive) return;

            var enabledPools = pools.Where(p => p.Enabled).ToList();
            PoolCount = enabledPools.Count;

            // Profiles are grouped from both enabled pools and live ASIC miners, so a profile can
            // show up with miners and no pool.
            var profiles = BuildMiningProfileSummaries(enabledPools, _asicFleetMonitorService.Miners);
            ReplaceMiningProfileSummaries(profiles);
            ApplyPoolAggregate(profiles, totalSiteWatts);

            // Daily Profitability (last 24h)
            var supportsBitcoin = SupportsBitcoinProfitability(profiles);
            DailyProfitabilitySummary profit;
            // BTC profitability is computed only when there is at least one enabled pool and
            // exactly one profile, coded BTC. Other non-empty fleets get an unavailable summary
            // plus a note, and an empty fleet gets an unavailable summary with no note.
            if (enabledPools.Count > 0 && supportsBitcoin)
            {
                profit = await _dailyProfitabilityService.CalculateLast24HoursAsync(enabledPools, totalSiteWatts, GetPricingZone());
                DailyProfitabilityNote = string.Empty;
                IsBtcProfitabilityAvailable = true;
            }
            else if (enabledPools.Count > 0)
            {
                profit = DailyProfitabilitySummary.Unavailable(enabledPools.Count);
                DailyProfitabilityNote = "Profitability is calculated per mining profile; BTC-only pricing cannot be applied to a mixed fleet.";
                IsBtcProfitabilityAvailable = false;
            }
            else
            {
                profit = DailyProfitabilitySummary.Unavailable(0);
                DailyProfitabilityNote = string.Empty;
                IsBtcProfitabilityAvailable = false;
            }

            if (!_isActive) return;
            ApplyDailyProfitability(profit);

            // Environment values are reset to placeholders here only when monitoring is off. When
            // it is on, UpdateZoneStats fills them.
            if (settings != null)
            {
                IsEnvironmentEnabled = settings.EnvironmentMonitoringEnabled;
                if (!IsEnvironmentEnabled)
                {
                    HotAisleTemp = "--";
                    HotAisleTempColor = "Gray";
                    ColdAisleTemp = "--";
                    ColdAisleTempColor = "Gray";
                }
            }
        }
        catch
        {
            // Clearing MiningProfiles and marking BTC unavailable also makes
            // OpenProfitabilityHistoryAsync show its information box instead of the dialog.
            TotalPoolHashrate = "--";
            TotalPoolHashrateColor = "#888";
            SiteEfficiency = "--";
            SiteEfficiencyColor = "#888";
            MiningProfiles.Clear();
            DailyProfitabilityNote = string.Empty;
            IsBtcProfitabilityAvailable = false;
            ApplyDailyProfitability(DailyProfitabilitySummary.Unavailable(PoolCount));
        }
        
        // Runs after the pool section whatever its result, and uses the readings and settings
        // fetched at the start of this pass.
        UpdateZoneStats(readings, settings, effectivePower);
        
        // Counts only passes that reach this point. With one-second ticks the selected chart
        // reloads about every five seconds, and an early return delays it.
        _refreshTickCounter++;
        if (_refreshTickCounter >= 5)
        {
            _refreshTickCounter = 0;
            if (SelectedDeviceChart != null)
            {
                await SelectedDeviceChart.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Separate timestamps let the whole-pass error and the energy-history error be throttled
    /// independently of each other.
    /// </summary>
    private DateTime _lastRefreshErrorUtc = DateTime.MinValue;
    private DateTime _lastEnergyErrorUtc = DateTime.MinValue;

    /// <summary>
    /// Only values still at their initial placeholders are replaced. Values from an earlier
    /// successful pass are kept on screen.
    /// </summary>
    private void HandleRefreshError(Exception ex)
    {
        if (TodayEnergy == "0.00 kWh") TodayEnergy = "Unavailable";
        if (MonthEnergy == "0.00 kWh") MonthEnergy = "Unavailable";
        if (TodayCost == "$0.00") TodayCost = "--";
        LogThrottledRefreshException("Dashboard refresh failed", ex, ref _lastRefreshErrorUtc);
    }

    /// <summary>
    /// Scores every enabled device, with or without a reading, and buckets it: 75 or more is
    /// healthy, 55 to 74 is watch, below 55 is critical. The summary text reports critical devices
    /// before watch devices.
    /// </summary>
    private void UpdateDeviceHealthSummary(IReadOnlyCollection<Device> devices, IReadOnlyDictionary<int, ObnefenReading> readingsByDevice)
    {
        var healthy = 0;
        var watch = 0;
        var critical = 0;

        foreach (var device in devices)
        {
            // A missing reading leaves reading null, and Evaluate is still called with it.
            readingsByDevice.TryGetValue(device.Id, out var reading);
            var health = DeviceHealthAnalyzer.Evaluate(device, reading, DateTime.UtcNow, 0, 0, 0);
            if (health.Score >= 75)
                healthy++;
            else if (health.Score >= 55)
                watch++;
            else
                critical++;
        }

        HealthyDevicesCount = healthy;
        WatchDevicesCount = watch;
        CriticalDevicesCount = critical;
        DeviceHealthSummary = devices.Count == 0
            ? "No enabled devices configured."
            : critical > 0
                ? $"{critical} device(s) need immediate review."
                : watch > 0
                    ? $"{watch} device(s) are on watch."
                    : "All enabled devices look healthy.";
    }

    /// <summary>
    /// An unavailable summary shows dashes in a neutral gray. Otherwise revenue and profit are
    /// shown with two decimals, and the color comes from the summary.
    /// </summary>
    private void ApplyDailyProfitability(DailyProfitabilitySummary summary)
    {
        if (!summary.IsAvailable)
        {
            DailyRevenue = "--";
            DailyProfit = "--";
            DailyProfitColor = "#888";
            return;
        }

        DailyRevenue = $"${summary.RevenueUsd:F2}";
        DailyProfit = $"${summary.ProfitUsd:F2}";
        DailyProfitColor = summary.ProfitColor;
    }

    /// <summary>
    /// Groups pools and miners by normalized profile code, ignoring case, and builds one summary
    /// per distinct code from either side. Codes found on only one side get an empty list for the
    /// other. The result is ordered by SortOrder, then DisplayName.
    /// </summary>
    private static List<MiningProfileSummaryViewModel> BuildMiningProfileSummaries(
        IReadOnlyCollection<MiningPool> pools,
        IReadOnlyCollection<AsicFleetMinerState> miners)
    {
        var poolGroups = pools
            .GroupBy(pool => MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        var minerGroups = miners
            .GroupBy(miner => MiningProfileCatalog.NormalizeCode(miner.MiningProfileCode), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        // Concat plus a case-insensitive Distinct gives the union of codes, so "btc" from pools
        // and "BTC" from miners give one summary.
        return poolGroups.Keys
            .Concat(minerGroups.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(code => MiningProfileSummaryViewModel.Create(
                code,
                poolGroups.GetValueOrDefault(code) ?? [],
                minerGroups.GetValueOrDefault(code) ?? []))
            .OrderBy(summary => summary.SortOrder)
            .ThenBy(summary => summary.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// True only for exactly one profile whose code is BTC, ignoring case. Zero profiles or a mixed
    /// fleet returns false.
    /// </summary>
    internal static bool SupportsBitcoinProfitability(IReadOnlyCollection<MiningProfileSummaryViewModel> summaries) =>
        summaries.Count == 1 &&
        string.Equals(summaries.First().Code, "BTC", StringComparison.OrdinalIgnoreCase);

    private void ReplaceMiningProfileSummaries(IReadOnlyList<MiningProfileSummaryViewModel> summaries)
    {
        MiningProfiles.Clear();
        foreach (var summary in summaries)
            MiningProfiles.Add(summary);
    }

    /// <summary>
    /// Sets the hashrate and efficiency tiles. With no profiles it shows dashes; with several it
    /// shows a count and "Grouped", because their hashrates are not comparable. With exactly one it
    /// computes watts per unit of hashrate.
    /// </summary>
    private void ApplyPoolAggregate(List<MiningProfileSummaryViewModel> summaries, double totalSiteWatts)
    {
        if (summaries.Count == 0)
        {
            TotalPoolHashrate = "--";
            TotalPoolHashrateColor = "#888";
            SiteEfficiency = "--";
            SiteEfficiencyColor = "#888";
            return;
        }

        if (summaries.Count > 1)
        {
            TotalPoolHashrate = $"{summaries.Count} profiles";
            TotalPoolHashrateColor = "#E0E0E0";
            SiteEfficiency = "Grouped";
            SiteEfficiencyColor = "#888";
            return;
        }

        var summary = summaries[0];
        TotalPoolHashrate = summary.Hashrate;
        TotalPoolHashrateColor = summary.HashrateColor;

        var definition = MiningProfileCatalog.Get(summary.Code);
        // The profile's hashrate is stored in TH/s and is converted to the profile's own base unit
        // before the division.
        var hashrateBaseValue = MiningProfileCatalog.FromTerahashes(summary.HashrateThs, summary.Code);

        // Zero or negative hashrate or site power gives "--", which also avoids dividing by zero.
        if (hashrateBaseValue <= 0 || totalSiteWatts <= 0)
        {
            SiteEfficiency = "--";
            SiteEfficiencyColor = "#888";
            return;
        }

        // Site watts per base unit. For example, 3000 W over a base value of 100 gives "30.0 W/"
        // plus the unit. The unit has "/s" removed, so a unit of "TH/s" would print as "TH".
        double efficiency = totalSiteWatts / hashrateBaseValue;
        var unit = definition.HashrateUnit.Replace("/s", string.Empty, StringComparison.OrdinalIgnoreCase);
        SiteEfficiency = $"{efficiency:F1} W/{unit}";
        SiteEfficiencyColor = summary.HashrateColor;
    }

    /// <summary>
    /// Returns early if the last recorded time is under 30 seconds ago; otherwise it stamps the
    /// shared timestamp with now. The message and exception are passed in, but this body does not
    /// use them.
    /// </summary>
    private static void LogThrottledRefreshException(string message, Exception ex, ref DateTime lastLogUtc)
    {
        var now = DateTime.UtcNow;
        if (now - lastLogUtc < TimeSpan.FromSeconds(30))
            return;

        lastLogUtc = now;
    }

    /// <summary>
    /// Creates the chart view model on first use, then loads one hour of site or zone history. A
    /// source that is neither whole-site nor has a zone id loads nothing.
    /// </summary>
    private async Task LoadChartForSourceAsync(ChartSourceItem source)
    {
        if (SelectedDeviceChart == null)
            SelectedDeviceChart = new DeviceChartViewModel(_historyRepository, _chartingService, _weatherService);
            
        if (source.IsWholeSite)
        {
            await SelectedDeviceChart.LoadSiteHistoryAsync("1h");
        }
        else if (source.ZoneId.HasValue)
        {
            await SelectedDeviceChart.LoadZoneHistoryAsync(source.ZoneId.Value, source.DisplayName, "1h");
        }
    }

    /// <summary>
    /// Rebuilds the source list and tries to keep the previous choice by matching whole-site or
    /// ZoneId. If there is no match or no previous choice, it falls back to the first entry, which
    /// is "Whole Site". Setting the property triggers a chart load.
    /// </summary>
    private void UpdateChartSources()
    {
        var currentSelection = SelectedChartSource;
        
        ChartSources.Clear();
        ChartSources.Add(new ChartSourceItem { DisplayName = "Whole Site", IsWholeSite = true });
        
        foreach (var zone in _flatZones)
        {
            ChartSources.Add(new ChartSourceItem { DisplayName = zone.Name, ZoneId = zone.Id });
        }
        
        if (currentSelection != null)
        {
             SelectedChartSource = ChartSources.FirstOrDefault(s => 
                (s.IsWholeSite && currentSelection.IsWholeSite) || 
                (s.ZoneId == currentSelection.ZoneId)) 
                ?? ChartSources.FirstOrDefault();
        }
        else
        {
            SelectedChartSource = ChartSources.FirstOrDefault();
        }
    }

    /// <summary>
    /// Generated hook for the SelectedChartSource setter. The load is started without awaiting it,
    /// so a later selection can start another load before this one ends.
    /// </summary>
    partial void OnSelectedChartSourceChanged(ChartSourceItem value)
    {
        if (value != null)
        {
            _ = LoadChartForSourceAsync(value);
        }
    }

    /// <summary>
    /// Selects the chart source for a clicked zone. If the zone is not in ChartSources, for example
    /// before a structure reload, the selection stays as it is.
    /// </summary>
    [RelayCommand]
    public void SelectChartSource(ZoneSummaryViewModel zone)
    {
        var source = ChartSources.FirstOrDefault(s => s.ZoneId == zone.Id);
        if (source != null)
        {
            SelectedChartSource = source;
        }
    }

    [RelayCommand]
    private static void OpenWeatherDetails()
    {
        WeakReferenceMessenger.Default.Send(new NavigateToPageMessage("Weather"));
    }

    [RelayCommand]
    private static void NavigateToZones()
    {
        WeakReferenceMessenger.Default.Send(new NavigateToPageMessage("Zones"));
    }

    /// <summary>
    /// The device id arrives as a string from the view. Text that is not an integer is ignored, and
    /// a valid id loads one hour of that device's history into the shared chart.
    /// </summary>
    [RelayCommand]
    public async Task SelectDeviceAsync(string deviceIdStr)
    {
        if (int.TryParse(deviceIdStr, out var deviceId))
        {
             if (SelectedDeviceChart == null)
                SelectedDeviceChart = new DeviceChartViewModel(_historyRepository, _chartingService, _weatherService);
                
             await SelectedDeviceChart.LoadHistoryAsync(deviceId, "1h");
        }
    }

    /// <summary>
    /// The window comes from the DI container, so its lifetime depends on how it is registered
    /// there.
    /// </summary>
    [RelayCommand]
    private void OpenPhaseAnalysis()
    {
        var window = _serviceProvider.GetRequiredService<PhaseAnalysisWindow>();
        window.Show();
    }

    /// <summary>
    /// Opens the worker assignment dialog modally over the main window, using a repository resolved
    /// from the container rather than the injected one.
    /// </summary>
    [RelayCommand]
    private void OpenMiningPools()
    {
        var poolRepository = _serviceProvider.GetRequiredService<IPoolRepository>();
        var viewModel = new WorkerAssignmentViewModel(poolRepository);
        var dialog = new WorkerAssignmentDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Shows profitability history only when BTC profitability is available. Otherwise it shows an
    /// information box. When no settings row exists it uses built-in defaults, and any failure
    /// while building or showing the dialog is reported in an error box.
    /// </summary>
    [RelayCommand]
    private async Task OpenProfitabilityHistoryAsync()
    {
        if (!IsBtcProfitabilityAvailable)
        {
            CustomMessageBox.Show(
                "Profitability history is currently available only when every enabled pool is assigned to BTC.",
                "Profile-specific profitability",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var settings = await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().SiteSettings.FirstOrDefaultAsync();
            var pricingZone = settings?.PricingZone ?? "LZ_NORTH";
            var negativePriceThreshold = settings?.NegativePriceThreshold ?? 0;
            var pricingPollInterval = settings?.PricingPollIntervalMinutes ?? 2.5;
            var costPerKwh = settings?.CostPerKwh ?? 0.15;
            var viewModel = new ProfitabilityHistoryViewModel(
                _historyRepository,
                _poolRepository,
                _stateService,
                _btcPriceService,
                pricingZone,
                negativePriceThreshold: negativePriceThreshold,
                recentPricePollIntervalMinutes: pricingPollInterval,
                effectivePowerService: _effectivePowerService,
                fallbackCostPerKwh: costPerKwh);
            var dialog = new ProfitabilityHistoryDialog(viewModel) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"Failed to load profitability history: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sums each zone's direct readings (watts, online and offline counts, per-phase amps and aisle
    /// temperatures), sets the site-wide aisle tiles, then walks each root zone to roll totals up
    /// the tree. It reads the enabled devices again with a synchronous query in its own scope to
    /// get their names and types.
    /// </summary>
    private void UpdateZoneStats(List<ObnefenReading> readings, SiteSettings? settings, EffectivePowerSnapshot effectivePower)
    {
        var zoneWatts = new Dictionary<int, double>();
        var zoneOnline = new Dictionary<int, int>();
        var zoneOffline = new Dictionary<int, int>();

        // Per-zone entries are created on the first reading seen for that zone, so a zone with no
        // readings has no entry and counts as zero in AggregateZoneStats.
        var zoneAmps = new Dictionary<int, (double A, double B, double C)>();
        var zoneHotTemps = new Dictionary<int, List<double>>();
        var zoneColdTemps = new Dictionary<int, List<double>>();

        // Environment Config
        string hotAisleName = settings?.HotAisleDeviceName ?? "Hot Aisle";
        // When there is no settings row, devices are matched against the names "Hot Aisle" and
        // "Cold Aisle", and monitoring is treated as off.
        string coldAisleName = settings?.ColdAisleDeviceName ?? "Cold Aisle";
        bool envMonitoring = settings?.EnvironmentMonitoringEnabled ?? false;

        // Get device temp info needed for aisles
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var devices = db.Devices.AsNoTracking().Where(d => d.Enabled).ToList();
        var deviceNames = devices.ToDictionary(d => d.Id, d => d.Name);
        var deviceTypes = devices.ToDictionary(d => d.Id, d => d.DeviceType);

        var globalHotTemps = new List<double>();
        var globalColdTemps = new List<double>();

        foreach (var r in readings)
        {
            if (_deviceToZoneMap.TryGetValue(r.DeviceId, out var zoneId))
            {
                if (!zoneWatts.ContainsKey(zoneId))
                {
                    zoneWatts[zoneId] = 0;
                    zoneOnline[zoneId] = 0;
                    zoneOffline[zoneId] = 0;
                    zoneAmps[zoneId] = (0,0,0);
                    zoneHotTemps[zoneId] = [];
                    zoneColdTemps[zoneId] = [];
                }
                zoneWatts[zoneId] += r.WattsTotal;
                if (r.IsOnline) zoneOnline[zoneId]++;
                else zoneOffline[zoneId]++;
                
                var amps = zoneAmps[zoneId];
                // Phase currents are summed per zone, phase by phase. For example, two devices at
                // (10, 8, 0) and (5, 4, 0) give (15, 12, 0).
                zoneAmps[zoneId] = (amps.Item1 + r.AmpsA, amps.Item2 + r.AmpsB, amps.Item3 + r.AmpsC);

                // Handle Environment Monitoring
                if (envMonitoring)
                {
                    // Giga Air devices report temperatures in ExtendedData JSON instead of by
                    // name. temperature_1 and temperature_2 are averaged into one cold-aisle
                    // value, and temperature_switch_gear counts as a hot-aisle value. Fields that
                    // are missing or not numeric are skipped.
                    if (deviceTypes.TryGetValue(r.DeviceId, out var type) && type == DeviceType.Gigaair)
                    {
                        // Extract from ExtendedData
                        if (!string.IsNullOrEmpty(r.ExtendedData))
                        {
                            try
                            {
                                using var doc = JsonDocument.Parse(r.ExtendedData);
                                var root = doc.RootElement;
                                
                                var devTemps = new List<double>();
                                if (root.TryGetProperty("temperature_1", out var t1) && t1.ValueKind == JsonValueKind.Number)
                                    devTemps.Add(t1.GetDouble());
                                if (root.TryGetProperty("temperature_2", out var t2) && t2.ValueKind == JsonValueKind.Number)
                                    devTemps.Add(t2.GetDouble());
                                
                                // Readings of 20 and 22 give a cold value of 21. If neither field
                                // is present, no cold value is added for this device.
                                if (devTemps.Count > 0)
                                {
                                    double avg = devTemps.Average();
                                    zoneColdTemps[zoneId].Add(avg);
                                    globalColdTemps.Add(avg);
                                }
                                
                                if (root.TryGetProperty("temperature_switch_gear", out var tSw) && tSw.ValueKind == JsonValueKind.Number)
                                {
                                    double val = tSw.GetDouble();
                                     zoneHotTemps[zoneId].Add(val);
                                     globalHotTemps.Add(val);
                                }
                            }
                            catch { }
                        }
                        // Giga Air devices never fall through to the name match below, even when
                        // their JSON is empty or fails to parse.
                        continue; 
                    }

                    // Other devices are matched by a case-insensitive substring of the device
                    // name. The hot-aisle name is checked first, so a name containing both goes to
                    // hot.
                    if (r.Temperature.HasValue && deviceNames.TryGetValue(r.DeviceId, out var name))
                    {
                        if (name.Contains(hotAisleName, StringComparison.OrdinalIgnoreCase))
                        {
                            zoneHotTemps[zoneId].Add(r.Temperature.Value);
                            globalHotTemps.Add(r.Temperature.Value);
                        }
                        else if (name.Contains(coldAisleName, StringComparison.OrdinalIgnoreCase))
                        {
                            zoneColdTemps[zoneId].Add(r.Temperature.Value);
                            globalColdTemps.Add(r.Temperature.Value);
                        }
                    }
                }
            }
        }

        // The site tiles average every collected value across all zones. Color thresholds are
        // checked against the Celsius average before any unit conversion.
        if (envMonitoring)
        {
            bool isImperial = App.IsImperial;
            if (globalHotTemps.Count > 0)
            {
                double avg = globalHotTemps.Average();
                if (isImperial)
                {
                    var f = avg * 9.0 / 5.0 + 32.0;
                    HotAisleTemp = $"{f:F1}°F";
                }
                else
                {
                    HotAisleTemp = $"{avg:F1}°C";
                }
                // Hot aisle: above 45 °C is red, above 35 °C is orange, otherwise green. For
                // example, an average of 40 °C shows "104.0°F" in orange.
                HotAisleTempColor = avg > 45 ? "#FF4444" : (avg > 35 ? "#FFA500" : "#3C9A28");
            }
            else
            {
                HotAisleTemp = "--";
                HotAisleTempColor = "Gray";
            }

            if (globalColdTemps.Count > 0)
            {
                double avg = globalColdTemps.Average();
                if (isImperial)
                {
                    var f = avg * 9.0 / 5.0 + 32.0;
                    ColdAisleTemp = $"{f:F1}°F";
                }
                else
                {
                    ColdAisleTemp = $"{avg:F1}°C";
                }
                // Cold aisle uses lower bounds: above 35 °C is red, above 25 °C is orange,
                // otherwise green.
                ColdAisleTempColor = avg > 35 ? "#FF4444" : (avg > 25 ? "#FFA500" : "#3C9A28");
            }
            else
            {
                ColdAisleTemp = "--";
                ColdAisleTempColor = "Gray";
            }
        }

        // Each root call recurses through its whole subtree and writes every zone view model along
        // the way. The tuple returned at the top level is not needed here.
        foreach (var root in RootZones)
        {
            AggregateZoneStats(root, zoneWatts, zoneOnline, zoneOffline, zoneAmps, zoneHotTemps, zoneColdTemps, effectivePower.ZonesById);
        }
    }

    /// <summary>
    /// Post-order recursion: a zone starts from its own direct totals, adds every subzone's
    /// returned totals, and may then take watts and amps from the effective power snapshot. It
    /// writes the results onto the view model and returns them so the parent can add them.
    /// </summary>
    private static (double watts, int on, int off, double a, double b, double c, List<double> hot, List<double> cold) AggregateZoneStats(
        ZoneSummaryViewModel zone,
        Dictionary<int, double> immediateWatts,
        Dictionary<int, int> immediateOnline,
        Dictionary<int, int> immediateOffline,
        Dictionary<int, (double, double, double)> immediateAmps,
        Dictionary<int, List<double>> immediateHotTemps,
        Dictionary<int, List<double>> immediateColdTemps,
        IReadOnlyDictionary<int, EffectiveZonePower> effectiveZones)
    {
        double watts = immediateWatts.TryGetValue(zone.Id, out var w) ? w : 0;
        int on = immediateOnline.TryGetValue(zone.Id, out var o) ? o : 0;
        int off = immediateOffline.TryGetValue(zone.Id, out var f) ? f : 0;

        var (a, b, c) = immediateAmps.TryGetValue(zone.Id, out var amps) ? amps : (0.0, 0.0, 0.0);
        // The temperature lists are copied so that adding subzone values never changes the
        // per-zone lists in the shared dictionaries.
        var hot = immediateHotTemps.TryGetValue(zone.Id, out var h) ? new List<double>(h) : [];
        var cold = immediateColdTemps.TryGetValue(zone.Id, out var col) ? new List<double>(col) : [];

        foreach (var sub in zone.SubZones)
        {
            var (subW, subOn, subOff, subA, subB, subC, subHot, subCold) = AggregateZoneStats(
                sub,
                immediateWatts,
                immediateOnline,
                immediateOffline,
                immediateAmps,
                immediateHotTemps,
                immediateColdTemps,
                effectiveZones);
            watts += subW;
            on += subOn;
            off += subOff;
            a += subA;
            b += subB;
            c += subC;
            hot.AddRange(subHot);
            cold.AddRange(subCold);
        }

        // An effective power entry replaces the summed watts and amps, and the replaced values are
        // what the parent receives. Online and offline counts and temperatures always stay as
        // summed from readings.
        if (effectiveZones.TryGetValue(zone.Id, out var effectiveZone))
        {
            watts = effectiveZone.Watts;
            a = effectiveZone.AmpsA;
            b = effectiveZone.AmpsB;
            c = effectiveZone.AmpsC;
            zone.PowerSourceKind = effectiveZone.SourceKind;
        }
        else
        {
            zone.PowerSourceKind = PowerSourceKind.None;
        }

        zone.RawPower = watts;
        zone.FormattedPower = UnitHelper.FormatPower(watts);
        zone.OnlineCount = on;
        zone.OfflineCount = off;
        zone.AverageHotTemp = hot.Count > 0 ? hot.Average() : null;
        zone.AverageColdTemp = cold.Count > 0 ? cold.Average() : null;

        // Load is the highest phase current among the phases the zone uses. For example, amps (30,
        // 42, 38) on a 2-phase zone give 42, because phase C is ignored.
        double loadAmps = a;
        if (zone.PhaseCount >= 2) loadAmps = Math.Max(loadAmps, b);
        if (zone.PhaseCount >= 3) loadAmps = Math.Max(loadAmps, c);
        zone.LoadAmps = loadAmps;

        // Without a positive breaker rating, headroom is shown as 0% and Green rather than
        // dividing by zero.
        if (zone.BreakerAmps > 0)
        {
            // Headroom is the load as a percent of the breaker rating. 40 A on a 50 A breaker
            // gives 80%, which is Yellow; above 90% is Red, and 75% or less is Green.
            zone.HeadroomPercent = (zone.LoadAmps / zone.BreakerAmps) * 100.0;
            zone.HeadroomStatus = zone.HeadroomPercent > 90 ? "Red" : (zone.HeadroomPercent > 75 ? "Yellow" : "Green");
        }
        else
        {
            zone.HeadroomPercent = 0.0;
            zone.HeadroomStatus = "Green";
        }

        return (watts, on, off, a, b, c, hot, cold);
    }

    /// <summary>
    /// Reads the pricing zone with a synchronous query in a new scope each call. It falls back to
    /// "LZ_NORTH" when there is no settings row or the value is null.
    /// </summary>
    private string GetPricingZone()
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var settings = db.SiteSettings.FirstOrDefault();
        return settings?.PricingZone ?? "LZ_NORTH";
    }

    /// <summary>
    /// Maps degrees to one of eight 45-degree sectors. The trailing "N" covers values that round up
    /// to 8. For example, 22 → 0.49 → "N", 23 → 0.51 → "NE", and 338 → 7.51 → 8 → "N".
    /// </summary>
    private static string GetWindDirection(int degrees)
    {
        string[] directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW", "N" };
        return directions[(int)Math.Round((double)(degrees % 360) / 45)];
    }

    private static string FormatHashrate(double val)
    {
        return UnitHelper.FormatHashrate(val);
    }

    /// <summary>
    /// Any kind not listed, including None, shows "No power source".
    /// </summary>
    private static string GetPowerSourceLabel(PowerSourceKind sourceKind) => sourceKind switch
    {
        PowerSourceKind.MeasuredAsic => "Measured",
        PowerSourceKind.EstimatedAsic => "Estimated from ASICs",
        PowerSourceKind.MeasuredPlusEstimated => "Mixed measured + ASIC estimate",
        _ => "No power source"
    };

    /// <summary>
    /// Shows the notice only when automation settings exist and are enabled, weather is enabled,
    /// and at least one Giga Air device is enabled. Otherwise both text lines are cleared.
    /// </summary>
    private void UpdateGigaAirWeatherAutomationNotice(GigaAirWeatherAutomationSettings? settings, int targetDeviceCount)
    {
        var visible = settings?.IsEnabled == true && _weatherService.IsEnabled && targetDeviceCount > 0;
        IsGigaAirWeatherAutomationNoticeVisible = visible;

        if (!visible || settings == null)
        {
            GigaAirWeatherAutomationNoticeText = string.Empty;
            GigaAirWeatherAutomationNoticeDetail = string.Empty;
            return;
        }

        // The last run time is converted from UTC to local time and shown in the current culture's
        // short "g" format.
        var lastRunText = settings.LastEvaluatedAtUtc.HasValue
            ? settings.LastEvaluatedAtUtc.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
            : "not run yet";
        var lastProfile = string.IsNullOrWhiteSpace(settings.LastAppliedProfileName)
            ? "no profile applied yet"
            : settings.LastAppliedProfileName;

        GigaAirWeatherAutomationNoticeText = $"Giga Air weather automation active: {settings.LastStatus}";
        // Counts come from the stored settings, for example "3/4 succeeded, 1 failed", not from
        // the device count passed in.
        GigaAirWeatherAutomationNoticeDetail =
            $"{settings.LastStatusMessage} Last run {lastRunText}; profile {lastProfile}; {settings.LastSuccessfulDeviceCount}/{settings.LastTargetDeviceCount} succeeded, {settings.LastFailedDeviceCount} failed.";
    }

    /// <summary>
    /// Counts enabled Giga Air devices and reuses cached settings for up to 30 seconds. It reads
    /// them again early when the device count changes or the cache is empty. With no Giga Air
    /// devices it clears the cache and hides the notice without querying.
    /// </summary>
    private async Task RefreshGigaAirWeatherAutomationNoticeAsync(TalraRaDbContext db, IReadOnlyCollection<Device> devices)
    {
        var targetDeviceCount = devices.Count(d => d.DeviceType == DeviceType.Gigaair);
        if (targetDeviceCount == 0)
        {
            _cachedGigaAirAutomationSettings = null;
            _cachedGigaAirDeviceCount = 0;
            _lastGigaAirAutomationNoticeRefreshUtc = DateTime.UtcNow;
            UpdateGigaAirWeatherAutomationNotice(null, 0);
            return;
        }

        var nowUtc = DateTime.UtcNow;
        // A missing settings row leaves the cache null, so the query then runs on every tick until
        // a row exists.
        if (_cachedGigaAirAutomationSettings == null ||
            _cachedGigaAirDeviceCount != targetDeviceCount ||
            nowUtc - _lastGigaAirAutomationNoticeRefreshUtc >= GigaAirAutomationNoticeRefreshInterval)
        {
            var settings = await db.GigaAirWeatherAutomationSettings.AsNoTracking().FirstOrDefaultAsync();
            _cachedGigaAirAutomationSettings = settings;
            _cachedGigaAirDeviceCount = targetDeviceCount;
            _lastGigaAirAutomationNoticeRefreshUtc = nowUtc;
        }

        UpdateGigaAirWeatherAutomationNotice(_cachedGigaAirAutomationSettings, _cachedGigaAirDeviceCount);
    }

    /// <summary>
    /// Counts completed refresh passes. It wraps to zero at 5, when the selected chart is
    /// refreshed.
    /// </summary>
    private int _refreshTickCounter;
}
