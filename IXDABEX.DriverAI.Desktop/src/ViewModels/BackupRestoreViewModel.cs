/*
 * Lets the user list, create, verify, restore, export and import driver backups, and list or
 * create system restore points. Most actions send a named command through the privileged
 * operations channel and show the reply in a dialog or a bound property. Refresh rebuilds both
 * observable lists from the service's JSON replies and then asks the scan coordinator to refresh
 * its backup state. Verify, Restore and Export act on Selected and return at once when nothing is
 * selected. Export works locally: it reads and checks the backup's manifest before zipping its
 * folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Recovery;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed partial class BackupRestoreViewModel : PageViewModel
{
    private readonly PrivilegedOperations priv;
    private readonly DialogService dialogs;
    private readonly AppState state;
    private readonly ScanCoordinator scan;

    public BackupRestoreViewModel(PrivilegedOperations priv, DialogService dialogs, AppState state, ScanCoordinator scan)
    {
        this.priv = priv;
        this.dialogs = dialogs;
        this.state = state;
        this.scan = scan;
    }

    public override string Title => "Copia y restauración";
    public override string Subtitle => "AI Recovery & Backup · una copia de controladores NO es una copia completa del sistema";
    public ObservableCollection<BackupView> Backups { get; } = [];
    public ObservableCollection<string> RestorePoints { get; } = [];
    public string Note => "Las funciones esenciales de recuperación no se bloquean por el vencimiento de la licencia.";

    [ObservableProperty] private BackupView? _selected;
    [ObservableProperty] private string _verifyResult = "";

    [RelayCommand]
    private async Task Refresh()
    {
        // Both lists are cleared before either request is sent, so a failed request leaves its
        // list empty rather than showing stale entries.
        Backups.Clear();
        RestorePoints.Clear();
        var response = await priv.SendAsync("backup.list");
        if (response.Success && response.Data is JsonArray arr)
        {
            // A null deserialization result becomes an empty list, so no rows are added.
            var items = JsonSerializer.Deserialize<List<BackupRecord>>(arr, Json.Options) ?? [];
            foreach (var b in items)
            {
                Backups.Add(new BackupView(b.Id, b.CreatedAt, b.Kind, b.FileCount, b.TotalBytes, b.Path, b.Note));
            }
        }
        else
        {
            // Only the backup request's failure reaches StatusMessage; a restore-point failure is
            // reported as a list entry below instead.
            StatusMessage = response.Message;
        }

        var rp = await priv.SendAsync("restore-point.list");
        if (rp.Success && rp.Data is JsonArray rarr)
        {
            var items = JsonSerializer.Deserialize<List<RestorePointInfo>>(rarr, Json.Options) ?? [];
            foreach (var r in items)
            {
                // Each entry reads like "#12 · short local date and time · description"; a null
                // CreatedAt leaves the date part empty.
                RestorePoints.Add($"#{r.SequenceNumber} · {r.CreatedAt?.LocalDateTime:g} · {r.Description}");
            }
        }

        // The placeholder tells apart a successful empty reply from a failed request, whose
        // message is appended.
        if (RestorePoints.Count == 0)
        {
            RestorePoints.Add(rp.Success
                ? "No hay puntos de restauración o Protección del sistema está desactivada."
                : "No disponible: " + rp.Message);
        }

        scan.RefreshBackupState();
    }

    [RelayCommand]
    private async Task BackupAll()
    {
        if (!dialogs.Confirm(
                "Respaldar todos los controladores",
                "El servicio exportará los controladores de terceros con PnPUtil y creará un manifiesto SHA-256.",
                ["Puede tardar varios minutos.", "Requiere espacio en disco en ProgramData."]))
        {
            return;
        }

        // Only the confirmed case sends the command, and its reply is not shown on this page.
        await priv.SendAsync("backup.all");
    }

    [RelayCommand]
    private async Task CreateRestorePoint()
    {
        var response = await priv.SendAsync("restore-point.create", new JsonObject { ["description"] = "IXDABEX DRIVER - manual" });
        dialogs.Info("Punto de restauración", response.Message);
    }

    [RelayCommand]
    private async Task Verify()
    {
        if (Selected is null) return;
        var response = await priv.SendAsync("backup.verify", new JsonObject { ["backupId"] = Selected.Id });
        VerifyResult = response.Message;
    }

    [RelayCommand]
    private async Task Restore()
    {
        if (Selected is null) return;
        // The confirmation is raised at High risk level, unlike the backup-all prompt, which uses
        // the default.
        if (!dialogs.Confirm(
                "Restaurar controladores",
                $"Se verificará la integridad y las firmas del respaldo {Selected.Id} y se reinstalarán sus controladores.",
                ["Puede requerir reinicio.", "Los controladores actuales se mantienen en el almacén de Windows."],
                IXDABEX.DriverAI.Core.Models.RiskLevel.High))
        {
            return;
        }

        await priv.SendAsync("backup.restore", new JsonObject { ["backupId"] = Selected.Id });
    }

    [RelayCommand]
    private async Task Export()
    {
        if (Selected is null) return;
        var dest = dialogs.PickSaveFile("ZIP (*.zip)|*.zip", Selected.Id + ".zip");
        if (dest is null) return;

        // The existing-file check comes before verification, so no manifest work is done for a
        // destination that would be refused.
        if (File.Exists(dest))
        {
            dialogs.Info("Exportar", "El archivo ya existe; no se sobrescribe.");
            return;
        }

        // Verified export: the backup must pass manifest verification first.
        var manifest = await BackupManifest.ReadAsync(Selected.Path);
        if (manifest is null)
        {
            dialogs.Info("Exportar", "Manifiesto no legible.");
            return;
        }

        // Only the first five problems are joined into the message.
        var (ok, problems) = await manifest.VerifyAsync(Selected.Path);
        if (!ok)
        {
            dialogs.Info("Exportar", "El respaldo no supera la verificación: " + string.Join("; ", problems.Take(5)));
            return;
        }

        // Compression runs on a worker thread so the UI stays responsive while the whole backup
        // folder is zipped.
        await Task.Run(() => System.IO.Compression.ZipFile.CreateFromDirectory(Selected.Path, dest));
        dialogs.Info("Exportar", "Respaldo verificado y exportado a " + dest);
    }

    [RelayCommand]
    private async Task Import()
    {
        var zip = dialogs.PickOpenFile("ZIP (*.zip)|*.zip");
        if (zip is null) return;

        var response = await priv.SendAsync("backup.import", new JsonObject { ["zipPath"] = zip });
        dialogs.Info("Importar respaldo", response.Message);
        // The list is reloaded so an imported backup appears without a manual refresh.
        await Refresh();
    }

    public override void OnNavigatedTo(object? parameter)
    {
        // ServiceAvailable is compared with true, so a null value counts as unavailable.
        if (state.ServiceAvailable == true)
        {
            // The task is discarded, so navigation does not wait for the lists to load.
            _ = Refresh();
        }
        else
        {
            StatusMessage = "El servicio IXDABEX no está disponible: respaldo y restauración requieren privilegios de sistema.";
        }
    }
}
