/*
 * Immutable outlet record whose computed properties turn its on/off state and readings into
 * display text.
 */
namespace AlveTia.App.ViewModels;

public sealed record ToolPduOutletRow(int Index, string Name, bool IsOn, double CurrentAmps, double PowerWatts)
{
    public string StatusText => IsOn ? "On" : "Off";

    public string CurrentDisplay => $"{CurrentAmps:F2} A";

    /// <summary>
    /// F0 rounds to whole watts, so 12.6 shows as "13 W".
    /// </summary>
    public string PowerDisplay => $"{PowerWatts:F0} W";
}
