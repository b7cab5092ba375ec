/*
 * Defines how data points become LiveCharts series plus matching axes for a chosen metric.
 */
using System;
using System.Collections.Generic;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using AlveTia.App.Enums;
using AlveTia.Core.Interfaces;

namespace AlveTia.App.Interfaces;

public interface IChartingService
{
    ISeries[] CreateSeries(IEnumerable<DataPoint> data, ChartMetric metric);

    /// <summary>
    /// X axes take a range string along with the window's start and end times.
    /// </summary>
    Axis[] CreateXAxes(string range, DateTime start, DateTime endTime);

    Axis[] CreateYAxes(ChartMetric metric);
}
