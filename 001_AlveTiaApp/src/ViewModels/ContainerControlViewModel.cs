/*
 * Backs a device control dialog by holding a device's telemetry and its editable setpoints, and
 * sending each change through the control service. The constructor fills the name and IP.
 * LoadTelemetryAsync then fills the readings and the controls from one telemetry object and sets
 * the online flag. Each command calls one service method and updates local state only when the
 * service returns true; it reports the outcome through ErrorMessage and CustomMessageBox. The
 * computed display properties depend on IsCelsius, IsFanAutoMode, IsOnline and CurrentPower, and
 * the view only hears that they changed when RefreshAllComputedProperties runs. Any new code that
 * changes those four values must call it too.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.App.Helpers;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services;
using System;
using System.Threading.Tasks;
using System.Windows; // Para MessageBoxButton y MessageBoxImage


namespace AlveTia.App.ViewModels;


/// <summary>
/// ViewModel para el modal de control de dispositivo Container.
/// Maneja propiedades de observación, comandos de control y animaciones.
/// </summary>
public partial class ContainerControlViewModel : ObservableObject
{
    // ===== FIELDS =====
    private readonly Device _device;
    /// <summary>
    /// Both fields are set once in the constructor and are never null afterwards. Every command and
    /// the telemetry load pass _device to _controlService.
    /// </summary>
    private readonly GigaAirControlService _controlService;


    // ===== PROPERTIES OBSERVABLES =====
    // [ObservableProperty] de CommunityToolkit.Mvvm genera las propiedades que notifican cambios


    [ObservableProperty]
    private string _deviceName = string.Empty;


    [ObservableProperty]
    private string _deviceIp = string.Empty;


    /// <summary>
    /// Every service call sets this to true first and resets it in a finally block, so it returns
    /// to false even when the call throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;


    /// <summary>
    /// Each operation clears this at its start, so it only ever holds the most recent failure. A
    /// successful call leaves it empty.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;


    // Controles de mando del dueño
    [ObservableProperty]
    private int _fanSpeed;


    /// <summary>
    /// This stays true until the first telemetry load replaces it. It drives FanModeText,
    /// IsManualMode, AutoButtonBackground and AutoButtonBrush.
    /// </summary>
    [ObservableProperty]
    private bool _isFanAutoMode = true;


    /// <summary>
    /// MinTemp and MaxTemp are held in whatever scale IsCelsius selects. The setpoint commands
    /// convert them to Celsius before sending.
    /// </summary>
    [ObservableProperty]
    private double _minTemp;


    [ObservableProperty]
    private double _maxTemp;


    /// <summary>
    /// IsCelsius sets the unit of MinTemp, MaxTemp, CurrentTemp1 and CurrentTemp2.
    /// ToggleTemperatureScale converts all four whenever it flips.
    /// </summary>
    [ObservableProperty]
    private bool _isCelsius = true;


    // Telemetría (lectura-only)
    [ObservableProperty]
    private double _currentTemp1;


    [ObservableProperty]
    private double _currentTemp2;


    [ObservableProperty]
    private int _currentFanSpeed;


    [ObservableProperty]
    private double _currentPower;


    [ObservableProperty]
    private string _alarmCodes = string.Empty;


    /// <summary>
    /// MinValue stands for "never loaded" until a successful telemetry read sets the timestamp.
    /// </summary>
    [ObservableProperty]
    private DateTime _lastUpdated = DateTime.MinValue;


    /// <summary>
    /// Only LoadTelemetryAsync writes this. It is true when the service returns an object, and
    /// false on null or on an exception.
    /// </summary>
    [ObservableProperty]
    private bool _isOnline;


    // Propiedades COMPUTADAS (sin [ObservableProperty] porque se calculan)
    // Estas propiedades DEBEN notificar cambios cuando se actualizan las propiedades reales
    // Se actualizan manualmente con RefreshAllComputedProperties()
    public string TemperatureScale => IsCelsius ? "C" : "F";
    public string FanModeText => IsFanAutoMode ? "Auto" : "Manual";
    public string StatusColor => IsOnline ? "#3C9A28" : "#555555";
    public string StatusText => IsOnline ? "Connected" : "Offline";
    public bool IsManualMode => !IsFanAutoMode;
    /// <summary>
    /// TemperatureUnit just forwards TemperatureScale, so both yield "C" or "F" from the same flag.
    /// </summary>
    public string TemperatureUnit => TemperatureScale;
    public string TemperatureScaleButtonText => IsCelsius ? "Celsius" : "Fahrenheit";
    public string TemperatureScaleButtonBackground => IsCelsius ? "#3C9A28" : "#0066CC";
    public string AutoButtonBackground => IsFanAutoMode ? "#3C9A28" : "#404040";
    /// <summary>
    /// The test is CurrentPower &gt; 0, so a reading of zero and a negative reading get the same
    /// second color.
    /// </summary>
    public string PowerColor => CurrentPower > 0 ? "#3C9A28" : "#808080";
    
    // Propiedades Brush para soporte de Style Setters (SolidColorBrush no se puede usar en Value= directo)
    public System.Windows.Media.SolidColorBrush StatusColorBrush => IsOnline 
        ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3C9A28"))
        : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#555555"));
    
    /// <summary>
    /// Each brush getter builds a new SolidColorBrush on every read. It parses the hex string with
    /// ColorConverter and casts the returned object to Color, so the view receives a fresh instance
    /// after each refresh.
    /// </summary>
    public System.Windows.Media.SolidColorBrush AutoButtonBrush => IsFanAutoMode
        ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3C9A28"))
        : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#404040"));
    
    public System.Windows.Media.SolidColorBrush TemperatureScaleButtonBrush => IsCelsius
        ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3C9A28"))
        : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0066CC"));
    
    /// <summary>
    /// PowerColorBrush uses the same &gt; 0 rule as PowerColor, so the string and the brush always
    /// agree.
    /// </summary>
    public System.Windows.Media.SolidColorBrush PowerColorBrush => CurrentPower > 0
        ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3C9A28"))
        : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));


    // ===== CONSTRUCTOR =====
    public ContainerControlViewModel(Device device, GigaAirControlService controlService)
    {
        // The null guards let every later member use both fields without checks.
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _controlService = controlService ?? throw new ArgumentNullException(nameof(controlService));
        
        // The name and IP are copied once here. A later change to the Device's properties does not
        // reach DeviceName or DeviceIp.
        DeviceName = device.Name;
        DeviceIp = device.IpAddress;
    }


    // ===== INITIALIZATION =====
    public async Task LoadTelemetryAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            // Both the loading flag and the cleared error are in place before this await, so the
            // view shows the busy state for the whole round trip.
            var telemetry = await _controlService.GetTelemetryAsync(_device);
            
            // A null result marks the device offline, but it keeps every previously loaded reading
            // and setpoint as it was.
            if (telemetry != null)
            {
                CurrentTemp1 = telemetry.CurrentTemp1;
                CurrentTemp2 = telemetry.CurrentTemp2;
                CurrentFanSpeed = telemetry.FanSpeed;
                CurrentPower = telemetry.Power;
                AlarmCodes = telemetry.AlarmCodes;
                LastUpdated = telemetry.Timestamp;
                
                // Inicializar controles de mando con valores actuales
                FanSpeed = telemetry.ManualFanSpeed;
                // A true FanMode in the telemetry is taken to mean automatic fan control.
                IsFanAutoMode = telemetry.FanMode;
                MinTemp = telemetry.MinTemp;
                MaxTemp = telemetry.MaxTemp;
                // The comparison ignores case, so "Celsius" and "CELSIUS" both select Celsius. A
                // null TempScale makes the ?. yield null and the comparison false, which selects
                // Fahrenheit.
                IsCelsius = telemetry.TempScale?.ToLowerInvariant() == "celsius";
                IsOnline = true;
                
                // CRÍTICO: Disparar cambios en propiedades computadas después de actualizar
                RefreshAllComputedProperties();
            }
            else
            {
                IsOnline = false;
                RefreshAllComputedProperties();
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is kept. The readings from the last successful load stay
            // on screen beside the offline status.
            ErrorMessage = $"Failed to load telemetry: {ex.Message}";
            IsOnline = false;
            RefreshAllComputedProperties();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Raises PropertyChanged for all fourteen computed names at once, even those whose inputs did
    /// not change. Each brush is therefore rebuilt on every refresh.
    /// </summary>
    private void RefreshAllComputedProperties()
    {
        OnPropertyChanged(nameof(TemperatureScale));
        OnPropertyChanged(nameof(FanModeText));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsManualMode));
        OnPropertyChanged(nameof(TemperatureUnit));
        OnPropertyChanged(nameof(TemperatureScaleButtonText));
        OnPropertyChanged(nameof(TemperatureScaleButtonBackground));
        OnPropertyChanged(nameof(AutoButtonBackground));
        OnPropertyChanged(nameof(PowerColor));
        
        // Disparar cambios en propiedades Brush para los Style Setters
        OnPropertyChanged(nameof(StatusColorBrush));
        OnPropertyChanged(nameof(AutoButtonBrush));
        OnPropertyChanged(nameof(TemperatureScaleButtonBrush));
        OnPropertyChanged(nameof(PowerColorBrush));
    }


    // ===== RELAY COMANDOS =====


    [RelayCommand]
    private async Task SetFanSpeed()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            
            // Capturar valor directamente de ViewModel.FanSpeed
            bool success = await _controlService.SetFanSpeedAsync(_device, FanSpeed);
            
            // On success the reading is mirrored locally from the requested value, without reading
            // telemetry again. PowerColor is not refreshed because CurrentPower is untouched.
            if (success)
            {
                CurrentFanSpeed = FanSpeed;
                // Mostrar mensaje personalizado estilo unificado
                CustomMessageBox.Show(
                    $"Fan speed set to {FanSpeed}%",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                ErrorMessage = $"Failed to set fan speed";
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // This handler must come before the general Exception handler, since C# rejects a more
            // specific catch after a general one. Out-of-range values get a warning box instead of
            // an error box.
            ErrorMessage = ex.Message;
            CustomMessageBox.Show(ex.Message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error: {ex.Message}";
            CustomMessageBox.Show($"Error setting fan speed:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }


    /// <summary>
    /// Exposed to the view as ToggleFanModeCommand. The inverted mode is computed up front, and
    /// IsFanAutoMode flips only after the service confirms.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFanMode()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            
            // Usar el valor directo de ViewModel.IsFanAutoMode
            bool newMode = !IsFanAutoMode;
            bool success = await _controlService.SetFanModeAsync(_device, newMode);
            
            if (success)
            {
                IsFanAutoMode = newMode;
                RefreshAllComputedProperties();  // ← IMPORTANTE: Actualizar colores y textos del botón
                CustomMessageBox.Show(
                    $"Fan mode changed to {(newMode ? "Auto" : "Manual")}",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ErrorMessage = $"Failed to change fan mode";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error: {ex.Message}";
            CustomMessageBox.Show($"Error changing fan mode:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }


    [RelayCommand]
    private async Task SetMinTemp()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            
            // Capturar valor directamente de ViewModel.MinTemp
            double tempToSet = IsCelsius ? MinTemp : ConvertFahrenheitToCelsius(MinTemp);
            // In Fahrenheit mode a MinTemp of 50 is sent as (50 - 32) * 5 / 9 = 10, so the service
            // always receives Celsius. Unlike SetFanSpeed, success shows no message box.
            bool success = await _controlService.SetMinTempAsync(_device, tempToSet);
            
            if (!success)
            {
                ErrorMessage = $"Failed to set minimum temperature";
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            ErrorMessage = ex.Message;
            CustomMessageBox.Show(ex.Message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error: {ex.Message}";
            CustomMessageBox.Show($"Error setting minimum temperature:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }


    [RelayCommand]
    private async Task SetMaxTemp()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            
            // Capturar valor directamente de ViewModel.MaxTemp
            double tempToSet = IsCelsius ? MaxTemp : ConvertFahrenheitToCelsius(MaxTemp);
            // Converts the same way as SetMinTemp. For example, 95 °F is sent as 35. A false
            // result only sets ErrorMessage.
            bool success = await _controlService.SetMaxTempAsync(_device, tempToSet);
            
            if (!success)
            {
                ErrorMessage = $"Failed to set maximum temperature";
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            ErrorMessage = ex.Message;
            CustomMessageBox.Show(ex.Message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error: {ex.Message}";
            CustomMessageBox.Show($"Error setting maximum temperature:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }


    /// <summary>
    /// Asks the device to switch scale first, and only on success converts the four local
    /// temperatures and flips IsCelsius.
    /// </summary>
    [RelayCommand]
    private async Task ToggleTemperatureScale()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            
            // Calcular nuevo scale ANTES de cambiar el estado
            string newScale = IsCelsius ? "fahrenheit" : "celsius";
            
            // If this returns false or throws, the local values and IsCelsius are left as they
            // were, so the display stays consistent with the old scale.
            bool success = await _controlService.SetTempScaleAsync(_device, newScale);
            
            // The branch is chosen from IsCelsius before it flips. Flipping first would run the
            // opposite conversion on every value. CurrentFanSpeed and CurrentPower have no unit
            // here and are not converted.
            if (success)
            {
                // Conversión interna usando valores exactos
                if (IsCelsius)
                {
                    // Cambiar de Celsius a Fahrenheit
                    MinTemp = ConvertCelsiusToFahrenheit(MinTemp);
                    MaxTemp = ConvertCelsiusToFahrenheit(MaxTemp);
                    CurrentTemp1 = ConvertCelsiusToFahrenheit(CurrentTemp1);
                    CurrentTemp2 = ConvertCelsiusToFahrenheit(CurrentTemp2);
                }
                else
                {
                    // Cambiar de Fahrenheit a Celsius
                    MinTemp = ConvertFahrenheitToCelsius(MinTemp);
                    MaxTemp = ConvertFahrenheitToCelsius(MaxTemp);
                    CurrentTemp1 = ConvertFahrenheitToCelsius(CurrentTemp1);
                    CurrentTemp2 = ConvertFahrenheitToCelsius(CurrentTemp2);
                }
                
                // CRÍTICO: Cambiar IsCelsius DESPUÉS de todas las conversiones
                IsCelsius = !IsCelsius;
                
                RefreshAllComputedProperties();  // ← IMPORTANTE: Actualizar indicadores de escala
                
                // IsCelsius has already flipped at this point, so the message names the new scale.
                CustomMessageBox.Show(
                    $"Temperature scale changed to {(IsCelsius ? "Celsius" : "Fahrenheit")}",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ErrorMessage = $"Failed to change temperature scale";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error: {ex.Message}";
            CustomMessageBox.Show($"Error changing temperature scale:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }


    /// <summary>
    /// Lets the view bind to LoadTelemetryCommand while other code can still await the public
    /// LoadTelemetryAsync directly.
    /// </summary>
    [RelayCommand]
    private async Task LoadTelemetry()
    {
        await LoadTelemetryAsync();
    }


    // ===== CONVERSIÓN DE TEMPERATURAS =====
    private static double ConvertCelsiusToFahrenheit(double celsius)
    {
        // The multiplication runs first on a double, so 9 / 5 is never evaluated as integer
        // division. For example, 25 °C gives 25 * 9 = 225, divided by 5 is 45, plus 32 is 77.
        return (celsius * 9 / 5) + 32;
    }


    private static double ConvertFahrenheitToCelsius(double fahrenheit)
    {
        // This is the inverse of the conversion above. For example, 212 °F gives 212 - 32 = 180,
        // times 5 is 900, divided by 9 is 100 °C.
        return (fahrenheit - 32) * 5 / 9;
    }
}
