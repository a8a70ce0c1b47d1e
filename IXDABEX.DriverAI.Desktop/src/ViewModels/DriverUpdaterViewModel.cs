/*
 * Builds the driver-update page from the last scan result in shared app state. Each scanned item
 * is wrapped as a row with its exclusion flag, then narrowed by the selected tab and a text filter
 * into the bound Rows collection. Change notifications from app state and the fix service drive
 * the rebuilds and refresh the computed labels. Install commands keep only eligible rows, then
 * send directly installable drivers to the fix service and the rest, one at a time, to the
 * privileged service as "driver.install" requests.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.DriverEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Smart Driver Update with an AI Compatibility Guard, over the last scan result. Tabs and
/// counters come from the real analysis. Only candidates that are installable and not
/// manual-only go through the normal install path.
/// </summary>
public sealed partial class DriverUpdaterViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly ScanCoordinator _scan;
    private readonly SettingsService _settings;
    private readonly DialogService _dialogs;
    private readonly PrivilegedOperations _priv;
    private readonly InstallJobRepository _jobs;
    private readonly WindowsUpdateInstallService _wu;
    private readonly NavigationService _nav;
    private readonly FixService _fix;

    [ObservableProperty] private DriverTab _selectedTab;
    [ObservableProperty] private DriverRow? _selected;

    /// <summary>
    /// Full row list for the last scan, before the tab and text filter; Rows holds only the visible
    /// subset and is refilled from this list by Apply.
    /// </summary>
    private List<DriverRow> _all = new();

    public IReadOnlyList<DriverTab> Tabs { get; } = Enum.GetValues<DriverTab>();
    public ObservableCollection<DriverRow> Rows { get; } = new();
    [ObservableProperty] private string _filter = "";

    public DriverUpdaterViewModel(AppState state, ScanCoordinator scan, SettingsService settings,
        DialogService dialogs, PrivilegedOperations priv, InstallJobRepository jobs,
        WindowsUpdateInstallService wu, NavigationService nav, FixService fix)
    {
        _state = state; _scan = scan; _settings = settings; _dialogs = dialogs; _priv = priv;
        _jobs = jobs; _wu = wu; _nav = nav; _fix = fix;
        // Components, ComponentsSummary and FreeLimitText are computed on each read, so the view
        // only re-reads them when these forwarded notifications are raised.
        fix.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(FixService.FreeLimitText)
                or nameof(FixService.MissingComponents) or nameof(FixService.GhostCount))
            {
                OnPropertyChanged(nameof(FreeLimitText));
                OnPropertyChanged(nameof(Components));
                OnPropertyChanged(nameof(ComponentsSummary));
            }
        };
        state.PropertyChanged += (_, e) =>
        {
            // A new scan replaces every row, so the list, tab counts and summary are all rebuilt
            // together.
            if (e.PropertyName == nameof(AppState.LastScan)) { Rebuild(); }
            if (e.PropertyName == nameof(AppState.License))
            {
                OnPropertyChanged(nameof(ShowProBadge));
                OnPropertyChanged(nameof(FreeLimitText));
            }
        };
        // Runs once at construction so that a scan already held in state shows up without waiting
        // for a change event.
        Rebuild();
    }

    /// <summary>
    /// Comparing with != true makes a null license show the badge too, the same as a license
    /// without the MultiUpdate feature.
    /// </summary>
    public bool ShowProBadge => _state.License?.Has(IXDABEX.DriverAI.Licensing.Feature.MultiUpdate) != true;

    public override string Title => "Actualizador de drivers";
    public override string Subtitle => "Smart Driver Update · AI Compatibility Guard";
    public AppState State => _state;

    public string Summary
    {
        get
        {
            var scan = _state.LastScan;
            if (scan is null) return "Sin analizar. Ejecuta un análisis para ver controladores y candidatos.";
            return $"{scan.Items.Count} dispositivos · {scan.OutdatedCount} candidatos · {scan.StableCount} estables · {scan.ProblemCount} con problemas · {scan.CatalogStatus}";
        }
    }

    /// <summary>
    /// Counts over the full list, so a tab's count ignores the text filter. Example: 3 outdated
    /// rows, 1 of them excluded, gives Outdated a count of 2.
    /// </summary>
    public int Count(DriverTab t) => _all.Count(r => Match(r, t));

    /// <summary>
    /// The discard arm covers DriverTab.Excluded and any value not listed.
    /// </summary>
    public string TabLabel(DriverTab t) => t switch
    {
        DriverTab.All => "Todos",
        DriverTab.Recommended => "Recomendados",
        DriverTab.Optional => "Opcionales",
        DriverTab.Outdated => "Desactualizados",
        DriverTab.Missing => "Ausentes",
        DriverTab.Stable => "Estables",
        DriverTab.Incompatible => "Incompatibles",
        DriverTab.WithProblems => "Con problemas",
        DriverTab.Unverified => "Sin verificar",
        _ => "Excluidos",
    };

    /// <summary>
    /// Builds new TabModel objects with fresh counts on every read; Rebuild raises the change so
    /// the tab strip picks up new numbers.
    /// </summary>
    public IReadOnlyList<TabModel> TabModels => Tabs.Select(t => new TabModel(t, $"{TabLabel(t)} ({Count(t)})")).ToList();

    partial void OnSelectedTabChanged(DriverTab value) => Apply();

    partial void OnFilterChanged(string value) => Apply();

    private void Rebuild()
    {
        // The with-expression gives each row a copy of the scan item whose Excluded flag comes
        // from the current settings, so the scan result itself keeps its own value.
        _all = _state.LastScan?.Items.Select(i => new DriverRow(i with
        {
            Excluded = _state.Settings.ExcludedDeviceIds.Contains(i.Device.InstanceId),
        })).ToList() ?? new List<DriverRow>();
        Apply();
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(TabModels));
    }

    /// <summary>
    /// Tabs can overlap: every Recommended row also matches Optional, which adds outdated
    /// manual-only items. Missing, Stable, Incompatible, WithProblems and Unverified ignore the
    /// exclusion flag, but Recommended, Optional and Outdated hide excluded rows.
    /// </summary>
    private static bool Match(DriverRow r, DriverTab t)
    {
        var item = r.Item;
        var c = item.Compatibility?.Classification;
        return t switch
        {
            DriverTab.All          => true,
            DriverTab.Recommended  => item.IsOutdated && c == CompatibilityClass.Recommended && !item.Excluded,
            DriverTab.Optional => item.IsOutdated && !item.Excluded
                                        && (c == CompatibilityClass.Recommended || item.Compatibility?.ManualOnly == true),
            DriverTab.Outdated     => item.IsOutdated && !item.Excluded,
            DriverTab.Missing      => item.Device.IsMissingDriver,
            DriverTab.Stable       => item.IsStable,
            DriverTab.Incompatible => c == CompatibilityClass.Blocked,
            DriverTab.WithProblems => item.Device.HasProblem,
            DriverTab.Unverified   => c == CompatibilityClass.Unverified
                                      || (item.Device.Driver?.IsSigned == false),
            DriverTab.Excluded     => item.Excluded,
            _ => true,
        };
    }

    private void Apply()
    {
        Rows.Clear();
        // Surrounding spaces are trimmed, and an empty filter keeps every row of the tab. Example:
        // " nvidia " becomes "nvidia" and matches a manufacturer "NVIDIA" without regard to case.
        var f = Filter.Trim();
        foreach (var r in _all.Where(r => Match(r, SelectedTab) &&
                 (f.Length == 0 || r.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                  || r.Manufacturer.Contains(f, StringComparison.CurrentCultureIgnoreCase))))
            Rows.Add(r);
    }

    [RelayCommand] private Task Rescan() => _scan.RunAsync();

    [RelayCommand]
    private void ToggleExclude(DriverRow? row)
    {
        row ??= Selected; if (row is null) return;
        var id = row.Item.Device.InstanceId;
        // Works as a toggle. Add returns false when the id is already present, and the id is then
        // removed instead.
        _settings.Update(s => { if (!s.ExcludedDeviceIds.Add(id)) s.ExcludedDeviceIds.Remove(id); });
        // Rebuild is needed because the exclusion flag is copied into each row only when rows are
        // built.
        Rebuild();
    }

    /// <summary>Technical comparison + AI analysis (compatibility guard) – explainable UX.</summary>
    [RelayCommand]
    private void Compare(DriverRow? row)
    {
        row ??= Selected; if (row is null) return;
        Selected = row;
        var dev = row.Item.Device;
        // BestCandidate may be null. The text then drops the version details and guard checks and
        // adds a pointer to the catalog search.
        var cand = row.Item.BestCandidate;
        string installedText = $"Dispositivo: {dev.Name}\nHardware ID: {dev.HardwareIds.FirstOrDefault() ?? "—"}\n\n" +
                     $"INSTALADO\n  Versión: {dev.Driver?.Version ?? "—"}\n  Fecha: {dev.Driver?.Date?.ToString("d") ?? "—"}\n" +
                     $"  Proveedor: {dev.Driver?.Provider ?? "—"}\n  INF: {dev.Driver?.InfName ?? "—"}\n  Firma: {dev.Driver?.Signer ?? (dev.Driver?.IsSigned == true ? "Firmado" : "—")}\n\n";
        string candidateText = cand is null
            ? "CANDIDATO\n  No hay candidatos del catálogo autorizado."
            : $"CANDIDATO\n  Versión: {cand.Version}\n  Fecha: {cand.Date?.ToString("d") ?? "—"}\n" +
              $"  Fuente: {cand.Source}\n  Firma: {(cand.WhqlSigned ? "WHQL" : cand.Signer)}\n" +
              $"  SHA-256: {cand.Sha256 ?? "—"}\n  Reinicio: {(cand.RebootRequired ? "Sí" : "No")}\n\n" +
              "COMPROBACIONES DEL COMPATIBILITY GUARD\n" +
              string.Join("\n", row.Item.Compatibility?.Checks.Select(x => $"  [{x.Outcome}] {x.Name}: {x.Detail}") ?? Array.Empty<string>()) +
              "\n\nUna versión más reciente no se considera automáticamente mejor.";
        string msg = installedText + candidateText;
        if (cand is null)
            msg += "\n\nNo hay driver disponible en Windows Update para este dispositivo. " +
                   "Usa «Buscar en Microsoft Update Catalog» (biblioteca pública de Microsoft) " +
                   "o la web de soporte del fabricante.";
        _dialogs.Info("Comparación y detalles técnicos", msg);
    }

    /// <summary>Installs the checked drivers (or the selected one) that have an installable,
    /// non-excluded candidate.</summary>
    [RelayCommand]
    private Task InstallSelected()
    {
        // Only checked rows in the current tab and filter are used. The selected row is a fallback
        // only when none are checked.
        var picks = Rows.Where(r => r.IsChecked).ToList();
        if (picks.Count == 0 && Selected is not null) picks.Add(Selected);
        return InstallAsync(picks);
    }

    /// <summary>Installs only the row the user pressed the button on — never the whole checked set.</summary>
    [RelayCommand]
    private Task InstallOne(DriverRow? row)
    {
        if (row is null) return Task.CompletedTask;
        Selected = row;
        return InstallAsync(new List<DriverRow> { row });
    }

    private async Task InstallAsync(List<DriverRow> targets)
    {
        // Rows without a candidate, without an installable guard verdict, marked manual-only or
        // excluded are dropped here. This holds for both install commands. Example: of three
        // picks, one excluded and one without a candidate, only one goes on.
        targets = targets.Where(r => r.Item.BestCandidate is not null
            && r.Item.Compatibility is { IsInstallable: true, ManualOnly: false } && !r.Item.Excluded).ToList();
        if (targets.Count == 0)
        {
            _dialogs.Info("Nada que instalar",
                "Selecciona un driver con candidato disponible (no bloqueado, no excluido, no BIOS/firmware).\n\n" +
                "Si un dispositivo no tiene candidato, usa «Buscar en Microsoft Update Catalog».");
            return;
        }

        // Drivers that can be installed directly go through the fix service; the rest
        // go through the privileged service.
        var viaWu    = targets.Where(t => FixService.CanInstallDirect(t.Item)).ToList();
        var viaService = targets.Except(viaWu).ToList();

        // Direct installs are awaited first. If the privileged service then proves unavailable,
        // those installs have already run and only the rest are skipped.
        if (viaWu.Count > 0)
            await _fix.InstallDriversAsync(viaWu.Select(t => t.Item).ToList());

        if (viaService.Count > 0)
        {
            // A null availability value is treated as unavailable.
            if (_state.ServiceAvailable != true)
            {
                _dialogs.Info("Servicio IXDABEX no disponible",
                    "Los paquetes de catálogos de fabricantes se instalan con el servicio IXDABEX " +
                    "(privilegios de sistema). Instálalo con scripts\\Install-Service.ps1. " +
                    "Los drivers de Windows Update no lo necesitan.");
                return;
            }
            // Requests are awaited one by one, so packages are sent in row order and never at the
            // same time.
            foreach (var t in viaService)
            {
                var args = new System.Text.Json.Nodes.JsonObject
                {
                    ["instanceId"] = t.Item.Device.InstanceId,
                    ["candidate"] = System.Text.Json.JsonSerializer.SerializeToNode(t.Item.BestCandidate, IXDABEX.DriverAI.Core.Data.Json.Options),
                    ["userApproved"] = true,
                    ["createRestorePoint"] = _state.Settings.AutoRestorePoint,
                };
                await _priv.SendAsync("driver.install", args, default);
            }
        }
    }

    public string FreeLimitText => _fix.FreeLimitText;
    /// <summary>Game support components (runtimes), shown apart from drivers.</summary>
    public IReadOnlyList<GameComponent> Components => _state.GameComponents;
    /// <summary>
    /// Until ExtrasKnown is set, the count of missing components is not used and a searching
    /// message is shown.
    /// </summary>
    public string ComponentsSummary => _state.ExtrasKnown
        ? (_fix.MissingComponents.Count == 0 ? "Tienes todos los componentes que los juegos suelen pedir."
            : $"Faltan {_fix.MissingComponents.Count} componente(s): sin ellos algunos juegos no " +
              $"arrancan o dan error de DLL.")
        : "Buscando componentes…";

    /// <summary>One-click install of every missing game support component.</summary>
    [RelayCommand]
    private Task InstallComponents() => _fix.InstallComponentsAsync(_fix.MissingComponents);

    /// <summary>Installs one support component (per-card button).</summary>
    [RelayCommand]
    private Task InstallComponent(GameComponent? c)
        => c is { Installed: false } ? _fix.InstallComponentsAsync(new[] { c }) : Task.CompletedTask;

    [RelayCommand]
    private void SelectAllRecommended()
    {
        // Sets every visible row, which also clears checks on rows that do not qualify. A null
        // Compatibility matches neither pattern, so such rows end up unchecked. Rows outside the
        // current tab or filter keep their state.
        foreach (var r in Rows) r.IsChecked = r.Item.IsOutdated
            && r.Item.Compatibility is { Classification: CompatibilityClass.Recommended } or { ManualOnly: true }
            && !r.Item.Excluded;
    }

    /// <summary>Opens Microsoft Update Catalog's search for this device's Hardware ID.</summary>
    [RelayCommand]
    private void SearchCatalog(DriverRow? row)
    {
        // Falls back to the selection. With no row, or a device without hardware IDs, hwid is null
        // and the user gets a hint instead of a browser tab.
        row ??= Selected;
        var hwid = row?.Item.Device.HardwareIds.FirstOrDefault();
        if (hwid is null) { _dialogs.Info("Microsoft Update Catalog", "Selecciona un dispositivo con Hardware ID."); return; }
        OpenUrl(IXDABEX.DriverAI.Core.Models.WindowsUpdateInfo.CatalogSearchUrl(hwid));
    }

    /// <summary>
    /// The ms-settings URI opens the optional-updates page of Windows Settings through the shell.
    /// </summary>
    [RelayCommand] private static void OpenWindowsUpdate() => OpenUrl("ms-settings:windowsupdate-optionalupdates");

    /// <summary>Opens a URL or settings URI in the Windows shell.</summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Rebuilt on every read from the job repository with a limit of 10. Each entry holds local
    /// time, package and phase, and the error is appended only when one is set.
    /// </summary>
    public IReadOnlyList<string> RecentJobs =>
        _jobs.List(10).Select(j => $"{j.UpdatedAt.LocalDateTime:g} · {j.Package} · {j.Phase}{(j.Error is null ? "" : " · " + j.Error)}").ToList();
    public override void OnNavigatedTo(object? parameter)
    {
        if (parameter is string id)
            Selected = _all.FirstOrDefault(r => r.Item.Device.InstanceId == id);
        // Navigating back to the page raises this change so that the job list is read again.
        OnPropertyChanged(nameof(RecentJobs));
    }
}
