/*
 * Runs pnputil.exe through a SafeProcessRunner, passing each argument as its own array element
 * instead of building a command line. Methods that take a path, a published INF name or a device
 * instance ID check it with InputValidation first. On failure they throw ArgumentException
 * synchronously, before any process starts and before a task exists. The task the runner produces
 * is returned unawaited. Driver add and export calls use the shared 15-minute limit, device calls
 * 2 minutes and rescans 5 minutes.
 */
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Misma interfaz lógica que los ejecutables firmados de Microsoft, sin cadenas de comandos dinámicas.
/// </summary>
public sealed class PnpUtil
{
    /// <summary>
    /// The longest limit, shared by add and export, which may process many driver files;
    /// device-level calls pass their own shorter limits.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(15);
    private readonly SafeProcessRunner _runner;

    /// <summary>Éxito/indica reinicio pendiente según códigos definidos por PnPUtil / Setup API.</summary>
    public const int RebootRequired = 3010;

    public PnpUtil(SafeProcessRunner runner) => _runner = runner;

    public Task<ProcessResult> AddDriverAsync(string infPath, string allowedRoot, CancellationToken ct)
    {
        // The three checks run left to right: extension (case-insensitive), then containment under
        // allowedRoot, then existence, so the file system is only queried after the path tests
        // pass.
        if (!infPath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase) || !InputValidation.IsPathUnder(infPath, allowedRoot) || !File.Exists(infPath))
        {
            throw new ArgumentException("Ruta INF no válida o fuera del almacén verificado.", nameof(infPath));
        }

        // With /install pnputil also installs the driver on matching devices instead of only
        // staging it in the driver store.
        return _runner.RunAsync("pnputil.exe", new[] { "/add-driver", Path.GetFullPath(infPath), "/install" }, Timeout, ct);
    }

    public Task<ProcessResult> AddDriversFromFolderAsync(string folder, string allowedRoot, CancellationToken ct)
    {
        if (!InputValidation.IsPathUnder(folder, allowedRoot) || !Directory.Exists(folder))
        {
            throw new ArgumentException("Carpeta no válida o fuera del almacén de respaldos.", nameof(folder));
        }

        // The literal *.inf pattern combined with /subdirs asks pnputil to add every INF found in
        // the folder tree.
        return _runner.RunAsync("pnputil.exe", ["/add-driver", Path.Combine(Path.GetFullPath(folder), "*.inf"), "/subdirs", "/install"], Timeout, ct);
    }

    public Task<ProcessResult> ExportDriverAsync(string publishedInfOrAll, string destination, CancellationToken ct)
    {
        // oem##.inf o comodín; nunca se interpola entrada arbitraria sin validar.
        if (publishedInfOrAll != "*" && !InputValidation.IsInfName(publishedInfOrAll))
        {
            throw new ArgumentException("Nombre INF publicado no válido.", nameof(publishedInfOrAll));
        }

        // CreateDirectory does nothing when the folder already exists, so repeated exports into
        // one destination succeed.
        Directory.CreateDirectory(destination);
        return _runner.RunAsync("pnputil.exe", ["/export-driver", publishedInfOrAll, Path.GetFullPath(destination)], Timeout, ct);
    }

    public Task<ProcessResult> RestartDeviceAsync(string instanceId, CancellationToken ct)
    {
        if (!InputValidation.IsDeviceInstanceId(instanceId))
        {
            throw new ArgumentException("Device Instance ID no válido.", nameof(instanceId));
        }

        return _runner.RunAsync("pnputil.exe", ["/restart-device", instanceId], TimeSpan.FromMinutes(2), ct);
    }

    public Task<ProcessResult> SetDeviceEnabledAsync(string instanceId, bool enabled, CancellationToken ct)
    {
        if (!InputValidation.IsDeviceInstanceId(instanceId))
        {
            throw new ArgumentException("Device Instance ID no válido.", nameof(instanceId));
        }

        // One method covers both directions; the flag only chooses between the enable and disable
        // switches.
        return _runner.RunAsync("pnputil.exe", [enabled ? "/enable-device" : "/disable-device", instanceId], TimeSpan.FromMinutes(2), ct);
    }

    /// <summary>Removes a device node, e.g. a non-present ghost device.</summary>
    public Task<ProcessResult> RemoveDeviceAsync(string instanceId, CancellationToken ct)
    {
        if (!InputValidation.IsDeviceInstanceId(instanceId))
        {
            throw new ArgumentException("Device Instance ID no válido.", nameof(instanceId));
        }

        return _runner.RunAsync("pnputil.exe", ["/remove-device", instanceId], TimeSpan.FromMinutes(2), ct);
    }

    /// <summary>
    /// Takes no input, so there is nothing to validate before asking pnputil to rescan for hardware
    /// changes.
    /// </summary>
    public Task<ProcessResult> ScanDevicesAsync(CancellationToken ct) =>
        _runner.RunAsync("pnputil.exe", ["/scan-devices"], TimeSpan.FromMinutes(5), ct);

    public Task<ProcessResult> EnumDriversAsync(CancellationToken ct) =>
        _runner.RunAsync("pnputil.exe", ["/enum-drivers"], TimeSpan.FromMinutes(2), ct);
}
