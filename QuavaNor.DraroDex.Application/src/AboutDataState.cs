namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Freshness of one About value. Unavailable is the default value, so an unset state reads
/// Unavailable.
/// </summary>
public enum AboutDataState
{
    Unavailable,
    Stale,
    Live,
}
