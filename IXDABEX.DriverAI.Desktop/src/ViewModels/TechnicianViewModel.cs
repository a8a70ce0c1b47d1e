/*
 * Technician page that lists PnP devices with their full raw data. It can also run pnputil to
 * enumerate drivers, ask the privileged service to restart the selected device, and export the
 * list as CSV. Load fills Devices, and OnNavigatedTo triggers it on the first visit. Changing the
 * selection re-raises SelectedDetails, which serializes the chosen device as indented JSON. IsBusy
 * and StatusMessage come from PageViewModel.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;
using IXDABEX.DriverAI.Desktop.Services;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed partial class TechnicianViewModel : PageViewModel
{
    public override string Title => "Modo técnico";
    public override string Subtitle => "Technician Mode · datos técnicos completos";

    public ObservableCollection<DeviceInfo> Devices { get; } = new();

    /// <summary>
    /// The toolkit generates the Selected property from this field, and OnSelectedChanged at the
    /// end hooks into it.
    /// </summary>
    [ObservableProperty] private DeviceInfo? _selected;
    [ObservableProperty] private string _output = "";

    private readonly IHardwareInventory _hw;
    private readonly SafeProcessRunner _runner;
    private readonly PrivilegedOperations _priv;
    private readonly DialogService _dialogs;

    public TechnicianViewModel(IHardwareInventory inventory, SafeProcessRunner runner, PrivilegedOperations priv, DialogService dialogs)
    { _hw = inventory; _runner = runner; _priv = priv; _dialogs = dialogs; }

    /// <summary>
    /// Computed on every read, using a copy of the shared Json.Options with indentation turned on.
    /// </summary>
    public string SelectedDetails => Selected is null ? "" : JsonSerializer.Serialize(Selected, new JsonSerializerOptions(Json.Options) { WriteIndented = true });

    [RelayCommand]
    private async Task Load()
    {
        if (!_hw.IsSupported) { StatusMessage = "Requiere Windows."; return; }
        IsBusy = true;
        // The list is cleared before the read, so it stays empty if the read fails.
        Devices.Clear();
        try
        {
            var devices = await _hw.GetDevicesAsync();
            // Devices with a problem come first, because true sorts before false when descending,
            // and then they are ordered by class name.
            foreach (var d in devices.OrderByDescending(d => d.HasProblem).ThenBy(d => d.ClassName)) { Devices.Add(d); }
            StatusMessage = $"{Devices.Count} dispositivos PnP.";
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only hardware-access, permission and platform errors are shown here; any other
            // exception propagates.
            StatusMessage = "No se pudo leer el hardware: " + ex.Message;
        }
        // Reset in finally, so a failed load does not leave the page busy.
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task EnumDrivers()
    {
        try
        {
            // Runs pnputil with a one-minute timeout; only standard output reaches the page.
            var result = await _runner.RunAsync("pnputil.exe", new[] { "/enum-drivers" }, TimeSpan.FromMinutes(1));
            Output = result.StdOut;
        }
        // El runner lanza según el modo del fallo; éste es informativo, no operación.
        catch (Exception ex) when (ex is PlatformNotSupportedException or FileNotFoundException or UnauthorizedAccessException)
        { Output = ex.Message; }
    }

    [RelayCommand]
    private async Task RestartDevice()
    {
        // Needs a selected device and an explicit confirmation at medium risk before anything is
        // sent.
        if (Selected is null) return;
        if (!_dialogs.Confirm("Reiniciar dispositivo", $"Se reiniciará {Selected.Name} mediante PnPUtil (servicio IXDABEX).", new[] { "El dispositivo se desconectará unos segundos." }, RiskLevel.Medium, true)) return;
        // Sends only the instance ID under "device.restart"; the reply is not inspected.
        await _priv.SendAsync("device.restart", new System.Text.Json.Nodes.JsonObject { ["instanceId"] = Selected.InstanceId });
    }

    [RelayCommand]
    private void ExportCsv()
    {
        var path = _dialogs.PickSaveFile("CSV (*.csv)|*.csv", $"ixdabex-dispositivos-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        // A cancel or an existing file ends without writing; files are never overwritten, and the
        // user is told so.
        if (path is null || File.Exists(path)) { if (path is not null) _dialogs.Info("Exportar", "El archivo ya existe; no se sobrescribe."); return; }
        // Semicolon-separated header with ten columns, matching the field order of each row.
        var sb = new StringBuilder("nombre;clase;fabricante;instanceId;hardwareId;problema;inf;version;proveedor;firmado\n");
        foreach (var d in Devices)
        {
            // Only the first hardware ID is written. Nulls become empty strings, and semicolons
            // inside values become commas, so "Audio; HD" is written as "Audio, HD" and the
            // columns stay aligned.
            sb.AppendLine(string.Join(';', new[] { d.Name, d.ClassName, d.Manufacturer, d.InstanceId,
                d.HardwareIds.FirstOrDefault(), d.ProblemCode.ToString(), d.Driver?.InfName, d.Driver?.Version,
                d.Driver?.Provider, d.Driver?.IsSigned?.ToString() }.Select(v => (v ?? "").Replace(';', ','))));
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Loads only on the first visit, and not again while a load still runs; the load task is not
    /// awaited.
    /// </summary>
    public override void OnNavigatedTo(object? parameter) { if (Devices.Count == 0 && !IsBusy) { _ = Load(); } }

    /// <summary>
    /// Tells bindings that SelectedDetails changed whenever the selection changes.
    /// </summary>
    partial void OnSelectedChanged(DeviceInfo? value) => OnPropertyChanged(nameof(SelectedDetails));
}
