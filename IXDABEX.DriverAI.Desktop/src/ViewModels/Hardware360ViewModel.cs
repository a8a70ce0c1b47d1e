/*
 * Loads a one-line system summary and the hardware component list from an inventory service, and
 * shows the details of whichever component the user selects. Navigating here starts Load only
 * while the component list is empty. Load sets IsBusy around its two awaited calls and turns WMI,
 * access and platform errors into a status message. Selecting a component rebuilds the spec text
 * and fills RelatedDevices from the last scan kept in the shared AppState.
 */
using System.Collections.ObjectModel;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Hardware 360°: mapa digital del equipo. Componentes reales con WMI/CIM;
/// la temperatura solo se muestra cuando hay un sensor compatible — si no,
/// se indica que no hay datos.
/// </summary>
public sealed partial class Hardware360ViewModel : PageViewModel
{
    private readonly IHardwareInventory _inventory;
    /// <summary>
    /// Read only for its LastScan, which supplies the devices listed under the selected component.
    /// </summary>
    private readonly AppState _state;
    private readonly NavigationService _nav;

    public ObservableCollection<HardwareComponent> Components { get; }
    public ObservableCollection<DeviceInfo> RelatedDevices { get; }

    [ObservableProperty] private string _systemText;
    [ObservableProperty] private HardwareComponent? _selected;

    public Hardware360ViewModel(IHardwareInventory inventory, AppState state, NavigationService nav)
    {
        _inventory = inventory;
        _state = state;
        _nav = nav;
        Components = new ObservableCollection<HardwareComponent>();
        RelatedDevices = new ObservableCollection<DeviceInfo>();
        _systemText = "";
    }

    public override string Title => "Hardware 360";
    public override string Subtitle => "Mapa digital del equipo · datos de WMI/CIM, sin sensores inventados";

    /// <summary>
    /// SelectedSpecs has no backing field, so it is raised by hand from OnSelectedChanged. It gives
    /// four fixed lines followed by one "key: value" line per Specs entry, joined with newlines. A
    /// null temperature shows the no-sensor text rather than a number.
    /// </summary>
    public string SelectedSpecs => Selected is null ? "Selecciona un componente del mapa."
        : string.Join("\n",
            new[]
            {
                "Fabricante: " + (Selected.Manufacturer ?? "—"),
                "Controlador: " + (Selected.DriverVersion ?? "—"),
                "Estado: " + (Selected.Status ?? "—"),
                "Temperatura: " + (Selected.TemperatureC is { } v ? $"{v} °C" : "No disponible (sin sensor compatible)"),
            }.Concat(Selected.Specs.Select(kv => kv.Key + ": " + kv.Value)));

    [RelayCommand]
    private async Task Load()
    {
        // Checked before IsBusy is set, so an unsupported platform never shows the busy state.
        if (!_inventory.IsSupported)
        {
            StatusMessage = "Hardware 360 requiere Windows (WMI/CIM).";
            return;
        }
        IsBusy = true;
        try
        {
            var system = await _inventory.GetSystemProfileAsync(CancellationToken.None);
            SystemText = $"{system.SystemManufacturer} {system.SystemModel} · {system.OsCaption} (compilación {system.OsBuild}) · {system.Architecture}"
                         + (system.IsVirtualMachine ? " · Máquina virtual" : "");

            // The list is cleared before components are fetched, so a failure leaves it empty and
            // the next navigation runs Load again.
            Components.Clear();
            foreach (var c in await _inventory.GetComponentsAsync(CancellationToken.None))
                Components.Add(c);
            StatusMessage = $"{Components.Count} componentes detectados.";
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            StatusMessage = "No se pudo leer el hardware: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Diagnose() => _nav.Navigate(Route.Diagnostics, null);

    partial void OnSelectedChanged(HardwareComponent? value)
    {
        OnPropertyChanged(nameof(SelectedSpecs));
        RelatedDevices.Clear();
        // Without a selection, or before any scan has run, the related list stays empty.
        if (value is null || _state.LastScan is null) return;

        // A device matches on the same category, or on an equal instance id when the component has
        // one; Take keeps only the first 20 in scan order.
        foreach (var d in _state.LastScan.Items.Select(i => i.Device)
                     .Where(d => d.Category == value.Category
                                 || (value.InstanceId is not null && d.InstanceId == value.InstanceId))
                     .Take(20))
            RelatedDevices.Add(d);
    }

    public override void OnNavigatedTo(object? parameter)
    {
        // The task is discarded, so navigation does not wait for loading; an already filled list
        // is not refreshed on later visits.
        if (Components.Count == 0)
            _ = Load();
    }
}
