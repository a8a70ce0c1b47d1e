/*
 * Lists repair procedures from RepairCatalog filtered by category, gathers the one parameter a
 * procedure may need, asks for confirmation and then runs it. Changing Category refills
 * Procedures. Changing Selected refreshes the derived flags and, for device procedures, loads
 * Devices from the last scan in AppState. Execute either opens settings pages locally, when every
 * operation runs in user context, or sends a "repair.run" request through PrivilegedOperations.
 * Results are prepended to Log.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.Hardware;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Centro de reparación: catálogo parametrizado, ejecución controlada.</summary>
public sealed partial class RepairViewModel : PageViewModel
{
    private readonly DialogService _dialogs;
    private readonly PrivilegedOperations _priv;
    private readonly AppState _state;

    [ObservableProperty] private string _category = "Todas";
    [ObservableProperty] private RepairProcedure? _selected;
    [ObservableProperty] private DeviceInfo? _selectedDevice;
    [ObservableProperty] private string _backupId = "";

    public RepairViewModel(DialogService dialogs, PrivilegedOperations priv, AppState state)
    {
        _dialogs = dialogs;
        _priv = priv;
        _state = state;
        // "Todas" is the no-filter entry. The other entries are enum names, which Apply compares
        // against each procedure's Category.ToString().
        Categories = new[] { "Todas" }.Concat(Enum.GetNames<RepairCategory>()).ToArray();
        Apply();
    }

    public override string Title => "Centro de reparación";
    public override string Subtitle =>
        $"AI Repair Center · {RepairCatalog.All.Count} procedimientos parametrizados, sin limpieza agresiva del registro";

    public IReadOnlyList<string> Categories { get; }
    public ObservableCollection<RepairProcedure> Procedures { get; } = new();
    public ObservableCollection<DeviceInfo> Devices { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    /// <summary>
    /// These flags decide which key, if any, Execute puts into the parameter dictionary.
    /// </summary>
    public bool NeedsDevice => Selected?.RequiredParameter == "instanceId";
    public bool NeedsBackup => Selected?.RequiredParameter == "backupId";

    public string SelectedOperations => Selected is null ? "" :
        string.Join("\n", Selected.Operations.Select(o => $"• {o.Kind}" +
            (o.Argument is null ? "" : ": " + o.Argument)));

    partial void OnCategoryChanged(string value) => Apply();

    partial void OnSelectedChanged(RepairProcedure? value)
    {
        OnPropertyChanged(nameof(NeedsDevice));
        OnPropertyChanged(nameof(NeedsBackup));
        OnPropertyChanged(nameof(SelectedOperations));
        // Devices is rebuilt only when a device is required, so otherwise it keeps its earlier
        // contents. Devices with problems sort first, then by name. With no scan yet, the list
        // stays empty.
        if (NeedsDevice)
        {
            Devices.Clear();
            var scan = _state.LastScan;
            foreach (var d in (scan?.Items.Select(i => i.Device) ?? Enumerable.Empty<DeviceInfo>())
                         .OrderByDescending(d => d.HasProblem).ThenBy(d => d.Name))
                Devices.Add(d);
        }
    }

    private void Apply()
    {
        Procedures.Clear();
        foreach (var p in RepairCatalog.All.Where(p => Category == "Todas" || p.Category.ToString() == Category))
            Procedures.Add(p);
    }

    [RelayCommand]
    private async Task Execute()
    {
        if (Selected is not { } p) return;
        var parameters = new Dictionary<string, string>();
        if (NeedsDevice)
        {
            if (SelectedDevice is null)
            {
                _dialogs.Info("Selecciona un dispositivo", "Este procedimiento requiere elegir el dispositivo afectado.");
                return;
            }
            parameters["instanceId"] = SelectedDevice.InstanceId;
        }
        // The backup id is only trimmed here. Validate returns an error message, or null when the
        // parameters pass.
        if (NeedsBackup) parameters["backupId"] = BackupId.Trim();

        if (RepairExecutor.Validate(p, parameters) is { } error)
        {
            _dialogs.Info("Parámetros no válidos", error);
            return;
        }

        // The risk list is copied into a new list, so the lines added below never alter the
        // procedure's own list.
        var items = new List<string>(p.Risks);
        items.Add("Comprobación posterior: " + p.Verification);
        if (p.RequiresRestart) items.Add("Requerirá reiniciar el equipo.");
        if (!p.IsReversible) items.Add("No es reversible automáticamente.");

        // If the dialog is declined, nothing runs and nothing is logged.
        if (!_dialogs.Confirm(p.Title, p.Description + "\n\n" + p.Confirmation, items, p.Risk, p.RequiresAdmin))
            return;

        // Procedimientos sin operación privilegiada solo abren Configuración.
        if (p.Operations.All(o => o.RunsInUserContext))
        {
            foreach (var op in p.Operations)
            {
                // Only OpenSettings operations whose URI is in the allowlist launch anything.
                // Every other user-context operation just logs its argument.
                if (op.Kind == RepairOpKind.OpenSettings && op.Argument is { } uri
                    && RepairCatalog.AllowedSettingsUris.Contains(uri))
                {
                    // UseShellExecute lets the shell resolve the settings URI instead of treating
                    // it as an executable path.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    Log.Insert(0, $"{DateTime.Now:t} · Abierto {uri}");
                }
                else
                {
                    Log.Insert(0, $"{DateTime.Now:t} · {op.Argument}");
                }
            }
            return;
        }

        // The request carries procedureId plus the same keys gathered above, for example
        // procedureId and instanceId for a device procedure.
        var args = new System.Text.Json.Nodes.JsonObject { ["procedureId"] = p.Id };
        foreach (var kv in parameters) args[kv.Key] = kv.Value;
        var response = await _priv.SendAsync("repair.run", args);
        // Entries go in at index 0, so the log reads newest first.
        Log.Insert(0, $"{DateTime.Now:t} · {p.Title}: {response.Message}");
    }

    public override void OnNavigatedTo(object? parameter)
    {
        // Resetting Category to "Todas" reloads the full list through Apply. The procedure is then
        // found in Procedures whatever filter was active before.
        if (parameter is string id && RepairCatalog.Find(id) is { } p)
        {
            Category = "Todas";
            Selected = Procedures.FirstOrDefault(x => x.Id == p.Id);
        }
    }
}
