using System;

namespace AlveTia.App.Helpers;

/// <summary>
/// Single phase-imbalance bucket plotted on the balance trend chart.
/// </summary>
public sealed record PhaseBalanceTrendPoint(DateTime TimestampUtc, double ImbalancePercent);
