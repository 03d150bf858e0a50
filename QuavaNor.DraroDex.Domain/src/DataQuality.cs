/*
 * Labels a value's quality: fresh, stale, unavailable, invalid or unknown.
 */
namespace QuavaNor.DraroDex.Domain;

public enum DataQuality
{
    Fresh,
    Stale,
    Unavailable,
    Invalid,
    Unknown
}
