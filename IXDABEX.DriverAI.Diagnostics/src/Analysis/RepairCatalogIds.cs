/*
 * Maps a Windows service name to the ids of the catalog repairs that restart or resync it,
 * comparing names case-insensitively.
 */
namespace IXDABEX.DriverAI.Diagnostics.Analysis;

internal static class RepairCatalogIds
{
    /// <summary>
    /// An unknown name yields an empty list. For example, "bits" becomes "BITS" and yields
    /// wu-restart-services, the same id as WUAUSERV.
    /// </summary>
    public static IReadOnlyList<string> ForService(string service)
        => service.ToUpperInvariant() switch
        {
            "AUDIOSRV" or "AUDIOENDPOINTBUILDER" => ["audio-restart-services"],
            "WLANSVC" => ["wifi-restart-service"],
            "DHCP" => ["dhcp-restart-service"],
            "BTHSERV" => ["bt-restart-service"],
            "SPOOLER" => ["print-restart-spooler"],
            "WUAUSERV" or "BITS" => ["wu-restart-services"],
            "W32TIME" => ["time-resync"],
            _ => []
        };
}
