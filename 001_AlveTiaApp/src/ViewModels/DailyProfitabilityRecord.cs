/*
 * Holds one day's profitability figures as a plain mutable record with no logic of its own, so
 * every value comes from whoever builds it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.App.Services;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using SkiaSharp;

namespace AlveTia.App.ViewModels;

/// <summary>
/// Daily profitability record for export.
/// </summary>
public sealed class DailyProfitabilityRecord
{
    public DateTime DateLocal { get; set; }
    public double RevenueUsd { get; set; }
    public double PowerCostUsd { get; set; }
    public double GridBonusUsd { get; set; }
    public double ProfitUsd { get; set; }
    /// <summary>
    /// Hex color string that keeps this default unless a caller assigns another, since nothing here
    /// derives it from ProfitUsd.
    /// </summary>
    public string ProfitColor { get; set; } = "#3C9A28";
}
