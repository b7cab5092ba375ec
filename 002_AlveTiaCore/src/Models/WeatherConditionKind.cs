/*
 * Weather condition categories, where Unknown is the default value zero.
 */
namespace AlveTia.Core.Models;

public enum WeatherConditionKind
{
    Unknown,
    Clear,
    Clouds,
    Fog,
    Drizzle,
    Rain,
    Snow,
    Sleet,
    FreezingRain,
    Thunderstorm
}
