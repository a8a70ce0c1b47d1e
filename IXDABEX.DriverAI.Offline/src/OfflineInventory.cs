/*
 * Captures the system profile and device identifiers as a JSON inventory. The inventory can be
 * exported with a SHA-256 sidecar file and imported again after checks. From builds the record,
 * ExportAsync writes path and path.sha256, and ImportAsync needs both files. Any failed check
 * gives an error message and never a partly filled inventory. From caps devices at 2000 and keeps
 * at most 16 ids per list, the same counts ImportAsync enforces.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Offline;

/// <summary>Device record in an offline inventory.</summary>
public sealed record OfflineDevice(
    string Name,
    string Category,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    string? InstalledVersion,
    int ProblemCode);

/// <summary>Offline inventory exportable for later scan on an air-gapped device.</summary>
public sealed record OfflineInventory
{
    /// <summary>
    /// ImportAsync accepts only version 1, which is also what a missing field deserializes to.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string InventoryId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required int OsBuild { get; init; }
    public required string Architecture { get; init; }
    public string? SystemManufacturer { get; init; }
    public IReadOnlyList<OfflineDevice> Devices { get; init; } = [];

    /// <summary>Maximum file size accepted for offline inventory (5 MB).</summary>
    public const long MaxBytes = 5L * 1024 * 1024;

    /// <summary>Maximum number of devices in an offline inventory.</summary>
    public const int MaxDevices = 2000;

    /// <summary>
    /// Devices without hardware ids are dropped before the 2000-device cap, so the cap counts only
    /// kept devices. Each id list is cut to its first 16 entries.
    /// </summary>
    public static OfflineInventory From(SystemProfile system, IEnumerable<DeviceInfo> devices) => new()
    {
        InventoryId = "inv-" + Guid.NewGuid().ToString("N")[..12],
        CreatedAt = DateTimeOffset.UtcNow,
        OsBuild = system.OsBuild,
        Architecture = system.Architecture,
        SystemManufacturer = system.SystemManufacturer,
        Devices = devices
            .Where(d => d.HardwareIds.Count > 0)
            .Take(MaxDevices)
            .Select(d => new OfflineDevice(
                d.Name, d.Category.ToString(),
                d.HardwareIds.Take(16).ToList(),
                d.CompatibleIds.Take(16).ToList(),
                d.Driver?.Version, d.ProblemCode))
            .ToList()
    };

    /// <summary>Exports to JSON with adjacent SHA-256.</summary>
    public async Task<string> ExportAsync(string path, CancellationToken ct = default)
    {
        // Indentation is set on a copy of the shared options, so Json.Options itself is left
        // unchanged.
        var json = System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions(Json.Options) { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        // The hash covers the UTF-8 bytes of the written string. WriteAllTextAsync without an
        // encoding writes UTF-8 without a BOM, so the bytes match what ImportAsync later hashes
        // from the file.
        var hash = HashGuard.ComputeSha256(Encoding.UTF8.GetBytes(json));
        await File.WriteAllTextAsync(path + ".sha256", hash, ct).ConfigureAwait(false);
        return hash;
    }

    /// <summary>Imports with SHA-256 and structural validation;
    /// invalid file → error, never silent defaults.</summary>
    public static async Task<(OfflineInventory? Inventory, string? Error)> ImportAsync(
        string path, CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return (null, "Archivo no encontrado.");
        // The size limit is checked before reading, so the whole file is loaded into memory only
        // when it is at most 5 MB.
        if (info.Length > MaxBytes)
            return (null, "El inventario supera el tamaño máximo (5 MB).");

        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var shaPath = path + ".sha256";
        if (!File.Exists(shaPath))
            return (null, "Falta el archivo .sha256 de verificación.");
        // Trim drops surrounding whitespace, such as a trailing newline in the sidecar.
        var expected = (await File.ReadAllTextAsync(shaPath, ct).ConfigureAwait(false)).Trim();
        // The hash is checked before deserialization, so JSON is parsed only from bytes that match
        // the sidecar.
        if (!HashGuard.FixedTimeEqualsHex(HashGuard.ComputeSha256(bytes), expected))
            return (null, "El hash no coincide: el inventario fue modificado o está dañado.");

        OfflineInventory? inv;
        try { inv = System.Text.Json.JsonSerializer.Deserialize<OfflineInventory>(bytes, Json.Options); }
        catch (System.Text.Json.JsonException e) { return (null, "JSON no válido: " + e.Message); }
        if (inv is null || inv.SchemaVersion != 1)
            return (null, "Versión de esquema no admitida.");
        if (inv.Devices.Count > MaxDevices)
            return (null, "Demasiados dispositivos.");
        // Only these three exact lowercase strings are accepted; "X64" is rejected.
        if (inv.Architecture is not ("x64" or "arm64" or "x86"))
            return (null, "Arquitectura no válida.");
        // Builds from 10240 to 99999 inclusive pass; 9999 or 100000 is rejected.
        if (inv.OsBuild is < 10240 or > 99999)
            return (null, "Compilación de Windows no válida.");
        foreach (var d in inv.Devices)
        {
            if (d.Name.Length > 256) return (null, "Nombre de dispositivo demasiado largo.");
            if (d.HardwareIds.Count > 16 || d.CompatibleIds.Count > 16)
                return (null, "Demasiados identificadores en un dispositivo.");
            // Ids from both lists go through the same checks, and the error message shows at most
            // the first 40 characters of the offending id.
            foreach (var id in d.HardwareIds.Concat(d.CompatibleIds))
                if (id.Length > 256 || id.IndexOfAny(['\0', '\r', '\n', '"', '<', '>', '|']) >= 0)
                    return (null, "Identificador no válido: " + id[..Math.Min(40, id.Length)]);
        }
        return (inv, null);
    }
}
