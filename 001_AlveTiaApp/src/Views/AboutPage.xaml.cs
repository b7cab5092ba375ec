namespace AlveTia.App.Views;

/// <summary>
/// Custom version comparer for sorting releases
/// Delegates to AppVersionComparer in Core project
/// </summary>
public class VersionComparer : System.Collections.Generic.IComparer<string>
{
    public int Compare(string? x, string? y)
    {
        // Null handling and ordering rules come from AppVersionComparer, so any change there
        // changes release sorting here.
        return AlveTia.Core.Models.AppVersionComparer.Instance.Compare(x, y);
    }
}

/// <summary>
/// Represents a single release note entry
/// </summary>
public class ReleaseNote
{
    /// <summary>
    /// Defaults to empty rather than null so bindings and sorting never see a null version.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
