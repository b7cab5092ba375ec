namespace AlveTia.App.ViewModels;

/// <summary>
/// Simple value-semantic record representing a time zone ID and its
/// display name.
/// </summary>
public sealed record TimeZoneOption(string Id, string DisplayName);
