/*
 * Checks externally supplied identifiers with allowlist regular expressions, each returning false
 * for null, and checks that a path stays inside a root directory. ExtractionLimits holds default
 * caps on entry count, total size, entry size and compression ratio for unpacking packages.
 */
using System.Text.RegularExpressions;

namespace IXDABEX.DriverAI.Security;

/// <summary>Validación estricta de entradas externas antes de cualquier consulta o proceso.</summary>
public static partial class InputValidation
{
    [GeneratedRegex(@"^[A-Za-z0-9_\-\\&\.\{\}#]{3,400}$", RegexOptions.CultureInvariant)]
    private static partial Regex InstanceIdRx();
    /// <summary>
    /// Accepts either oem plus 1 to 5 digits or a plain name of up to 64 characters, then .inf; no
    /// path separators can match.
    /// </summary>
    [GeneratedRegex(@"^(oem\d{1,5}\.inf|[A-Za-z0-9_\-]{1,64}\.inf)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InfNameRx();
    [GeneratedRegex(@"^[A-Za-z0-9_\-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRx();
    /// <summary>
    /// The first character must be a letter or digit, so leading dots or dashes are rejected.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_\-\.]{0,99}$", RegexOptions.CultureInvariant)]
    private static partial Regex CatalogIdRx();
    /// <summary>
    /// A listed bus prefix, one backslash, then a segment that cannot contain another backslash.
    /// </summary>
    [GeneratedRegex(@"^(PCI|USB|HID|ACPI|HDAUDIO|BTH|BTHENUM|SWD|ROOT|DISPLAY|MONITOR|SCSI|STORAGE|NVME|INTELAUDIO|UEFI|SD|TS_USB_HUB)\\[A-Za-z0-9_&\-\.]{1,200}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HardwareIdRx();

    /// <summary>
    /// The character class allows dots, so consecutive dots are rejected separately.
    /// </summary>
    public static bool IsDeviceInstanceId(string? v) => v is not null && InstanceIdRx().IsMatch(v) && !v.Contains("..");
    public static bool IsInfName(string? v) => v is not null && InfNameRx().IsMatch(v);
    public static bool IsIdentifier(string? v) => v is not null && IdentifierRx().IsMatch(v);
    public static bool IsCatalogId(string? v) => v is not null && CatalogIdRx().IsMatch(v) && !v.Contains("..", StringComparison.Ordinal);
    public static bool IsHardwareId(string? v) => v is not null && HardwareIdRx().IsMatch(v);

    /// <summary>Comprueba que una ruta resuelta queda estrictamente dentro del caché/respaldo propio (anti path-traversal).</summary>
    public static bool IsPathUnder(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var fullPath = Path.GetFullPath(path);
            var fullRoot = Path.GetFullPath(root);
            // The trailing separator stops a root such as C:\cache from matching C:\cache2\x, and
            // makes the root itself fail.
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar)) fullRoot += Path.DirectorySeparatorChar;
            // Case is ignored on Windows only, where file paths are case-insensitive.
            return fullPath.StartsWith(fullRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }
}

/// <summary>Límites defensivos para extraer paquetes (anti zip-bomb / sobreescritura arbitraria).</summary>
public sealed record ExtractionLimits(
    int MaxEntries = 5000,
    long MaxTotalBytes = 4L * 1024 * 1024 * 1024,   // 4 GiB
    long MaxEntryBytes = 2L * 1024 * 1024 * 1024,   // 2 GiB
    double MaxCompressionRatio = 200);
