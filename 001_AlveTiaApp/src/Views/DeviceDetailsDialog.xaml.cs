/*
 * Shows a device's details in a dialog and lets the user edit its driver configuration, power
 * factor override and outlet names. SetDevice is the entry point: it binds the view model,
 * refreshes DriverConfig from the database, then starts outlet loading (HTTP PDU devices only) and
 * diagnostics loading without awaiting them. Each database access opens its own DI scope and
 * DbContext. Outlet reads try the HTTP driver first and fall back to SNMP. Diagnostics fill alert
 * counts, a health assessment and a newest-first timeline on the view model. Most failures are
 * swallowed, so missing data leaves sections empty rather than stopping the dialog.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using AlveTia.App.ViewModels;
using AlveTia.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views
{
    public partial class DeviceDetailsDialog : System.Windows.Window
    {
        /// <summary>
        /// Copied from the view model in SetDevice and used as the IP address of the temporary
        /// Device that LoadOutletsAsync passes to the drivers.
        /// </summary>
        private string _ipAddress = "";
        /// <summary>
        /// Captured in SetDevice. It decides whether the password box is filled and whether outlets
        /// are loaded.
        /// </summary>
        private DeviceType _deviceType;

        public DeviceDetailsDialog()
        {
            InitializeComponent();
        }

        public void SetDevice(DeviceViewModel device)
        {
            // With a null device the dialog keeps no DataContext, so the later handlers return
            // early at their DataContext checks.
            if (device == null) return;
            
            DataContext = device;
            // Cleared before LoadDiagnosticsAsync refills it, so reopening the dialog for the same
            // view model does not duplicate timeline entries.
            device.DiagnosticTimeline.Clear();
            
            _ipAddress = device.IpAddress;
            _deviceType = device.DeviceType;

            // Load up-to-date config from DB
            try
            {
                // A DB failure is ignored, and the dialog keeps the DriverConfig already on the
                // view model.
                using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                var dbDevice = db.Devices.FirstOrDefault(d => d.Id == device.Id);
                if (dbDevice != null)
                {
                    device.DriverConfig = dbDevice.DriverConfig;
                }
            }
            catch { }

            // The password box is filled only for HTTP PDUs. For other types it stays as loaded,
            // and SaveConfig_Click still copies its contents to the view model.
            if (_deviceType == DeviceType.HttpPdu)
            {
                PasswordBox.Password = device.HttpPassword;
            }

            if (_deviceType == DeviceType.HttpPdu)
            {
                // Started without awaiting, so it and diagnostics run concurrently on the UI
                // thread, each continuing after its own awaits.
                _ = LoadOutletsAsync();
            }

            _ = LoadDiagnosticsAsync(device);
        }

        /// <summary>
        /// Reads outlets through a temporary Device built from the current view model values. It
        /// shows or hides the outlets section and binds one PduOutletViewModel per outlet, with
        /// saved custom names attached. It is called again after a config save so the new
        /// DriverConfig is used.
        /// </summary>
        private async System.Threading.Tasks.Task LoadOutletsAsync()
        {
            try
            {
                if (DataContext is not DeviceViewModel deviceVm) return;
                var tempDevice = new Device 
                { 
                    Id = deviceVm.Id, 
                    IpAddress = _ipAddress, 
                    DriverConfig = deviceVm.DriverConfig,
                    DeviceType = deviceVm.DeviceType
                };
                
                try
                {
                    // Retrieve raw drivers so reading and control can use different transports
                    var drivers = ((App)System.Windows.Application.Current).Services.GetServices<AlveTia.Core.Interfaces.IDeviceDriver>();
                    var outletList = new List<PduOutlet>();
                    
                    AlveTia.Core.Interfaces.IDeviceDriver? readDriver = null;
                    // Drivers are picked by their runtime class name, so a driver registered under
                    // another class name is never chosen here.
                    var httpDriver = drivers.FirstOrDefault(d => d.GetType().Name == "HttpPduDriver");
                    var snmpDriver = drivers.FirstOrDefault(d => d.GetType().Name == "SnmpDriver");

                    // 1. Attempt to read outlets directly via HTTP
                    if (httpDriver != null)
                    {
                        try
                        {
                            var httpOutlets = await httpDriver.GetOutletsAsync(tempDevice);
                            // An empty list counts as a failed read, just like an exception, and
                            // leads to the SNMP attempt.
                            if (httpOutlets != null && httpOutlets.Count > 0)
                            {
                                outletList = httpOutlets;
                                readDriver = httpDriver;
                            }
                        }
                        catch { /* Fall back to SNMP if HTTP read fails */ }
                    }

                    // 2. Secondary fall-back: Read outlets directly via SNMP
                    if (outletList == null || outletList.Count == 0)
                    {
                        if (snmpDriver != null)
                        {
                            try
                            {
                                var snmpOutlets = await snmpDriver.GetOutletsAsync(tempDevice);
                                if (snmpOutlets != null && snmpOutlets.Count > 0)
                                {
                                    outletList = snmpOutlets;
                                    readDriver = snmpDriver;
                                }
                            }
                            catch { }
                        }
                    }

                    // Example: HTTP throws and SNMP returns 8 outlets, so the section becomes
                    // visible and readDriver is the SNMP driver. If both return nothing, the
                    // section is collapsed.
                    if (outletList != null && outletList.Count > 0)
                    {
                        OutletsSection.Visibility = Visibility.Visible;
                        
                        using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                        var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                        // Loads all saved outlet configs for the device in one query, then matches
                        // them in memory by outlet index.
                        var savedConfigs = await db.PduOutletConfigs.Where(c => c.DeviceId == deviceVm.Id).ToListAsync();

                        // Prefer the HTTP driver for outlet control
                        var controlDriver = httpDriver ?? snmpDriver ?? readDriver;

                        var vms = outletList.Select(o =>
                        {
                            var saved = savedConfigs.FirstOrDefault(c => c.OutletIndex == o.Index);
                            // Control uses the HTTP driver whenever it is registered, even when
                            // the outlets were read over SNMP. The callback persists a renamed
                            // outlet through OnSaveOutletConfig.
                            return new PduOutletViewModel(o, saved, tempDevice, controlDriver,
                                (vm) => OnSaveOutletConfig(vm));
                        }).ToList();

                        OutletsList.ItemsSource = vms;
                    }
                    else
                    {
                        OutletsSection.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception)
                {
                    OutletsSection.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses a 24-hour window. It takes device-scoped alerts that are still open or were
        /// resolved within that window, ordered newest-triggered first. From them it derives
        /// counts, runs the health assessment and builds the timeline.
        /// </summary>
        private static async System.Threading.Tasks.Task LoadDiagnosticsAsync(DeviceViewModel device)
        {
            try
            {
                using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                var now = DateTime.UtcNow;
                var recentCutoffUtc = now.AddHours(-24);

                var deviceAlerts = await db.AlertEvents
                    .Where(a => a.Scope == AlertScope.Device && a.TargetId == device.Id
                        && (a.ResolvedAt == null || a.ResolvedAt >= recentCutoffUtc))
                    .OrderByDescending(a => a.TriggeredAt)
                    .ToListAsync();

                // The timeline shows at most the 8 most recently triggered alerts, while the
                // counts below use every alert from the query.
                var recentAlerts = deviceAlerts.Take(8).ToList();
                var activeAlerts = deviceAlerts.Where(alert => alert.ResolvedAt == null).ToList();
                var unsuppressedAlerts = activeAlerts.Where(alert => !alert.IsSuppressed).ToList();
                var prominentAlert = unsuppressedAlerts.OrderByDescending(alert => alert.TriggeredAt).FirstOrDefault();

                // Example: 3 open alerts, 1 of them suppressed, plus 2 resolved within 24 hours
                // give ActiveAlertCount 2, SuppressedAlertCount 1 and RecentResolvedAlertCount 2.
                // These are set before ApplyHealthAssessment, which reads them back from the view
                // model.
                device.ActiveAlertCount = unsuppressedAlerts.Count;
                device.RecentResolvedAlertCount = deviceAlerts.Count(alert => alert.ResolvedAt != null && alert.ResolvedAt >= recentCutoffUtc);
                device.SuppressedAlertCount = activeAlerts.Count(alert => alert.IsSuppressed);
                // The summary uses the newest unsuppressed open alert, and is empty when there is
                // none.
                device.ActiveAlertSummary = prominentAlert?.Message ?? string.Empty;

                // The health assessment runs only when the device row still exists. The cached
                // live reading is passed as returned.
                var sourceDevice = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == device.Id);
                if (sourceDevice != null)
                {
                    var stateService = scope.ServiceProvider.GetRequiredService<AlveTia.Core.Interfaces.IDeviceStateService>();
                    var currentReading = stateService.GetReading(device.Id);
                    ApplyHealthAssessment(device, sourceDevice, currentReading!, now);
                }

                var timelineEntries = new List<DeviceDiagnosticEntry>();

                if (device.LastSuccessfulPoll.HasValue)
                {
                    timelineEntries.Add(new DeviceDiagnosticEntry
                    {
                        Timestamp = device.LastSuccessfulPoll.Value,
                        Category = "Telemetry",
                        Message = "Last successful live poll."
                    });
                }

                // HealthSummary is filled by ApplyHealthAssessment above, so this entry appears
                // only when that assessment ran and produced text.
                if (!string.IsNullOrWhiteSpace(device.HealthSummary))
                {
                    timelineEntries.Add(new DeviceDiagnosticEntry
                    {
                        Timestamp = device.LastSeen == default ? DateTime.Now : device.LastSeen,
                        Category = "Health",
                        Message = device.HealthSummary
                    });
                }

                foreach (var alert in recentAlerts)
                {
                    timelineEntries.Add(new DeviceDiagnosticEntry
                    {
                        Timestamp = alert.ResolvedAt ?? alert.TriggeredAt,
                        Category = alert.IsResolved ? "Resolved Alert" : "Active Alert",
                        Message = alert.Message
                    });
                }

                // All entries are sorted newest first before adding, so the health entry and poll
                // entry interleave with the alerts by timestamp.
                foreach (var entry in timelineEntries.OrderByDescending(e => e.Timestamp))
                {
                    device.DiagnosticTimeline.Add(entry);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the analyzer's score, label, summary, color, phase imbalance and reasons onto the
        /// view model.
        /// </summary>
        private static void ApplyHealthAssessment(DeviceViewModel device, Device sourceDevice, Core.Models.Obnefen.ObnefenReading? reading, DateTime utcNow)
        {
            var health = Helpers.DeviceHealthAnalyzer.Evaluate(
                sourceDevice,
                reading,
                utcNow,
                device.ActiveAlertCount,
                device.RecentResolvedAlertCount,
                device.SuppressedAlertCount,
                device.ActiveAlertSummary);

            device.HealthScore = health.Score;
            device.HealthLabel = health.Label;
            device.HealthSummary = health.Summary;
            device.HealthIndicatorColor = health.IndicatorColor;
            device.PhaseImbalancePercent = health.PhaseImbalancePercent;
            // Cleared before refilling so the bound collection shows only this assessment's
            // reasons.
            device.HealthReasons.Clear();
            foreach (var reason in health.Reasons)
            {
                device.HealthReasons.Add(reason);
            }

            // Example: reasons "A" and "B" produce "A | B". No reasons produce the fixed no-issues
            // text.
            device.HealthReasonsSummary = health.Reasons.Count == 0
                ? "No current issues detected."
                : string.Join(" | ", health.Reasons);
        }

        /// <summary>
        /// Upserts the outlet's custom name, keyed by device id and outlet index. An existing row
        /// is updated, otherwise a new row is added. Only CustomName is stored, and errors are
        /// silently ignored.
        /// </summary>
        private void OnSaveOutletConfig(PduOutletViewModel vm)
        {
            try
            {
                if (DataContext is not DeviceViewModel deviceVm) return;
                using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                
                var config = db.PduOutletConfigs.FirstOrDefault(c => c.DeviceId == deviceVm.Id && c.OutletIndex == vm.Index);
                if (config != null)
                {
                    config.CustomName = vm.DisplayName;
                    db.PduOutletConfigs.Update(config);
                }
                else
                {
                    db.PduOutletConfigs.Add(new PduOutletConfig
                    {
                        DeviceId = deviceVm.Id,
                        OutletIndex = vm.Index,
                        CustomName = vm.DisplayName
                    });
                }
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// The password is copied into the view model before saving, while the database row
        /// receives only DriverConfig.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not DeviceViewModel deviceVm) return;
                deviceVm.HttpPassword = PasswordBox.Password;

                using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                
                var device = db.Devices.FirstOrDefault(d => d.Id == deviceVm.Id);
                // If the device row no longer exists, nothing is saved and no message appears.
                if (device != null)
                {
                    device.DriverConfig = deviceVm.DriverConfig;
                    db.SaveChanges();
                    CustomMessageBox.Show("Configuration saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloads outlets so the drivers run against the just-saved DriverConfig.
                    _ = LoadOutletsAsync();
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Failed to save config: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the power factor override to the device row. When the override has a value and a
        /// reading is cached, it also rebuilds that reading with recomputed watts so the live view
        /// reflects it without waiting for the next poll.
        /// </summary>
        private void SavePf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not DeviceViewModel deviceVm) return;

                using var scope = ((App)System.Windows.Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AlveTia.Infrastructure.Data.TalraRaDbContext>();
                
                var device = db.Devices.FirstOrDefault(d => d.Id == deviceVm.Id);
                if (device != null)
                {
                    device.PowerFactorOverride = deviceVm.PowerFactorOverride;
                    // The database save comes first. A failure while updating the cached reading
                    // is swallowed, so the success message still shows once the row is saved.
                    db.SaveChanges();
                    
                    // Propagate override dynamically to active cached reading
                    try
                    {
                        var stateService = scope.ServiceProvider.GetRequiredService<AlveTia.Core.Interfaces.IDeviceStateService>();
                        var oldReading = stateService.GetReading(device.Id);
                        if (oldReading != null)
                        {
                            // When the override is cleared (null), the cached reading is left as
                            // it was.
                            if (deviceVm.PowerFactorOverride.HasValue)
                            {
                                double pf = deviceVm.PowerFactorOverride.Value;
                                double watts = 0;
                                // Per-phase watts are volts × amps × override. Example: 230 V × 10
                                // A × 0.9 gives 2070 W for phase A, and WattsTotal is the sum of
                                // the three phases.
                                double pA = oldReading.VoltsA * oldReading.AmpsA * pf;
                                double pB = oldReading.VoltsB * oldReading.AmpsB * pf;
                                double pC = oldReading.VoltsC * oldReading.AmpsC * pf;
                                watts = pA + pB + pC;
                                
                                // A new reading object is built and handed to UpdateReading. Every
                                // field is carried over except the power factor, the watts values
                                // and the timestamp, which is set to the current local time.
                                var updatedReading = new AlveTia.Core.Models.Obnefen.ObnefenReading
                                {
                                    DeviceId = oldReading.DeviceId,
                                    Timestamp = DateTime.Now,
                                    IsOnline = oldReading.IsOnline,
                                    StatusMessage = oldReading.StatusMessage,
                                    VoltsMin = oldReading.VoltsMin,
                                    VoltsMax = oldReading.VoltsMax,
                                    VoltsA = oldReading.VoltsA,
                                    VoltsB = oldReading.VoltsB,
                                    VoltsC = oldReading.VoltsC,
                                    AmpsTotal = oldReading.AmpsTotal,
                                    AmpsA = oldReading.AmpsA,
                                    AmpsB = oldReading.AmpsB,
                                    AmpsC = oldReading.AmpsC,
                                    PowerFactor = pf,
                                    WattsTotal = watts,
                                    WattsA = pA,
                                    WattsB = pB,
                                    WattsC = pC,
                                    Temperature = oldReading.Temperature,
                                    ExtendedData = oldReading.ExtendedData
                                };
                                stateService.UpdateReading(device.Id, updatedReading);
                            }
                        }
                    }
                    catch { }

                    CustomMessageBox.Show("Power Factor Override saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Failed to save PF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so the drag starts only for
            // left-button presses.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
