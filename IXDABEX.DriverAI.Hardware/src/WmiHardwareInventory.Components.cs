using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Hardware;

public sealed partial class WmiHardwareInventory
{
    // ----------------------------------------------------------- componentes

    /// <summary>
    /// Procesadores, gráficos, memoria, discos, red, audio y placa base. La versión del controlador
    /// sale de Win32_PnPSignedDriver por el PNPDeviceID de cada componente.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<HardwareComponent> ReadComponents(CancellationToken ct)
    {
        // Maps PNP device ID to driver version. Lookups ignore case, and a repeated ID keeps the
        // last version seen.
        var driverVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Query("SELECT DeviceID, DriverVersion FROM Win32_PnPSignedDriver"))
            if (S(o, "DeviceID") is { } id && S(o, "DriverVersion") is { } v) driverVersions[id] = v;
        // Returns an empty string when the component has no PNP ID or no signed-driver entry.
        string Drv(string? pnp) => pnp is not null && driverVersions.TryGetValue(pnp, out var v) ? v : "";

        var list = new List<HardwareComponent>();

        foreach (var o in Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Architecture, Status, PNPDeviceID FROM Win32_Processor"))
        {
            // Cancellation is checked once per returned row, not while a query runs.
            ct.ThrowIfCancellationRequested();
            list.Add(new HardwareComponent
            {
                Category = DeviceCategory.Cpu,
                Name = S(o, "Name")?.Trim() ?? "Procesador",
                Manufacturer = S(o, "Manufacturer") ?? "",
                Specs = Specs(("Núcleos", S(o, "NumberOfCores")), ("Hilos", S(o, "NumberOfLogicalProcessors")),
                    ("Frecuencia máxima", Mhz(S(o, "MaxClockSpeed")))),
                DriverVersion = Drv(S(o, "PNPDeviceID")),
                Status = S(o, "Status") ?? "Desconocido",
                InstanceId = S(o, "PNPDeviceID"),
            });
        }

        foreach (var o in Query("SELECT Name, AdapterCompatibility, DriverVersion, AdapterRAM, VideoProcessor, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, Status, PNPDeviceID FROM Win32_VideoController"))
        {
            ct.ThrowIfCancellationRequested();
            list.Add(new HardwareComponent
            {
                Category = DeviceCategory.Gpu,
                Name = S(o, "Name") ?? "Adaptador de vídeo",
                Manufacturer = S(o, "AdapterCompatibility") ?? "",
                // AdapterRAM is a 32-bit value, so WMI reports at most 4 GB for larger cards.
                Specs = Specs(("Procesador de vídeo", S(o, "VideoProcessor")), ("Memoria (WMI)", Gb(S(o, "AdapterRAM"))),
                    ("Resolución", Res(S(o, "CurrentHorizontalResolution"), S(o, "CurrentVerticalResolution"))),
                    ("Frecuencia de refresco", S(o, "CurrentRefreshRate") is { } hz ? hz + " Hz" : null)),
                DriverVersion = S(o, "DriverVersion") ?? Drv(S(o, "PNPDeviceID")),
                Status = S(o, "Status") ?? "Desconocido",
                InstanceId = S(o, "PNPDeviceID"),
            });
        }

        foreach (var o in Query("SELECT Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, DeviceLocator, Status FROM Win32_PhysicalMemory"))
        {
            ct.ThrowIfCancellationRequested();
            list.Add(new HardwareComponent
            {
                Category = DeviceCategory.Memory,
                Name = S(o, "PartNumber")?.Trim() is { Length: > 0 } part ? part : "Módulo de memoria",
                Manufacturer = S(o, "Manufacturer")?.Trim() ?? "",
                Specs = Specs(("Capacidad", Gb(S(o, "Capacity"))), ("Ranura", S(o, "DeviceLocator")),
                    ("Velocidad", Mhz(S(o, "Speed"))), ("Velocidad configurada", Mhz(S(o, "ConfiguredClockSpeed")))),
                Status = S(o, "Status") ?? "Desconocido",
            });
        }

        foreach (var o in Query("SELECT Model, Manufacturer, Size, InterfaceType, MediaType, FirmwareRevision, Status, PNPDeviceID FROM Win32_DiskDrive"))
        {
            ct.ThrowIfCancellationRequested();
            var name = S(o, "Model") ?? "Disco";
            var pnp = S(o, "PNPDeviceID");
            list.Add(new HardwareComponent
            {
                Category = DeviceCategorizer.Categorize("DiskDrive", name, pnp is null ? [] : [pnp]),
                Name = name,
                Manufacturer = S(o, "Manufacturer") ?? "",
                Specs = Specs(("Capacidad", Gb(S(o, "Size"))), ("Interfaz", S(o, "InterfaceType")),
                    ("Tipo", S(o, "MediaType")), ("Firmware", S(o, "FirmwareRevision"))),
                DriverVersion = Drv(pnp),
                Status = S(o, "Status") ?? "Desconocido",
                InstanceId = pnp,
            });
        }

        // Only physical adapters are listed, so virtual adapters never appear.
        foreach (var o in Query("SELECT Name, Manufacturer, Speed, NetConnectionID, NetEnabled, Status, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
        {
            ct.ThrowIfCancellationRequested();
            var name = S(o, "Name") ?? "Adaptador de red";
            var pnp = S(o, "PNPDeviceID");
            list.Add(new HardwareComponent
            {
                Category = DeviceCategorizer.Categorize("Net", name, pnp is null ? [] : [pnp]),
                Name = name,
                Manufacturer = S(o, "Manufacturer") ?? "",
                Specs = Specs(("Conexión", S(o, "NetConnectionID")), ("Velocidad", Mbps(S(o, "Speed"))),
                    ("Habilitado", (o["NetEnabled"] as bool?) is { } en ? (en ? "Sí" : "No") : null)),
                DriverVersion = Drv(pnp),
                Status = S(o, "Status") ?? "Desconocido",
                InstanceId = pnp,
            });
        }

        foreach (var o in Query("SELECT Name, Manufacturer, Status, PNPDeviceID FROM Win32_SoundDevice"))
        {
            ct.ThrowIfCancellationRequested();
            var pnp = S(o, "PNPDeviceID");
            list.Add(new HardwareComponent
            {
                Category = DeviceCategory.Audio,
                Name = S(o, "Name") ?? "Dispositivo de audio",
                Manufacturer = S(o, "Manufacturer") ?? "",
                DriverVersion = Drv(pnp),
                Status = S(o, "Status") ?? "Desconocido",
                InstanceId = pnp,
            });
        }

        // The BIOS is read before the baseboards so its version and date attach to each board.
        // With several BIOS rows, the last one wins.
        string? biosVersion = null, biosDate = null;
        foreach (var o in Query("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            biosVersion = S(o, "SMBIOSBIOSVersion");
            var raw = S(o, "ReleaseDate");
            // DMTF datetimes begin with yyyyMMdd, so shorter strings are skipped. A malformed
            // value leaves the date null instead of failing the inventory.
            if (raw is { Length: >= 8 })
            {
                try { biosDate = ManagementDateTimeConverter.ToDateTime(raw).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
                catch (ArgumentOutOfRangeException) { /* fecha no interpretable */ }
            }
        }
        foreach (var o in Query("SELECT Manufacturer, Product, Version, Status FROM Win32_BaseBoard"))
        {
            ct.ThrowIfCancellationRequested();
            list.Add(new HardwareComponent
            {
                Category = DeviceCategory.Motherboard,
                Name = S(o, "Product") ?? "Placa base",
                Manufacturer = S(o, "Manufacturer") ?? "",
                Specs = Specs(("Revisión", S(o, "Version")), ("BIOS", biosVersion), ("Fecha de BIOS", biosDate)),
                Status = S(o, "Status") ?? "Desconocido",
            });
        }
        return list;
    }

    /// <summary>
    /// Bytes as decimal gigabytes, for example "512110190592" gives "512 GB". Null or non-numeric
    /// input gives null.
    /// </summary>
    private static string? Gb(string? bytes) =>
        ulong.TryParse(bytes, CultureInfo.InvariantCulture, out var b) ? $"{b / 1e9:0.#} GB" : null;

    /// <summary>Bits per second as Mbps; a null speed (disconnected adapter) gives null.</summary>
    private static string? Mbps(string? bps) =>
        ulong.TryParse(bps, CultureInfo.InvariantCulture, out var b) ? $"{b / 1_000_000} Mbps" : null;
}
