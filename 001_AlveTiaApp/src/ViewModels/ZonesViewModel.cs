/*
 * Keeps a tree of zone summaries and, while the page is shown, refreshes each zone's live power,
 * device counts, temperatures, fan speeds and breaker load once a second. A structure load reads
 * zones and their devices from the database. It builds summary view models, links children to
 * parents and fills a device-to-zone map, which the live tick uses to route readings to zones.
 * Device, unit and zone messages mark the structure stale; it reloads at once only while the page
 * is active, otherwise on the next navigation. Each tick groups readings per zone and walks every
 * root zone recursively, adding children into parents. An effective-power snapshot overrides watts
 * and amps for any zone it lists.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using AlveTia.Core.Models;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.App.Messages;

namespace AlveTia.App.ViewModels;

public partial class ZonesViewModel : ObservableObject, AlveTia.App.Interfaces.IPageLifecycleAware
{
    private readonly IDeviceStateService _stateService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEffectivePowerService _effectivePowerService;
    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread that created it. The timer starts
    /// stopped and runs only between OnNavigatedTo and OnNavigatedFrom.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// True between OnNavigatedTo and OnNavigatedFrom. It is rechecked after each await, so work
    /// begun while the page was visible is dropped once the page is left.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Set after a structure load, so the first visit always loads even though _needsReload also
    /// starts true.
    /// </summary>
    private bool _hasLoaded;
    
    // Only reload the zone structure (heavy DB query) when explicitly needed:
    // page first activated, or after a message that changed the structure.
    // Live-state ticks update values in-place (see UpdateLiveValuesAsync).
    private bool _needsReload = true;

    public ObservableCollection<ZoneSummaryViewModel> Zones { get; } = new();
    /// <summary>
    /// Holds only top-level zones; children hang off each zone's SubZones, and the live-value walk
    /// starts from this collection.
    /// </summary>
    public ObservableCollection<ZoneSummaryViewModel> RootZones { get; } = new();

    /// <summary>
    /// The toolkit generates a public SelectedZone property with change notification from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private ZoneSummaryViewModel? _selectedZone;

    // Lookup of which zone an enabled device ID is attached to. Populated alongside the zone tree.
    private Dictionary<int, int> _deviceToZoneMap = new();

    /// <summary>
    /// WeakReferenceMessenger keeps only weak references to recipients, so these registrations do
    /// not keep the view model alive.
    /// </summary>
    public ZonesViewModel(IDeviceStateService stateService, IServiceScopeFactory scopeFactory, IEffectivePowerService effectivePowerService)
    {
        _stateService = stateService;
        _scopeFactory = scopeFactory;
        _effectivePowerService = effectivePowerService;

        WeakReferenceMessenger.Default.Register<DevicesChangedMessage>(this, (r, m) =>
        {
            // Zone ownership or device membership may have changed — structure is stale.
            QueueZonesReload();
        });

        // Unit preference change message to reload properly unit conversion
        WeakReferenceMessenger.Default.Register<UnitSystemChangedMessage>(this, (r, m) =>
        {
            QueueZonesReload();
        });
        // Also received after ReorderRootZonesAsync broadcasts a change.
        WeakReferenceMessenger.Default.Register<ZonesChangedMessage>(this, (r, m) =>
        {
            QueueZonesReload();
        });

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The async lambda makes the handler fire-and-forget; the timer does not wait for one
        // update to finish before the next tick.
        _timer.Tick += async (s, e) => await UpdateLiveValuesAsync();
    }

    /// <summary>
    /// _isActive must be set before the load call, or LoadZonesAsync with skipIfInactive returns at
    /// once. On the first visit the load and the immediate live update run side by side; the map
    /// and RootZones are still empty, so values first appear on a tick after the load ends.
    /// </summary>
    public void OnNavigatedTo()
    {
        _isActive = true;
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }

        if (!_hasLoaded || _needsReload)
        {
            _ = LoadZonesAsync(skipIfInactive: true);
        }

        _ = UpdateLiveValuesAsync();
    }

    /// <summary>
    /// Stopping the timer plus clearing the flag ends both new ticks and any update or load already
    /// past an await.
    /// </summary>
    public void OnNavigatedFrom()
    {
        _isActive = false;
        _timer.Stop();
    }

    /// <summary>
    /// Marking first means an inactive page still reloads when it is next shown.
    /// </summary>
    private void QueueZonesReload()
    {
        _needsReload = true;
        // If the page is live right now, reload immediately; otherwise the
        // next OnNavigatedTo picks it up.
        if (_isActive)
        {
            _ = LoadZonesAsync(skipIfInactive: true);
        }
    }

    /// <summary>
    /// Exposed to the view as a command by the toolkit generator; it only broadcasts the zone's Id,
    /// and navigation is left to whoever handles the message.
    /// </summary>
    [RelayCommand]
    private static void NavigateToDetails(ZoneSummaryViewModel zone)
    {
        WeakReferenceMessenger.Default.Send(new NavigateToZoneDetailsMessage(zone.Id));
    }

    private static void ToggleZone(ZoneSummaryViewModel zone)
    {
        zone.IsExpanded = !zone.IsExpanded;
    }

    private async Task LoadZonesAsync(bool skipIfInactive = false)
    {
        if (skipIfInactive && !_isActive)
        {
            return;
        }

        // A fresh scope per load gives a short-lived DbContext that is disposed when the method
        // returns.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        await ZoneOrderPersistence.NormalizeDisplayOrdersAsync(dbContext);
        var zones = await dbContext.Zones
            .Include(z => z.Devices)
            .ToListAsync();

        // The page may have been left during the database awaits, so the flag is checked again
        // before touching bound collections.
        if (skipIfInactive && !_isActive)
        {
            return;
        }

        // The bound collections and view models are changed on the UI dispatcher, and the flag is
        // checked a third time there.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (skipIfInactive && !_isActive)
            {
                return;
            }
            // The map is rebuilt from scratch and holds only enabled devices. Disabled devices
            // still count in TotalDevices but contribute no live readings.
            _deviceToZoneMap.Clear();
            var lookup = new Dictionary<int, ZoneSummaryViewModel>();
            var tempRoots = new List<ZoneSummaryViewModel>();

            foreach (var zone in zones)
            {
                var vm = new ZoneSummaryViewModel
                {
                    Id = zone.Id,
                    Name = zone.Name,
                    BreakerAmps = zone.BreakerAmps,
                    PhaseCount = zone.PhaseCount,
                    NominalVoltage = zone.NominalVoltage,
                    TotalDevices = zone.Devices.Count,
                    IsImperial = App.IsImperial // Map the current app setting
                };

                lookup[zone.Id] = vm;

                foreach (var d in zone.Devices.Where(x => x.Enabled))
                {
                    _deviceToZoneMap[d.Id] = zone.Id;
                }
            }

            // A second pass in display order adds siblings in that order. A zone whose parent is
            // not among the loaded zones becomes a root: zone 5 with ParentZoneId 9, when no zone
            // 9 is loaded, is listed at the top level.
            foreach (var zone in ZoneOrdering.SortForDisplay(zones))
            {
                if (zone.ParentZoneId.HasValue && lookup.TryGetValue(zone.ParentZoneId.Value, out var parentVm))
                {
                    parentVm.SubZones.Add(lookup[zone.Id]);
                }
                else
                {
                    tempRoots.Add(lookup[zone.Id]);
                }
            }

            // Each load builds new view models, so per-zone state such as IsExpanded on the old
            // ones is not carried over.
            RootZones.Clear();
            foreach (var vm in tempRoots)
            {
                RootZones.Add(vm);
            }
        });

        _hasLoaded = true;
        // Cleared only after the load, so a message that arrives mid-load sets it true again
        // before this line runs.
        _needsReload = false;
        // Live values arrive on the next 1s timer tick (UpdateLiveValuesAsync).
    }

    /// <summary>
    /// Moves the source root to the target's index after removing it. With roots [1,2,3], source 3
    /// and target 1 give [3,1,2]; source 1 and target 3 give [2,3,1], so moving down places the
    /// zone after the target.
    /// </summary>
    public async Task ReorderRootZonesAsync(int sourceZoneId, int targetZoneId)
    {
        if (sourceZoneId == targetZoneId)
            return;

        var orderedIds = RootZones.Select(zone => zone.Id).ToList();
        var sourceIndex = orderedIds.IndexOf(sourceZoneId);
        var targetIndex = orderedIds.IndexOf(targetZoneId);

        if (sourceIndex < 0 || targetIndex < 0)
            return;

        orderedIds.RemoveAt(sourceIndex);
        orderedIds.Insert(targetIndex, sourceZoneId);

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // A null parent id selects the top-level siblings. If the save fails, nothing is reloaded
        // or broadcast.
        var saved = await ZoneOrderPersistence.SaveSiblingOrderAsync(dbContext, null, orderedIds);
        if (!saved)
            return;

        // Called without skipIfInactive, so the reload runs whether or not the page is active.
        await LoadZonesAsync();
        WeakReferenceMessenger.Default.Send(new ZonesChangedMessage("ZoneOrderUpdated"));
    }

    private async Task UpdateLiveValuesAsync()
    {
        if (!_isActive)
        {
            return;
        }

        // Snapshot devices once, then group per zone.
        var snapshot = _stateService.GetAllReadings().ToList();

        // The page may be left during this await, hence the check that follows.
        var effectiveSnapshot = await _effectivePowerService.GetSnapshotAsync();

        if (!_isActive)
        {
            return;
        }

        // These accumulators are keyed by zone id and hold only devices attached directly to that
        // zone; subzone totals are added later by AggregateZoneStats.
        var immediateWatts = new Dictionary<int, double>();
        var immediateOnline = new Dictionary<int, int>();
        var immediateOffline = new Dictionary<int, int>();
        var immediateAmps = new Dictionary<int, (double A, double B, double C)>();
        var immediateHotTemps = new Dictionary<int, List<double>>();
        var immediateColdTemps = new Dictionary<int, List<double>>();
        var immediateFanSpeeds = new Dictionary<int, List<double>>();

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // Settings and the enabled-device list are read from the database on every tick. When no
        // settings row exists, the default aisle names are used.
        var settings = dbContext.SiteSettings.FirstOrDefault();
        var hotAisleId = settings?.HotAisleDeviceName ?? "Hot Aisle";
        var coldAisleId = settings?.ColdAisleDeviceName ?? "Cold Aisle";

        var enabledDevices = dbContext.Devices
            .Where(d => d.Enabled)
            .ToList();
        var deviceNameById = enabledDevices.ToDictionary(d => d.Id, d => d.Name);
        var deviceTypeById = enabledDevices.ToDictionary(d => d.Id, d => d.DeviceType);

        foreach (var reading in snapshot)
        {
            // Readings from devices missing from the map are skipped. These are devices that are
            // disabled, not in any zone, or added since the last structure load.
            if (!_deviceToZoneMap.TryGetValue(reading.DeviceId, out var zoneId))
            {
                continue;
            }

            // All seven dictionaries are seeded together on a zone's first reading, so the indexed
            // updates below never miss a key.
            if (!immediateWatts.ContainsKey(zoneId))
            {
                immediateWatts[zoneId] = 0;
                immediateOnline[zoneId] = 0;
                immediateOffline[zoneId] = 0;
                immediateAmps[zoneId] = (0, 0, 0);
                immediateHotTemps[zoneId] = new List<double>();
                immediateColdTemps[zoneId] = new List<double>();
                immediateFanSpeeds[zoneId] = new List<double>();
            }

            immediateWatts[zoneId] += reading.WattsTotal;
            if (reading.IsOnline)
                immediateOnline[zoneId]++;
            else
                immediateOffline[zoneId]++;

            var amps = immediateAmps[zoneId];
            immediateAmps[zoneId] = (amps.A + reading.AmpsA, amps.B + reading.AmpsB, amps.C + reading.AmpsC);

            // Only devices whose stored type is GigaAir have their extended JSON parsed for aisle
            // temperatures and fan speed.
            if (!string.IsNullOrWhiteSpace(reading.ExtendedData) &&
                deviceTypeById.TryGetValue(reading.DeviceId, out var deviceType) &&
                deviceType == DeviceType.GigaAir)
            {
                AddGigaAirEnvironment(
                    reading.ExtendedData,
                    immediateHotTemps[zoneId],
                    immediateColdTemps[zoneId],
                    immediateFanSpeeds[zoneId]);
            }

            // Aisle sensors are recognised by a case-insensitive substring of the device name, and
            // hot is tested first. With the defaults, "Row A hot aisle probe" feeds hot
            // temperatures. A GigaAir device can feed both lists, through its JSON and through its
            // name.
            if (reading.Temperature.HasValue && deviceNameById.TryGetValue(reading.DeviceId, out var deviceName))
            {
                if (deviceName.Contains(hotAisleId, StringComparison.OrdinalIgnoreCase))
                    immediateHotTemps[zoneId].Add(reading.Temperature.Value);
                else if (deviceName.Contains(coldAisleId, StringComparison.OrdinalIgnoreCase))
                    immediateColdTemps[zoneId].Add(reading.Temperature.Value);
            }
        }

        // Recursion covers every descendant. The values returned for root zones are discarded,
        // because each call writes its results onto the zone view model.
        foreach (var rootZone in RootZones)
        {
            AggregateZoneStats(rootZone, immediateWatts, immediateOnline, immediateOffline, immediateAmps, immediateHotTemps, immediateColdTemps, immediateFanSpeeds, effectiveSnapshot.ZonesById);
        }
    }

    /// <summary>
    /// Returns the zone's totals after any effective-power override, so a parent adds each child's
    /// effective watts and amps rather than its raw meter sums.
    /// </summary>
    private static (double Total, int Online, int Offline, double AmpsA, double AmpsB, double AmpsC, List<double> HotTemps, (List<double> ColdTemps, List<double> FanSpeeds)) AggregateZoneStats(
        ZoneSummaryViewModel zone, 
        Dictionary<int, double> immediateWatts, 
        Dictionary<int, int> immediateOnline, 
        Dictionary<int, int> immediateOffline, 
        Dictionary<int, (double A, double B, double C)> immediateAmps, 
        Dictionary<int, List<double>> immediateHotTemps,
        Dictionary<int, List<double>> immediateColdTemps,
        Dictionary<int, List<double>> immediateFanSpeeds,
        IReadOnlyDictionary<int, EffectiveZonePower> effectiveZones)
    {
        double total = immediateWatts.TryGetValue(zone.Id, out var w) ? w : 0;
        int online = immediateOnline.TryGetValue(zone.Id, out var o) ? o : 0;
        int offline = immediateOffline.TryGetValue(zone.Id, out var off) ? off : 0;
        var (ampsA, ampsB, ampsC) = immediateAmps.TryGetValue(zone.Id, out var a) ? a : (0, 0, 0);
        
        // The lists are copied, so adding children's values never changes the per-zone lists in
        // the dictionaries.
        var hotTemps = immediateHotTemps.TryGetValue(zone.Id, out var ht) ? new List<double>(ht) : new List<double>();
        var coldTemps = immediateColdTemps.TryGetValue(zone.Id, out var ct) ? new List<double>(ct) : new List<double>();
        var fanSpeeds = immediateFanSpeeds.TryGetValue(zone.Id, out var fs) ? new List<double>(fs) : new List<double>();

        foreach (var subZone in zone.SubZones)
        {
            var (subTotal, subOnline, subOffline, subAmpsA, subAmpsB, subAmpsC, subHotTemps, subEnvs) = AggregateZoneStats(subZone, immediateWatts, immediateOnline, immediateOffline, immediateAmps, immediateHotTemps, immediateColdTemps, immediateFanSpeeds, effectiveZones);
            total += subTotal;
            online += subOnline;
            offline += subOffline;
            
            ampsA += subAmpsA;
            ampsB += subAmpsB;
            ampsC += subAmpsC;
            
            hotTemps.AddRange(subHotTemps);
            coldTemps.AddRange(subEnvs.ColdTemps);
            fanSpeeds.AddRange(subEnvs.FanSpeeds);
        }

        // An effective entry replaces the whole total, including what children added. If a parent
        // sums 500 W but its entry says 450 W, 450 W is shown and returned upward.
        if (effectiveZones.TryGetValue(zone.Id, out var effectiveZone))
        {
            total = effectiveZone.Watts;
            ampsA = effectiveZone.AmpsA;
            ampsB = effectiveZone.AmpsB;
            ampsC = effectiveZone.AmpsC;
            zone.PowerSourceKind = effectiveZone.SourceKind;
        }
        else
        {
            zone.PowerSourceKind = PowerSourceKind.LiveMeters;
        }

        zone.RawPower = total;
        zone.FormattedPower = UnitHelper.FormatPower(total);
        zone.OnlineCount = online;
        zone.OfflineCount = offline;

        // Aggregate averages (will just use what's collected if no children devices provided them)
        zone.AverageHotTemp = hotTemps.Count > 0 ? hotTemps.Average() : null;
        // Averages are taken over all collected readings, not over child averages. One own reading
        // of 30 plus a child's 20 and 22 gives 24, not 27.
        zone.AverageColdTemp = coldTemps.Count > 0 ? coldTemps.Average() : null;
        zone.AverageFanSpeed = fanSpeeds.Count > 0 ? fanSpeeds.Average() : null;

        // Load is the largest phase draw used by the breaker over its rating. A 20 A three-phase
        // zone with 10, 14 and 12 A shows 70% (Green), 16 A would show 80% (Yellow), and 18 A
        // would show 90% (Red).
        if (zone.BreakerAmps > 0)
        {
            double loadAmps = ampsA;
            
            // For a 2-phase or 3-phase breaker, use the max physical phase draw.
            if (zone.PhaseCount >= 2) loadAmps = Math.Max(loadAmps, ampsB);
            if (zone.PhaseCount >= 3) loadAmps = Math.Max(loadAmps, ampsC);

            zone.LoadAmps = loadAmps;
            zone.HeadroomPercent = (zone.LoadAmps / zone.BreakerAmps) * 100;
            
            // Assign status thresholds (above 85% red, from 75% yellow)
            if (zone.HeadroomPercent > 85) zone.HeadroomStatus = "Red";
            else if (zone.HeadroomPercent >= 75) zone.HeadroomStatus = "Yellow";
            else zone.HeadroomStatus = "Green";
        }
        else
        {
            // A zone with no positive breaker rating reports no load and stays Green.
            zone.LoadAmps = 0;
            zone.HeadroomPercent = 0;
            zone.HeadroomStatus = "Green";
        }

        return (total, online, offline, ampsA, ampsB, ampsC, hotTemps, (coldTemps, fanSpeeds));
    }

    /// <summary>
    /// temperature_1 and temperature_2 are averaged into a single cold value, so one device adds at
    /// most one cold reading. Both fan_speed and speed are added when present. Malformed JSON fails
    /// at Parse, before anything is added, and is ignored.
    /// </summary>
    private static void AddGigaAirEnvironment(
        string extendedData,
        List<double> hotTemps,
        List<double> coldTemps,
        List<double> fanSpeeds)
    {
        try
        {
            using var doc = JsonDocument.Parse(extendedData);
            var root = doc.RootElement;

            var returnTemps = new List<double>();
            AddIfPresent(returnTemps, root, "temperature_1");
            AddIfPresent(returnTemps, root, "temperature_2");
            if (returnTemps.Count > 0)
                coldTemps.Add(returnTemps.Average());

            AddIfPresent(hotTemps, root, "temperature_switch_gear");

            AddIfPresent(fanSpeeds, root, "fan_speed");
            AddIfPresent(fanSpeeds, root, "speed");
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Only JSON numbers count; a missing property or a number written as a string adds nothing.
    /// </summary>
    private static void AddIfPresent(List<double> values, JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
        {
            values.Add(prop.GetDouble());
        }
    }
}
