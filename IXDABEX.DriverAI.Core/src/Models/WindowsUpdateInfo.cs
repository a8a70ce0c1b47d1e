namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Windows Update catalog constants and helpers.</summary>
public static class WindowsUpdateInfo
{
    /// <summary>Signer for WHQL drivers distributed by Windows Update.</summary>
    public const string WhqlSigner = "Microsoft Windows Hardware Compatibility Publisher";

    /// <summary>Catalog source label.</summary>
    public const string SourceName = "Windows Update";

    /// <summary>Search URL for a driver by hardware ID.</summary>
    public static string CatalogSearchUrl(string hardwareId) =>
        "https://www.catalog.update.microsoft.com/Search.aspx?q=" +
        Uri.EscapeDataString(ShortHardwareId(hardwareId));

    /// <summary>
    /// Reduces a PCI/USB/HID hardware ID to its first two segments (bus&amp;vendor&amp;device) so the
    /// catalog matches regardless of subsystem/revision.
    /// </summary>
    public static string ShortHardwareId(string hardwareId)
    {
        var parts = hardwareId.Split('&');
        // Case-insensitive, so "pci\ven_10de&dev_2684&subsys_1" and its upper-case form both
        // shorten to the first two segments.
        if (hardwareId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) && parts.Length >= 2)
            return $"{parts[0]}&{parts[1]}"; // PCI\VEN_10DE&DEV_2684

        if ((hardwareId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
             hardwareId.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 2)
            return $"{parts[0]}&{parts[1]}"; // USB\VID_046D&PID_C31C

        // Other buses, and IDs with no '&' (a single split part), are returned unchanged.
        return hardwareId;
    }

    /// <summary>Plain Spanish text for common Windows Update HRESULTs.</summary>
    public static string HResultText(int hr)
    {
        // The unchecked cast lets the switch use the documented unsigned hex values: an hr of
        // -2147024891 becomes 0x80070005, and without the cast those constants could not match an
        // int.
        return unchecked((uint)hr) switch
        {
            0x80070005 => "acceso denegado (se requieren permisos de administrador)",
            0x80070422 => "el servicio Windows Update está deshabilitado",
            0x8024000B => "operación cancelada",
            0x80240016 => "otra instalación de Windows Update está en curso",
            0x8024001E => "el servicio Windows Update se está deteniendo",
            0x80240024 => "no hay actualizaciones aplicables",
            0x80240044 => "la directiva del equipo no permite esta operación",
            0x8024401C or 0x80244022 or 0x8024402C => "sin conexión con los servidores de Windows Update",
            0x8024A000 => "Windows Update está ocupado; inténtalo en unos minutos",
            _ => "error de Windows Update",
        };
    }
}
