namespace AlveTia.Core.Models;

/// <summary>
/// Mixed means some of the total was measured and some estimated from ASIC figures.
/// </summary>
public enum PowerSourceKind
{
    Unavailable,
    Measured,
    AsicFallback,
    Mixed,
    /// <summary>A zone's share worked out as what is left of its parent's meter.</summary>
    DerivedRemainderWithUncertainty,
    None = Unavailable,
    Unknown = Unavailable,
    Device = Measured,
    MeasuredAsic = Measured,
    LiveMeters = Measured,
    Estimated = AsicFallback,
    Inferred = AsicFallback,
    EstimatedAsic = AsicFallback,
    AsicEstimate = AsicFallback,
    MeasuredPlusEstimated = Mixed
}
