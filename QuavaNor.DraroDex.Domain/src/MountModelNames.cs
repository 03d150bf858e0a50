/*
 * Turns known raw model strings into shorter display names.
 */
namespace QuavaNor.DraroDex.Domain;

public static class MountModelNames
{
    /// <summary>
    /// Uses an exact, case-sensitive match that drops the shared leading word, so the 48V variant
    /// keeps its suffix. Any other text, including different spacing or casing, and null all fall
    /// through to null.
    /// </summary>
    public static string? GetKnownDisplayName(string rawModel) => rawModel switch
    {
        "10micron GM1000HPS" => "GM1000HPS",
        "10micron GM2000QCI" => "GM2000QCI",
        "10micron GM2000HPS" => "GM2000HPS",
        "10micron GM3000HPS" => "GM3000HPS",
        "10micron GM4000QCI" => "GM4000QCI",
        "10micron GM4000QCI 48V" => "GM4000QCI 48V",
        "10micron GM4000HPS" => "GM4000HPS",
        "10micron AZ2000" => "AZ2000",
        "10micron AZ1000HPS" => "AZ1000HPS",
        "10micron AZ2000HPS" => "AZ2000HPS",
        "10micron AZ3000HPS" => "AZ3000HPS",
        "10micron AZ4000HPS" => "AZ4000HPS",
        "10micron AZ5000DDS" => "AZ5000DDS",
        "10micron AZ6000DDS" => "AZ6000DDS",
        "10micron AZ2500DDS" => "AZ2500DDS",
        _ => null
    };
}
