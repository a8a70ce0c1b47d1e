/*
 * Shows the files and disk usage of a local package folder under the common application data
 * directory. It also lets the user open that folder, export the listing as text, or hash and
 * signature-check any chosen file. Refresh rebuilds the Packages lines and the space summary each
 * time the page is navigated to. ExportReport writes whatever those lines hold at that moment, so
 * its output reflects the last refresh. Report export is gated by the Reports feature through the
 * navigation service.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed partial class DownloadCenterViewModel : PageViewModel
{
    private readonly DialogService dialogs;
    private readonly NavigationService nav;

    public DownloadCenterViewModel(DialogService dialogs, NavigationService nav)
    {
        this.dialogs = dialogs;
        this.nav = nav;
    }

    public override string Title => "Centro de descargas";
    public override string Subtitle => "Driver Vault · paquetes verificados, caché y espacio";
    public ObservableCollection<string> Packages { get; } = [];

    [ObservableProperty] private string _spaceText = "";
    [ObservableProperty] private bool _lowSpace;

    /// <summary>
    /// The folder is not created here; callers check Directory.Exists before reading it.
    /// </summary>
    public static string VaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "IXDABEX Technologies", "IXDABEX Driver AI", "Downloads", "verified");

    [RelayCommand]
    private void Refresh()
    {
        Packages.Clear();
        long used = 0;
        if (Directory.Exists(VaultPath))
        {
            // The search includes subfolders, and each line starts with the file's parent folder
            // name. Sizes are shown in MB as bytes / 1048576, so 3,145,728 bytes shows as "3.0
            // MB".
            foreach (var file in Directory.EnumerateFiles(VaultPath, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)))
            {
                used += file.Length;
                Packages.Add($"{file.Directory?.Name} · {file.Name} · {file.Length / 1048576.0:0.0} MB · {file.LastWriteTime:g}");
            }
        }

        // The placeholder is also what ExportReport writes when the folder holds no files.
        if (Packages.Count == 0)
        {
            Packages.Add("El almacén está vacío. Los paquetes aparecen aquí tras descargarse y verificarse (tamaño y SHA-256).");
        }

        // The space check uses the drive holding the common application data folder, falling back
        // to "C:\\" if no root is returned.
        var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) ?? "C:\\");
        // The threshold is 5 GiB, which is 5,368,709,120 bytes; a drive that is not ready never
        // counts as low.
        LowSpace = drive.IsReady && drive.AvailableFreeSpace < 5L * 1024 * 1024 * 1024;
        SpaceText = drive.IsReady
            ? $"Almacén: {used / 1048576.0:0.0} MB · Libre en {drive.Name}: {drive.AvailableFreeSpace / 1073741824.0:0.0} GB" + (LowSpace ? " · ESPACIO BAJO" : "")
            : "Unidad no disponible";
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (Directory.Exists(VaultPath))
        {
            // ArgumentList passes the path as a single argument, so the spaces in the folder names
            // survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { VaultPath } });
            return;
        }

        dialogs.Info("Driver Vault", "La carpeta se creará con la primera descarga verificada.");
    }

    [RelayCommand]
    private void ExportReport()
    {
        if (!nav.RequireFeature(Feature.Reports, "Exportar informe"))
        {
            return;
        }

        var dest = dialogs.PickSaveFile("Texto (*.txt)|*.txt", $"ixdabex-vault-{DateTime.Now:yyyyMMdd}.txt");
        // An existing file is never overwritten, and the user is told so.
        if (dest is null || File.Exists(dest))
        {
            if (dest is not null) dialogs.Info("Exportar", "El archivo ya existe; no se sobrescribe.");
            return;
        }

        // The space summary becomes the first line, followed by every package line.
        File.WriteAllLines(dest, Packages.Prepend(SpaceText));
    }

    [RelayCommand]
    private async Task VerifyFile()
    {
        var path = dialogs.PickOpenFile("Paquetes y archivos firmables (*.zip;*.cab;*.cat;*.sys;*.exe;*.msi)|*.zip;*.cab;*.cat;*.sys;*.exe;*.msi|Todos (*.*)|*.*");
        if (path is null)
        {
            return;
        }

        string hash;
        // The stream is closed before SignatureVerifier and FileInfo access the file again.
        await using (var stream = File.OpenRead(path))
        {
            // The SHA-256 digest is written as 64 lowercase hex characters.
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        }

        var report = IXDABEX.DriverAI.Security.SignatureVerifier.Verify(path);
        dialogs.Info("Verificación de archivo",
            $"Archivo: {Path.GetFileName(path)}\nTamaño: {new FileInfo(path).Length / 1048576.0:0.00} MB\nSHA-256: {hash}\n\nFirma: {report.State}\n{report.Detail}" +
            (report.Subject is null ? "" : "\nFirmante: " + report.Subject) +
            "\n\nCompara el SHA-256 con el publicado por el fabricante antes de instalar.");
    }

    public override void OnNavigatedTo(object? parameter) => Refresh();
}
