/*
 * Maps a pool's mining profile code to identifiers that provider integrations need: a coin ticker,
 * an F2Pool currency name, and a check that rejects anything but BTC. Each method normalizes the
 * code through MiningProfileCatalog itself, so they share no state.
 */
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services.Miners;

internal static class MiningSourceProfile
{
    public static string GetCoinTicker(MiningPool pool, bool lowercase = false)
    {
        var code = MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode);
        // The merged-mining code "LTC+DOGE" reports as LTC, so with lowercase set it gives "ltc".
        var ticker = string.Equals(code, "LTC+DOGE", StringComparison.OrdinalIgnoreCase) ? "LTC" : code;
        return lowercase ? ticker.ToLowerInvariant() : ticker.ToUpperInvariant();
    }

    public static string GetF2PoolCurrency(MiningPool pool)
    {
        var code = MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode);
        // Matching here is case-sensitive, unlike the other two methods. Unlisted codes fall back
        // to the lowercased code, so "XMR" gives "xmr".
        return code switch
        {
            "BTC" => "bitcoin",
            "LTC" or "LTC+DOGE" => "litecoin",
            "DOGE" => "dogecoin",
            "ZEC" => "zcash",
            "BCH" => "bitcoin-cash",
            "KAS" => "kaspa",
            "ETC" => "ethereum-classic",
            "DASH" => "dash",
            "DCR" => "decred",
            "KDA" => "kadena",
            _ => code.ToLowerInvariant()
        };
    }

    public static void RequireBitcoin(MiningPool pool, string provider)
    {
        // Compares ignoring case and throws for every other code.
        if (!string.Equals(MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode), "BTC", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"The {provider} integration currently supports BTC only. Choose a provider integration that supports {MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode)}, or use a watcher/observer URL.");
    }
}
