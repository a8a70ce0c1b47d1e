/*
 * Runs the offline recovery flow across two PCs. The flow exports this PC's hardware inventory to
 * JSON, then imports it on a connected PC and resolves catalog candidates. It then downloads the
 * allowed candidates and packs the verified ones into a zip bundle. Finally it validates that
 * bundle on the target. ImportInventory sets `_imported` and `_resolved`, and CreateBundle reads
 * them, so an import must come first. Every outcome goes into Log at index 0, so the newest
 * message shows on top. A valid bundle also loads its candidates into the local catalog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Offline;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed partial class OfflineViewModel : PageViewModel
{
    public override string Title => "Modo offline";
    public override string Subtitle => "IXDABEX Offline Recovery · flujo verificable en 12 pasos";

    /// <summary>
    /// Fixed labels for the twelve steps shown on the page.
    /// </summary>
    public IReadOnlyList<string> Steps { get; } =
    [
        "1. Escaneo sin Internet", "2. Exportación del inventario", "3. Transferencia mediante USB",
        "4. Importación en otro equipo conectado", "5. Resolución de controladores compatibles",
        "6. Descarga autorizada", "7. Creación de paquete verificable", "8. Transferencia al equipo destino",
        "9. Validación", "10. Respaldo", "11. Instalación", "12. Verificación"
    ];

    public ObservableCollection<string> Log { get; } = new();
    private readonly IHardwareInventory _hw;
    private readonly IDriverCatalog _catalog;
    private readonly DialogService _dialogs;
    private readonly LocalDriverCatalog _local;
    /// <summary>
    /// Stays null until an import passes verification, and CreateBundle refuses to run without it.
    /// </summary>
    private OfflineInventory? _imported;
    /// <summary>
    /// Holds the candidates for `_imported`. It is emptied on every import and stays empty when the
    /// catalog is not configured.
    /// </summary>
    private IReadOnlyList<DriverCandidate> _resolved = Array.Empty<DriverCandidate>();

    public OfflineViewModel(IHardwareInventory inventory, IDriverCatalog catalog, DialogService dialogs, LocalDriverCatalog local)
    { _hw = inventory; _catalog = catalog; _dialogs = dialogs; _local = local; }

    [RelayCommand]
    private async Task ExportInventory()
    {
        if (!_hw.IsSupported) { Log.Insert(0, "El escaneo requiere Windows."); return; }
        // The default name carries local date and time to the minute, so two exports in the same
        // minute propose the same name, which the existence check below then refuses.
        var path = _dialogs.PickSaveFile("Inventario IXDABEX (*.json)|*.json", $"ixdabex-inventario-{DateTime.Now:yyyyMMdd-HHmm}.json");
        // A cancelled dialog or an existing file ends the command; an earlier export is never
        // overwritten, and the log says so.
        if (path is null || File.Exists(path)) { if (path is not null) Log.Insert(0, "El archivo ya existe; no se sobrescribe."); return; }
        // Profile and device list are read one after the other, and both feed
        // OfflineInventory.From.
        var sys = await _hw.GetSystemProfileAsync();
        var devices = await _hw.GetDevicesAsync();
        var inv = OfflineInventory.From(sys, devices);
        // ExportAsync writes the inventory to the chosen path and returns the SHA-256 that is
        // logged for the user to compare.
        var hash = await inv.ExportAsync(path);
        Log.Insert(0, $"Inventario exportado ({inv.Devices.Count} dispositivos). SHA-256: {hash}. Copia el .json y el .sha256 a un USB.");
    }

    [RelayCommand]
    private async Task ImportInventory()
    {
        var path = _dialogs.PickOpenFile("Inventario IXDABEX (*.json)|*.json");
        if (path is null) { return; }
        // Import yields either an inventory or a rejection reason; a null inventory means
        // rejected, and nothing is replaced.
        var (inv, reason) = await OfflineInventory.ImportAsync(path);
        if (inv is null) { Log.Insert(0, "Importación rechazada: " + reason); return; }
        _imported = inv;
        // The previous inventory's candidates go with it, so a bundle never mixes two PCs.
        _resolved = Array.Empty<DriverCandidate>();
        Log.Insert(0, $"Inventario {inv.InventoryId} verificado: {inv.Devices.Count} dispositivos, compilación {inv.OsBuild}, {inv.Architecture}.");

        // The verified inventory is kept even without a catalog, but `_resolved` stays empty, so
        // CreateBundle will refuse.
        if (!_catalog.IsConfigured) { Log.Insert(0, "Catálogo no configurado: " + _catalog.Status); return; }
        // Resolution uses the target PC's build, architecture and manufacturer from the imported
        // file, not this machine's.
        var sys = new SystemProfile { OsBuild = inv.OsBuild, Architecture = inv.Architecture, SystemManufacturer = inv.SystemManufacturer };
        // Hardware and compatible IDs from all devices are flattened and deduplicated, so an ID
        // shared by two devices is sent once.
        var ids = inv.Devices.SelectMany(d => d.HardwareIds.Concat(d.CompatibleIds)).Distinct().ToList();
        _resolved = await _catalog.ResolveAsync(ids, sys);
        Log.Insert(0, $"Resolución: {_resolved.Count} candidatos del catálogo autorizado para el equipo destino.");
    }

    [RelayCommand]
    private async Task CreateBundle()
    {
        // Both an imported inventory and at least one resolved candidate are required.
        if (_imported is null || _resolved.Count == 0)
        { Log.Insert(0, "Importa primero un inventario con candidatos resueltos."); return; }
        var outZip = _dialogs.PickSaveFile("Paquete IXDABEX (*.zip)|*.zip", "ixdabex-paquete-" + _imported.InventoryId + ".zip");
        if (outZip is null) { return; }

        // The client lives only for this command and is disposed when it ends.
        using var http = new HttpClient();
        // Downloads are stored under the offline folder's downloads subfolder.
        var engine = new SecureDownloadEngine(http, Path.Combine(AppPaths.Offline, "downloads"));
        var ok = new List<(DriverCandidate, string)>();
        // Candidates without a URL or without redistribution rights are skipped and not logged.
        foreach (var c in _resolved.Where(c => c.DownloadUrl is not null && c.RedistributionAllowed))
        {
            // A missing hash is passed as an empty string, and each file is saved as the candidate
            // Id plus ".zip".
            var outcome = await engine.DownloadAsync(new DownloadRequest(c.Id, new Uri(c.DownloadUrl!), c.Sha256 ?? "", c.SizeBytes, c.Id + ".zip"));
            Log.Insert(0, c.Id + ": " + outcome.Message);
            // Failed downloads are logged but do not stop the loop; only successes with their file
            // path go into the bundle.
            if (outcome.Success) { ok.Add((c, outcome.FilePath!)); }
        }
        // The bundle is only built when at least one download passed verification.
        if (ok.Count == 0) { Log.Insert(0, "Ningún paquete superó la verificación; no se crea el paquete."); return; }
        try
        {
            // Only an IOException from bundle creation is logged here; other exceptions propagate.
            var path = await OfflineBundle.CreateAsync(_imported.InventoryId, ok, outZip);
            Log.Insert(0, $"Paquete {path} creado con {ok.Count} controladores verificados.");
        }
        catch (IOException ex) { Log.Insert(0, ex.Message); }
    }

    [RelayCommand]
    private async Task ValidateBundle()
    {
        var path = _dialogs.PickOpenFile("Paquete IXDABEX (*.zip)|*.zip");
        if (path is null) { return; }
        // Validation returns a manifest, the extraction folder and a reason; a null manifest means
        // the bundle was rejected.
        var (manifest, extractTo, reason) = await OfflineBundle.ValidateAsync(path, AppPaths.Offline);
        // The local catalog is the composite catalog's first source, so the next scan lists the
        // bundle's candidates.
        if (manifest is not null) _local.Load(manifest.Candidates);
        // The log reports either the rejection reason or the bundle Id, file count and extraction
        // folder.
        Log.Insert(0, manifest is null
            ? "Paquete rechazado: " + reason
            : $"Paquete {manifest.BundleId} válido: {manifest.Files.Count} archivos verificados en {extractTo}. " +
              "Los pasos 10-12 (respaldo, instalación y verificación) se ejecutan con el servicio IXDABEX desde el Actualizador de drivers.");
    }
}
