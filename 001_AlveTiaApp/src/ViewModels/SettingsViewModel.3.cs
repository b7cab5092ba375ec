/*
 * Saves the selected fan profile and adds weather rules for the weather automation feature. It
 * also holds shared helpers: indented JSON options, a case-insensitive comparer for parent-zone
 * and name keys, and a settings section enum. Saving checks the profile first, then writes it
 * through a database context from a new scope. It then reloads the automation data from that same
 * context and marks that data as loaded. Adding a rule only changes the in-memory collection and
 * writes nothing.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Models;
using AlveTia.Core.Services;
using AlveTia.App.Interfaces;
using AlveTia.App.Services;
using System.Diagnostics.CodeAnalysis;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;

namespace AlveTia.App.ViewModels;

public partial class SettingsViewModel : ObservableObject, IPageLifecycleAware, IDisposable
{
    private static readonly JsonSerializerOptions IndentedJsonOptions = new() { WriteIndented = true };


    /// <summary>
    /// Keys are equal when the parent ids match, with two nulls counting as a match, and the names
    /// match ignoring case. So "Rack" and "rack" under the same parent collide.
    /// </summary>
    private sealed class ZoneParentNameComparer : IEqualityComparer<(int? ParentZoneId, string NormalizedName)>
    {
        public bool Equals((int? ParentZoneId, string NormalizedName) x, (int? ParentZoneId, string NormalizedName) y) =>
            x.ParentZoneId == y.ParentZoneId &&
            string.Equals(x.NormalizedName, y.NormalizedName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes the name with the same ordinal case-insensitive rule that Equals uses, so equal
        /// keys always get equal hashes.
        /// </summary>
        public int GetHashCode((int? ParentZoneId, string NormalizedName) obj) =>
            HashCode.Combine(obj.ParentZoneId, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.NormalizedName));
    }


    private enum SettingsSection
    {
        General,
        Zones,
        NetworkScanning,
        Notifications,
        Integrations,
        Environment,
        MiningPricing
    }

    [RelayCommand]
    private async Task SaveGigaAirFanProfile()
    {
        if (SelectedGigaAirFanProfile is null)
            return;

        var profile = SelectedGigaAirFanProfile;
        if (!GigaAirWeatherAutomationService.IsProfileValid(profile, out var validationError))
        {
            GigaAirAutomationStatusMessage = validationError!;
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        // An Id of 0 marks a profile that is not yet stored, so it is added. Any other Id is
        // updated as an existing row.
        if (profile.Id == 0)
            dbContext.GigaAirFanProfiles.Add(profile);
        else
            dbContext.GigaAirFanProfiles.Update(profile);

        await dbContext.SaveChangesAsync();
        GigaAirAutomationStatusMessage = $"Saved fan profile '{profile.Name}'.";
        // Reloads from the context that just saved, so the lists show what is now stored.
        await LoadGigaAirWeatherAutomationAsync(dbContext);
        _hasLoadedGigaAirWeatherAutomation = true;
    }

    [RelayCommand]
    private void AddGigaAirWeatherRule()
    {
        var usedConditions = GigaAirWeatherRules
            .Select(r => r.ConditionKind)
            .ToHashSet();

        // Takes the first unused condition kind in enum order. If the first two kinds already have
        // rules, the third is chosen.
        var availableKinds = Enum.GetValues<WeatherConditionKind>()
            .Where(k => !usedConditions.Contains(k))
            .ToList();

        if (availableKinds.Count == 0)
        {
            GigaAirAutomationStatusMessage = "All weather condition types already have rules.";
            return;
        }

        var newRule = new GigaAirWeatherRule 
        {
            ConditionKind = availableKinds[0],
            RuleKey = GigaAirWeatherRuleKeys.GenerateRandom(),
            IsEnabled = true
        };

        GigaAirWeatherRules.Add(newRule);
        SelectedGigaAirWeatherRule = newRule;

        GigaAirAutomationStatusMessage = $"Added rule for {newRule.ConditionDisplayName}. Remember to save.";
    }
}
