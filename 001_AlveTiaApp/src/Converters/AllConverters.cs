/*
 * Value converters for WPF bindings map booleans to numbers and visibility, a device collection to
 * visibility, a price status to a brush, and a weather icon code to vector geometry. Each class
 * stands alone and keeps no state between calls, so one instance can serve many bindings. Only the
 * two boolean converters implement ConvertBack; the others throw if a binding tries to write back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using AlveTia.App.ViewModels;
using AlveTia.Core.Interfaces;

namespace AlveTia.App.Converters;

/// <summary>
/// Converts boolean values to double values
/// </summary>
public class BooleanToDoubleConverter : IValueConverter
{
    /// <summary>
    /// Returns the second number from the parameter for true and the first for false, e.g.
    /// parameter "0.3,1" maps true to 1 and false to 0.3. A parameter without exactly two parseable
    /// parts falls back to 1.0/0.0, and any non-bool value gives 0.0. The parts are parsed by
    /// double.TryParse with the thread's current culture, not the culture argument.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            // Parameter format: "FalseValue,TrueValue" e.g., "0,1"
            if (parameter?.ToString() is string paramStr && !string.IsNullOrEmpty(paramStr))
            {
                var parts = paramStr.Split(',');
                if (parts.Length == 2 && double.TryParse(parts[0], out var falseValue) && double.TryParse(parts[1], out var trueValue))
                {
                    return boolValue ? trueValue : falseValue;
                }
            }
            return boolValue ? 1.0 : 0.0;
        }
        return 0.0;
    }

    /// <summary>
    /// Picks whichever of the two parameter values the input is nearer: with "0.3,1" an input of
    /// 0.7 is 0.3 from 1 and 0.4 from 0.3, so it returns true. An exact midpoint returns false
    /// because the comparison is strict. Non-double input gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is double doubleValue)
        {
            // Parameter format: "FalseValue,TrueValue" e.g., "0,1"
            if (parameter?.ToString() is string paramStr && !string.IsNullOrEmpty(paramStr))
            {
                var parts = paramStr.Split(',');
                if (parts.Length == 2 && double.TryParse(parts[0], out var falseValue) && double.TryParse(parts[1], out var trueValue))
                {
                    // Return true if the value is closer to TrueValue
                    return Math.Abs(doubleValue - trueValue) < Math.Abs(doubleValue - falseValue);
                }
            }
            // Default: return true if value is not 0
            return doubleValue != 0.0;
        }
        return false;
    }
}

/// <summary>
/// Converts bool to Visibility (including support for int > 0)
/// </summary>
public class BoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Positive integers count as true, so counts can drive visibility directly: 3 shows the
        // element, while 0 or -1 collapse it, as do null and any other type.
        if (value is bool v && v || value is int i && i > 0)
            return Visibility.Visible;

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only Visible maps back to true; Hidden and Collapsed both give false.
        return value is Visibility v && v == Visibility.Visible;
    }
}

/// <summary>
/// Converts a collection of DeviceRowViewModel to Visibility
/// Returns Visible if at least one device has IsGigaAir = true
/// </summary>
public class HasGigaAirDevicesConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Any sequence typed as IEnumerable of DeviceRowViewModel qualifies; an empty sequence,
        // null or another type all give Collapsed.
        if (value is IEnumerable<DeviceRowViewModel> devices)
        {
            var deviceList = devices.ToList();
            return deviceList.Any(d => d.IsGigaAir) ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

/// <summary>
/// Converts price status to color brush
/// </summary>
public class PriceStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A new brush is built on each call. Good and High share one color, MustRun has its own,
        // and every other status falls to the default arm; a non-PriceStatus value returns the
        // gray system brush.
        if (value is PriceStatus status)
        {
            return status switch
            {
                PriceStatus.MustRun => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5555")),
                PriceStatus.Good => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD700")),
                PriceStatus.High => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD700")),
                _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C9A28"))
            };
        }
        return Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
/// <summary>
/// Converts Weather Icon String to SVG Geometry Object (OWM codes)
/// </summary>
public class WeatherPathConverter : IValueConverter
{
    /// <summary>
    /// Path strings in WPF path markup syntax, turned into Geometry by Geometry.Parse each time
    /// Convert runs. The rain, snow and bolt shapes repeat the cloud outline and add strokes below
    /// it, so a change to the cloud outline has to be copied into all four strings.
    /// </summary>
    private const string SunPath = "M12,7 A5,5 0 0,1 17,12 A5,5 0 0,1 12,17 A5,5 0 0,1 7,12 A5,5 0 0,1 12,7 M12,2 L12,4 M12,20 L12,22 M2,12 L4,12 M20,12 L22,12 M4.93,4.93 L6.34,6.34 M17.66,17.66 L19.07,19.07 M4.93,19.07 L6.34,17.66 M17.66,6.34 L19.07,4.93";
    private const string MoonPath = "M12 20A9 9 0 1 0 12 2A7 7 0 1 1 12 20";
    
    // Cloud
    private const string CloudPath = "M17.5,19 C19.9853,19 22,16.9853 22,14.5 C22,12.132 20.177,10.244 17.859,10.035 C17.47,6.634 14.58,4 11,4 C6.946,4 3.737,7.026 3.284,10.96 C1.428,11.516 0.05,13.25 0.05,15.25 C0.05,17.874 2.176,20 4.8,20 L17.5,20 Z";
    
    // Cloud + Sun
    private const string CloudSunPath = "M6 14C6 11.2386 8.23858 9 11 9C11.5034 9 11.9839 9.09458 12.4284 9.27C12.9135 7.18 14.73 5.6 16.9 5.6C16.96 5.6 17.02 5.6 17.09 5.61C17.03 5.31 17 5 17 4.7C17 2.1 19.1 0 21.7 0C24.3 0 26.4 2.1 26.4 4.7C26.4 5.3 26.29 5.86 26.09 6.38C27.97 7.07 29.3 8.86 29.3 10.98C29.3 12.35 28.79 13.58 27.93 14.5H29C31.2091 14.5 33 16.2909 33 18.5C33 20.7091 31.2091 22.5 29 22.5H11C8.23858 22.5 6 20.2614 6 17.5V14ZM26.4 4.7C26.4 4.6 26.4 4.5 26.4 4.4C26.3 3.1 25.26 2.1 24 2.1C22.74 2.1 21.7 3.14 21.7 4.4C21.7 5.66 22.74 6.7 24 6.7C24.4 6.7 24.8 6.6 25.1 6.4C25.9 5.5 26.4 4.6 26.4 4.7Z";

    // Cloud + Rain
    private const string RainPath = "M17.5,19 C19.9853,19 22,16.9853 22,14.5 C22,12.132 20.177,10.244 17.859,10.035 C17.47,6.634 14.58,4 11,4 C6.946,4 3.737,7.026 3.284,10.96 C1.428,11.516 0.05,13.25 0.05,15.25 C0.05,17.874 2.176,20 4.8,20 L17.5,20 Z M8,22 L6,25 M12,22 L10,25 M16,22 L14,25"; // Cloud + Rain Drops

    // Cloud + Snow
    private const string SnowPath = "M17.5,19 C19.9853,19 22,16.9853 22,14.5 C22,12.132 20.177,10.244 17.859,10.035 C17.47,6.634 14.58,4 11,4 C6.946,4 3.737,7.026 3.284,10.96 C1.428,11.516 0.05,13.25 0.05,15.25 C0.05,17.874 2.176,20 4.8,20 L17.5,20 Z M7,23 L9,23 M8,22 L8,24 M13,23 L15,23 M14,22 L14,24 M19,23 L21,23 M20,22 L20,24"; // Cloud + Snowflakes

    // Cloud + Bolt
    private const string BoltPath = "M17.5,19 C19.9853,19 22,16.9853 22,14.5 C22,12.132 20.177,10.244 17.859,10.035 C17.47,6.634 14.58,4 11,4 C6.946,4 3.737,7.026 3.284,10.96 C1.428,11.516 0.05,13.25 0.05,15.25 C0.05,17.874 2.176,20 4.8,20 L17.5,20 Z M11,21 L8,26 H12 L10,31 L15,25 H11 L13,21 Z";

    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Matches on the first two characters with ordinal comparison, so "10d" and "10n" both
        // give the rain shape and the suffix matters only for the clear-sky case. Codes matching
        // no prefix get the sun shape; a non-string value returns null.
        if (value is string iconCode)
        {
            // OpenWeatherMap Codes
            if (iconCode.StartsWith("01", StringComparison.Ordinal)) // Clear
            {
                // Only a trailing 'd' gives the sun, so "01n" or any other suffix draws the moon.
                return Geometry.Parse(iconCode.EndsWith('d') ? SunPath : MoonPath);
            }
            if (iconCode.StartsWith("02", StringComparison.Ordinal)) // Few Clouds
            {
                return Geometry.Parse(iconCode.EndsWith('d') ? CloudPath : CloudPath); // Use same cloud path for both
            }
            if (iconCode.StartsWith("03", StringComparison.Ordinal) || iconCode.StartsWith("04", StringComparison.Ordinal)) // Scattered/Broken Clouds
            {
                return Geometry.Parse(CloudPath);
            }
            if (iconCode.StartsWith("09", StringComparison.Ordinal) || iconCode.StartsWith("10", StringComparison.Ordinal)) // Rain/Shower
            {
                return Geometry.Parse(RainPath);
            }
            if (iconCode.StartsWith("11", StringComparison.Ordinal)) // Thunderstorm
            {
                return Geometry.Parse(BoltPath);
            }
            if (iconCode.StartsWith("13", StringComparison.Ordinal)) // Snow
            {
                return Geometry.Parse(SnowPath);
            }
            if (iconCode.StartsWith("50", StringComparison.Ordinal)) // Fog
            {
                return Geometry.Parse(CloudPath); // Fallback
            }
            
            return Geometry.Parse(SunPath); // Fallback
        }
        return null;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
