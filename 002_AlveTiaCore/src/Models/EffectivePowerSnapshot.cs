namespace AlveTia.Core.Models;

/// <summary>
/// The site's and each zone's power at one instant: measured where meters report, otherwise
/// estimated from the ASICs.
/// </summary>
public class EffectivePowerSnapshot
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public double SiteWatts { get; set; }
    public double SiteMeasuredWatts { get; set; }
    public double SiteFallbackWatts { get; set; }
    public PowerSourceKind SiteSourceKind { get; set; }
    public bool IsSiteEstimated => SiteSourceKind is PowerSourceKind.AsicFallback or PowerSourceKind.Mixed;
    public IReadOnlyDictionary<int, EffectiveZonePower> ZonesById { get; set; } = new Dictionary<int, EffectiveZonePower>();
}

/// <summary>One zone's effective power and its current per phase.</summary>
public class EffectiveZonePower
{
    public int ZoneId { get; set; }
    public double Watts { get; set; }
    public double AmpsA { get; set; }
    public double AmpsB { get; set; }
    public double AmpsC { get; set; }
    public PowerSourceKind SourceKind { get; set; }
    /// <summary>False when nothing reported for the zone, so Watts means nothing.</summary>
    public bool HasValue => SourceKind != PowerSourceKind.Unavailable;
}
