namespace AlveTia.Core.Models;

/// <summary>One 5-second power reading of a device.</summary>
public class Sample5s
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public DateTime Timestamp { get; set; }
    public double WattsA { get; set; }
    public double WattsB { get; set; }
    public double WattsC { get; set; }
    public double WattsTotal { get; set; }
    public double VoltsA { get; set; }
    public double VoltsB { get; set; }
    public double VoltsC { get; set; }
    public double? Temperature { get; set; }
}

/// <summary>A device's power over one minute, with its energy in Wh.</summary>
public class Rollup1m
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public DateTime Timestamp { get; set; }
    public double WattsAvg { get; set; }
    public double WattsMin { get; set; }
    public double WattsMax { get; set; }
    public double WhTotal { get; set; }
}

/// <summary>A zone's effective power at one instant: measured, or the ASIC fallback estimate.</summary>
public class EffectivePowerSample
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public int ZoneId { get; set; }
    /// <summary>True for a root zone, whose figures count toward the site.</summary>
    public bool IsRoot { get; set; }
    public double WattsTotal { get; set; }
    public double FallbackWatts { get; set; }
}

/// <summary>An electricity price in USD per MWh for a pricing zone.</summary>
public class PriceSample
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string Zone { get; set; } = string.Empty;
    public double Price { get; set; }
}

/// <summary>BTC price, network figures and the hash price (USD per TH/s per day) at one time.</summary>
public class BtcPriceSample
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public double PriceUsd { get; set; }
    public double NetworkHashrate { get; set; }
    public double Difficulty { get; set; }
    public double HashPrice { get; set; }
}

/// <summary>A stored weather reading at the site.</summary>
public class WeatherSample
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public double Temperature { get; set; }
    public double FeelsLike { get; set; }
    public int Humidity { get; set; }
    public double WindSpeed { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>A period of negative price, and what the load running through it earned.</summary>
public class NegativePriceEvent
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    /// <summary>The pricing zone, such as LZ_NORTH.</summary>
    public string ZoneId { get; set; } = string.Empty;
    public decimal PricePerKwh { get; set; }
    public int DurationMinutes { get; set; }
    public double TotalWatts { get; set; }
    public decimal GridEarnings { get; set; }
}

/// <summary>An environment reading (such as an aisle temperature) for a zone.</summary>
public class EnvironmentalSample
{
    public int Id { get; set; }
    public int ZoneId { get; set; }
    public DateTime Timestamp { get; set; }
    public double? Temperature { get; set; }
}
