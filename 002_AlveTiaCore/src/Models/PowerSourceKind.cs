namespace AlveTia.Core.Models;

/// <summary>
/// Mixed means some of the total was measured and some estimated from ASIC figures.
/// </summary>
public enum PowerSourceKind
{
    Unavailable,
    Measured,
    AsicFallback,
    Mixed
}
