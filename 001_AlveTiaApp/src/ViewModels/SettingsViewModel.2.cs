/*
 * Holds the bindable state of the settings page for pricing reminders, Discord and email alerts,
 * desktop notifications, weather lookup and GigaAir fan automation. Each property is a partial
 * property marked [ObservableProperty], so the CommunityToolkit source generator supplies its
 * backing storage and raises PropertyChanged only when a set actually changes the value. Bound
 * views therefore refresh on their own, and the attributes below extend the same notification to
 * dependent properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.App.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public partial class SettingsViewModel : ObservableObject, IPageLifecycleAware, IDisposable
{
    [ObservableProperty] public partial string PricingTelegramMessageThreadId { get; set; }
    [ObservableProperty] public partial double PricingReminderIntervalMinutes { get; set; }
    [ObservableProperty] public partial string DiscordWebhookUrl { get; set; }
    [ObservableProperty] public partial string EmailSmtpServer { get; set; }
    /// <summary>
    /// The generated backing field starts at 0 until a value is assigned.
    /// </summary>
    [ObservableProperty] public partial int EmailPort { get; set; }
    [ObservableProperty] public partial string EmailUser { get; set; }
    [ObservableProperty] public partial string EmailPassword { get; set; }
    [ObservableProperty] public partial string EmailFromAddress { get; set; }
    [ObservableProperty] public partial string EmailToAddress { get; set; }
    [ObservableProperty] public partial bool EnableDesktopNotifications { get; set; }
    [ObservableProperty] public partial bool WeatherEnabled { get; set; }
    [ObservableProperty] public partial string WeatherApiKey { get; set; }
    /// <summary>
    /// Any change here also raises PropertyChanged for HasWeatherLocationName, so controls bound to
    /// that flag refresh in the same step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWeatherLocationName))]
    public partial string WeatherLocationName { get; set; }
    [ObservableProperty] public partial string WeatherLocationQuery { get; set; }
    /// <summary>
    /// Assigning a new collection raises a notification for this property. Adding or removing items
    /// is reported by the ObservableCollection itself.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<WeatherLocationResult> WeatherLocationSuggestions { get; set; }
    [ObservableProperty] public partial WeatherLocationResult? SelectedWeatherLocation { get; set; }
    [ObservableProperty] public partial bool IsWeatherLocationSuggestionsVisible { get; set; }
    [ObservableProperty] public partial string WeatherLocationStatusMessage { get; set; }
    [ObservableProperty] public partial double WeatherLatitude { get; set; }
    [ObservableProperty] public partial double WeatherLongitude { get; set; }
    /// <summary>
    /// Any change here also raises PropertyChanged for IsImperial, keeping bindings on that
    /// property in step with the units string.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImperial))]
    public partial string WeatherUnits { get; set; }
    [ObservableProperty] public partial bool GigaAirWeatherAutomationEnabled { get; set; }
    [ObservableProperty] public partial double GigaAirForecastWindowHours { get; set; }
    [ObservableProperty] public partial double GigaAirForecastProbabilityThreshold { get; set; }
    /// <summary>
    /// Nullable, so "no profile chosen" stays distinct from every real id, including 0.
    /// </summary>
    [ObservableProperty] public partial int? GigaAirClearProfileId { get; set; }
    /// <summary>
    /// Each list pairs with a nullable selection that holds null while nothing is chosen.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<GigaAirFanProfile> GigaAirFanProfiles { get; set; }
    [ObservableProperty] public partial GigaAirFanProfile? SelectedGigaAirFanProfile { get; set; }
    [ObservableProperty] public partial ObservableCollection<GigaAirWeatherRule> GigaAirWeatherRules { get; set; }
    [ObservableProperty] public partial GigaAirWeatherRule? SelectedGigaAirWeatherRule { get; set; }
    [ObservableProperty] public partial string GigaAirAutomationStatusMessage { get; set; }
    [ObservableProperty] public partial bool HasGigaAirDevices { get; set; }
    [ObservableProperty] public partial string GigaAirAutomationLastRun { get; set; }
}
