namespace AlveTia.Core.Interfaces;

/// <summary>
/// One point of a time series. Declared in the Interfaces namespace, as PriceStatus is, because
/// chart code imports only that namespace.
/// </summary>
public class DataPoint
{
    public DateTime Timestamp { get; set; }
    public double Value { get; set; }
}
