/*
 * Holds plain data for a dashboard. Two selectable item types use CommunityToolkit's
 * ObservableProperty fields, whose generated properties raise change notifications. Three export
 * classes nest, with a report holding series and each series holding timestamped points.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlveTia.App.ViewModels;

public partial class SelectableDevice : ObservableObject
{
    /// <summary>
    /// Id is a plain auto-property, so changing it raises no PropertyChanged, unlike the generated
    /// Name, IsSelected, IsOnline and StatusColor properties.
    /// </summary>
    public int Id { get; set; }
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isOnline;
    /// <summary>
    /// StatusColor starts as a grey hex string, and nothing in this class changes it when IsOnline
    /// changes.
    /// </summary>
    [ObservableProperty] private string _statusColor = "#888888";
}

public partial class SelectableZone : ObservableObject
{
    /// <summary>
    /// As in SelectableDevice, Id raises no change notification; only Name and IsSelected do.
    /// </summary>
    public int Id { get; set; }
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Every list here starts empty rather than null, so a new report or series can be iterated without
/// a null check.
/// </summary>
public sealed class ComparisonExportReport
{
    public DateTime GeneratedAt { get; set; }
    public string ComparisonKind { get; set; } = string.Empty;
    public string TimeRange { get; set; } = string.Empty;
    public string ViewMode { get; set; } = string.Empty;
    public DateTime StartTimeUtc { get; set; }
    public DateTime EndTimeUtc { get; set; }
    public List<ComparisonSeriesExport> Series { get; set; } = new();
}

public sealed class ComparisonSeriesExport
{
    public string Name { get; set; } = string.Empty;
    public int SampleCount { get; set; }
    public double AverageValue { get; set; }
    public double PeakValue { get; set; }
    public List<ComparisonPointExport> Points { get; set; } = new();
}

public sealed class ComparisonPointExport
{
    public DateTime Timestamp { get; set; }
    public double Value { get; set; }
    public double NormalizedValue { get; set; }
}
