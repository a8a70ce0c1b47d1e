/*
 * Reads a Windows hardware and driver inventory through WMI queries against root\CIMV2 and maps
 * the rows into the Core models. Each public method runs its work on a thread-pool task and checks
 * the platform first, so calls on other systems come back as a faulted task. Device reading makes
 * two passes: signed drivers are indexed by device ID, then each PnP entity is matched against
 * that index. Property reads go through S, which returns null for a missing value or one whose
 * read fails. Query yields nothing when the query itself fails.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Hardware;

/// <summary>
/// Inventario de hardware y drivers sobre WMI/CIM.
/// Todas las consultas se ejecutan fuera del hilo principal; en cualquier plataforma
/// distinta de Windows el servicio reporta que no está disponible.
/// </summary>
public sealed partial class WmiHardwareInventory : IHardwareInventory
{
    /// <summary>
    /// Checked inside each task by EnsureSupported, so the exception reaches the caller through the
    /// returned task rather than being thrown synchronously.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// The token only reaches Task.Run here; once started, ReadSystemProfile does not observe it,
    /// unlike the device reader.
    /// </summary>
    public Task<SystemProfile> GetSystemProfileAsync(CancellationToken ct) =>
        Task.Run(() => { EnsureSupported(); return ReadSystemProfile(); }, ct);

    public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct) =>
        Task.Run(() => { EnsureSupported(); return ReadDevices(ct); }, ct);

    public Task<IReadOnlyList<HardwareComponent>> GetComponentsAsync(CancellationToken ct) =>
        Task.Run(() => { EnsureSupported(); return ReadComponents(ct); }, ct);

    private void EnsureSupported()
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException("El inventario de hardware requiere Windows (WMI/CIM).");
    }

    // ---------------------------------------------------------------- sistema

    [SupportedOSPlatform("windows")]
    private static SystemProfile ReadSystemProfile()
    {
        // If the query returns no rows the caption stays empty and the build stays 0; with several
        // rows the last one wins.
        string osCaption = "", arch = "x64"; int build = 0;
        foreach (var o in Query("SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem"))
        {
            osCaption = S(o, "Caption") ?? "";
            // TryParse leaves build at 0 for a null or non-numeric value; "22631" gives 22631.
            _ = int.TryParse(S(o, "BuildNumber"), out build);
        }
        // Taken from the running process's runtime view rather than the queried OSArchitecture
        // column; any value other than Arm64 or X86, Arm included, maps to "x64".
        arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => "x64"
        };

        string? manufacturer = null, model = null; bool isVm = false;
        foreach (var o in Query("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem"))
        {
            manufacturer = S(o, "Manufacturer");
            model = S(o, "Model");
            // A model containing "Virtual" already covers "VirtualBox"; otherwise only a
            // manufacturer containing "VMware" marks the machine as virtual.
            isVm = model?.Contains("Virtual", StringComparison.OrdinalIgnoreCase) == true
                || manufacturer?.Contains("VMware", StringComparison.OrdinalIgnoreCase) == true
                || model?.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) == true;
        }

        return new SystemProfile
        {
            OsCaption = osCaption,
            OsBuild = build,
            Architecture = arch,
            SystemManufacturer = manufacturer,
            SystemModel = model,
            IsVirtualMachine = isVm
        };
    }

    // ----------------------------------------------------------- dispositivos

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<DeviceInfo> ReadDevices(CancellationToken ct)
    {
        // Se cruzan dispositivos (Win32_PnPEntity) con drivers instalados (Win32_PnPSignedDriver).
        var drivers = new Dictionary<string, InstalledDriver>(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-insensitively, and a later row with the same device ID overwrites an
        // earlier one.
        foreach (var o in Query("SELECT DeviceID, InfName, DriverVersion, DriverDate, DriverProviderName, IsSigned, Signer, DeviceClass FROM Win32_PnPSignedDriver"))
        {
            // Cancellation is checked once per row, so a cancel takes effect between rows and
            // discards everything read so far.
            ct.ThrowIfCancellationRequested();
            var id = S(o, "DeviceID");
            if (id is null) continue;
            DateTimeOffset? date = null;
            var rawDate = S(o, "DriverDate");
            // Only strings of at least eight characters are converted from the WMI datetime
            // format; an out-of-range value leaves the date null.
            if (rawDate is { Length: >= 8 })
            {
                try { date = ManagementDateTimeConverter.ToDateTime(rawDate); }
                catch (ArgumentOutOfRangeException) { /* fecha no interpretable */ }
            }
            drivers[id] = new InstalledDriver
            {
                InfName = S(o, "InfName"),
                Version = S(o, "DriverVersion"),
                Date = date,
                Provider = S(o, "DriverProviderName"),
                IsSigned = o["IsSigned"] as bool?,
                Signer = S(o, "Signer"),
                DriverClass = S(o, "DeviceClass")
            };
        }

        var devices = new List<DeviceInfo>();
        foreach (var o in Query("SELECT DeviceID, Name, PNPClass, ClassGuid, Manufacturer, HardwareID, CompatibleID, Status, ConfigManagerErrorCode, Present, Service FROM Win32_PnPEntity"))
        {
            ct.ThrowIfCancellationRequested();
            var id = S(o, "DeviceID");
            if (id is null) continue;

            // Multi-valued properties arrive as string arrays; null becomes an empty array, so the
            // model and the categorizer never receive null.
            var hardwareIds = o["HardwareID"] as string[] ?? Array.Empty<string>();
            var compatibleIds = o["CompatibleID"] as string[] ?? Array.Empty<string>();
            var className = S(o, "PNPClass");
            // A device with no name is shown by its instance ID.
            var name = S(o, "Name") ?? id;

            // Devices without a matching signed-driver row keep a null Driver.
            drivers.TryGetValue(id, out var driver);

            devices.Add(new DeviceInfo
            {
                InstanceId = id,
                Name = name,
                ClassName = className,
                ClassGuid = S(o, "ClassGuid"),
                Manufacturer = S(o, "Manufacturer"),
                HardwareIds = hardwareIds,
                CompatibleIds = compatibleIds,
                Status = S(o, "Status"),
                ProblemCode = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0, CultureInfo.InvariantCulture),
                Present = (o["Present"] as bool?) ?? true,
                Service = S(o, "Service"),
                Category = DeviceCategorizer.Categorize(className, name, hardwareIds),
                Driver = driver
            });
        }
        return devices;
    }

    // ------------------------------------------------------------ utilidades

    /// <summary>Ejecuta una consulta WMI; una consulta que falla no rompe el resto del inventario.</summary>
    [SupportedOSPlatform("windows")]
    private static System.Collections.Generic.IEnumerable<ManagementBaseObject> Query(string wql)
    {
        // Because this is an iterator, the searcher is only created when enumeration starts, not
        // when Query is called.
        var searcher = new ManagementObjectSearcher("root\\CIMV2", wql);

        // The searcher and its result collection are disposed only when enumeration finishes or
        // the caller disposes the enumerator. Only a failing Get is swallowed; errors raised while iterating still
        // propagate.
        using (searcher)
        {
            ManagementObjectCollection coll;
            try { coll = searcher.Get(); }
            catch (ManagementException) { yield break; }

            using (coll)
                foreach (var item in coll) yield return item;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? S(ManagementBaseObject o, string p)
    {
        // Also returns null when the property is not part of the selected columns and the read
        // throws ManagementException.
        try { return o[p]?.ToString(); }
        catch (ManagementException) { return null; }
    }

    /// <summary>Construye el diccionario ficha, omitiendo los valores vacíos.</summary>
    private static IReadOnlyDictionary<string, string> Specs(params (string Label, string? Value)[] kv) =>
        kv.Where(x => !string.IsNullOrWhiteSpace(x.Value)).ToDictionary(x => x.Label, x => x.Value!);

    /// <summary>
    /// "3200" gives "3200 MHz"; null stays null so Specs drops the entry.
    /// </summary>
    private static string? Mhz(string? v) => v is null ? null : $"{v} MHz";

    /// <summary>
    /// "1920" and "1080" give "1920 × 1080"; if either side is null the whole value is null.
    /// </summary>
    private static string? Res(string? w, string? h) => w is null || h is null ? null : $"{w} × {h}";
}
