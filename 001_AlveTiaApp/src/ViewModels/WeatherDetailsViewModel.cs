/*
 * Shows current, hourly and daily weather and keeps them in one unit system chosen by the user.
 * LoadDataAsync reads the stored unit setting, fetches data from IWeatherService, turns wind
 * speeds into km/h and, if the setting is imperial, converts everything once at the end.
 * ToggleUnits saves the opposite unit setting and broadcasts UnitSystemChangedMessage. The handler
 * registered in the constructor receives that message, also when this instance sent it, and
 * converts the displayed values in place. IsImperial is the shared state that says which units the
 * stored numbers are in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AlveTia.App.Messages;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTia.App.ViewModels
{
    public partial class WeatherDetailsViewModel : ObservableObject
    {
        /// <summary>
        /// Each settings read or write opens its own short-lived scope, so a TalraRaDbContext is
        /// never held by this view model between calls.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IWeatherService _weatherService;

        [ObservableProperty]
        private WeatherData? _currentWeather;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isImperial;

        [ObservableProperty]
        private bool _hasError;

        [ObservableProperty]
        private string _errorMessage = "";

        [ObservableProperty]
        private bool _isRetrying;

        /// <summary>
        /// Computed from IsImperial, so each place that changes IsImperial also raises change
        /// notifications for WindUnit and TempUnit by hand.
        /// </summary>
        public string WindUnit => IsImperial ? "mph" : "KM/h";
        public string TempUnit => IsImperial ? "F" : "C";

        /// <summary>
        /// Both collections are created once and never replaced, so views bound to them keep
        /// working. Only their contents are cleared and refilled.
        /// </summary>
        public ObservableCollection<HourlyForecast> HourlyForecast { get; } = new();
        public ObservableCollection<DailyForecast> DailyForecast { get; } = new();

        public WeatherDetailsViewModel(IWeatherService weatherService, IServiceScopeFactory scopeFactory)
        {
            _weatherService = weatherService;
            _scopeFactory = scopeFactory;
            
            // Any message value other than "imperial" counts as metric.
            WeakReferenceMessenger.Default.Register<UnitSystemChangedMessage>(this, (r, m) =>
            {
                bool newIsImperial = m.Value == "imperial";
                // Converting only when the unit system really changes stops the same values from
                // being converted twice. This matters when a message repeats the current setting,
                // or when IsImperial was already set by LoadDataAsync.
                if (IsImperial != newIsImperial)
                {
                    IsImperial = newIsImperial;
                    OnPropertyChanged(nameof(WindUnit));
                    OnPropertyChanged(nameof(TempUnit));
                    if (IsImperial) ConvertDataToImperial();
                    else ConvertDataToMetric();
                }
            });
        }

        /// <summary>
        /// Error state is reset before fetching, so a failed earlier load does not linger on
        /// screen. Any exception thrown inside the try block becomes HasError and ErrorMessage
        /// rather than reaching the caller.
        /// </summary>
        public async Task LoadDataAsync()
        {
            IsLoading = true;
            HasError = false;
            ErrorMessage = "";

            try
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
                    var settings = await db.SiteSettings.FirstOrDefaultAsync();
                    if (settings != null)
                    {
                        // This sets only the unit flag. The numbers fetched below arrive in metric
                        // and are converted at the end of the method, so the displayed data must
                        // not be converted here.
                        IsImperial = settings.WeatherUnits == "imperial";
                        OnPropertyChanged(nameof(WindUnit));
                        OnPropertyChanged(nameof(TempUnit));
                    }
                }
                var weather = await _weatherService.GetCurrentWeatherAsync();
                if (weather != null)
                {
                    // A new object is assigned instead of editing the fetched one, so
                    // CurrentWeather raises a change notification. For example, a wind speed of 5
                    // m/s is multiplied by 3.6 and becomes 18 km/h.
                    CurrentWeather = new WeatherData
                    {
                        Timestamp = weather.Timestamp,
                        Temperature = weather.Temperature,
                        FeelsLike = weather.FeelsLike,
                        Humidity = weather.Humidity,
                        Description = weather.Description,
                        Icon = weather.Icon,
                        WindSpeed = weather.WindSpeed * 3.6, // m/s to km/h for display
                        WindDeg = weather.WindDeg,
                        WindGust = weather.WindGust * 3.6  // m/s to km/h for display
                    };
                }
                else
                {
                    CurrentWeather = null;
                }
                
                // Each early return below leaves the hourly and daily collections as they were
                // from the previous load. The finally block also sets IsLoading to false.
                if (CurrentWeather == null)
                {
                    HasError = true;
                    ErrorMessage = "Unable to fetch weather data. Please check your internet connection or API key.";
                    IsLoading = false;
                    return;
                }

                // The service reports some failures as a WeatherData whose Description holds a
                // fixed marker string. These markers are compared exactly and shown as messages
                // that point to Settings.
                if (CurrentWeather.Description == "Invalid API Key")
                {
                    HasError = true;
                    ErrorMessage = "Weather API key is invalid. Please update your API key in Settings.";
                    IsLoading = false;
                    return;
                }

                if (CurrentWeather.Description == "Set Location")
                {
                    HasError = true;
                    ErrorMessage = "Location not configured. Please set your latitude and longitude in Settings.";
                    IsLoading = false;
                    return;
                }

                var hourly = await _weatherService.GetHourlyForecastAsync();
                HourlyForecast.Clear();
                // Timestamps are compared with UtcNow before they are turned into local time for
                // display, so the filter works on the values exactly as the service returned them.
                var now = DateTime.UtcNow;
                // Show only future hours
                foreach (var h in hourly.Where(x => x.Timestamp > now))
                {
                    var forecastItem = new HourlyForecast
                    {
                        Timestamp = h.Timestamp.ToLocalTime(),
                        Temperature = h.Temperature, // Already in metric from service
                        Description = h.Description,
                        Icon = h.Icon,
                        Pop = h.Pop,
                        WindSpeed = h.WindSpeed * 3.6 // m/s to km/h for display 
                    };
                    HourlyForecast.Add(forecastItem);
                }

                // Daily entries are not filtered by date. Each one returned is shown, and its wind
                // speed is turned from m/s into km/h.
                var daily = await _weatherService.GetDailyForecastAsync();
                DailyForecast.Clear();
                foreach (var d in daily)
                {
                    DailyForecast.Add(new DailyForecast
                    {
                        Date = d.Date,
                        TempMin = d.TempMin,
                        TempMax = d.TempMax,
                        Description = d.Description,
                        Icon = d.Icon,
                        Pop = d.Pop,
                        WindSpeed = d.WindSpeed * 3.6 // m/s to km/h for display
                    });
                }

                // If already imperial, convert data to imperial
                if (IsImperial)
                {
                    // The metric values built above are converted only once. For example, 18 km/h
                    // times 0.621371 gives about 11.18 mph.
                    ConvertDataToImperial();
                }
            }
            catch (Exception ex)
            {
                HasError = true;
                ErrorMessage = $"An error occurred while loading weather data: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Navigation goes through the messenger using the "Dashboard" key. Because the method is
        /// static, it does not use this instance.
        /// </summary>
        [RelayCommand]
        private static void GoBack()
        {
            WeakReferenceMessenger.Default.Send<NavigateToPageMessage>(new NavigateToPageMessage("Dashboard"));
        }

        [RelayCommand]
        private async Task Refresh()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// IsRetrying is set to true only for the length of the reload. LoadDataAsync handles
        /// exceptions that happen inside its try block, so that path does not skip the reset below.
        /// </summary>
        [RelayCommand]
        private async Task Retry()
        {
            IsRetrying = true;
            await LoadDataAsync();
            IsRetrying = false;
        }

        /// <summary>
        /// The unit flag is not changed here. The message sent at the end reaches this view model's
        /// own handler, which flips IsImperial and converts the data. If no settings row exists,
        /// nothing is saved, but the message is still sent.
        /// </summary>
        [RelayCommand]
        private async Task ToggleUnits()
        {
            var newUnits = IsImperial ? "metric" : "imperial";
            
            // Persist the new unit setting to the database
            using (var scope = _scopeFactory.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
                var settings = await db.SiteSettings.FirstOrDefaultAsync();
                if (settings != null)
                {
                    settings.WeatherUnits = newUnits;
                    await db.SaveChangesAsync();
                }
            }
            
            // Send message to update UI across all pages
            WeakReferenceMessenger.Default.Send(new UnitSystemChangedMessage(newUnits));
        }

        /// <summary>
        /// Goes from metric to imperial: °C times 9/5 plus 32, so 20 °C becomes 68 °F; wind km/h
        /// times 0.621371. The caller must make sure the data is currently metric, because calling
        /// this twice would convert the values twice.
        /// </summary>
        private void ConvertDataToImperial()
        {
            // Update Current Weather
            if (CurrentWeather != null)
            {
                // Building a replacement object makes the CurrentWeather setter raise its change
                // notification for bound views.
                var updatedCurrent = new WeatherData
                {
                    Timestamp = CurrentWeather.Timestamp,
                    Description = CurrentWeather.Description,
                    Icon = CurrentWeather.Icon,
                    Humidity = CurrentWeather.Humidity,
                    WindDeg = CurrentWeather.WindDeg,
                    WindGust = CurrentWeather.WindGust,
                    Temperature = (CurrentWeather.Temperature * 9.0 / 5.0) + 32.0,
                    FeelsLike = (CurrentWeather.FeelsLike * 9.0 / 5.0) + 32.0,
                    WindSpeed = CurrentWeather.WindSpeed * 0.621371
                };
                CurrentWeather = updatedCurrent;
            }

            // Update Hourly
            var updatedHourly = new List<HourlyForecast>();
            // New items are first gathered in a separate list, because changing an
            // ObservableCollection while iterating over it throws InvalidOperationException.
            foreach (var h in HourlyForecast)
            {
                updatedHourly.Add(new HourlyForecast
                {
                    Timestamp = h.Timestamp,
                    Description = h.Description,
                    Icon = h.Icon,
                    Pop = h.Pop,
                    Temperature = (h.Temperature * 9.0 / 5.0) + 32.0,
                    WindSpeed = h.WindSpeed * 0.621371
                });
            }
            // Clearing and then re-adding fires Reset and Add notifications, so bound lists redraw
            // with the converted items.
            HourlyForecast.Clear();
            foreach (var h in updatedHourly) HourlyForecast.Add(h);

            // Update Daily
            var updatedDaily = new List<DailyForecast>();
            foreach (var d in DailyForecast)
            {
                updatedDaily.Add(new DailyForecast
                {
                    Date = d.Date,
                    Description = d.Description,
                    Icon = d.Icon,
                    Pop = d.Pop,
                    TempMin = (d.TempMin * 9.0 / 5.0) + 32.0,
                    TempMax = (d.TempMax * 9.0 / 5.0) + 32.0,
                    WindSpeed = d.WindSpeed * 0.621371
                });
            }
            DailyForecast.Clear();
            foreach (var d in updatedDaily) DailyForecast.Add(d);
        }

        /// <summary>
        /// Exact inverse of ConvertDataToImperial: 68 °F gives (68 − 32) × 5/9 = 20 °C, and wind is
        /// divided by 0.621371. A round trip can differ only by floating-point rounding.
        /// </summary>
        private void ConvertDataToMetric()
        {
            // Convert back from Imperial to Metric
            if (CurrentWeather != null)
            {
                var updatedCurrent = new WeatherData
                {
                    Timestamp = CurrentWeather.Timestamp,
                    Description = CurrentWeather.Description,
                    Icon = CurrentWeather.Icon,
                    Humidity = CurrentWeather.Humidity,
                    WindDeg = CurrentWeather.WindDeg,
                    WindGust = CurrentWeather.WindGust,
                    Temperature = (CurrentWeather.Temperature - 32.0) * 5.0 / 9.0,
                    FeelsLike = (CurrentWeather.FeelsLike - 32.0) * 5.0 / 9.0,
                    WindSpeed = CurrentWeather.WindSpeed / 0.621371
                };
                CurrentWeather = updatedCurrent;
            }

            // The same copy-then-refill approach as in ConvertDataToImperial, so the collection is
            // not changed while it is being enumerated.
            var updatedHourly = new List<HourlyForecast>();
            foreach (var h in HourlyForecast)
            {
                updatedHourly.Add(new HourlyForecast
                {
                    Timestamp = h.Timestamp,
                    Description = h.Description,
                    Icon = h.Icon,
                    Pop = h.Pop,
                    Temperature = (h.Temperature - 32.0) * 5.0 / 9.0,
                    WindSpeed = h.WindSpeed / 0.621371
                });
            }
            HourlyForecast.Clear();
            foreach (var h in updatedHourly) HourlyForecast.Add(h);

            var updatedDaily = new List<DailyForecast>();
            foreach (var d in DailyForecast)
            {
                updatedDaily.Add(new DailyForecast
                {
                    Date = d.Date,
                    Description = d.Description,
                    Icon = d.Icon,
                    Pop = d.Pop,
                    TempMin = (d.TempMin - 32.0) * 5.0 / 9.0,
                    TempMax = (d.TempMax - 32.0) * 5.0 / 9.0,
                    WindSpeed = d.WindSpeed / 0.621371
                });
            }
            DailyForecast.Clear();
            foreach (var d in updatedDaily) DailyForecast.Add(d);
        }
    }
}
