/*
 * Backs the settings screen: each [RelayCommand] method reads the bound observable properties,
 * checks some of them, writes them as string key/value pairs through an ISettingsService resolved
 * from a fresh DI scope, and reports the outcome through a status-message property. Most saves set
 * SettingsStatusMessage and an AppTheme brush and then raise StatusMessageChanged, while the
 * cloud, update, reporting, power-limit and GigaAir commands report through their own message
 * properties. Doubles are written with the invariant culture, booleans as their ToString text, and
 * null strings mostly as empty strings. The GigaAir profile and rule commands save or delete one
 * row and then reload the automation settings, so the lists show what is stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App.Helpers;
using AlveTia.App.Interfaces;
using AlveTia.App.Services;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Services;
using System.Net.Http;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace AlveTia.App.ViewModels
{
    public partial class SettingsViewModel : ObservableObject, IPageLifecycleAware, IDisposable
    {
        /// <summary>
        /// Long-lived dependencies held for the view model's lifetime; the save commands below
        /// resolve ISettingsService per call through _scopeFactory rather than keeping one instance
        /// here.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IServiceProvider _serviceProvider;
        private readonly IUpdateCoordinator _updateCoordinator;
        private readonly InstallationService _installationService;
        private readonly IAlertService _alertService;
        private readonly Infrastructure.Services.BackupService _backupService;
        private readonly IPriceService _priceService;
        private readonly IBtcPriceService _btcPriceService;
        private readonly IWeatherService _weatherService;
        private readonly IAppSecretsService _appSecretsService;
        /// <summary>
        /// Created with an initial and maximum count of 1, so only one caller at a time can hold
        /// it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _settingsLoadGate = new(1, 1);
        /// <summary>
        /// A HashSet, so marking the same SettingsSection as loaded twice keeps a single entry.
        /// </summary>
        private readonly HashSet<SettingsSection> _loadedSections = new();
        private bool _suppressStartupPreferencePersistence;
        private CancellationTokenSource? _weatherLocationSearchCts;
        private bool _suppressWeatherLocationSearch;
        private bool _suppressWeatherLocationNameClear;
        private bool _isActive;
        private bool _hasLoadedBaseSettings;
        private bool _hasLoadedConfigurationProfiles;
        private bool _hasLoadedEnvironmentDevices;
        private bool _hasLoadedGigaAirWeatherAutomation;
        private bool _disposed;

        /// <summary>
        /// The CommunityToolkit source generator turns each [ObservableProperty] field into a
        /// public property named without the underscore and in PascalCase, which raises
        /// PropertyChanged when its value changes.
        /// </summary>
        [ObservableProperty]
        private int _selectedSettingsTabIndex = 0;

        [ObservableProperty]
        private int _selectedGeneralTabIndex = 0;

        [ObservableProperty]
        private int _selectedEnvironmentTabIndex = 0;

        [ObservableProperty]
        private bool _startWithWindows;

        [ObservableProperty]
        private bool _startMinimized;

        [ObservableProperty]
        private ObservableCollection<ConfigurationProfile> _configurationProfiles = [];

        [ObservableProperty]
        private ConfigurationProfile? _selectedConfigurationProfile;

        [ObservableProperty]
        private ObservableCollection<ConfigurationProfileTemplate> _configurationProfileTemplates = [];

        [ObservableProperty]
        private ConfigurationProfileTemplate? _selectedConfigurationProfileTemplate;

        [ObservableProperty]
        private string _newProfileName = string.Empty;

        [ObservableProperty]
        private string _newProfileDescription = string.Empty;

        [ObservableProperty]
        private string _profilePreviewText = string.Empty;

        [ObservableProperty]
        private string _profileTemplatePreviewText = string.Empty;

        [ObservableProperty]
        private string _profileStatusMessage = string.Empty;

        /// <summary>
        /// Setting this also raises PropertyChanged for HasSettingsStatusMessage, so bindings that
        /// show or hide the status area refresh along with the text.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSettingsStatusMessage))]
        private string? _settingsStatusMessage;

        /// <summary>
        /// Holds one of the AppTheme brush values; failed validations below set DangerBrush,
        /// successful saves SuccessBrush, and notification saves can set WarningBrush.
        /// </summary>
        [ObservableProperty]
        private string? _settingsStatusBrush;

        [ObservableProperty]
        private string? _siteId;

        [ObservableProperty]
        private string? _siteName;

        [ObservableProperty]
        private string? _lastCloudBackup;

        [ObservableProperty]
        private string? _cloudStatusMessage;

        [ObservableProperty]
        private ObservableCollection<ScanRange> _scanRanges = [];

        [ObservableProperty]
        private ScanRange? _selectedRange;

        [ObservableProperty]
        private int _discoveryTimeoutMs;

        [ObservableProperty]
        private string? _updateCheckUrl;

        [ObservableProperty]
        private bool _checkForUpdatesOnStartup;

        [ObservableProperty]
        private string? _updateStatusMessage;

        [ObservableProperty]
        private double _costPerKwh;

        [ObservableProperty]
        private string? _costStatusMessage;

        [ObservableProperty]
        private bool _telegramEnabled;

        [ObservableProperty]
        private string? _telegramBotToken;

        [ObservableProperty]
        private string? _telegramChatId;

        [ObservableProperty]
        private string? _telegramMessageThreadId;

        /// <summary>
        /// Changing this re-evaluates TestEmailCommand's CanExecute and notifies CanTestEmail, so
        /// the test button updates when email is switched on or off.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(TestEmailCommand))]
        [NotifyPropertyChangedFor(nameof(CanTestEmail))]
        private bool _emailEnabled;
        /// <summary>
        /// Gets the same two notifications as EmailEnabled, so the test button can react while a
        /// test is running as well.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(TestEmailCommand))]
        [NotifyPropertyChangedFor(nameof(CanTestEmail))]
        private bool _isTestingEmail;

        /// <summary>
        /// A plain field with no [ObservableProperty] attribute, so no property or change
        /// notification is generated for it.
        /// </summary>
        private bool _useDefaultEmailSettings;

        [ObservableProperty]
        private string? _pricingTelegramBotToken;

        [ObservableProperty]
        private string? _pricingTelegramChatId;

        [ObservableProperty]
        private string? _pricingTelegramMessageThreadId;

        [ObservableProperty]
        private double _pricingReminderIntervalMinutes;

        [ObservableProperty]
        private string? _discordWebhookUrl;

        [ObservableProperty]
        private string? _emailSmtpServer;

        [ObservableProperty]
        private int _emailPort;

        [ObservableProperty]
        private string? _emailUser;

        [ObservableProperty]
        private string? _emailPassword;

        [ObservableProperty]
        private string? _emailFromAddress;

        [ObservableProperty]
        private string? _emailToAddress;

        [ObservableProperty]
        private bool _enableDesktopNotifications;

        [ObservableProperty]
        private bool _weatherEnabled;

        [ObservableProperty]
        private string? _weatherApiKey;

        /// <summary>
        /// Changes also notify HasWeatherLocationName so dependent visibility bindings refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasWeatherLocationName))]
        private string? _weatherLocationName;

        [ObservableProperty]
        private string? _weatherLocationQuery;

        [ObservableProperty]
        private ObservableCollection<WeatherLocationResult> _weatherLocationSuggestions = [];

        [ObservableProperty]
        private WeatherLocationResult? _selectedWeatherLocation;

        [ObservableProperty]
        private bool _isWeatherLocationSuggestionsVisible;

        [ObservableProperty]
        private string _weatherLocationStatusMessage = string.Empty;

        [ObservableProperty]
        private double _weatherLatitude;

        [ObservableProperty]
        private double _weatherLongitude;

        /// <summary>
        /// Changes also notify IsImperial, which keeps unit-dependent bindings in step whenever the
        /// units string is replaced.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsImperial))]
        private string? _weatherUnits;

        [ObservableProperty]
        private bool _gigaAirWeatherAutomationEnabled;

        [ObservableProperty]
        private double _gigaAirForecastWindowHours;

        [ObservableProperty]
        private double _gigaAirForecastProbabilityThreshold;

        /// <summary>
        /// Nullable, so "no profile chosen" is stored as null rather than as an id.
        /// </summary>
        [ObservableProperty]
        private int? _gigaAirClearProfileId;

        [ObservableProperty]
        private ObservableCollection<GigaAirFanProfile> _gigaAirFanProfiles = [];

        [ObservableProperty]
        private GigaAirFanProfile? _selectedGigaAirFanProfile;

        [ObservableProperty]
        private ObservableCollection<GigaAirWeatherRule> _gigaAirWeatherRules = [];

        [ObservableProperty]
        private GigaAirWeatherRule? _selectedGigaAirWeatherRule;

        [ObservableProperty]
        private string? _gigaAirAutomationStatusMessage;

        [ObservableProperty]
        private bool _hasGigaAirDevices;

        [ObservableProperty]
        private string? _gigaAirAutomationLastRun;

        [ObservableProperty]
        private string? _gigaAirAutomationLastProfile;

        [ObservableProperty]
        private string? _gigaAirAutomationLastCounts;

        [ObservableProperty]
        private string? _gigaAirAutomationLastError;

        [ObservableProperty]
        private bool _hasGigaAirAutomationError;

        [ObservableProperty]
        private bool _environmentMonitoringEnabled;

        [ObservableProperty]
        private string? _hotAisleDeviceName;

        [ObservableProperty]
        private string? _coldAisleDeviceName;

        [ObservableProperty]
        private bool _mqttEnabled;

        [ObservableProperty]
        private bool _mqttEmbeddedBrokerEnabled;

        [ObservableProperty]
        private string? _mqttBroker;

        [ObservableProperty]
        private int _mqttPort;

        [ObservableProperty]
        private string? _mqttUser;

        [ObservableProperty]
        private string? _mqttPassword;

        [ObservableProperty]
        private string? _mqttTopicPrefix;

        [ObservableProperty]
        private bool _mqttSubscribeEnabled;

        [ObservableProperty]
        private string? _mqttSubscribeTopic;

        [ObservableProperty]
        private bool _webhookEnabled;

        [ObservableProperty]
        private string? _webhookUrl;

        [ObservableProperty]
        private string? _webhookTemplate;

        [ObservableProperty]
        private bool _pricingEnabled;

        [ObservableProperty]
        private string? _pricingZone;

        [ObservableProperty]
        private double _curtailThreshold;

        [ObservableProperty]
        private double _resumeThreshold;

        [ObservableProperty]
        private double _amazingThreshold;

        [ObservableProperty]
        private double _pricingPollIntervalMinutes;

        [ObservableProperty]
        private double _pricingSummaryIntervalMinutes;

        [ObservableProperty]
        private bool _pricingFeedOutageActive;

        [ObservableProperty]
        private int _pricingFeedConsecutiveFailures;

        [ObservableProperty]
        private string? _pricingFeedStatusMessage;

        [ObservableProperty]
        private string? _pricingFeedLastSuccess;

        [ObservableProperty]
        private bool _btcPriceEnabled;

        [ObservableProperty]
        private double _btcPricePollIntervalMinutes;

        [ObservableProperty]
        private double _currentBtcPrice;

        /// <summary>
        /// Changes also notify FormattedNetworkHashrate, the display form of this raw value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedNetworkHashrate))]
        private double _currentNetworkHashrate;

        [ObservableProperty]
        private double _currentHashPrice;

        [ObservableProperty]
        private string? _siteTimeZoneId;

        [ObservableProperty]
        private string? _reportingStatusMessage;

        [ObservableProperty]
        private bool _isRebuildingUsageHistory;

        [ObservableProperty]
        private double _usageRebuildProgress;

        [ObservableProperty]
        private int _usageRebuildDays;

        [ObservableProperty]
        private double _maxSitePowerKw;

        [ObservableProperty]
        private string? _powerLimitStatusMessage;

        [ObservableProperty]
        private ObservableCollection<DeviceViewModel> _environmentDevices = new();

        [ObservableProperty]
        private ObservableCollection<Zone> _zones = new();

        [ObservableProperty]
        private Zone? _selectedZone;

        [ObservableProperty]
        private ObservableCollection<Zone> _selectedZones = new();

        [ObservableProperty]
        private bool _canMoveSelectedZoneUp;

        [ObservableProperty]
        private bool _canMoveSelectedZoneDown;



        /// <summary>
        /// Pulls site settings from the central API, pushes them together with the locally stored
        /// miners back through SyncSiteDataAsync, then refreshes the last-backup text; any
        /// exception at any step ends up only in CloudStatusMessage.
        /// </summary>
        [RelayCommand]
        private async Task ForceCloudSync()
        {
            // Shown immediately so the UI has feedback while the awaited calls run.
            CloudStatusMessage = "Syncing...";
            try
            {
                // Resolved from the root provider on each run rather than from the scope created
                // below.
                var api = _serviceProvider.GetRequiredService<Core.Services.CentralApiService>();
                var settings = await api.GetSiteSettingsAsync();
                
                // The scope and the settings service it provides are disposed when the method
                // exits, on success or failure.
                using var scope = _scopeFactory.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                var miners = await settingsService.GetMinersAsync();
                
                // Trigger sync
                await api.SyncSiteDataAsync(settings, miners);
                // Set before the backup check, so "Sync complete" is shown even when no backups
                // are listed.
                CloudStatusMessage = "Sync complete";
                
                // Check if we have backups
                var backups = settings.CloudBackups;
                // Both null and an empty list fall through to "Never".
                if (backups != null && backups.Count > 0)
                {
                    // Uses the first entry in CloudBackups as it comes back from the API; the
                    // formatting of its age is left to the backup service.
                    LastCloudBackup = _backupService.GetFormattedLastSyncAge(backups[0].BackupDate);
                }
                else
                {
                    LastCloudBackup = "Never";
                }
            }
            catch (Exception ex)
            {
                CloudStatusMessage = $"Sync failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Pushes the site name to the central API first and only then stores it locally; if the
        /// API call throws, the local setting is not written and the error text is shown.
        /// </summary>
        [RelayCommand]
        private async Task SaveCloudSettings()
        {
            try
            {
                CloudStatusMessage = "Saving...";

                // Same root-provider resolution as ForceCloudSync; the scope is only needed for
                // the settings service.
                var api = _serviceProvider.GetRequiredService<Core.Services.CentralApiService>();
                await api.UpdateSiteInfoAsync(SiteName);
                
                using var scope = _scopeFactory.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                await settingsService.SaveSettingAsync(SettingKeys.SiteName, SiteName);
                
                CloudStatusMessage = "Saved successfully";
            }
            catch (Exception ex)
            {
                CloudStatusMessage = $"Save failed: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Opens the restore dialog modally over the main window and returns only once it is
        /// closed.
        /// </summary>
        [RelayCommand]
        private void OpenRestoreWindow()
        {
            // Uses the container's RestoreWindow when one is registered; the cast yields null when
            // the service is missing.
            var restoreWindow = _serviceProvider.GetService(typeof(RestoreWindow)) as RestoreWindow;
            // Fallback when the container has none: build the window directly around the view
            // model's own backup service.
            restoreWindow ??= new RestoreWindow(_backupService);
            // Owner is null when there is no current application or main window, in which case the
            // dialog opens unowned.
            restoreWindow.Owner = System.Windows.Application.Current?.MainWindow;
            restoreWindow.ShowDialog();
        }

        /// <summary>
        /// Validates the discovery timeout, then stores it and every scan range in one scope.
        /// </summary>
        [RelayCommand]
        private async Task SaveNetworkSettings()
        {
            // Rejects anything below 500; for example 300 shows the danger message and nothing is
            // saved, while 500 passes.
            if (!int.TryParse(DiscoveryTimeoutMs.ToString(), out int timeout) || timeout < 500)
            {
                SettingsStatusMessage = "Timeout must be at least 500ms.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await svc.SaveSettingAsync(SettingKeys.DiscoveryTimeoutMs, DiscoveryTimeoutMs.ToString());
            // Saves every range as it stands, one awaited call per range; unlike SaveRange, no IP
            // format check happens here.
            foreach (var r in ScanRanges) await svc.SaveRangeAsync(r);

            SettingsStatusMessage = "Network settings saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            // Raised only on the success path; the early return above skips it.
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Stores the per-kWh rate and logs a telemetry event tagged with the Cost section.
        /// </summary>
        [RelayCommand]
        private async Task SaveCostSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Invariant formatting writes 0.12 as "0.12" even on machines whose culture uses a
            // comma decimal separator.
            await svc.SaveSettingAsync(SettingKeys.CostPerKwh, CostPerKwh.ToString(System.Globalization.CultureInfo.InvariantCulture));
            CostStatusMessage = "Cost rate saved. Costs will be recalculated automatically.";
            // Telemetry is logged after the save completes, so a throwing save skips the event.
            _serviceProvider.GetRequiredService<Services.TelemetryService>().LogEvent("SettingsSaved", new() { { "Section", "Cost" } });
             StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Only writes anything when automation is enabled; when it is disabled, none of the keys,
        /// not even the enabled flag, are stored.
        /// </summary>
        [RelayCommand]
        private async Task SaveGigaAirWeatherAutomation()
        {
            if (!GigaAirWeatherAutomationEnabled)
            {
                GigaAirAutomationStatusMessage = "Weather/live price profile management is disabled.";
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Written as the literal "true" since this branch runs only when the checkbox is on.
            await svc.SaveSettingAsync(SettingKeys.GigaAirWeatherAutomationEnabled, "true");
            // The check interval is fixed at 900 seconds, which is 15 minutes, and is not taken
            // from any bound property.
            await svc.SaveSettingAsync(SettingKeys.GigaAirWeatherCheckIntervalSeconds, "900");
            await svc.SaveSettingAsync(SettingKeys.GigaAirForecastWindowHours, GigaAirForecastWindowHours.ToString(invariant));
            await svc.SaveSettingAsync(SettingKeys.GigaAirForecastProbabilityThreshold, GigaAirForecastProbabilityThreshold.ToString(invariant));

            SettingsStatusMessage = "Weather/live price settings saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Prepares an unsaved draft profile with preset RPM and wattage values for the editor;
        /// nothing is persisted until SaveGigaAirFanProfile runs.
        /// </summary>
        [RelayCommand]
        private void AddGigaAirFanProfile()
        {
            // A new draft is created only when nothing is selected or the selection is itself an
            // unsaved draft (ProfileId 0); with a saved profile selected the command leaves the
            // selection alone.
            if (SelectedGigaAirFanProfile == null || SelectedGigaAirFanProfile.ProfileId == 0)
            {
                // Numbering counts only saved profiles: with ids 3, 7 and 0 in the list the name
                // becomes "Fan Profile 3" and SortOrder is 4. IsDefault is true only when no
                // profile is saved yet, including when the list is empty, since All returns true
                // for an empty sequence.
                SelectedGigaAirFanProfile = new GigaAirFanProfile
                {
                    Name = $"Fan Profile {GigaAirFanProfiles.Count(p => p.ProfileId > 0) + 1}",
                    WattageMode = "Manual",
                    MinRpm = 3000,
                    MaxRpm = 3600,
                    TargetWatts = 950,
                    CapWatts = 1100,
                    MinWatts = 650,
                    SortOrder = GigaAirFanProfiles.Count + 1,
                    IsDefault = GigaAirFanProfiles.All(p => p.ProfileId == 0)
                };
            }
        }

        /// <summary>
        /// Saves the selected profile, clearing the default flag on the others first when this one
        /// is the default, then reloads the automation settings.
        /// </summary>
        [RelayCommand]
        private async Task SaveGigaAirFanProfile()
        {
            // No selection means nothing to save and no status change.
            if (SelectedGigaAirFanProfile == null) return;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // Keeps at most one default: every other profile is saved with IsDefault false
                // before the selected one is written.
                if (SelectedGigaAirFanProfile.IsDefault)
                {
                    foreach (var profile in GigaAirFanProfiles)
                    {
                        // Matched by ProfileId, so the selected profile keeps its own flag.
                        if (profile.ProfileId == SelectedGigaAirFanProfile.ProfileId) continue;
                        profile.IsDefault = false;
                        await svc.SaveGigaAirFanProfileAsync(profile);
                    }
                }

                // SortOrder follows the profile's position in the bound list; a draft not in the
                // list gets IndexOf -1, giving SortOrder 0.
                SelectedGigaAirFanProfile.SortOrder = GigaAirFanProfiles.IndexOf(SelectedGigaAirFanProfile) + 1;
                await svc.SaveGigaAirFanProfileAsync(SelectedGigaAirFanProfile);
                // Reloading after the save lets the collections show stored values, such as a
                // newly assigned ProfileId.
                await LoadGigaAirWeatherAutomationSettingsAsync();
                // Reads the name from the selection after the reload, so the message uses whatever
                // SelectedGigaAirFanProfile holds then.
                GigaAirAutomationStatusMessage = $"Saved profile '{SelectedGigaAirFanProfile.Name}'.";
            }
            catch (Exception ex)
            {
                GigaAirAutomationStatusMessage = $"Error saving fan profile: {ex.Message}";
            }
        }

        /// <summary>
        /// Deletes the selected saved profile unless it is the only one stored, reporting the
        /// outcome through both an alert and the status message.
        /// </summary>
        [RelayCommand]
        private async Task DeleteGigaAirFanProfile()
        {
            // Unsaved drafts (ProfileId 0) have no stored row to delete, so the command does
            // nothing for them.
            if (SelectedGigaAirFanProfile == null || SelectedGigaAirFanProfile.ProfileId == 0)
            {
                return;
            }

            // The count comes from a fresh read of stored profiles rather than from the bound
            // collection.
            var allProfiles = await GetGigaAirFanProfilesAsync();
            // With one or zero stored profiles the delete is refused; the warning is recorded as
            // an activity alert, shown with that alert's id as its target, and repeated in the
            // status text.
            if (allProfiles.Count <= 1)
            {
                var activityAlert = CreateActivityAlert(
                    "cannot remove the last miner profile",
                    $"Cannot remove the last miner profile '{SelectedGigaAirFanProfile.Name}'.",
                    AlertSeverity.Warning);
                _alertService.ShowAlert(
                    AlertSeverity.Warning,
                    "Remove Profile",
                    $"Cannot remove the last miner profile '{SelectedGigaAirFanProfile.Name}'.",
                    handler: AlertActivityHandler,
                    activityTargetId: activityAlert.Id);
                GigaAirAutomationStatusMessage = $"Cannot remove the last miner profile '{SelectedGigaAirFanProfile.Name}'.";
                return;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // Captured before the selection is cleared, since the messages below still need
                // the name.
                var removedProfileName = SelectedGigaAirFanProfile.Name;
                // Deletes by id; a throw here skips the clear, the reload and the success alert
                // and ends in the error message.
                await svc.DeleteGigaAirFanProfileAsync(SelectedGigaAirFanProfile.ProfileId);
                // Cleared before the reload so the editor does not keep showing the deleted
                // profile.
                SelectedGigaAirFanProfile = null;
                // Reload after the delete so the profile list drops the removed entry.
                await LoadGigaAirWeatherAutomationSettingsAsync();
                var activityAlert = CreateActivityAlert(
                    "miner profile removed",
                    $"Removed miner profile '{removedProfileName}'.",
                    AlertSeverity.Success);
                _alertService.ShowAlert(
                    AlertSeverity.Success,
                    "Profile Removed",
                    $"Removed miner profile '{removedProfileName}'.",
                    handler: AlertActivityHandler,
                    activityTargetId: activityAlert.Id);
                GigaAirAutomationStatusMessage = $"Removed miner profile '{removedProfileName}'.";
            }
            catch (Exception ex)
            {
                GigaAirAutomationStatusMessage = $"Error deleting fan profile: {ex.Message}";
            }
        }

        /// <summary>
        /// Replaces the selection with an unsaved rule draft; unlike AddGigaAirFanProfile this
        /// happens whatever is currently selected.
        /// </summary>
        [RelayCommand]
        private void AddGigaAirWeatherRule()
        {
            // Name numbering counts saved rules only and Priority is list count plus one: with
            // rule ids 4 and 9 and no drafts, the draft is "Forecast Rule 3" with Priority 3.
            // TargetProfileId is the first saved profile's id, or null when none is saved.
            SelectedGigaAirWeatherRule = new GigaAirWeatherRule
            {
                Name = $"Forecast Rule {GigaAirWeatherRules.Count(r => r.RuleId > 0) + 1}",
                Metric = "Cloud Cover",
                Operator = ">=",
                Threshold = 85,
                TargetProfileId = GigaAirFanProfiles.FirstOrDefault(p => p.ProfileId > 0)?.ProfileId,
                Priority = GigaAirWeatherRules.Count + 1,
                IsEnabled = true
            };
        }

        /// <summary>
        /// Saves the selected rule and reloads the automation settings so the rule list reflects
        /// the stored row.
        /// </summary>
        [RelayCommand]
        private async Task SaveGigaAirWeatherRule()
        {
            if (SelectedGigaAirWeatherRule == null) return;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // Priority follows list position; a draft not in the list gets IndexOf -1, so
                // Priority becomes 0.
                SelectedGigaAirWeatherRule.Priority = GigaAirWeatherRules.IndexOf(SelectedGigaAirWeatherRule) + 1;
                await svc.SaveGigaAirWeatherRuleAsync(SelectedGigaAirWeatherRule);
                // As with fan profiles, the status text reads the selection after the reload.
                await LoadGigaAirWeatherAutomationSettingsAsync();
                GigaAirAutomationStatusMessage = $"Saved rule '{SelectedGigaAirWeatherRule.Name}'.";
            }
            catch (Exception ex)
            {
                GigaAirAutomationStatusMessage = $"Error saving weather rule: {ex.Message}";
            }
        }

        /// <summary>
        /// Deletes the selected saved rule and reloads; drafts with RuleId 0 are ignored and,
        /// unlike fan profiles, the last rule can be removed.
        /// </summary>
        [RelayCommand]
        private async Task DeleteGigaAirWeatherRule()
        {
            // A missing selection or an unsaved draft returns without touching the status message.
            if (SelectedGigaAirWeatherRule == null || SelectedGigaAirWeatherRule.RuleId == 0) return;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                await svc.DeleteGigaAirWeatherRuleAsync(SelectedGigaAirWeatherRule.RuleId);
                SelectedGigaAirWeatherRule = null;
                await LoadGigaAirWeatherAutomationSettingsAsync();
                GigaAirAutomationStatusMessage = "Weather rule removed.";
            }
            catch (Exception ex)
            {
                GigaAirAutomationStatusMessage = $"Error deleting weather rule: {ex.Message}";
            }
        }

        /// <summary>
        /// Stores the three manually entered mining metrics, each with invariant formatting, in one
        /// scope.
        /// </summary>
        [RelayCommand]
        private async Task SaveMiningMetricsSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // The three writes are sequential awaits; a throw part-way leaves the earlier values
            // saved and the status unchanged.
            await svc.SaveSettingAsync(SettingKeys.CurrentBtcPrice, CurrentBtcPrice.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.CurrentNetworkHashrate, CurrentNetworkHashrate.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.CurrentHashPrice, CurrentHashPrice.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SettingsStatusMessage = "Mining metrics saved. Dashboard revenue has been updated.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Validates the MQTT and webhook fields, then writes all integration keys; any failed
        /// check returns before anything is saved.
        /// </summary>
        [RelayCommand]
        private async Task SaveIntegrationSettings()
        {
            // The port range is checked even when MQTT is disabled, so 0 or 70000 always blocks
            // the save.
            if (MqttPort <= 0 || MqttPort > 65535)
            {
                SettingsStatusMessage = "MQTT port must be between 1 and 65535.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            // A broker host is required only when MQTT is on and the embedded broker is off.
            if (MqttEnabled &&
                !MqttEmbeddedBrokerEnabled &&
                string.IsNullOrWhiteSpace(MqttBroker))
            {
                SettingsStatusMessage = "Enter an MQTT broker host or enable the embedded broker.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            if (WebhookEnabled && (string.IsNullOrWhiteSpace(WebhookUrl) || !WebhookUrl.StartsWith("http")))
            {
                SettingsStatusMessage = "Please enter a valid HTTP/HTTPS webhook URL.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            // All keys below share one scope and are written one after another.
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Booleans are stored as their ToString text, "True" or "False".
            await svc.SaveSettingAsync(SettingKeys.MqttEnabled, MqttEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.MqttEmbeddedBrokerEnabled, MqttEmbeddedBrokerEnabled.ToString());
            // A broker that was null is stored as "localhost"; any other value is trimmed first.
            await svc.SaveSettingAsync(SettingKeys.MqttBroker, MqttBroker?.Trim() ?? "localhost");
            await svc.SaveSettingAsync(SettingKeys.MqttPort, MqttPort.ToString(invariant));
            await svc.SaveSettingAsync(SettingKeys.MqttUser, MqttUser ?? "");
            await svc.SaveSettingAsync(SettingKeys.MqttPassword, MqttPassword ?? "");
            // The defaults apply only when the field is null. In the subscribe topic, "+" is the
            // MQTT single-level wildcard, so "talrara/miner1/set" matches.
            await svc.SaveSettingAsync(SettingKeys.MqttTopicPrefix, MqttTopicPrefix ?? "talrara");
            await svc.SaveSettingAsync(SettingKeys.MqttSubscribeEnabled, MqttSubscribeEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.MqttSubscribeTopic, MqttSubscribeTopic ?? "talrara/+/set");
            await svc.SaveSettingAsync(SettingKeys.WebhookEnabled, WebhookEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.WebhookUrl, WebhookUrl ?? "");
            await svc.SaveSettingAsync(SettingKeys.WebhookTemplate, WebhookTemplate ?? "");

            SettingsStatusMessage = "Integration settings saved. Restart to apply MQTT/Webhook changes fully.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Stores the environment and GigaAir automation fields, then assigns hot- and cold-aisle
        /// roles to the matching devices.
        /// </summary>
        [RelayCommand]
        private async Task SaveEnvironmentSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // The entered text is trimmed and matched first against device IP addresses, then
            // against device names; the Model of the first match is kept, or null when nothing
            // matches.
            var selectedHotAisleDevice = (EnvironmentDevices.FirstOrDefault(d => d.IpAddress == HotAisleDeviceName?.Trim())
                ?? EnvironmentDevices.FirstOrDefault(d => d.Name == HotAisleDeviceName?.Trim()))?.Model;
            var selectedColdAisleDevice = (EnvironmentDevices.FirstOrDefault(d => d.IpAddress == ColdAisleDeviceName?.Trim())
                ?? EnvironmentDevices.FirstOrDefault(d => d.Name == ColdAisleDeviceName?.Trim()))?.Model;
            // Unlike SaveGigaAirWeatherAutomation, this writes the automation flag whether it is
            // on or off.
            await svc.SaveSettingAsync(SettingKeys.EnvironmentMonitoringEnabled, EnvironmentMonitoringEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.GigaAirWeatherAutomationEnabled, GigaAirWeatherAutomationEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.GigaAirWeatherCheckIntervalSeconds, "900");
            await svc.SaveSettingAsync(SettingKeys.GigaAirForecastWindowHours, GigaAirForecastWindowHours.ToString(invariant));
            await svc.SaveSettingAsync(SettingKeys.GigaAirForecastProbabilityThreshold, GigaAirForecastProbabilityThreshold.ToString(invariant));
            // The device fields are stored as typed, without the trim used for matching.
            await svc.SaveSettingAsync(SettingKeys.HotAisleDeviceName, HotAisleDeviceName ?? "");
            await svc.SaveSettingAsync(SettingKeys.ColdAisleDeviceName, ColdAisleDeviceName ?? "");

            // A role update runs only for a matched device; unmatched text is still saved as the
            // setting above.
            if (selectedHotAisleDevice != null)
            {
                await svc.UpdateEnvironmentDeviceRoleAsync(selectedHotAisleDevice, "HotAisle");
            }

            if (selectedColdAisleDevice != null)
            {
                await svc.UpdateEnvironmentDeviceRoleAsync(selectedColdAisleDevice, "ColdAisle");
            }

            SettingsStatusMessage = "Environment settings saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Stores the pricing and BTC polling settings as entered; the thresholds and intervals are
        /// written without range checks.
        /// </summary>
        [RelayCommand]
        private async Task SavePricingSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await svc.SaveSettingAsync(SettingKeys.PricingEnabled, PricingEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.PricingZone, PricingZone ?? "");
            // Invariant formatting keeps the decimal point in these thresholds regardless of the
            // machine's culture.
            await svc.SaveSettingAsync(SettingKeys.PricingCurtailThreshold, CurtailThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.PricingResumeThreshold, ResumeThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.PricingAmazingThreshold, AmazingThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.PricingPollIntervalMinutes, PricingPollIntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.PricingSummaryIntervalMinutes, PricingSummaryIntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.BtcPriceEnabled, BtcPriceEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.BtcPricePollIntervalMinutes, BtcPricePollIntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SettingsStatusMessage = "Pricing settings saved. Polling intervals will update the next time the pricing service checks for data.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Returns a completed task so the command keeps the same async shape as the others.
        /// </summary>
        [RelayCommand]
        private Task ToggleUnits()
        {
            // Only flips IsImperial; nothing is saved here.
            IsImperial = !IsImperial;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the usage-history rebuild with live progress, guarded so only one rebuild runs from
        /// this view model at a time.
        /// </summary>
        [RelayCommand]
        private async Task RebuildUsageHistory()
        {
            // Re-entrancy guard: a second invocation while a rebuild is running returns
            // immediately.
            if (IsRebuildingUsageHistory) return;

            IsRebuildingUsageHistory = true;
            UsageRebuildProgress = 0;
            UsageRebuildDays = 0;

            try
            {
                // Progress<T> posts each report to the synchronization context captured when it is
                // constructed, which is where these property updates are raised.
                var progress = new Progress<UsageHistoryRebuildProgress>(value =>
                {
                    UsageRebuildDays = value.DaysRecalculated;
                    // Percent of days processed, clamped to 0–100: 15 of 60 days gives 25.0, and a
                    // TotalDays of zero or less reports 100 instead of dividing by zero.
                    UsageRebuildProgress = value.TotalDays <= 0
                        ? 100
                        : Math.Clamp(value.DaysProcessed * 100.0 / value.TotalDays, 0, 100);
                    // The rebuild's current phase text replaces the status message on every
                    // report.
                    ReportingStatusMessage = value.Phase;
                });

                // Resolved from the root provider; only the progress argument is passed.
                var result = await _serviceProvider.GetRequiredService<UsageHistoryService>()
                    .RebuildHistoricalCostsAsync(progress: progress);

                // The summary uses the result's first and last checked dates in yyyy-MM-dd form,
                // such as 2023-01-01, plus its counts of checked, repaired and refreshed items.
                ReportingStatusMessage = $"Usage history rebuilt from {result.FirstDateChecked:yyyy-MM-dd} to {result.LastDateChecked:yyyy-MM-dd}. Checked {result.DaysRecalculated} days, repaired {result.DaysChanged}, and refreshed {result.ChildRollupsRefreshed} child rollups.";
                StatusMessageChanged?.Invoke(this);
            }
            catch (Exception ex)
            {
                ReportingStatusMessage = $"Usage history rebuild failed: {ex.Message}";
            }
            finally
            {
                // In finally so the flag is reset even when the rebuild throws, allowing the
                // command to run again.
                IsRebuildingUsageHistory = false;
            }
        }

        /// <summary>
        /// Stores the site time zone id, saving null as an empty string.
        /// </summary>
        [RelayCommand]
        private async Task SaveReportingSettings()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

                // The id is saved as entered, without checking it against known time zones.
                await settings.SaveSettingAsync(SettingKeys.SiteTimeZoneId, SiteTimeZoneId ?? "");

                ReportingStatusMessage = "Reporting settings saved.";
                StatusMessageChanged?.Invoke(this);
            }
            catch (Exception ex)
            {
                ReportingStatusMessage = $"Reporting save failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Stores the site power cap with invariant formatting and reports it back to one decimal
        /// place.
        /// </summary>
        [RelayCommand]
        private async Task SavePowerLimitSettings()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

                await settings.SaveSettingAsync(
                    SettingKeys.MaxSitePowerKw,
                    MaxSitePowerKw.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // F1 rounds for display only: 1234.56 shows as "1234.6 kW", while the full value
                // was stored.
                PowerLimitStatusMessage = $"Max site throughput saved at {MaxSitePowerKw:F1} kW.";
                StatusMessageChanged?.Invoke(this);
            }
            catch (Exception ex)
            {
                PowerLimitStatusMessage = $"Max site throughput save failed: {ex.Message}";
            }
        }



        /// <summary>
        /// Does not scan anything itself; it only navigates to the miner view.
        /// </summary>
        [RelayCommand]
        private void ScanNetwork()
        {
            // Resolved on each call from the root provider.
            var nav = _serviceProvider.GetRequiredService<INavigationService>();
            nav.NavigateTo<MinerViewModel>();
        }

        /// <summary>
        /// Creates a default range, persists it, then adds it to the bound list.
        /// </summary>
        [RelayCommand]
        private async Task AddRange()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var r = new ScanRange { StartIp = "192.168.1.1", EndIp = "192.168.1.254" };
            // Saved before being added, so the list only gains the range if the save does not
            // throw.
            await svc.SaveRangeAsync(r);
            ScanRanges.Add(r);
        }

        /// <summary>
        /// Deletes the selected range by Id and then removes it from the bound list.
        /// </summary>
        [RelayCommand]
        private async Task RemoveRange()
        {
            if (SelectedRange == null) return;
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // If the delete throws, the range stays in the list.
            await svc.DeleteRangeAsync(SelectedRange.Id);
            ScanRanges.Remove(SelectedRange);
        }

        /// <summary>
        /// Validates and saves one range passed as the command parameter.
        /// </summary>
        [RelayCommand]
        private async Task SaveRange(ScanRange? range)
        {
            if (range == null) return;
            // IPAddress.TryParse accepts both IPv4 and IPv6 text; either endpoint failing rejects
            // the range with the danger message.
            if (!System.Net.IPAddress.TryParse(range.StartIp, out _) || !System.Net.IPAddress.TryParse(range.EndIp, out _))
            {
                SettingsStatusMessage = "One of the scan ranges has an invalid IP address format.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            // Scoped the same way as the other saves; the service is disposed when the method
            // exits.
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await svc.SaveRangeAsync(range);
            SettingsStatusMessage = $"Scan range {range.StartIp}-{range.EndIp} saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
            // Telemetry runs after the status update and tags the event with the Network section.
            _serviceProvider.GetRequiredService<Services.TelemetryService>().LogEvent("SettingsSaved", new() { { "Section", "Network" } });
        }

        /// <summary>
        /// Requires a non-blank feed URL, then stores it and the startup-check flag.
        /// </summary>
        [RelayCommand]
        private async Task SaveUpdateSettings()
        {
            // Whitespace-only text counts as blank; no other URL format check is made.
            if (string.IsNullOrWhiteSpace(UpdateCheckUrl))
            {
                SettingsStatusMessage = "Please enter a valid update feed URL.";
                SettingsStatusBrush = AppTheme.DangerBrush;
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await svc.SaveSettingAsync(SettingKeys.UpdateCheckUrl, UpdateCheckUrl);
            await svc.SaveSettingAsync(SettingKeys.CheckForUpdatesOnStartup, CheckForUpdatesOnStartup.ToString());

            SettingsStatusMessage = "Update settings saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Asks the update coordinator to check, then builds a status line from its current state.
        /// </summary>
        [RelayCommand]
        private async Task CheckForUpdates()
        {
            UpdateStatusMessage = "Checking for updates...";
            var svc = _updateCoordinator;
            // Only supported in packaged Velopack builds
            if (!svc.IsInstalled)
            {
                UpdateStatusMessage = "Update checking is only supported in installed versions.";
                return;
            }

            try
            {
                // The coordinator's CurrentState is read only after the check completes.
                await svc.CheckForUpdatesAsync();
                var state = svc.CurrentState;

                // Example: an available, already downloaded version produces "Update Available!
                // v<version> (Ready to install)".
                if (state.IsUpdateAvailable)
                {
                    UpdateStatusMessage = $"Update Available! v{state.AvailableVersion}";
                    
                    // An update that is available but not yet downloaded shows "(Downloading...)"
                    // instead.
                    if (state.IsUpdateDownloaded)
                    {
                        UpdateStatusMessage += " (Ready to install)";
                    }
                    else
                    {
                        UpdateStatusMessage += " (Downloading...)";
                    }
                }
                else
                {
                    // With no update available, the message depends on the target: stable and beta
                    // show the current version, and any other target gets the generic text.
                    UpdateStatusMessage = state.TargetName switch
                    {
                        UpdateService.TargetStableRelease => $"You're up to date! ({svc.CurrentVersion} Stable)",
                        UpdateService.TargetBetaPrerelease => $"You're up to date! ({svc.CurrentVersion} Beta)",
                        _ => "You're already on the latest version."
                    };
                }
            }
            catch (Exception ex)
            {
                UpdateStatusMessage = $"Check failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Stores Telegram, email, pricing-alert, Discord and desktop notification settings, then
        /// asks the app secrets service to resync from them.
        /// </summary>
        [RelayCommand]
        private async Task SaveNotificationSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Null strings are stored as empty strings; the port is written with ToString and no
            // culture argument.
            await svc.SaveSettingAsync(SettingKeys.TelegramEnabled, TelegramEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.TelegramBotToken, TelegramBotToken ?? "");
            await svc.SaveSettingAsync(SettingKeys.TelegramChatId, TelegramChatId ?? "");
            await svc.SaveSettingAsync(SettingKeys.TelegramMessageThreadId, TelegramMessageThreadId ?? "");
            await svc.SaveSettingAsync(SettingKeys.EmailEnabled, EmailEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.EmailSmtpServer, EmailSmtpServer ?? "");
            await svc.SaveSettingAsync(SettingKeys.EmailPort, EmailPort.ToString());
            await svc.SaveSettingAsync(SettingKeys.EmailUser, EmailUser ?? "");
            await svc.SaveSettingAsync(SettingKeys.EmailPassword, EmailPassword ?? "");
            await svc.SaveSettingAsync(SettingKeys.EmailFromAddress, EmailFromAddress ?? "");
            await svc.SaveSettingAsync(SettingKeys.EmailToAddress, EmailToAddress ?? "");
            // The pricing alert switch is taken from PricingEnabled; there is no separate property
            // for it.
            await svc.SaveSettingAsync(SettingKeys.EnablePricingAlerts, PricingEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.PricingTelegramBotToken, PricingTelegramBotToken ?? "");
            await svc.SaveSettingAsync(SettingKeys.PricingTelegramChatId, PricingTelegramChatId ?? "");
            await svc.SaveSettingAsync(SettingKeys.PricingTelegramMessageThreadId, PricingTelegramMessageThreadId ?? "");
            await svc.SaveSettingAsync(SettingKeys.PricingReminderIntervalMinutes, PricingReminderIntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.DiscordWebhookUrl, DiscordWebhookUrl ?? "");
            await svc.SaveSettingAsync(SettingKeys.EnableDesktopNotifications, EnableDesktopNotifications.ToString());
            // The sync runs after every setting above is written.
            var appSecrets = _serviceProvider.GetRequiredService<IAppSecretsService>();
            await appSecrets.SyncAllFromSettingsAsync();

            // When PricingTelegramUsesDedicatedCredentials is true, the status gains an extra note
            // and a warning brush instead of the success brush.
            SettingsStatusMessage = PricingTelegramUsesDedicatedCredentials
                ? "Notification settings saved. Pricing alerts use dedicated Telegram credentials."
                : "Notification settings saved.";
            SettingsStatusBrush = PricingTelegramUsesDedicatedCredentials
                ? AppTheme.WarningBrush
                : AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }

        /// <summary>
        /// Stores the weather service settings, including the chosen location and its coordinates.
        /// </summary>
        [RelayCommand]
        private async Task SaveWeatherSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await svc.SaveSettingAsync(SettingKeys.WeatherEnabled, WeatherEnabled.ToString());
            await svc.SaveSettingAsync(SettingKeys.WeatherApiKey, WeatherApiKey ?? "");
            // The location name is trimmed before saving; null becomes an empty string.
            await svc.SaveSettingAsync(SettingKeys.WeatherLocationName, WeatherLocationName?.Trim() ?? "");
            // Coordinates use invariant formatting so a value such as 51.5 is stored with a point,
            // not a comma.
            await svc.SaveSettingAsync(SettingKeys.WeatherLatitude, WeatherLatitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.WeatherLongitude, WeatherLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await svc.SaveSettingAsync(SettingKeys.WeatherUnits, WeatherUnits ?? "");

            SettingsStatusMessage = "Weather settings saved.";
            SettingsStatusBrush = AppTheme.SuccessBrush;
            StatusMessageChanged?.Invoke(this);
        }
    }
}
