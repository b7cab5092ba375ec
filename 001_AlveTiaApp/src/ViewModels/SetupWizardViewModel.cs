/*
 * Runs a six-step first-run setup wizard whose fields are strings bound to the form. They are
 * checked only when Next leaves step 3 or 4, and parsed only when FinishAsync writes them into the
 * single SiteSettings row through a short-lived DI scope. Next, Back and Skip change CurrentStep
 * and then call UpdateNavigationState, which recomputes the button flags. A preset can overwrite
 * every field at once. The legacy import commands inspect a chosen folder or database, ask for
 * confirmation, stage the import and then shut the app down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App.Helpers;
using AlveTia.App.Interfaces;
using AlveTia.App.Services;
using AlveTia.App.Views;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.App.ViewModels;

public partial class SetupWizardViewModel : ObservableObject
{
    /// <summary>
    /// Used only by SaveSettingsAsync, so each save gets its own DbContext that is disposed
    /// afterwards.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Resolves the restore window and the import service on demand; either may come back null, and
    /// the callers report an error when it does.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    
    /// <summary>
    /// One-based step index, kept between 1 and TotalSteps by Next, Back and Skip.
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;
    
    [ObservableProperty]
    private int _totalSteps = 6;
    
    [ObservableProperty]
    private ObservableCollection<ConfigurationProfileTemplate> _setupTemplates =
        new(ConfigurationTemplateCatalog.SiteProfiles);

    [ObservableProperty]
    private ConfigurationProfileTemplate? _selectedSetupTemplate = ConfigurationTemplateCatalog.SiteProfiles.FirstOrDefault();

    /// <summary>
    /// Built from the first preset so the preview matches SelectedSetupTemplate's initial value,
    /// because the change hook does not run for field initializers.
    /// </summary>
    [ObservableProperty]
    private string _setupTemplatePreviewText = ConfigurationTemplateCatalog.SiteProfiles.Count > 0
        ? ConfigurationTemplateCatalog.BuildProfilePreview(ConfigurationTemplateCatalog.SiteProfiles[0])
        : "No setup presets are available.";

    [ObservableProperty]
    private string _siteName = "My Site";
    
    /// <summary>
    /// Coordinates and numeric settings stay as text until validation or save parses them.
    /// </summary>
    [ObservableProperty]
    private string _latitude = "0";
    
    [ObservableProperty]
    private string _longitude = "0";
    
    [ObservableProperty]
    private string _timezone = "UTC";
    
    [ObservableProperty]
    private string _costPerKwh = "0.15";
    
    /// <summary>
    /// Step 3 accepts blank or "0" here, but a negative value is rejected.
    /// </summary>
    [ObservableProperty]
    private string _maxSitePowerWatts = "0";

    /// <summary>
    /// The defaults satisfy step 4's ordering rule: curtail 50 &gt;= resume 50 &gt;= amazing 20.
    /// </summary>
    [ObservableProperty]
    private string _curtailThreshold = "50.0";

    [ObservableProperty]
    private string _resumeThreshold = "50.0";

    [ObservableProperty]
    private string _amazingThreshold = "20.0";

    /// <summary>
    /// Free text that SaveSettingsAsync parses into ScanRange rows.
    /// </summary>
    [ObservableProperty]
    private string _cidrRanges = "192.168.1.0/24";
    
    [ObservableProperty]
    private string _errorMessage = "";
    
    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _canGoBack;

    [ObservableProperty]
    private bool _canGoNext = true;

    [ObservableProperty]
    private bool _isLastStep;

    public SetupWizardViewModel(IServiceScopeFactory scopeFactory, IServiceProvider serviceProvider)
    {
        _scopeFactory = scopeFactory;
        _serviceProvider = serviceProvider;
        // Falls back to "1.0.0" when there is no entry assembly or it has no informational version
        // attribute.
        var version = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as System.Reflection.AssemblyInformationalVersionAttribute;
        AppVersion = "v" + (version?.InformationalVersion ?? "1.0.0");
        // Sets the flags for step 1: CanGoBack false, CanGoNext true, IsLastStep false.
        UpdateNavigationState();
    }

    public string AppVersion { get; }

    [RelayCommand]
    private void ApplySelectedSetupTemplate()
    {
        if (SelectedSetupTemplate == null)
        {
            SetError("Select a setup preset first.");
            return;
        }

        // Overwrites every field, including the CIDR text, so earlier edits on any step are lost.
        ApplySetupTemplate(SelectedSetupTemplate.Settings);
        ClearError();
    }
    
    [RelayCommand]
    private void Next()
    {
        // A failed check leaves the step unchanged and keeps the error message set by the check.
        if (!ValidateCurrentStep())
            return;
            
        // For example, from step 5 (no rules) the wizard moves to 6, which makes CanGoNext false
        // and IsLastStep true; at step 6 Next only validates.
        if (CurrentStep < TotalSteps)
        {
            CurrentStep++;
            UpdateNavigationState();
        }
    }
    
    [RelayCommand]
    private void Back()
    {
        if (CurrentStep > 1)
        {
            CurrentStep--;
            UpdateNavigationState();
            // The error shown belonged to the step being left, so it is cleared.
            ClearError();
        }
    }

    [RelayCommand]
    private void Skip()
    {
        // Skips ValidateCurrentStep, so unchecked text can reach SaveSettingsAsync, where fields
        // that fail to parse keep their stored values.
        if (CurrentStep < TotalSteps)
        {
            CurrentStep++;
            UpdateNavigationState();
            ClearError();
        }
    }

    [RelayCommand]
    private void RestoreFromBackup()
    {
        var restoreWindow = _serviceProvider.GetService<RestoreWindow>();
        if (restoreWindow == null)
        {
            SetError("The restore window could not be opened right now.");
            return;
        }

        // Owner is the active wizard window, or null when none is active or there is no current
        // Application.
        restoreWindow.Owner = Application.Current?.Windows
            .OfType<SetupWizardWindow>()
            .FirstOrDefault(window => window.IsActive);

        restoreWindow.ShowDialog();
        ClearError();
    }

    [RelayCommand]
    private async Task ImportLegacyInstallationAsync()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select the older SH Power Monitor portable folder",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; only an explicit true continues.
        if (dialog.ShowDialog() != true)
            return;

        await ImportLegacyPathAsync(dialog.FolderName);
    }

    [RelayCommand]
    private async Task ImportLegacyDatabaseAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select the older SH Power Monitor database",
            Filter = "SH Power Monitor database (alvetia.db;obnefen.db)|alvetia.db;obnefen.db|SQLite database (*.db)|*.db",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
            return;

        await ImportLegacyPathAsync(dialog.FileName);
    }

    private async Task ImportLegacyPathAsync(string sourcePath)
    {
        var importService = _serviceProvider.GetService<ILegacyInstallationImportService>();
        if (importService == null)
        {
            SetError("The legacy installation importer could not be opened right now.");
            return;
        }

        try
        {
            var preview = await importService.InspectAsync(sourcePath);
            // For example, counts {A: 3, B: 0} become "A: 3"; if every count is zero the line is
            // empty rather than showing the no-rows message.
            var counts = preview.EntityCounts.Count == 0
                ? "No saved rows were found."
                : string.Join(", ", preview.EntityCounts
                    .Where(item => item.Value > 0)
                    .Select(item => $"{item.Key}: {item.Value}"));
            var replaceWarning = preview.DestinationHasData
                ? "\n\nThe current installation already has data. It will be backed up before replacement."
                : string.Empty;
            var confirmed = CustomMessageBox.Show(
                $"Import the selected legacy database?\n\n{preview.SourceDatabasePath}\n\n{counts}{replaceWarning}\n\nThe import will be staged and applied the next time the app starts.",
                "Import Older Installation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmed != MessageBoxResult.Yes)
                return;

            // The preview's DestinationHasData flag is passed as the second argument.
            var result = await importService.StageImportAsync(preview, preview.DestinationHasData);
            var backupInfo = string.IsNullOrWhiteSpace(result.DestinationBackupPath)
                ? string.Empty
                : $"\n\nCurrent data backup:\n{result.DestinationBackupPath}";

            CustomMessageBox.Show(
                $"The older installation has been staged successfully.{backupInfo}\n\nSH Power Monitor will close now. Reopen it to complete the import.",
                "Legacy Import Ready",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The app closes here because the staged import is applied on the next start.
            Application.Current?.Shutdown();
        }
        catch (Exception ex) when (
            ex is System.IO.IOException
            or System.IO.InvalidDataException
            or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            SetError(ex.Message);
        }
    }
    
    [RelayCommand]
    private async Task FinishAsync()
    {
        // Only persists the fields; it runs no step validation of its own.
        await SaveSettingsAsync();
    }
    
    private bool ValidateCurrentStep()
    {
        // Clearing first means a passing step always ends with HasError false.
        ClearError();
        
        switch (CurrentStep)
        {
            case 3: // Power Settings
                // Rejects non-numbers and zero: "0" and "abc" both fail, "0.15" passes.
                if (!double.TryParse(CostPerKwh, out var cost) || cost <= 0)
                {
                    SetError("Cost per kWh must be a positive number greater than 0");
                    return false;
                }
                // A blank value skips the check; "-5" fails and "0" passes.
                if (!string.IsNullOrWhiteSpace(MaxSitePowerWatts) &&
                    (!double.TryParse(MaxSitePowerWatts, out var maxPower) || maxPower < 0))
                {
                    SetError("Max site power must be a positive number or 0");
                    return false;
                }
                break;
                
            case 4: // Thresholds
                if (!double.TryParse(CurtailThreshold, out var curtail) || curtail <= 0)
                {
                    SetError("Curtail threshold must be a positive number");
                    return false;
                }
                if (!double.TryParse(ResumeThreshold, out var resume) || resume <= 0)
                {
                    SetError("Resume threshold must be a positive number");
                    return false;
                }
                if (!double.TryParse(AmazingThreshold, out var amazing) || amazing <= 0)
                {
                    SetError("Amazing threshold must be a positive number");
                    return false;
                }
                // Validate threshold hierarchy: Curtail >= Resume >= Amazing
                if (curtail < resume)
                {
                    SetError("Curtail threshold must be >= Resume threshold");
                    return false;
                }
                if (resume < amazing)
                {
                    SetError("Resume threshold must be >= Amazing threshold");
                    return false;
                }
                break;
                
            // Steps 1, 2, 5 and 6 have no rules, and steps without a case fall through to true.
            case 2:
                // No validation needed
                break;

            case 5:
                // No validation needed
                break;
        }
        
        return true;
    }
    
    private void UpdateNavigationState()
    {
        // Recomputed from CurrentStep after every change, so the bound buttons never drift from
        // the step.
        CanGoBack = CurrentStep > 1;
        CanGoNext = CurrentStep < TotalSteps;
        IsLastStep = CurrentStep == TotalSteps;
    }
    
    private void SetError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }
    
    private void ClearError()
    {
        ErrorMessage = "";
        HasError = false;
    }
    
    /// <summary>
    /// Called by the toolkit's generated setter whenever the selected preset changes; a null
    /// selection shows a prompt instead of a preview.
    /// </summary>
    partial void OnSelectedSetupTemplateChanged(ConfigurationProfileTemplate? value)
    {
        SetupTemplatePreviewText = value == null
            ? "Select a setup preset to preview it here."
            : ConfigurationTemplateCatalog.BuildProfilePreview(value);
    }

    private void ApplySetupTemplate(SiteSettings settings)
    {
        SiteName = settings.SiteName;
        // Invariant formatting with "0.####" keeps at most four decimals and drops trailing zeros,
        // e.g. 51.123456 becomes "51.1235" and 0.15 stays "0.15".
        Latitude = settings.WeatherLatitude.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        Longitude = settings.WeatherLongitude.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        CostPerKwh = settings.CostPerKwh.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        // "0" rounds to whole watts.
        MaxSitePowerWatts = settings.MaxSitePowerWatts.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        CurtailThreshold = settings.CurtailThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ResumeThreshold = settings.ResumeThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        AmazingThreshold = settings.AmazingThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // The CIDR text is obtained by round-tripping the settings through the profile payload
        // mapper rather than by reading a property directly.
        var previewProfile = ConfigurationProfileMapper.ParsePayload(
            ConfigurationProfileMapper.BuildPayload(settings));
        CidrRanges = previewProfile.DiscoveryCidrRanges;
    }

    private async Task SaveSettingsAsync()
    {
        // The scope and its DbContext are disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        // Include loads the existing ScanRanges so they can be deleted below; only the first row
        // is used.
        var settings = await db.SiteSettings
            .Include(s => s.ScanRanges)
            .FirstOrDefaultAsync();
        if (settings == null)
        {
            // With no stored row, a new one is created with Id 1.
            settings = new SiteSettings { Id = 1 };
        }

        // A freshly created row is detached, so Add queues it for insert; a loaded row is already
        // tracked and skips this.
        if (settings.Id == 1 && db.Entry(settings).State == EntityState.Detached)
        {
            db.SiteSettings.Add(settings);
        }

        settings.SiteName = SiteName;
        // A field that fails to parse leaves the stored value, or the type default on a new row,
        // unchanged.
        if (double.TryParse(Latitude, out var lat)) settings.WeatherLatitude = lat;
        if (double.TryParse(Longitude, out var lon)) settings.WeatherLongitude = lon;
        if (double.TryParse(CostPerKwh, out var cost)) settings.CostPerKwh = cost;
        if (double.TryParse(MaxSitePowerWatts, out var maxPower)) settings.MaxSitePowerWatts = maxPower;
        if (double.TryParse(CurtailThreshold, out var curtail)) settings.CurtailThreshold = curtail;
        if (double.TryParse(ResumeThreshold, out var resume)) settings.ResumeThreshold = resume;
        if (double.TryParse(AmazingThreshold, out var amazing)) settings.AmazingThreshold = amazing;
        settings.DiscoveryCidrRanges = CidrRanges;

        // The copy is taken before Clear empties the navigation collection that RemoveRange needs
        // to enumerate.
        var existingRanges = settings.ScanRanges.ToList();
        if (existingRanges.Count > 0)
        {
            db.ScanRanges.RemoveRange(existingRanges);
            settings.ScanRanges.Clear();
        }

        // The stored ranges are fully replaced by those parsed from the current text.
        foreach (var range in AlveTia.App.Helpers.DiscoveryRangeHelper.ParseLegacyRangeText(CidrRanges))
        {
            settings.ScanRanges.Add(range);
        }

        // Runs after the ranges are rebuilt, so it works from the new ScanRanges.
        AlveTia.App.Helpers.DiscoveryRangeHelper.SyncLegacyTextFromScanRanges(settings);

        settings.SetupCompleted = true;
        // SiteId is generated only once, so running the wizard again keeps the same identifier.
        if (settings.SiteId == Guid.Empty)
        {
            settings.SiteId = Guid.NewGuid();
        }

        if (db.Entry(settings).State == EntityState.Detached)
        {
            db.SiteSettings.Add(settings);
        }

        // Deletes, inserts and field updates are committed in one SaveChangesAsync call.
        await db.SaveChangesAsync();
    }
}
