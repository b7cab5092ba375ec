/*
 * Holds one device's phase balance figures for data binding. Each underscored field becomes a
 * generated public property that raises change notifications when set; for example, _phaseA
 * becomes PhaseA. The class computes nothing itself, so the imbalance, quality and recommendation
 * values are whatever the caller assigns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.App.Services;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

/// <summary>
/// Represents per‑device phase balance data for display in the Phase Balance page.
/// </summary>
public partial class PhaseBalanceItem : ObservableObject
{
    [ObservableProperty] private int _deviceId;
    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private double _phaseA;
    [ObservableProperty] private double _phaseB;
    [ObservableProperty] private double _phaseC;
    /// <summary>
    /// Shown until a caller assigns a zone.
    /// </summary>
    [ObservableProperty] private string _zoneName = "Unassigned";
    [ObservableProperty] private double _imbalancePercent;
    [ObservableProperty] private bool _isImbalanced;
    [ObservableProperty] private DateTime _lastSeen;
    [ObservableProperty] private double _voltageSpread;
    [ObservableProperty] private double _averageCurrent;
    [ObservableProperty] private double _powerFactor;
    [ObservableProperty] private int _qualityScore;
    [ObservableProperty] private string _qualityLabel = string.Empty;
    /// <summary>
    /// Neutral gray hex default, kept until a caller sets a quality color.
    /// </summary>
    [ObservableProperty] private string _qualityColor = "#888888";
    [ObservableProperty] private string _recommendation = string.Empty;

    // Heaviest/lightest phase labels
    [ObservableProperty] private string _heaviestPhase = "-";
    /// <summary>
    /// Both phase labels start as a dash placeholder until a caller fills them in.
    /// </summary>
    [ObservableProperty] private string _lightestPhase = "-";
}
