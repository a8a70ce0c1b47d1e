/*
 * Builds the tools page as groups of cards. Each card pairs a title, description, icon and badge
 * with an action that returns a Task: running a batch of repairs, installing drivers or
 * components, navigating to a route, or opening a URI or Windows tool. The factories Fix, Go and
 * Open build most of the cards, Badge marks tools whose feature the gate lacks, and Count appends
 * counts taken from FixService. The work itself is delegated to FixService, whose busy state is
 * copied into this page, and the Run command invokes the chosen card's action. Groups is rebuilt
 * on every read and announced again when relevant AppState properties change.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Todas las herramientas: arreglos de un clic, drivers y navegación a cada módulo.</summary>
public sealed partial class ToolsViewModel : PageViewModel
{
    private readonly NavigationService _nav;
    private readonly FixService _fix;
    private readonly FeatureGate _gate;
    private readonly AppState _state;
    private readonly DialogService _dialogs;

    public ToolsViewModel(NavigationService nav, FixService fix, FeatureGate gate, AppState state, DialogService dialogs)
    {
        _nav = nav; _fix = fix; _gate = gate; _state = state; _dialogs = dialogs;
        // Groups is a computed property, so a change to the license, ghost devices, game
        // components or last scan raises a change for it. Bindings that read it again get every
        // card rebuilt with fresh counts and badges.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.License) or nameof(AppState.GhostDevices)
                or nameof(AppState.GameComponents) or nameof(AppState.LastScan))
                OnPropertyChanged(nameof(Groups));
        };
        // Copies FixService's busy flag and text into this page's IsBusy and StatusMessage
        // whenever either one changes, whichever card started the work.
        fix.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(FixService.IsBusy) or nameof(FixService.BusyText))
            {
                IsBusy = fix.IsBusy;
                StatusMessage = fix.BusyText;
            }
        };
    }

    public override string Title => "Herramientas";
    public override string Subtitle => "Un clic y IXDABEX DRIVER lo arregla";

    /// <summary>
    /// With no feature there is no badge. Otherwise the badge text from FeatureGate appears only
    /// when the gate lacks the feature, so unlocked tools get an empty string.
    /// </summary>
    private string Badge(Feature? f) => f is null || _gate.Has(f.Value) ? "" : FeatureGate.BadgeFor(f.Value);

    /// <summary>
    /// Builds a card whose action runs a batch of repair ids through FixService. The badge is
    /// computed when the card is built, but the feature check inside the action runs on every
    /// click.
    /// </summary>
    private ToolCard Fix(string title, string desc, string icon, string[] procs, string? settings = null,
                         Feature? feature = null) => new(title, desc, icon, Badge(feature), () =>
    {
        // When RequireFeature returns false, the action finishes at once and no repair runs.
        if (feature is { } f && !_nav.RequireFeature(f, title)) return Task.CompletedTask;
        // Each repair id becomes its catalogue title in the list passed to FixService. An id the
        // catalogue does not know is listed as the raw id.
        var titles = procs.Select(p => RepairCatalog.Find(p)?.Title ?? p).ToList();
        // When a settings URI is given, one explanatory line is appended after the repair titles,
        // and the URI itself is passed on to the service.
        if (settings is not null) titles.Add("Al terminar se abre la configuración de Windows para que compruebes el resultado.");
        return _fix.RunRepairsAsync(title, desc, procs, titles, settings);
    });

    /// <summary>
    /// Navigation cards take their badge from the feature that FeatureGate.RequiredFor reports for
    /// the route. The card's action only calls Navigate and does no feature check of its own.
    /// </summary>
    private ToolCard Go(string title, string desc, string icon, Route route) =>
        new(title, desc, icon, Badge(FeatureGate.RequiredFor(route)), () => { _nav.Navigate(route); return Task.CompletedTask; });

    /// <summary>
    /// Cards that open a URI or tool through FixService.OpenUri never carry a badge.
    /// </summary>
    private ToolCard Open(string title, string desc, string icon, string target) =>
        new(title, desc, icon, "", () => { FixService.OpenUri(target); return Task.CompletedTask; });

    private string Count(int n, string one, string many) => _state.ExtrasKnown || _state.LastScan is not null ? (n == 0 ? " · Todo bien" : $" · {n} {(n == 1 ? one : many)}") : "";

    /// <summary>
    /// A new array of groups and cards is built on every read, so counts, badges and card actions
    /// reflect state at that moment. The constructor's Groups change notification is what makes
    /// views read it again.
    /// </summary>
    public IReadOnlyList<ToolGroup> Groups => new[]
    {
        new ToolGroup("Arreglos rápidos", "Los problemas más comunes, resueltos con un clic. Antes se crea un punto de restauración.", new[]
        {
            Fix("Arreglar sin sonido", "Reinicia el audio de Windows y vuelve a detectar los dispositivos de sonido.",
                "Speaker", new[] { "audio-restart-services", "pnp-scan-hardware" }, "ms-settings:sound"),
            Fix("Arreglar micrófono", "Reinicia el audio y abre los permisos del micrófono.",
                "Mic", new[] { "audio-restart-services" }, "ms-settings:privacy-microphone"),
            Fix("Arreglar sin Internet", "Vacía la caché DNS, renueva la IP y reinicia los servicios de red.",
                "Wifi", new[] { "net-flush-dns", "net-renew-ip", "dhcp-restart-service", "dns-restart-client", "net-restart-nla" }),
            Fix("Arreglar Wi-Fi", "Reinicia el servicio Wi-Fi y limpia la caché de nombres.",
                "Wifi", new[] { "wifi-restart-service", "net-flush-dns" }, "ms-settings:network-wifi"),
            Fix("Reparación profunda de red", "Restablece Winsock y TCP/IP cuando nada más funciona (pide reiniciar).",
                "Wifi", new[] { "wifi-reset-stack", "eth-reset-tcpip" }, feature: Feature.AdvancedDiagnostics),
            Fix("Arreglar Bluetooth", "Reinicia Bluetooth y el audio Bluetooth (auriculares, altavoces).",
                "Devices", new[] { "bt-restart-service", "bt-restart-audio-gateway" }, "ms-settings:bluetooth"),
            Fix("Arreglar impresora", "Vacía la cola atascada y reinicia el servicio de impresión.",
                "Layers", new[] { "print-clear-queue", "print-restart-spooler" }, "ms-settings:printers"),
            Fix("Arreglar cámara", "Reinicia el servidor de cámara de Windows y abre sus permisos.",
                "Monitor", new[] { "cam-restart-frameserver" }, "ms-settings:privacy-webcam"),
            Fix("Arreglar USB no reconocido", "Vuelve a detectar todo el hardware conectado.",
                "Board", new[] { "usb-scan-hardware" }),
            new ToolCard("Arreglar mala resolución", "Instala el driver de gráficos si falta o está viejo; si no, abre la pantalla.",
                "Monitor", "", FixResolutionAsync),
            new ToolCard("Arreglar errores de dispositivos" + Count(_fix.BrokenDevices.Count, "con error", "con error"),
                "Instala el driver correcto o reinicia cada dispositivo que falla.",
                "Warning", Badge(Feature.AdvancedDiagnostics), _fix.FixDeviceErrorsAsync),
            new ToolCard("Limpiar dispositivos fantasma" + Count(_fix.GhostCount, "entrada", "entradas"),
                "Quita los restos de dispositivos que ya no están conectados.",
                "Ghost", Badge(Feature.AdvancedDiagnostics), _fix.CleanGhostsAsync),
        }),
        new ToolGroup("Drivers y juegos", "Todo lo que necesita tu PC para que los programas y los juegos funcionen.", new[]
        {
            new ToolCard("Actualizar drivers" + Count(_fix.OutdatedDrivers.Count, "por actualizar", "por actualizar"),
                "Instala los drivers más nuevos y verificados de tus dispositivos.",
                "Drivers", "", () => _fix.InstallDriversAsync(_fix.OutdatedDrivers)),
            new ToolCard("Arreglar DLL de juegos" + Count(_fix.MissingComponents.Count, "falta", "faltan"),
                "Instala DirectX, Visual C++, .NET 3.5 y PhysX que faltan (error «falta d3dx9_43.dll», «MSVCP140.dll»…).",
                "Gamepad", "", () => _fix.InstallComponentsAsync(_fix.MissingComponents)),
            Go("Drivers para juegos", "Drivers de gráficos al día y Modo Gaming.", "Rocket", Route.Gaming),
            Go("Actualización automática", "IXDABEX revisa y actualiza tus drivers solo, en el horario que elijas.", "Autopilot", Route.Automation),
            Go("Copia y restauración", "Guarda todos tus drivers y vuelve atrás si uno nuevo falla.", "Database", Route.BackupRestore),
            Go("Drivers sin Internet", "Prepara los drivers en un USB para un PC sin conexión (por ejemplo, sin driver de red).", "Offline", Route.Offline),
            Go("Descargas de drivers", "Paquetes descargados y verificados con SHA-256.", "Download", Route.DownloadCenter),
            Go("Firmas de drivers", "Detecta drivers sin firma o de origen dudoso.", "Shield", Route.Security),
        }),
        new ToolGroup("Windows y dispositivos", "Para revisar a fondo y para técnicos.", new[]
        {
            Go("Información del sistema", "Cada dispositivo con su fabricante, driver, versión y estado.",
                "Cpu", Route.Hardware360),
            Go("Monitoreo del sistema", "Uso real de CPU, RAM, GPU y disco, medido en vivo.",
                "Monitor", Route.SystemMonitor),
            Go("Diagnóstico de drivers", "Encuentra qué driver causa pantallazos, cortes de red o de sonido.",
                "Pulse", Route.Diagnostics),
            Go("Más reparaciones (65)", "Todas las reparaciones seguras, paso a paso, por categoría.",
                "Wrench", Route.Repair),
            Fix("Arreglar Windows Update", "Reinicia los servicios de Windows Update cuando no descarga.",
                "Restore", new[] { "wu-restart-services" }, "ms-settings:windowsupdate"),
            Fix("Reparar archivos de Windows", "SFC y DISM reparan archivos del sistema dañados (tarda 15-40 min).",
                "Shield", new[] { "sys-sfc", "sys-dism-restorehealth" }, feature: Feature.AdvancedDiagnostics),
            Fix("Sincronizar la hora", "La hora mal puesta rompe descargas e instalaciones de drivers.",
                "Calendar", new[] { "time-resync-service", "time-resync" }),
            Fix("Restaurar plan de energía", "Vuelve al plan Equilibrado si el PC va lento o se apaga la pantalla.",
                "Battery", new[] { "power-balanced-plan" }),
            Open("Administrador de dispositivos", "La herramienta de Windows para ver cada dispositivo.",
                "Devices", "devmgmt.msc"),
            Go("Asistente IA", "Pregúntale qué driver falta o falla, en tus palabras.", "Robot", Route.Assistant),
            Go("Historial", "Drivers instalados, reparaciones y copias.", "History", Route.History),
            Go("Modo técnico", "Datos técnicos, PnPUtil y exportación CSV.", "Technician", Route.Technician),
        }),
    };

    /// <summary>
    /// Picks one of three outcomes from the last scan's display and monitor items: install their
    /// drivers, explain the basic adapter, or open display settings. Without a scan the ?? gives an
    /// empty list, and the method falls through to opening settings.
    /// </summary>
    private Task FixResolutionAsync()
    {
        // Solo los adaptadores de pantalla pueden moverle la resolución a Windows.
        var display = _state.LastScan?.Items
            .Where(i => i.Device.Category is DeviceCategory.Display or DeviceCategory.Monitor).ToList()
            ?? new List<DriverScanItem>();
        // An item qualifies when it is outdated, is missing a driver or has a problem, and
        // FixService.CanInstallDirect also accepts it.
        var outdatedDisplay = display.Where(i => (i.IsOutdated || i.Device.IsMissingDriver || i.Device.HasProblem)
                                                 && FixService.CanInstallDirect(i)).ToList();
        // When any item qualifies, only the install runs and the remaining checks are skipped.
        if (outdatedDisplay.Count > 0) return _fix.InstallDriversAsync(outdatedDisplay);
        // With nothing installable, a device name containing "Basic Display" or "Básico"
        // (case-insensitive) means Windows' basic adapter is in use. In that case the user is told
        // that no verified driver was found, and display settings are not opened.
        if (display.Any(i => i.Device.Name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                             || i.Device.Name.Contains("Básico", StringComparison.OrdinalIgnoreCase)))
        {
            _dialogs.Info("Arreglar resolución",
                "Tu tarjeta gráfica usa el adaptador básico de Windows (por eso la resolución es mala). " +
                "IXDABEX no encontró un driver verificado para ella: usa «Drivers sin Internet» o el sitio del fabricante.");
            return Task.CompletedTask;
        }
        // Fallback when no display item qualifies and none is the basic adapter: open Windows
        // display settings.
        FixService.OpenUri("ms-settings:display");
        return Task.CompletedTask;
    }

    /// <summary>
    /// One command serves every card and returns the Task from the action that card was built with.
    /// </summary>
    [RelayCommand]
    private Task Run(ToolCard t) => t.Run();
}
