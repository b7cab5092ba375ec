/*
 * Turns one mining profile's pools and ASIC miners into a summary card. Create normalizes the
 * code, takes the name, algorithm and accent from MiningProfileCatalog, then picks a current
 * hashrate and formats it. GetHashrateColor colours that hashrate against the pools' expected
 * total, and BTC sorts before every other code.
 */
using System.Collections.Generic;
using System.Linq;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public sealed class MiningProfileSummaryViewModel
{
	public required string Code { get;  init; }
	public required string DisplayName { get;  init; }
	public required string Algorithm { get;  init; }
	public required string AccentColor { get;  init; }
	public required string Hashrate { get;  init; }
	public required string HashrateColor { get;  init; }
	public required string PoolSummary { get;  init; }
	public required string MinerSummary { get;  init; }
	public double HashrateThs { get; init; }
	public int SortOrder { get;  init; }

	public static MiningProfileSummaryViewModel Create(
		string code,
		IReadOnlyCollection<MiningPool> pools,
		IReadOnlyCollection<AsicFleetMinerState> miners)
	{
		var normalizedCode = MiningProfileCatalog.NormalizeCode(code);
		var profile = MiningProfileCatalog.Get(normalizedCode);
		var poolCurrent = pools.Sum(p => p.LastHashrate);
		var minerCurrent = miners.Where(m => m.ConnectionState == AsicMinerConnectionState.Online).Sum(m => m.HashrateThs ?? 0);
		// Any pool at all makes the pool sum win, even if every pool reports zero; online miners
		// count only when no pools are given.
		var displayCurrent = pools.Count > 0 ? poolCurrent : minerCurrent;
		// Expected comes only from pools, so with no pools it is 0 and the colour uses the
		// fallback branch.
		var expected = pools.Sum(pool => pool.ExpectedHashrate);
		var reportingPools = pools.Count(pool => pool.LastHashrate > 0);
		var onlineMiners = miners.Count(m => m.ConnectionState == AsicMinerConnectionState.Online);

		return new MiningProfileSummaryViewModel
		{
			Code = normalizedCode,
			DisplayName = profile.DisplayName,
			Algorithm = profile.Algorithm,
			AccentColor = profile.AccentColor,
			Hashrate = MiningProfileCatalog.FormatHashrate(displayCurrent, normalizedCode),
			HashrateColor = GetHashrateColor(displayCurrent, expected),
			PoolSummary = pools.Count == 0 ? "No monitored pools" : $"{reportingPools}/{pools.Count} pools reporting",
			MinerSummary = miners.Count == 0 ? "No assigned miners" : $"{onlineMiners}/{miners.Count} miners online",
			HashrateThs = displayCurrent,
			SortOrder = string.Equals(normalizedCode, "BTC", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1
		};
	}

	private static string GetHashrateColor(double current, double expected)
	{
		// Without an expected hashrate, any positive hashrate is green and zero is grey.
		if (expected <= 0)
			return current > 0 ? "#3C9A28" : "#888";
		// The ratio is a percentage: 80 of 100 gives 80, which is orange, while 95 gives green and
		// 70 gives red.
		var ratio = current / expected * 100;
		if (ratio >= 90)
			return "#3C9A28";
		if (ratio >= 75)
			return "#FFA500";
		return "#FF4444";
	}
}
