/*
 * Exposes BTC price, network hashrate, hash price and difficulty, with a nullable LastUpdated time
 * and a refresh through UpdatePricesAsync.
 */
namespace AlveTia.Core.Interfaces;

public interface IBtcPriceService
{
    double CurrentPrice { get; }
    double NetworkHashrate { get; }
    double HashPrice { get; }
    double Difficulty { get; }
    bool IsEnabled { get; }
    DateTime? LastUpdated { get; }
    Task UpdatePricesAsync();
    /// <summary>
    /// PricesUpdated carries three doubles whose meaning is not named in the signature.
    /// </summary>
    event Action<double, double, double>? PricesUpdated;
}
