/*
 * Registers the application's services with the dependency injection container, in four groups:
 * data access, infrastructure, UI-aware application services and WPF-style windows, pages and view
 * models. Several classes are registered once as a concrete singleton and then exposed under their
 * interfaces and as hosted services through factory lambdas, so every consumer and the host share
 * a single instance. Lifetimes carry meaning here: singletons keep state for the life of the
 * container, scoped services live for one scope, and transients are built fresh on each resolve.
 * AddDataAccess needs an InstallationService that was built before the container exists, because
 * its data directory decides where the SQLite file lives.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App.Dialogs;
using AlveTia.App.Interfaces;
using AlveTia.App.Services;
using AlveTia.App.Services.Notifications;
using AlveTia.App.ViewModels;
using AlveTia.App.Views;
using AlveTia.Core.Interfaces;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using AlveTia.Infrastructure.Drivers;
using AlveTia.Infrastructure.Services.Notifications;
using AlveTia.Infrastructure.Services.Miners;
using System;
using System.IO;

namespace AlveTia.App.Extensions;

/// <summary>
/// Extension methods for configuring dependency injection services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The caller's installation instance is registered under both its interface and its concrete
    /// type, so either lookup returns that same object rather than a container-built copy.
    /// </summary>
    public static IServiceCollection AddDataAccess(this IServiceCollection services, InstallationService installationService)
    {
        services.AddSingleton<IInstallationService>(installationService);
        services.AddSingleton(installationService);

        // Database
        Action<DbContextOptionsBuilder> configureDbContext = options =>
        {
            // The path is built each time options are configured, not once at registration, so it
            // follows whatever data directory the installation service reports at that moment.
            var dbPath = Path.Combine(installationService.GetDataDirectory(), "alvetia.db");
            // SQLite fails to open a file whose folder is missing, so the folder is created first;
            // if it already exists, nothing happens.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            
            // Add Cache=Shared to allow background service and UI to share same cached connection
            var connectionString = $"Data Source={dbPath};Cache=Shared;Pooling=True";
            options.UseSqlite(connectionString);
        };

        // A singleton factory lets singleton and hosted services create short-lived contexts on
        // demand, since they cannot take a scoped context directly; both registrations share the
        // same options delegate and so point at the same database file.
        services.AddDbContextFactory<TalraRaDbContext>(configureDbContext, ServiceLifetime.Singleton);
        // The scoped context serves consumers resolved inside a scope, one instance per scope.
        services.AddDbContext<TalraRaDbContext>(configureDbContext, ServiceLifetime.Scoped);

        // Repositories
        services.AddScoped<IUnitOfWork, EfUnitOfWork>();
        // Repositories are transient, so each resolve creates a new repository object.
        services.AddTransient<IAppSettingsRepository, AppSettingsRepository>();
        services.AddTransient<IDeviceRepository, DeviceRepository>();
        services.AddTransient<IZoneRepository, ZoneRepository>();
        
        return services;
    }

    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services)
    {
        // The plain call registers IHttpClientFactory for services that create their own clients;
        // the typed registrations below fix per-client timeouts of 5 and 10 seconds.
        services.AddHttpClient();
        // Drivers & Services
        services.AddHttpClient<IObnefenClient, ObnefenClient>(c => c.Timeout = TimeSpan.FromSeconds(5));
        services.AddHttpClient<IErcotPriceScraper, ErcotPriceScraper>(client => client.Timeout = TimeSpan.FromSeconds(10));
        
        // IDeviceDriver has several registrations, so a consumer asking for
        // IEnumerable<IDeviceDriver> receives five drivers in this order: SNMP, Modbus, GigaAir,
        // GigaHydro, HTTP PDU. A consumer asking for a single IDeviceDriver gets the last one
        // registered, the HTTP PDU driver.
        services.AddSingleton<IDeviceDriver, SnmpDriver>();
        services.AddSingleton<IDeviceDriver, ModbusDriver>();
        services.AddSingleton<HttpPduDriver>();
        services.AddSingleton<GigaAirDriver>();
        // The factory forwards to the concrete singleton, so the GigaAir driver seen as a device
        // driver and as a container-control driver is one object. Writing
        // AddSingleton<IDeviceDriver, GigaAirDriver>() instead would build a second, separate
        // instance with its own state.
        services.AddSingleton<IDeviceDriver>(sp => sp.GetRequiredService<GigaAirDriver>());
        services.AddSingleton<IContainerControlDriver>(sp => sp.GetRequiredService<GigaAirDriver>());
        services.AddSingleton<GigaHydroDriver>();
        services.AddSingleton<IDeviceDriver>(sp => sp.GetRequiredService<GigaHydroDriver>());
        services.AddSingleton<IDeviceDriver>(sp => sp.GetRequiredService<HttpPduDriver>());

        services.AddSingleton<IDeviceStateService, DeviceStateService>();
        // Secrets depend on a protector, a defaults provider and the secrets service, all
        // singletons, so protection state is shared app-wide.
        services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        services.AddSingleton<IAppDefaultSecretsProvider, AppDefaultSecretsProvider>();
        services.AddSingleton<IAppSecretsService, AppSecretsService>();
        services.AddTransient<IHistoryRepository, HistoryRepository>();
        services.AddTransient<IPoolRepository, PoolRepository>();
        services.AddSingleton<IDatabaseHealthService, DatabaseHealthService>();
        services.AddSingleton<IDatabaseCompatibilityService, LegacyDatabaseCompatibilityService>();
        services.AddSingleton<IWeatherService, OpenWeatherMapService>();
        services.AddSingleton<IDiscoveryService, DiscoveryService>();
        services.AddSingleton<IAlertService, AlertService>();
        services.AddSingleton<IMaintenanceService, MaintenanceService>();
        services.AddSingleton<IReportContentService, ReportContentService>();
        services.AddSingleton<IXlsxReportWriter, XlsxReportWriter>();
        services.AddSingleton<IPdfReportWriter, PdfReportWriter>();
        services.AddSingleton<IReportBundleService, ReportBundleService>();
        services.AddSingleton<IReportSchedulerService, ReportSchedulerService>();
        services.AddSingleton<IStorageService, StorageService>();
        services.AddSingleton<IExportService, CsvExportService>();
        services.AddSingleton<IEnergyAggregationService, EnergyAggregationService>();
        services.AddSingleton<IEnergyBackfillService, EnergyBackfillService>();
        services.AddSingleton<IEnergyUsageService, EnergyUsageService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<ICloudStorageService, S3CloudStorageService>();
        services.AddSingleton<ICloudHistoryArchiveService, CloudHistoryArchiveService>();
        services.AddSingleton<IAsicBridgeClient, AsicBridgeClient>();
        services.AddSingleton<IAsicMinerActionService, AsicMinerActionService>();
        services.AddSingleton<ICurtailmentService, CurtailmentService>();
        services.AddSingleton<IBtcPriceService, BtcPriceService>();
        // The same forwarding pattern: IPriceService consumers and the host's hosted-service list
        // both get this one instance, so data the background loop gathers is visible to callers.
        services.AddSingleton<PriceService>();
        services.AddSingleton<IPriceService>(sp => sp.GetRequiredService<PriceService>());
        services.AddHostedService(sp => sp.GetRequiredService<PriceService>());
        services.AddSingleton<ApiService>();
        services.AddHostedService(sp => sp.GetRequiredService<ApiService>());
        services.AddSingleton<BackupService>();
        services.AddHostedService(sp => sp.GetRequiredService<BackupService>());
        // Hosted services are started by the generic host in the order they were registered, so
        // this sequence is also their startup order.
        services.AddHostedService<CloudHistoryArchiveHostedService>();
        services.AddHostedService<PowerPollingService>();
        services.AddHostedService<RollupService>();
        services.AddHostedService<EnergyAggregationHostedService>();
        services.AddHostedService<WeatherPollingService>();
        services.AddHostedService<AlertMonitorService>();
        services.AddHostedService<BtcPricePollingService>();
        services.AddHostedService<ReportSchedulerHostedService>();
        services.AddHostedService<ConnectivityWatchdogService>();

        // MQTT Service
        services.AddHostedService<MqttService>();

        // Pool monitoring (pools manager — straight KPIs per upstream)
        services.AddSingleton<PoolMonitorService>();
        // Forwarding keeps the running monitor and any class injecting PoolMonitorService on the
        // same instance.
        services.AddHostedService(sp => sp.GetRequiredService<PoolMonitorService>());

        // Notification providers (multi-target)
        services.AddSingleton<INotificationProvider, DesktopNotificationProvider>();
        // All three providers register under one interface, so a consumer of
        // IEnumerable<INotificationProvider> receives desktop, email and Discord together; a
        // single-instance lookup gets Discord only.
        services.AddSingleton<INotificationProvider, EmailNotificationProvider>();
        services.AddSingleton<INotificationProvider, DiscordNotificationProvider>();

        // Pool source implementations (factory creates per-upstream at runtime).
        services.AddTransient<LuxorSource>();
        // Pool sources are transient, so every resolve yields a fresh source with no state carried
        // over from another upstream.
        services.AddTransient<BraiinsSource>();
        services.AddTransient<F2PoolSource>();
        services.AddTransient<ViabtcSource>();
        services.AddTransient<OceanSource>();
        services.AddTransient<SpiderPoolSource>();
        services.AddTransient<NiceHashSource>();
        services.AddTransient<SpiderPoolObserverSource>();
        services.AddTransient<HtmlWatcherSource>();
        services.AddSingleton<MinerSourceFactory>();

        // These are plain singletons, not hosted services; they run only when something calls
        // them.
        services.AddSingleton<RestoreService>();
        services.AddSingleton<GigaAirControlService>();
        // This automation service is started by the host, unlike the GigaAir control service
        // registered just above it.
        services.AddHostedService<GigaAirWeatherAutomationService>();
        services.AddSingleton<GigaHydroService>();
        return services;
    }

    /// <summary>
    /// Registers services that depend on the UI layer, such as charting, message boxes and dialogs,
    /// which is why they are kept apart from the infrastructure group.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        // Transient, so each consumer gets its own analytics instance.
        services.AddTransient<AnalyticsService>();

        // Core Application Services (UI-aware)
        services.AddSingleton<IChartingService, LiveChartsService>();
        services.AddSingleton<INotificationService, AppNotificationService>();
        services.AddSingleton<IExceptionPresenter, MessageBoxExceptionPresenter>();
        services.AddSingleton<IAppVersionService, AppVersionService>();
        services.AddSingleton<IUsageExportDialog, UsageExportDialog>();
        services.AddSingleton<ILegacyInstallationImportService, LegacyInstallationImportService>();
        services.AddSingleton<ITesterModeService, TesterModeService>();
        services.AddSingleton<IAsicTesterSettingsService, AsicTesterSettingsService>();
        services.AddSingleton<IAsicTesterDialogService, AsicTesterDialogService>();
        services.AddSingleton<AsicFleetMonitorService>();
        // The fleet monitor is one singleton exposed three ways: under its concrete type, under
        // its interface and as a hosted service, so its polling results reach every consumer.
        services.AddSingleton<IAsicFleetMonitorService>(sp => sp.GetRequiredService<AsicFleetMonitorService>());
        services.AddHostedService(sp => sp.GetRequiredService<AsicFleetMonitorService>());
        services.AddSingleton<IEffectivePowerService, EffectivePowerService>();
        services.AddHostedService<EffectivePowerSamplingService>();
        // A curtailment provider is registered here alongside the curtailment service from the
        // infrastructure group.
        services.AddSingleton<ICurtailmentProvider, AsicCurtailmentProvider>();
        services.AddSingleton<IStartupOrchestrator, StartupOrchestrator>();
        services.AddSingleton<IUpdateCoordinator, UpdateCoordinator>();
        services.AddSingleton<DailyProfitabilityService>();

        return services;
    }

    /// <summary>
    /// Singleton windows, pages and view models are built once and keep their state across
    /// navigation; transient ones are created anew on each resolve, so details, dialogs and wizards
    /// start empty every time they open.
    /// </summary>
    public static IServiceCollection AddUi(this IServiceCollection services)
    {
        // Windows
        services.AddSingleton<MainWindow>();

        // ViewModels (main + detail)
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ZonesViewModel>();
        // The zone list is a singleton, while the detail view model is transient so each opened
        // zone gets its own instance.
        services.AddTransient<ZoneDetailViewModel>();
        services.AddSingleton<DevicesViewModel>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<MiningOpsViewModel>();
        services.AddSingleton<ToolsViewModel>();
        services.AddSingleton<TesterViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<ApiViewModel>();
        services.AddSingleton<AlertsViewModel>();
        services.AddSingleton<OperationsLogbookViewModel>();
        services.AddSingleton<StorageViewModel>();
        // Discovery and the setup wizard are transient so a rerun does not inherit results from an
        // earlier pass.
        services.AddTransient<DiscoveryViewModel>();
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<DeviceDetailsViewModel>();
        services.AddTransient<AnalyticsViewModel>();
        services.AddTransient<UsageViewModel>();
        services.AddTransient<ComparisonChartViewModel>();
        services.AddTransient<ReportSchedulerViewModel>();
        services.AddSingleton<RestoreViewModel>();
        services.AddTransient<PhaseAnalysisViewModel>();
        services.AddTransient<WorkerAssignmentViewModel>();

        // Views
        services.AddSingleton<ZonesPage>();
        services.AddSingleton<DevicesPage>();
        services.AddSingleton<DashboardPage>();
        services.AddSingleton<ToolsPage>();
        services.AddSingleton<TesterPage>();
        services.AddSingleton<SettingsPage>();
        // Detail and analysis pages pair with their transient view models; fixed navigation pages
        // stay singletons.
        services.AddTransient<ZoneDetailPage>();
        services.AddTransient<AnalyticsPage>();
        services.AddTransient<UsagePage>();
        services.AddTransient<ComparisonChartView>();
        services.AddTransient<ReportSchedulerPage>();
        // This page is a singleton while its view model is transient, so they have different
        // lifetimes.
        services.AddSingleton<WeatherDetailsPage>();
        services.AddTransient<WeatherDetailsViewModel>();
        services.AddSingleton<ApiPage>();
        services.AddSingleton<AlertsPage>();
        services.AddSingleton<OperationsLogbookPage>();
        services.AddSingleton<StoragePage>();
        services.AddSingleton<MiningOpsPage>();
        // Windows and dialogs opened on demand are transient, since a closed window cannot be
        // shown again and each opening needs a new instance.
        services.AddTransient<DiscoveryWindow>();
        services.AddTransient<DeviceDetailsPage>();
        services.AddTransient<PhaseAnalysisWindow>();
        services.AddTransient<RestoreWindow>();
        services.AddTransient<WorkerAssignmentDialog>();

        return services;
    }
}
