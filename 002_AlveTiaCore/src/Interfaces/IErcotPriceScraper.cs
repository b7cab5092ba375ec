/*
 * Fetches a price for a zone string and returns a nullable double.
 */
namespace AlveTia.Core.Interfaces;

public interface IErcotPriceScraper
{
    Task<double?> ScrapPriceAsync(string zone, CancellationToken ct = default);
}
