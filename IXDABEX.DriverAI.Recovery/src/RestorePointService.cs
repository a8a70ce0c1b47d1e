/*
 * Asks Windows for restore points and lists them through WMI classes in root\default. Create first
 * checks System Protection and stops only when it is known to be off. On other platforms the
 * methods return null, NotAvailable or an empty list instead of calling WMI.
 */
using System.Management;
using System.Runtime.Versioning;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Recovery;

/// <summary>
/// CreatedAt is null when the WMI entry has no readable creation time.
/// </summary>
public sealed record RestorePointInfo(uint SequenceNumber, string Description, DateTimeOffset? CreatedAt);

/// <summary>
/// Optional restore-point facility, IN ADDITION to the mandatory backup.
///
/// Windows applies its own cooldown — a new point may be skipped if one exists
/// from the last 24 hours — so a request that is not honoured is normal.
/// System Protection must be enabled and administrative privileges are required.
/// </summary>
public sealed class RestorePointService
{
    /// <summary>
    /// Passed to WMI as RestorePointType. Create uses DeviceDriverInstall unless told otherwise.
    /// </summary>
    public const uint DeviceDriverInstall = 10;
    public const uint ModifySettings = 12;

    /// <summary>
    /// Checks the OS only, not protection state or privileges.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Returns true, false or null. Null means not Windows, or the state could not be determined.
    /// </summary>
    public bool? IsSystemProtectionEnabled()
    {
        if (!OperatingSystem.IsWindows()) return null;
        return CheckEnabled();
    }

    [SupportedOSPlatform("windows")]
    private static bool? CheckEnabled()
    {
        // Evidence: SystemRestoreConfig exists only while protection is enabled.
        // The DisableSR registry value confirms an explicit disable.
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore");
            // Only an int value of 1 counts as an explicit disable; a missing key or value falls
            // through to the WMI check.
            var disabled = key?.GetValue("DisableSR");
            if (disabled is int d && d == 1)
                return false;
            using var searcher = new ManagementObjectSearcher(@"root\default",
                "SELECT * FROM SystemRestoreConfig");
            // Any returned instance proves protection is on. An empty result gives null (unknown)
            // rather than false.
            foreach (ManagementObject _ in searcher.Get())
                return true;
            return null;
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public OperationResult Create(string description, uint type = DeviceDriverInstall)
    {
        if (!OperatingSystem.IsWindows())
            return OperationResult.NotAvailable("Los puntos de restauración requieren Windows.");

        // Only a definite false blocks; null still lets the request go to Windows.
        if (IsSystemProtectionEnabled() == false)
            return OperationResult.NotAvailable("Protección del sistema está desactivada; no se puede crear un punto de restauración.");

        return CreateWindows(description, type);
    }

    [SupportedOSPlatform("windows")]
    private static OperationResult CreateWindows(string description, uint type)
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            using var cls = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            using var inParams = cls.GetMethodParameters("CreateRestorePoint");
            // Descriptions over 64 characters are cut; an 80-character text keeps its first 64.
            inParams["Description"] = description.Length > 64 ? description[..64] : description;
            inParams["RestorePointType"] = type;
            inParams["EventType"] = 100u; // BEGIN_SYSTEM_CHANGE
            using var output = cls.InvokeMethod("CreateRestorePoint", inParams, null);
            // A missing output object or ReturnValue is read as 1, so it reports a failure.
            var status = Convert.ToUInt32(output?["ReturnValue"] ?? 1u,
                System.Globalization.CultureInfo.InvariantCulture);
            return status == 0
                ? OperationResult.Ok("Windows confirmó la solicitud del punto de restauración. "
                    + "Puede omitirse si ya existe uno de las últimas 24 h (límite de Windows).")
                : OperationResult.Fail($"Windows rechazó el punto de restauración (código {status}).");
        }
        catch (ManagementException ex)
        {
            return OperationResult.Fail("WMI: " + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return OperationResult.Fail("Se requieren privilegios administrativos (servicio IXDABEX).");
        }
    }

    public IReadOnlyList<RestorePointInfo> List()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<RestorePointInfo>();
        return ListWindows();
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<RestorePointInfo> ListWindows()
    {
        var result = new List<RestorePointInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\default",
                "SELECT SequenceNumber, Description, CreationTime FROM SystemRestore");
            foreach (ManagementObject mo in searcher.Get())
            {
                DateTimeOffset? created = null;
                // An entry with a missing or malformed timestamp is kept with a null date rather
                // than dropped.
                if (mo["CreationTime"] is string stamp)
                    try { created = ManagementDateTimeConverter.ToDateTime(stamp); }
                    catch (ArgumentOutOfRangeException) { /* malformed stamp */ }
                result.Add(new RestorePointInfo(
                    Convert.ToUInt32(mo["SequenceNumber"],
                        System.Globalization.CultureInfo.InvariantCulture),
                    mo["Description"]?.ToString() ?? "",
                    created));
            }
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException)
        {
            // Without access or privileges, an empty list is the truthful answer.
        }
        // Entries are sorted by highest sequence number first. If WMI fails partway through, the
        // entries read so far are still returned.
        return result.OrderByDescending(r => r.SequenceNumber).ToList();
    }
}
