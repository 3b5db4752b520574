/*
 * Read-only static version strings for two drivers.
 */
namespace RenbeRel.Properties
{
    public static class DriverVersions
    {
        public static string MPAFilter { get; } = "1.0.0.112_ae7c5473";
        public static string WireguardNT { get; } = "10.10.42_2190834";
    }
}
