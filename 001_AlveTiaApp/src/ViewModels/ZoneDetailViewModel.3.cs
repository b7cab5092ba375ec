/*
 * Builds the zone temperature chart from enabled devices in this zone. Devices whose names match
 * the site's hot or cold aisle patterns are grouped, and their 5-second samples are averaged per
 * time bucket. Environmental sensor readings for the zone are bucketed the same way and added as a
 * third series. If no zone device matches either pattern, all zone devices are averaged into one
 * series instead. Queries run on the calling thread in a fresh DI scope, and the chart properties
 * are then replaced on the WPF dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using SkiaSharp;
using WpfApp = System.Windows.Application;

namespace AlveTia.App.ViewModels;

public partial class ZoneDetailViewModel : ObservableObject
{
    private void LoadTemperatureData()
    {
        try
        {
            // A new scope per call gives this load its own DbContext, disposed when the method
            // returns. Every query below is materialized before the dispatcher callback reads it.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

            var endTime = DateTime.UtcNow;
            // The window ends at the current UTC time, and both bounds are inclusive in every
            // query below.
            var startTime = endTime.Subtract(GetTimeRangeDuration(SelectedTimeRange));

            // Get all enabled devices
            var allDevices = db.Devices.Where(d => d.Enabled).ToList();
            // Devices without a zone are left out of the map, so they cannot be counted as
            // belonging to any zone.
            var deviceToZoneDict = allDevices
                .Where(d => d.ZoneId.HasValue)
                .ToDictionary(d => d.Id, d => d.ZoneId!.Value);

            // Get site settings for device name patterns
            var siteSettings = db.SiteSettings.FirstOrDefault();
            // If no settings row exists or a pattern is null, "Hot" and "Cold" are used. Matching
            // is a case-insensitive substring test, so a name containing both patterns puts the
            // device in both lists.
            var hotPattern = siteSettings?.HotAisleDeviceName ?? "Hot";
            var coldPattern = siteSettings?.ColdAisleDeviceName ?? "Cold";

            // Get all device IDs that belong to this zone
            var zoneDeviceIds = GetAllDeviceIdsForZone(ZoneId, deviceToZoneDict);

            // Find Hot aisle and Cold aisle devices by name pattern
            var hotDevices = allDevices
                .Where(d => zoneDeviceIds.Contains(d.Id) &&
                           d.Name.Contains(hotPattern, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Id)
                .ToList();

            var coldDevices = allDevices
                .Where(d => zoneDeviceIds.Contains(d.Id) &&
                           d.Name.Contains(coldPattern, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Id)
                .ToList();

            // Fallback: if no Hot/Cold devices found, use average of all devices in the zone
            var useFallback = hotDevices.Count == 0 && coldDevices.Count == 0;
            var fallbackDevices = new List<int>();
            if (useFallback)
            {
                Log($"[TempChart] No Hot/Cold devices found. Fallback to average of all {zoneDeviceIds.Count} devices.");
                // The zone ID list is assigned by reference, not copied.
                fallbackDevices = zoneDeviceIds;
            }
            else
            {
                Log($"[TempChart] Hot devices: {hotDevices.Count}, Cold devices: {coldDevices.Count}");
            }

            // Get Sample5s data for device temperatures
            var emptyPoints = Enumerable.Empty<object>()
                .Select(_ => new { Timestamp = DateTime.MinValue, AvgTemp = 0d })
                .ToList();

            // Each sample's timestamp is mapped to a bucket with this interval, and readings
            // sharing a bucket are averaged into one chart point.
            var groupingInterval = GetGroupingInterval(SelectedTimeRange);

            // Fallback: average temperatures from all devices in the zone
            var fallbackData = useFallback ? (
                from s in db.Samples5s
                where fallbackDevices.Contains(s.DeviceId) &&
                      s.Timestamp >= startTime &&
                      s.Timestamp <= endTime &&
                      s.Temperature.HasValue
                select new { s.Timestamp, s.Temperature }
            ).ToList()
            .Select(s => new { Timestamp = GetGroupedTimestamp(s.Timestamp, groupingInterval), Temp = s.Temperature!.Value })
            .GroupBy(s => s.Timestamp)
            .Select(g => new { Timestamp = g.Key, AvgTemp = g.Average(s => s.Temp) })
            .OrderBy(x => x.Timestamp)
            .ToList() : emptyPoints;

            // emptyPoints has the same anonymous shape as the grouped results, so both branches of
            // each conditional share one type. Filtering happens in the query, but bucketing runs
            // in memory after ToList because GetGroupedTimestamp is an ordinary C# method.
            var hotData = useFallback ? emptyPoints : (
                from s in db.Samples5s
                where hotDevices.Contains(s.DeviceId) &&
                      s.Timestamp >= startTime &&
                      s.Timestamp <= endTime &&
                      s.Temperature.HasValue
                select new { s.Timestamp, s.Temperature }
            ).ToList()
            .Select(s => new { Timestamp = GetGroupedTimestamp(s.Timestamp, groupingInterval), Temp = s.Temperature!.Value })
            .GroupBy(s => s.Timestamp)
            .Select(g => new { Timestamp = g.Key, AvgTemp = g.Average(s => s.Temp) })
            .OrderBy(x => x.Timestamp)
            .ToList();

            // Each bucket's value is the mean over every cold device's samples in it; readings of
            // 20 and 22 in one bucket give 21.
            var coldData = useFallback ? emptyPoints : (
                from s in db.Samples5s
                where coldDevices.Contains(s.DeviceId) &&
                      s.Timestamp >= startTime &&
                      s.Timestamp <= endTime &&
                      s.Temperature.HasValue
                select new { s.Timestamp, s.Temperature }
            ).ToList()
            .Select(s => new { Timestamp = GetGroupedTimestamp(s.Timestamp, groupingInterval), Temp = s.Temperature!.Value })
            .GroupBy(s => s.Timestamp)
            .Select(g => new { Timestamp = g.Key, AvgTemp = g.Average(s => s.Temp) })
            .OrderBy(x => x.Timestamp)
            .ToList();

            // Also get environmental sensors for this zone
            var externalData = db.EnvironmentalSamples
                .Where(s => s.ZoneId == ZoneId && s.Temperature.HasValue &&
                       s.Timestamp >= startTime && s.Timestamp <= endTime)
                .AsEnumerable()
                .Select(s => new { Timestamp = GetGroupedTimestamp(s.Timestamp, groupingInterval), Temp = s.Temperature!.Value })
                .GroupBy(s => s.Timestamp)
                .Select(g => new { Timestamp = g.Key, AvgTemp = g.Average(s => s.Temp) })
                .OrderBy(x => x.Timestamp)
                .ToList();

            // Log data points count
            var fallbackCount = fallbackData.Count;
            var hotCount = hotData.Count;
            var coldCount = coldData.Count;
            // The fallback count is zero whenever the hot and cold series are used, and the
            // reverse holds in fallback mode.
            Log($"[TempChart] Data points - Fallback: {fallbackCount}, Hot: {hotCount}, Cold: {coldCount}, External: {externalData.Count}");

            // Update UI on dispatcher thread
            WpfApp.Current.Dispatcher.Invoke(() =>
            {
                // This is true if any series has at least one point, including the external
                // sensors alone.
                var hasAnyTempData = fallbackData.Count > 0 || hotData.Count > 0 || coldData.Count > 0 || externalData.Count > 0;

                // The window bounds are kept as tick counts for the axis limits.
                _pendingTempAxisMinLimit = startTime.Ticks;
                _pendingTempAxisMaxLimit = endTime.Ticks;

                // Convert temperature based on unit setting
                var primaryData = (useFallback ? fallbackData : hotData).Select(point =>
                {
                    // Input is Celsius from sensor, convert to Fahrenheit if imperial
                    var value = App.IsImperial ? point.AvgTemp * 9/5 + 32 : point.AvgTemp;
                    // The value is multiplied by 9 before dividing by 5, so the integer literals
                    // never divide on their own; 25 °C becomes 77 °F.
                    return new DateTimePoint(point.Timestamp, value);
                }).ToList();

                // In fallback mode the cold series is still built but left empty, and its hover
                // tooltip is not forced on.
                var coldConverted = useFallback ? new List<DateTimePoint>() : coldData.Select(point =>
                {
                    var value = App.IsImperial ? point.AvgTemp * 9/5 + 32 : point.AvgTemp;
                    return new DateTimePoint(point.Timestamp, value);
                }).ToList();

                var externalConverted = externalData.Select(point =>
                {
                    // External env sensor reports Fahrenheit
                    var value = App.IsImperial ? point.AvgTemp : (point.AvgTemp - 32) * 5 / 9;
                    // Readings are converted the opposite way from device samples: 77 °F becomes
                    // (77 − 32) × 5 / 9 = 25 °C when metric units are used.
                    return new DateTimePoint(point.Timestamp, value);
                }).ToList();

                // The X axes are replaced with ones built for this window.
                TemperatureXAxes = CreateTemperatureXAxes(startTime, endTime);

                // Update Y-axis name with unit
                if (TemperatureYAxes.Length > 0)
                {
                    // The Y axis is renamed in place only if one exists. Because this does not
                    // replace the array, the explicit notification below is what tells the view to
                    // refresh.
                    TemperatureYAxes[0].Name = App.IsImperial ? "Temperature (°F)" : "Temperature (°C)";
                }

                // The series order is fixed: primary (hot or average), cold, then external, each
                // with its own colour.
                TemperatureSeries = new ISeries[]
                {
                    CreateDateTimeSeries(
                        useFallback ? "Average Temp" : "Hot Aisle",
                        primaryData,
                        new SKColor(255, 85, 85),
                        markerCenterSize: 5,
                        forceHoverTooltipVisible: true),
                    CreateDateTimeSeries(
                        "Cold Aisle",
                        coldConverted,
                        new SKColor(60, 154, 40),
                        markerCenterSize: 5,
                        forceHoverTooltipVisible: !useFallback),
                    CreateDateTimeSeries(
                        "External Sensors",
                        externalConverted,
                        new SKColor(255, 165, 0),
                        markerCenterSize: 5,
                        forceHoverTooltipVisible: true)
                };
                // These notifications are raised explicitly even though the properties were just
                // assigned. Incrementing the revision then signals a redraw.
                OnPropertyChanged(nameof(TemperatureXAxes));
                OnPropertyChanged(nameof(TemperatureYAxes));
                OnPropertyChanged(nameof(TemperatureSeries));
                TemperatureChartRevision++;
                // The two flags are always set as opposites from the same value.
                HasTempData = hasAnyTempData;
                HasNoTempData = !hasAnyTempData;
            });
        }
        catch (Exception ex)
        {
            // Only the message and stack trace are logged. If a query fails, the chart keeps its
            // previous series and flags.
            Log($"[TempChart] ERROR: {ex.Message}\n{ex.StackTrace}");
        }
    }
}
