/*
 * Reads recent warning-or-worse entries from the Windows System event log for a fixed list of
 * driver-related providers, and lists crash dump files in the Windows Minidump folder. ReadRecent
 * checks the platform and supplies the default provider list. ReadWindows then builds an XPath
 * filter, reads newest-first up to a count, and maps each record to a SystemEvent. On non-Windows
 * hosts and on the access or query errors they catch, both methods return what they have, often an
 * empty list, instead of throwing.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;

namespace IXDABEX.DriverAI.Diagnostics.Analysis;

/// <summary>Recolecta eventos del Visor reciente filtrados por proveedor y severidad.</summary>
public sealed class EventLogCollector
{
    // Proveedores relevantes para diagnóstico de drivers.
    public static readonly string[] DriverProviders = new[]
    {
        "Microsoft-Windows-Kernel-PnP", "Microsoft-Windows-UserPnp", "Microsoft-Windows-WHEA-Logger",
        "Microsoft-Windows-WindowsUpdateClient", "Microsoft-Windows-Kernel-Power", "Display",
        "nvlddmkm", "amdkmdag", "igfx", "Microsoft-Windows-WLAN-AutoConfig", "Netwtw10", "Netwtw14",
        "e1dexpress", "rt640x64", "Microsoft-Windows-DeviceSetupManager", "disk", "Ntfs",
        "stornvme", "storahci", "BTHUSB", "Microsoft-Windows-Bluetooth-BthLEPrepairing",
        "Microsoft-Windows-Audio", "AudioSrv", "Service Control Manager", "BugCheck",
        "volmgr", "USBHUB3", "Microsoft-Windows-Kernel-Boot",
    };

    /// <summary>
    /// This is the same platform test that ReadRecent and ListMinidumps apply before reading
    /// anything.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Lee eventos del registro System en la ventana (máx. <paramref name="maxEvents"/>, niveles 1..<paramref name="maxLevel"/>).</summary>
    public IReadOnlyList<SystemEvent> ReadRecent(TimeSpan window, int maxEvents = 500,
        IEnumerable<string>? providers = null, int maxLevel = 3 /* 3=Advertencia se incluye gracias a Level<=3 */)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<SystemEvent>();
        // Only the System log is queried, and a null providers argument falls back to
        // DriverProviders.
        return ReadWindows("System", window, maxEvents, providers ?? DriverProviders, maxLevel);
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<SystemEvent> ReadWindows(string log, TimeSpan window, int maxEvents,
        IEnumerable<string> providers, int maxLevel)
    {
        // timediff measures each event's age against the current time in milliseconds, so a
        // 24-hour window becomes 86400000.
        var ms = (long)window.TotalMilliseconds;
        // Single quotes are stripped so a name cannot end the @Name literal early; for example,
        // ["Display","disk"] gives "@Name='Display' or @Name='disk'".
        var providerFilter = string.Join(" or ", providers.Select(p => $"@Name='{p.Replace("'", "")}'"));
        // With the default maxLevel of 3, the filter keeps Critical (1), Error (2) and Warning
        // (3), and Level>=1 excludes level 0.
        var xpath = $"*[System[Provider[{providerFilter}] and (Level>=1 and Level<={maxLevel}) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
        var result = new List<SystemEvent>();
        try
        {
            // Reading newest-first means the maxEvents cap keeps the most recent matches, not the
            // oldest.
            var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            while (result.Count < maxEvents)
            {
                using var rec = reader.ReadEvent();
                // ReadEvent returns null once no further matching records remain.
                if (rec is null) break;
                string desc;
                // If the description cannot be rendered, the event is still kept with an empty
                // message.
                try { desc = rec.FormatDescription() ?? ""; }
                catch (EventLogException) { desc = ""; }
                // A missing timestamp becomes DateTime.MinValue, levels outside 1..3 map to
                // "Información", and messages over 600 characters are cut to 600 plus an ellipsis.
                result.Add(new SystemEvent(
                    At: rec.TimeCreated ?? DateTime.MinValue,
                    Log: log,
                    Provider: rec.ProviderName ?? "",
                    EventId: rec.Id,
                    Level: rec.Level switch { 1 => "Crítico", 2 => "Error", 3 => "Advertencia", _ => "Información" },
                    Message: desc.Length > 600 ? desc.Substring(0, 600) + "…" : desc));
            }
        }
        catch (EventLogException) { /* sin acceso o consulta inválida: se omite */ }
        catch (UnauthorizedAccessException) { }
        // After a caught exception, the events read before the failure are still returned.
        return result;
    }

    /// <summary>Minidumps recientes en C:\Windows\Minidump: nombre, fecha, tamaño.</summary>
    public static IReadOnlyList<(string Name, DateTime Created, long Length)> ListMinidumps()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<(string, DateTime, long)>();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
        try
        {
            // Files are ordered by UTC creation time, newest first, but the tuple carries local
            // CreationTime. A missing folder yields an empty list.
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*.dmp").Select(f => new FileInfo(f)).OrderByDescending(f => f.CreationTimeUtc)
                    .Select(f => (f.Name, f.CreationTime, f.Length)).ToList()
                : new List<(string, DateTime, long)>();
        }
        catch (UnauthorizedAccessException) { return Array.Empty<(string, DateTime, long)>(); }
    }
}
