/*
 * Loads everything the zone detail screen shows for one zone: its name, its devices, live power
 * and environmental rollups, and three history charts (zone power with an outdoor-temperature
 * overlay, outdoor weather, and aisle temperatures). LoadDataAsync drives the sequence: it fills
 * the device map, picks a time window, fetches current telemetry, aggregates totals recursively
 * through sub-zones, and then awaits each chart loader in turn. The shared _zoneDeviceMap is
 * rebuilt by LoadDevicesAsync, which FetchCurrentZoneTelemetryAsync calls again, so every chart
 * loader that fetches telemetry sees a freshly rebuilt map. The power and temperature loaders push
 * their results through App.Current.Dispatcher.Invoke, set the pending axis limits, replace axes
 * and series, raise property changes and bump a revision counter.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using AlveTia.Core.Abstractions;
using AlveTia.Core.Enums;
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Core.Services;
using AlveTia.Infrastructure.Notifications;
using SkiaSharp;
using AlveTia.App.Services;

namespace AlveTia.App.ViewModels;

public partial class ZoneDetailViewModel : ObservableObject
{
    // Time range filter options
    public enum TimeRange
    {
        /// <summary>
        /// LoadDataAsync maps each member to a window that ends at the local current time; any
        /// other value falls back to the six-hour window.
        /// </summary>
        Last1Hour,
        Last6Hours,
        Last24Hours,
        Last7Days,
        Last30Days
    }

    /// <summary>
    /// Refreshes the whole view for _zoneId. The awaits run one after another: the device map and
    /// current readings come first, because the rollup and the computed metrics depend on them, and
    /// the three history charts load last, each querying storage on its own.
    /// </summary>
    private async Task LoadDataAsync()
    {
        // A missing zone does not stop the load; it only changes the display name to "Zone {id}"
        // and writes a different log line.
        var zone = await _storage.GetZoneAsync(_zoneId);
        
        // Write to shared log location
        var logPath = SharedAppPaths.LogPath;
        if (zone != null)
        {
            var msg = $"[{DateTime.Now:HH:mm:ss}] Loaded zone info: {zone.Name}";
            // Failures while appending to the shared log are swallowed, so an unwritable log file
            // cannot abort the load.
            try { File.AppendAllText(logPath, msg + Environment.NewLine); } catch { }
            Debug.WriteLine(msg);
            ZoneName = zone.Name;
        }
        else
        {
            // Same logging pattern as the found branch: shared log file first, then debug output.
            var msg = $"[{DateTime.Now:HH:mm:ss}] Zone {_zoneId} not found, using default name.";
            try { File.AppendAllText(logPath, msg + Environment.NewLine); } catch { }
            Debug.WriteLine(msg);
            ZoneName = $"Zone {_zoneId}";
        }

        // Load devices for this zone (including subzones)
        await LoadDevicesAsync();

        // Determine time range based on selection
        var now = DateTime.Now;
        // Example: with Last7Days selected at 14:00 on a given day, the window runs from 14:00
        // seven days earlier to now.
        var (startTime, endTime) = SelectedDateRange switch
        {
            TimeRange.Last1Hour => (now.AddHours(-1), now),
            TimeRange.Last6Hours => (now.AddHours(-6), now),
            TimeRange.Last24Hours => (now.AddHours(-24), now),
            TimeRange.Last7Days => (now.AddDays(-7), now),
            TimeRange.Last30Days => (now.AddDays(-30), now),
            _ => (now.AddHours(-6), now)
        };

        // Load current readings for devices in this zone
        var (zoneDeviceMap, readings, _, _, envEnabled, hotPattern, coldPattern) = await FetchCurrentZoneTelemetryAsync();
        // Without an effective power service the previous EffectivePower snapshot stays in place
        // and is used below.
        if (_effectivePowerService != null)
        {
            EffectivePower = await _effectivePowerService.BuildSnapshotAsync();
        }
        // Captured by the AggregateRollup local function so that every recursive call reads the
        // same snapshot when it sets sub-zone power.
        var effectivePower = EffectivePower;

        // Calls the local function declared further down. It closes over zoneDeviceMap, readings,
        // envEnabled and the name patterns from the telemetry fetch. As a side effect it also
        // updates every nested sub-zone's view-model properties.
        var rollup = AggregateRollup(_zoneId);

        var selectedZone = _allZones.FirstOrDefault(z => z.Id == _zoneId);
        // GetValueOrDefault yields null when the snapshot has no entry for this zone, which makes
        // useEffectiveTotalPower false.
        var selectedZoneEffectivePower = EffectivePower.ZonesById.GetValueOrDefault(_zoneId);
        // The effective figure is trusted only when it has a value and its source is neither None
        // nor DerivedRemainderWithUncertainty.
        var useEffectiveTotalPower = selectedZoneEffectivePower?.HasValue == true &&
                                     selectedZoneEffectivePower.SourceKind != PowerSourceKind.None &&
                                     selectedZoneEffectivePower.SourceKind != PowerSourceKind.DerivedRemainderWithUncertainty;
        // Fallback order: effective watts, then the zone's three RampsPower fields summed, then
        // the live rollup total. Example: with source None and RampsPower 1000, 2000 and 0, the
        // capacity is 3000.
        double totalActiveCapacity = useEffectiveTotalPower
            ? selectedZoneEffectivePower!.Watts
            : (selectedZone != null ? selectedZone.RampsPower1 + selectedZone.RampsPower2 + selectedZone.RampsPower3 : rollup.totalPower);
        
        // Populate rollup cards and individual circuit breakers
        // For sub-zones like Hot Aisle/Cold Aisle/Outside, these will be empty, though the rollup cards are the main UI.
        PopulateChartsAndCharge(_allZones, totalActiveCapacity);

        // Computed metrics depend on the capacity chosen above. The filter options and status
        // cards are rebuilt afterwards from the device map that was just refreshed.
        UpdateComputedMetrics(totalActiveCapacity);
        RebuildDeviceFilterOptions();
        RebuildDeviceStatusCards();

        (double totalPower, int onlineCount, int offlineCount, double aAmps, double bAmps, double cAmps, List<double> hotTempsC, List<double> coldTempsC, List<double> fanSpeedsRpm, List<double> pressures, string pressureUnit) AggregateRollup(int zId)
        {
            // Per-zone accumulators. Sub-zone results are added into them after the zone's own
            // devices are counted.
            double power = 0;
            int online = 0;
            int offline = 0;
            double aAmps = 0;
            double bAmps = 0;
            double cAmps = 0;
            
            // Collect temperature readings for average calculation
            var hotTemps = new List<double>();
            var coldTemps = new List<double>();
            var fanSpeeds = new List<double>();
            var pressures = new List<double>();
            // Empty until a pressure_scale value is found, either here or in a sub-zone. The first
            // non-empty unit found is kept.
            string pressureUnit = "";
            
            // Zones without devices have no key, because LoadDevicesAsync stores only non-empty
            // lists. Such zones contribute only their sub-zones' totals.
            if (zoneDeviceMap.TryGetValue(zId, out var devices))
            {
                foreach (var d in devices)
                {
                    // Only the first reading for a device is used. A device with no reading at all
                    // counts as offline (see the else branch).
                    var r = readings.FirstOrDefault(x => x.DeviceId == d.Id);
                    if (r != null)
                    {
                        power += r.WattsTotal;
                        if (r.IsOnline) online++; else offline++;
                        aAmps += r.AmpsA;
                        bAmps += r.AmpsB;
                        cAmps += r.AmpsC;
                        
                        // The flag comes from the selected zone only, but the same setting is
                        // applied to every sub-zone visited by the recursion.
                        if (envEnabled)
                        {
                            // SmartPacFan devices carry their sensor values as JSON in
                            // ExtendedData. Other devices fall through to the plain Temperature
                            // field only when ExtendedData is missing.
                            if (d.DeviceType == DeviceType.SmartPacFan && !string.IsNullOrEmpty(r.ExtendedData))
                            {
                                try
                                {
                                    // Any parse or type error jumps to the empty catch. Samples
                                    // already added for this device stay in the lists, and its
                                    // power and amps are already counted.
                                    using var doc = System.Text.Json.JsonDocument.Parse(r.ExtendedData);
                                    var root = doc.RootElement;
                                    
                                    // The two probe temperatures are averaged into a single
                                    // cold-side sample. Example: temperature_1 = 20 and
                                    // temperature_2 = 22 add 21 to coldTemps.
                                    var temps = new List<double>();
                                    if (root.TryGetProperty("temperature_1", out var t1) && t1.ValueKind == System.Text.Json.JsonValueKind.Number)
                                        temps.Add(t1.GetDouble());
                                    if (root.TryGetProperty("temperature_2", out var t2) && t2.ValueKind == System.Text.Json.JsonValueKind.Number)
                                        temps.Add(t2.GetDouble());
                                    if (temps.Count > 0)
                                        coldTemps.Add(temps.Average());

                                    // The switch-gear temperature is the only hot-side sample
                                    // taken from fan JSON.
                                    if (root.TryGetProperty("temperature_switch_gear", out var sw) && sw.ValueKind == System.Text.Json.JsonValueKind.Number)
                                        hotTemps.Add(sw.GetDouble());

                                    // fan_speed is preferred; speed is read only when fan_speed is
                                    // absent or not numeric.
                                    if (root.TryGetProperty("fan_speed", out var fs) && fs.ValueKind == System.Text.Json.JsonValueKind.Number)
                                    {
                                        fanSpeeds.Add(fs.GetDouble());
                                    }
                                    else if (root.TryGetProperty("speed", out var spd) && spd.ValueKind == System.Text.Json.JsonValueKind.Number)
                                    {
                                        fanSpeeds.Add(spd.GetDouble());
                                    }

                                    if (root.TryGetProperty("pressure", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number)
                                    {
                                        pressures.Add(p.GetDouble());
                                    }
                                    // GetString throws if pressure_scale is not a JSON string,
                                    // which the surrounding catch absorbs.
                                    if (string.IsNullOrEmpty(pressureUnit) && root.TryGetProperty("pressure_scale", out var ps))
                                    {
                                        pressureUnit = ps.GetString() ?? "";
                                    }
                                }
                                catch { }
                            }
                            else if (r.Temperature.HasValue)
                            {
                                // Matching is case-insensitive. A name that contains both patterns
                                // adds the same value to both lists.
                                if (d.Name.Contains(hotPattern, StringComparison.OrdinalIgnoreCase))
                                    hotTemps.Add(r.Temperature.Value);
                                
                                if (d.Name.Contains(coldPattern, StringComparison.OrdinalIgnoreCase))
                                    coldTemps.Add(r.Temperature.Value);
                            }
                        }
                    }
                    else
                    {
                        // A mapped device with no current reading is still counted, so it appears
                        // in TotalDevices.
                        offline++;
                    }
                }
            }
            
            // Recursively sum child zones' static stats for the single tile breakdown
            var parentZone = _allZones.FirstOrDefault(x => x.Id == zId);
            // Recursion follows the SubZones collection of the zone view model found in _allZones,
            // not the storage parent links.
            if (parentZone != null)
            {
                foreach (var subZone in parentZone.SubZones)
                {
                    // The child's totals and sample lists are folded into this zone's, so the
                    // averages shown for a parent are computed over all samples at every depth.
                    var subStats = AggregateRollup(subZone.Id);
                    power += subStats.totalPower;
                    online += subStats.onlineCount;
                    offline += subStats.offlineCount;
                    aAmps += subStats.aAmps;
                    bAmps += subStats.bAmps;
                    cAmps += subStats.cAmps;
                    
                    hotTemps.AddRange(subStats.hotTempsC);
                    coldTemps.AddRange(subStats.coldTempsC);
                    fanSpeeds.AddRange(subStats.fanSpeedsRpm);
                    pressures.AddRange(subStats.pressures);
                    // The first sub-zone that reports a unit supplies it when this zone had none.
                    if (string.IsNullOrEmpty(pressureUnit)) pressureUnit = subStats.pressureUnit;
                    
                    // Keep the SubZone ViewModel rolled up and synced with its own math
                    var subZonePower = effectivePower.ZonesById.GetValueOrDefault(subZone.Id);
                    // Sub-zone tiles prefer the effective-power snapshot. They fall back to the
                    // rolled-up watts only when the snapshot has no entry for that sub-zone.
                    var subZoneWatts = subZonePower?.Watts ?? subStats.totalPower;
                    subZone.IsImperial = App.IsImperial;
                    subZone.RawPower = subZoneWatts;
                    subZone.FormattedPower = UnitHelper.FormatPower(subZoneWatts);
                    subZone.PowerSourceKind = subZonePower?.SourceKind ?? PowerSourceKind.None;
                    subZone.OnlineCount = subStats.onlineCount;
                    subZone.OfflineCount = subStats.offlineCount;
                    // Equals the number of mapped devices in the sub-zone tree, because a missing
                    // reading counts as offline.
                    subZone.TotalDevices = subStats.onlineCount + subStats.offlineCount;
                    // Averages are null rather than zero when no samples exist, so the view can
                    // tell "no data" apart from zero.
                    subZone.AverageFanSpeed = subStats.fanSpeedsRpm.Count > 0 ? subStats.fanSpeedsRpm.Average() : null;
                    subZone.AveragePressure = subStats.pressures.Count > 0 ? subStats.pressures.Average() : null;
                    subZone.PressureUnit = subStats.pressureUnit;
                }
            }
            
            // The tuple carries raw lists rather than averages, so callers and parent calls can
            // combine samples before averaging.
            return (power, online, offline, aAmps, bAmps, cAmps, hotTemps, coldTemps, fanSpeeds, pressures, pressureUnit);
        }

        // Load power history chart
        await LoadPowerHistoryChartAsync(startTime, endTime);

        // Load weather history chart for comparison
        await LoadWeatherHistoryChartAsync(startTime, endTime);

        // Load refrigeration temperature chart data
        await LoadTemperatureChartAsync(startTime, endTime);
    }

    /// <summary>
    /// Rebuilds _zoneDeviceMap for the selected zone, its children and its grandchildren. Deeper
    /// levels are not collected.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var allDevices = await _storage.GetDevicesAsync();
        
        // Find this zone and its subzones
        var zone = await _storage.GetZoneAsync(_zoneId);
        // Returns before the map is cleared, so an unknown zone keeps whatever map was built
        // earlier.
        if (zone == null) return;

        var zoneIds = new List<int> { _zoneId };
        
        // Include subzone devices
        var allZones = await _storage.GetZonesAsync();
        // Children are found through ParentZoneId links in storage.
        var subzones = allZones.Where(z => z.ParentZoneId == _zoneId).ToList();
        zoneIds.AddRange(subzones.Select(z => z.Id));

        // Include sub-subzone devices
        foreach (var sub in subzones)
        {
            // Adds the grandchildren of each child; their own children are not followed.
            zoneIds.AddRange(allZones.Where(z => z.ParentZoneId == sub.Id).Select(z => z.Id));
        }

        // Clearing before refilling drops zones whose devices have moved or been removed since the
        // last load.
        _zoneDeviceMap.Clear();
        foreach (var zid in zoneIds)
        {
            var zoneDevices = allDevices.Where(d => d.ZoneId == zid).ToList();
            // Only zones that have devices get a key, which AggregateRollup relies on when it
            // skips zones via TryGetValue.
            if (zoneDevices.Count > 0)
            {
                _zoneDeviceMap[zid] = zoneDevices;
            }
        }
    }

    /// <summary>
    /// Refreshes the device map, then gathers current readings, smart-fan CT slot mappings, the
    /// environmental flag and the hot/cold name patterns. The returned map is the shared
    /// _zoneDeviceMap instance itself.
    /// </summary>
    private async Task<(Dictionary<int, List<Device>> zoneDeviceMap, List<ObnefenReading> readings, Dictionary<(int paneId, int slot), Device> assignedCtMap, HashSet<(int paneId, int slot)> bypassedCtSlots, bool envEnabled, string hotPattern, string coldPattern)> FetchCurrentZoneTelemetryAsync()
    {
        await LoadDevicesAsync();
        var allReadings = await _obnefenPollingService.GetAllReadingsAsync();
        var allDevices = await _storage.GetDevicesAsync();
        var zone = await _storage.GetZoneAsync(_zoneId);
        var allZones = await _storage.GetZonesAsync();
        
        // Readings are gathered for the parent zone's whole tree when the selected zone has a
        // parent. Example: viewing zone 7 whose parent is 3 collects readings for 3 and every zone
        // below it, siblings of 7 included.
        int? aisleZoneId = zone?.ParentZoneId ?? _zoneId;
        var relevantZoneIds = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(aisleZoneId.Value);
        // Breadth-first walk that adds every zone reached through ParentZoneId links, at any
        // depth.
        while(queue.Count > 0)
        {
            var zoneId = queue.Dequeue();
            relevantZoneIds.Add(zoneId);
            var children = allZones.Where(z => z.ParentZoneId == zoneId);
            foreach (var c in children) queue.Enqueue(c.Id);
        }
        
        // Each reading is matched to its device by id. Readings whose device is unknown or has no
        // ZoneId are dropped.
        var zoneReadings = allReadings.Where(r => {
            var d = allDevices.FirstOrDefault(dev => dev.Id == r.DeviceId);
            return d?.ZoneId != null && relevantZoneIds.Contains(d.ZoneId.Value);
        }).ToList();

        var assignedCtMap = new Dictionary<(int paneId, int slot), Device>();
        var bypassedCtSlots = new HashSet<(int paneId, int slot)>();

        // Without the SmartPacFan plugin both CT collections stay empty. Any failure while reading
        // mappings is swallowed, with the same result.
        if (_pluginManager.GetPlugin("SmartPacFan") is { } fanPlugin2)
        {
            try
            {
                var mappingsRaw = await (fanPlugin2 as AlveTia.Plugins.SmartPacFan.SmartPacFanPlugin)!.GetCtMappingsAsync(false, System.Threading.CancellationToken.None);
                // Keeps mappings whose Action is not "Inactive", except those that have both
                // TargetPaneId 255 and SourceType 0.
                var activeMappings = mappingsRaw.Where(m => m.Action != "Inactive" && (m.TargetPaneId != 255 || m.SourceType != 0)).ToList();

                foreach (var m in activeMappings)
                {
                    // A mapping applies only if some device has the same ExternalId and Channel.
                    // Unmatched mappings are ignored.
                    var d = allDevices.FirstOrDefault(dev => dev.ExternalId == m.DeviceAddress && dev.Channel == m.DeviceChannel);
                    if (d != null)
                    {
                        // Bypassed slots are recorded separately. Any other action assigns the
                        // device to the pane/slot key, and a later mapping for the same key
                        // overwrites an earlier one.
                        if (m.Action == "Bypass")
                        {
                            bypassedCtSlots.Add((m.TargetPaneId, m.TargetSlot));
                        }
                        else
                        {
                            assignedCtMap[(m.TargetPaneId, m.TargetSlot)] = d;
                        }
                    }
                }
            }
            catch {}
        }
        
        // False when the selected zone is not found or has the flag off.
        bool envEnabled = allZones.FirstOrDefault(z => z.Id == _zoneId)?.EnvironmentalTelemetryEnabled == true;
        // Hot and cold device names are matched against these settings, defaulting to "Hot Aisle"
        // and "Cold Aisle".
        var hotPattern = SharedAppPaths.ReadSetting("EnvironmentalTempPatternHot", "Hot Aisle");
        var coldPattern = SharedAppPaths.ReadSetting("EnvironmentalTempPatternCold", "Cold Aisle");

        return (_zoneDeviceMap, zoneReadings, assignedCtMap, bypassedCtSlots, envEnabled, hotPattern, coldPattern);
    }

    /// <summary>
    /// Plots zone power history with an outdoor temperature series on the second Y scale, and fills
    /// the weather correlation texts from WeatherImpactAnalyzer. Only devices in _zoneDeviceMap are
    /// queried.
    /// </summary>
    private async Task LoadPowerHistoryChartAsync(DateTime startTime, DateTime endTime)
    {
        var (zoneDeviceMap, _, assignedCtMap, bypassedCtSlots, envEnabled, hotPattern, coldPattern) = await FetchCurrentZoneTelemetryAsync();
        var zoneDeviceIds = zoneDeviceMap.Values.SelectMany(x => x).Select(d => d.Id).ToList();
        
        Log($"[PowerChart] Loading with {zoneDeviceIds.Count} devices from zone {_zoneId}");
        
        // With no mapped devices the chart is reset to two empty series and the no-data flags and
        // message are set, all on the UI thread.
        if (zoneDeviceIds.Count == 0)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                // The pending limits are stored as ticks before the axes are rebuilt, and the same
                // pattern is used in every branch.
                _pendingPowerAxisMinLimit = startTime.Ticks;
                _pendingPowerAxisMaxLimit = endTime.Ticks;
                PowerXAxes = CreatePowerXAxes(startTime, endTime);
                PowerSeries = new ISeries[]
                {
                    CreateDateTimeSeries("Zone Power", Enumerable.Empty<DateTimePoint>(), new SKColor(60, 154, 40), 2, 5),
                    CreateDateTimeSeries("Outdoor Temperature", Enumerable.Empty<DateTimePoint>(), new SKColor(255, 165, 0), 2, 4, 1)
                };
                OnPropertyChanged(nameof(PowerXAxes));
                OnPropertyChanged(nameof(PowerSeries));
                PowerChartRevision++;
                HasPowerData = false;
                HasNoPowerData = true;
                HasWeatherOverlay = false;
                WeatherOverlaySampleCount = 0;
                WeatherOverlayAlignedSampleCount = 0;
                WeatherOverlayDetail = "No enabled devices are mapped to this zone.";
                UpdateWeatherOverlayVisibility();
            });
            return;
        }

        var telemetry = new List<AlveTia.Core.Models.Obnefen.ObnefenReading>();
        if (zoneDeviceIds.Any())
        {
            telemetry = await _storage.GetReadingsAsync(zoneDeviceIds, startTime, endTime);
        }

        // Same empty state as above, with a message that separates "no history" from "no devices".
        if (telemetry.Count == 0)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                _pendingPowerAxisMinLimit = startTime.Ticks;
                _pendingPowerAxisMaxLimit = endTime.Ticks;
                PowerXAxes = CreatePowerXAxes(startTime, endTime);
                PowerSeries = new ISeries[]
                {
                    CreateDateTimeSeries("Zone Power", Enumerable.Empty<DateTimePoint>(), new SKColor(60, 154, 40), 2, 5),
                    CreateDateTimeSeries("Outdoor Temperature", Enumerable.Empty<DateTimePoint>(), new SKColor(255, 165, 0), 2, 4, 1)
                };
                OnPropertyChanged(nameof(PowerXAxes));
                OnPropertyChanged(nameof(PowerSeries));
                PowerChartRevision++;
                HasPowerData = false;
                HasNoPowerData = true;
                HasWeatherOverlay = false;
                WeatherOverlaySampleCount = 0;
                WeatherOverlayAlignedSampleCount = 0;
                WeatherOverlayDetail = "No recent power history is available for this zone.";
                UpdateWeatherOverlayVisibility();
            });
            return;
        }
        
        // The same interval buckets both power and weather, so their timestamps line up for the
        // analyzer.
        var groupingInterval = GetGroupingInterval(startTime, endTime);

        // Sum all devices per sample time, then average each sum per grouping interval
        var powerData = telemetry
            .GroupBy(r => r.Timestamp)
            .Select(g => new { Timestamp = g.Key, Watts = g.Sum(r => r.WattsTotal) })
            .GroupBy(s => GetGroupedTimestamp(s.Timestamp, groupingInterval))
            .Select(g => new { Timestamp = g.Key, TotalWatts = g.Average(s => s.Watts) })
            .OrderBy(p => p.Timestamp)
            .ToList();

        // Weather temperatures are averaged per bucket, the same way as the power sums.
        var weatherData = (await GetWeatherHistoryDataAsync(startTime, endTime))
            .Select(w => new { w.Timestamp, w.Temperature })
            .GroupBy(w => GetGroupedTimestamp(w.Timestamp, groupingInterval))
            .Select(g => new { Timestamp = g.Key, Temperature = g.Average(w => w.Temperature) })
            .OrderBy(w => w.Timestamp)
            .ToList();

        // Receives the bucketed power and temperature lists. Its AlignedSampleCount decides below
        // which texts are shown.
        var weatherImpact = WeatherImpactAnalyzer.Analyze(
            powerData.Select(p => (p.Timestamp, p.TotalWatts)).ToList(),
            weatherData.Select(w => (w.Timestamp, w.Temperature)).ToList());
        
        App.Current.Dispatcher.Invoke(() =>
        {
            _pendingPowerAxisMinLimit = startTime.Ticks;
            _pendingPowerAxisMaxLimit = endTime.Ticks;
            
            var powerPoints = powerData.Select(point => new DateTimePoint(
                point.Timestamp,
                point.TotalWatts
            )).ToList();

            var weatherPoints = weatherData.Select(point => new DateTimePoint(
                point.Timestamp,
                point.Temperature
            )).ToList();

            PowerXAxes = CreatePowerXAxes(startTime, endTime);
            PowerSeries = new ISeries[]
            {
                CreateDateTimeSeries("Zone Power", powerPoints, new SKColor(60, 154, 40), 2, 5),
                CreateDateTimeSeries("Outdoor Temperature", weatherPoints, new SKColor(255, 165, 0), 2, 4, scaleIndex: 1)
            };

            OnPropertyChanged(nameof(PowerXAxes));
            OnPropertyChanged(nameof(PowerSeries));
            PowerChartRevision++;
            Log($"[PowerChart] Assigned {powerPoints.Count} DateTimePoints to series.");
            // Correlation and prediction texts are updated only when weather points exist;
            // otherwise they keep their previous values.
            if (weatherPoints.Count > 0)
            {
                HasWeatherOverlay = weatherPoints.Count > 0;
                WeatherOverlaySampleCount = weatherPoints.Count;
                WeatherOverlayAlignedSampleCount = weatherImpact.AlignedSampleCount;
                // The format gives an explicit sign, so a coefficient of 0.5 shows as "+0.50" and
                // -0.25 shows as "-0.25".
                WeatherCorrelationDisplay = weatherImpact.AlignedSampleCount > 0
                    ? $"Correlation {weatherImpact.CorrelationCoefficient:+0.00;-0.00;0.00} • {weatherImpact.Summary}"
                    : "Weather overlay unavailable for this time range.";
                WeatherPredictionDisplay = weatherImpact.AlignedSampleCount > 0
                    ? $"Predicted load at {weatherImpact.PredictionTemperature:N1}°: {FormatPower(weatherImpact.PredictedUsageAtCurrentTemperature)}"
                    : "Predicted weather-adjusted load unavailable.";
                WeatherOverlayDetail = weatherImpact.AlignedSampleCount > 0
                    ? $"{weatherImpact.AlignedSampleCount} aligned samples from {weatherPoints.Count} outdoor weather points are plotted against zone power."
                    : "Weather data exists, but there are not enough aligned samples in this range to produce a reliable overlay insight.";
                UpdateWeatherOverlayVisibility();
            }
            else
            {
                HasWeatherOverlay = false;
                WeatherOverlaySampleCount = 0;
                WeatherOverlayAlignedSampleCount = 0;
                WeatherOverlayDetail = "Weather overlay is unavailable for this time range.";
                UpdateWeatherOverlayVisibility();
            }

            // The axis object's Name is changed in place, so a property change is raised to make
            // the chart pick it up.
            if (PowerYAxes.Length > 1)
            {
                PowerYAxes[1].Name = App.IsImperial ? "Outdoor Temp (°F)" : "Outdoor Temp (°C)";
                OnPropertyChanged(nameof(PowerYAxes));
            }

            // Set last, after the series and overlay texts are in place.
            HasPowerData = powerPoints.Count > 0;
            HasNoPowerData = !HasPowerData;
        });
    }

    /// <summary>
    /// Plots outdoor temperature for the window from the cached hourly forecast. Unlike the other
    /// loaders, it assigns its properties directly rather than through the dispatcher.
    /// </summary>
    private async Task LoadWeatherHistoryChartAsync(DateTime startTime, DateTime endTime)
    {
        var weatherData = await GetWeatherHistoryDataAsync(startTime, endTime);
        // With no weather data only the axes and an empty series are replaced; the pending axis
        // limits are left unchanged.
        if (weatherData.Count == 0)
        {
            WeatherSeries = new ISeries[]
            {
                CreateDateTimeSeries("Average Temperature", Enumerable.Empty<DateTimePoint>(), new SKColor(255, 140, 0), 3, 5)
            };
            WeatherXAxes = CreateWeatherXAxes(startTime, endTime);
            OnPropertyChanged(nameof(WeatherXAxes));
            OnPropertyChanged(nameof(WeatherSeries));
            WeatherChartRevision++;
            return;
        }

        _pendingWeatherAxisMinLimit = startTime.Ticks;
        _pendingWeatherAxisMaxLimit = endTime.Ticks;

        var weatherPoints = weatherData
            .Select(point => new DateTimePoint(point.Timestamp, point.Temperature))
            .ToList();

        WeatherXAxes = CreateWeatherXAxes(startTime, endTime);
        WeatherSeries = new ISeries[]
        {
            CreateDateTimeSeries("Average Temperature", weatherPoints, new SKColor(255, 140, 0), 3, 5)
        };

        OnPropertyChanged(nameof(WeatherXAxes));
        OnPropertyChanged(nameof(WeatherSeries));
        WeatherChartRevision++;
    }

    /// <summary>
    /// Returns an empty list when no forecast is cached. Entries without a time or a temperature
    /// are skipped, and both ends of the window are inclusive.
    /// </summary>
    private async Task<List<WeatherHistoryPoint>> GetWeatherHistoryDataAsync(DateTime startTime, DateTime endTime)
    {
        var hourlyForecast = await GetCachedHourlyForecastAsync();
        if (hourlyForecast?.Data == null)
            return [];

        return hourlyForecast.Data
            .Where(entry =>
                entry.Time.HasValue &&
                entry.Temperature.HasValue &&
                entry.Time.Value >= startTime &&
                entry.Time.Value <= endTime)
            .Select(entry => new WeatherHistoryPoint(entry.Time!.Value, entry.Temperature!.Value))
            .ToList();
    }

    /// <summary>
    /// Buckets a timestamp by truncating it to a multiple of the interval and labelling the bucket
    /// with its end. Example: with 15 minutes, 10:07 becomes 10:00 and then 10:15. Intervals of one
    /// minute or less leave timestamps untouched.
    /// </summary>
    private static DateTime GetGroupedTimestamp(DateTime timestamp, TimeSpan groupingInterval)
    {
        if (groupingInterval <= TimeSpan.FromMinutes(1))
        {
            return timestamp;
        }

        // The timestamp's Kind is kept, so local and UTC values are not mixed after bucketing.
        var truncated = new DateTime(timestamp.Ticks - (timestamp.Ticks % groupingInterval.Ticks), timestamp.Kind);
        return truncated.Add(groupingInterval);
    }

    /// <summary>
    /// Plots hot-aisle, cold-aisle and external-sensor temperature history. Hot and cold devices
    /// are chosen by name pattern, and InternalMonitoringBoard devices are used only when neither
    /// pattern matches anything.
    /// </summary>
    private async Task LoadTemperatureChartAsync(DateTime startTime, DateTime endTime)
    {
        var (zoneDeviceMap, _, _, _, _, hotPattern, coldPattern) = await FetchCurrentZoneTelemetryAsync();
        var zoneDeviceIds = zoneDeviceMap.Values.SelectMany(x => x).Select(d => d.Id).ToList();
        var zoneDevices = zoneDeviceMap.Values.SelectMany(x => x).ToList();
        
        // Find temperature-capable devices in this zone
        var hotDevices = zoneDevices.Where(d => zoneDeviceIds.Contains(d.Id) && d.Name.Contains(hotPattern, StringComparison.OrdinalIgnoreCase)).Select(d => d.Id).ToList();
        var coldDevices = zoneDevices.Where(d => zoneDeviceIds.Contains(d.Id) && d.Name.Contains(coldPattern, StringComparison.OrdinalIgnoreCase)).Select(d => d.Id).ToList();
        var fallbackDevices = zoneDevices.Where(d => d.DeviceType == DeviceType.InternalMonitoringBoard).Select(d => d.Id).ToList();
        // Fallback mode needs monitoring boards to exist and no hot or cold device to match.
        var useFallback = hotDevices.Count == 0 && coldDevices.Count == 0 && fallbackDevices.Count > 0;

        // When no device qualifies, the device names and types are logged to help diagnose the
        // patterns; external samples can still fill the chart.
        if (hotDevices.Count == 0 && coldDevices.Count == 0 && fallbackDevices.Count == 0)
        {
            Log($"[TempChart] Datasource has no hot/cold/monitor matches. Devices in zone {_zoneId}: {string.Join(", ", zoneDevices.Select(d => d.Name + " (" + d.DeviceType + ")"))}");
        }

        // A device matching both patterns is queried only once.
        var tempDeviceIds = useFallback ? fallbackDevices : hotDevices.Concat(coldDevices).Distinct().ToList();
        // Query temperature data from reading table
        var temperatureReadings = new List<ObnefenReading>();
        if (tempDeviceIds.Count > 0)
        {
            temperatureReadings = await _storage.GetReadingsAsync(tempDeviceIds, startTime, endTime);
        }
        // External samples come for the selected zone only and carry Fahrenheit values
        // (TemperatureF).
        var externalSamples = await _storage.GetEnvironmentalSamplesAsync(_zoneId, SensorLocationProfileTarget.Zone, startTime, endTime);

        // Determine grouping interval based on time span
        var groupingInterval = GetGroupingInterval(startTime, endTime);

        // Group readings by time based on the grouping interval
        var fallbackData = temperatureReadings
            .Where(r => fallbackDevices.Contains(r.DeviceId))
            .Select(r => new { r.Timestamp, r.Temperature })
            .Where(s => s.Temperature.HasValue)
            .GroupBy(s => GetGroupedTimestamp(s.Timestamp, groupingInterval))
            .Select(g => new
            {
                Timestamp = g.Key,
                AvgTemp = g.Average(s => s.Temperature!.Value)
            })
            .OrderBy(g => g.Timestamp)
            .ToList();

        // Hot, cold and fallback series are all averaged per bucket over the matching devices'
        // readings, skipping readings without a temperature.
        var hotData = temperatureReadings
            .Where(r => hotDevices.Contains(r.DeviceId))
            .Select(r => new { r.Timestamp, r.Temperature })
            .Where(s => s.Temperature.HasValue)
            .GroupBy(s => GetGroupedTimestamp(s.Timestamp, groupingInterval))
            .Select(g => new
            {
                Timestamp = g.Key,
                AvgTemp = g.Average(s => s.Temperature!.Value)
            })
            .OrderBy(g => g.Timestamp)
            .ToList();
            
        var coldData = temperatureReadings
            .Where(r => coldDevices.Contains(r.DeviceId))
            .Select(r => new { r.Timestamp, r.Temperature })
            .Where(s => s.Temperature.HasValue)
            .GroupBy(s => GetGroupedTimestamp(s.Timestamp, groupingInterval))
            .Select(g => new
            {
                Timestamp = g.Key,
                AvgTemp = g.Average(s => s.Temperature!.Value)
            })
            .OrderBy(g => g.Timestamp)
            .ToList();

        var externalData = externalSamples
            .GroupBy(s => GetGroupedTimestamp(s.Timestamp, groupingInterval))
            .Select(g => new
            {
                Timestamp = g.Key,
                AvgTemp = g.Average(s => s.TemperatureF)
            })
            .OrderBy(g => g.Timestamp)
            .ToList();

        // Update UI on main thread
        App.Current.Dispatcher.Invoke(() =>
        {
            // Any one of the four series with data is enough to show the chart rather than the
            // empty state.
            var hasTempData = fallbackData.Count > 0 || hotData.Count > 0 || coldData.Count > 0 || externalData.Count > 0;
            _pendingTempAxisMinLimit = startTime.Ticks;
            _pendingTempAxisMaxLimit = endTime.Ticks;

            // Reading temperatures are treated as Celsius and converted for imperial display.
            // Example: 25 becomes 77.
            var hotPoints = (useFallback ? fallbackData : hotData)
                .Select(p => new DateTimePoint(p.Timestamp, App.IsImperial ? (p.AvgTemp * 9 / 5) + 32 : p.AvgTemp))
                .ToList();
            
            List<DateTimePoint> coldPoints;
            // In fallback mode the cold series is left empty; the monitoring-board averages are
            // plotted in the first series instead.
            if (useFallback)
            {
                coldPoints = new List<DateTimePoint>();
            }
            else if (App.IsImperial)
            {
                coldPoints = coldData.Select(p => new DateTimePoint(p.Timestamp, (p.AvgTemp * 9 / 5) + 32)).ToList();
            }
            else
            {
                coldPoints = coldData.Select(p => new DateTimePoint(p.Timestamp, p.AvgTemp)).ToList();
            }

            // External samples go the other way, from Fahrenheit to Celsius for metric display.
            // Example: 77 becomes 25.
            var externalPoints = App.IsImperial
                ? externalData.Select(p => new DateTimePoint(p.Timestamp, p.AvgTemp)).ToList()
                : externalData.Select(p => new DateTimePoint(p.Timestamp, (p.AvgTemp - 32) * 5 / 9)).ToList();

            TemperatureXAxes = CreateTemperatureXAxes(startTime, endTime);
            // The Y-axis title follows App.IsImperial, because every series above was converted to
            // the same unit.
            if (TemperatureYAxes.Length > 0)
            {
                TemperatureYAxes[0].Name = App.IsImperial ? "Temperature (°F)" : "Temperature (°C)";
            }

            // The first series is renamed "Average Temp" in fallback mode. The cold series
            // receives !useFallback as its final argument.
            TemperatureSeries = new ISeries[]
            {
                CreateDateTimeSeries(useFallback ? "Average Temp" : "Hot Aisle", hotPoints, new SKColor(255, 85, 85), 3, 5),
                CreateDateTimeSeries("Cold Aisle", coldPoints, new SKColor(60, 154, 40), 3, 5, null, !useFallback),
                CreateDateTimeSeries("External Sensors", externalPoints, new SKColor(255, 165, 0), 3, 5)
            };

            OnPropertyChanged(nameof(TemperatureXAxes));
            OnPropertyChanged(nameof(TemperatureYAxes));
            OnPropertyChanged(nameof(TemperatureSeries));
            // The revision is bumped after the axes and series are replaced, and the data flags
            // are set last.
            TemperatureChartRevision++;
            HasTempData = hasTempData;
            HasNoTempData = !hasTempData;
        });
    }
}
