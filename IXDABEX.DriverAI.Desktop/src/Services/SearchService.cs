/*
 * Builds an in-memory search index in the constructor from the navigable modules, the repair
 * catalog, settings and help answers. IndexScan then swaps in device, driver and history entries
 * taken from a scan. Each entry carries a kind, a title, a subtitle, a route name from
 * Route.ToString() and a keyword list, so a hit can lead to the page that owns it. ScanCoordinator
 * calls IndexScan after loading a stored scan and after each completed scan.
 */
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Search;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Mantiene el índice omnisearch (módulos, drivers, fabricantes, historial) al día.</summary>
public sealed class SearchService
{
    /// <summary>
    /// Created once with the service. IndexScan calls ReplaceKind only for the Device, Driver and
    /// History kinds, so it never passes the Function, Repair, Setting or Help entries added here.
    /// </summary>
    public SearchIndex Index { get; } = new();

    /// <summary>
    /// The local helpers fix the kind, and for settings and help also the route, so each line below
    /// supplies only a title, a subtitle and keywords.
    /// </summary>
    public SearchService()
    {
        // Módulos y páginas navegables.
        void Mod(string title, string sub, Route r, params string[] k) =>
            Index.Add(new SearchEntry(SearchKind.Function, title, sub, r.ToString(), k));
        // Keywords are extra search terms beyond title and subtitle. Several modules share one
        // route, such as Dashboard for both the control panel and the AI scan.
        Mod("Panel de control", "Inicio y estado de los drivers", Route.Dashboard, "inicio", "dashboard", "estado", "salud");
        Mod("Analiza con IA", "Neural Scan Engine", Route.Dashboard, "escanear", "scan", "analisis");
        Mod("Actualizador de drivers", "Smart Driver Update", Route.DriverUpdater, "controladores", "drivers", "actualizar");
        Mod("AI Compatibility Guard", "Compatibilidad y clasificación", Route.DriverUpdater, "compatibilidad", "bloqueado");
        Mod("Optimización IA", "Update Intelligence e IA predictiva", Route.AiOptimization, "predictiva", "regresiones");
        Mod("Herramientas", "Catálogo completo", Route.Tools, "tools");
        Mod("Copia y restauración", "AI Recovery & Backup", Route.BackupRestore, "respaldo", "backup", "restaurar", "punto de restauracion");
        Mod("Centro de descargas", "Driver Vault y descargas", Route.DownloadCenter, "vault", "paquetes", "cache");
        Mod("Ajustes", "Configuración", Route.Settings, "configuracion", "opciones", "privacidad", "idioma");
        Mod("Diagnóstico IA", "AI Diagnostic Center", Route.Diagnostics, "eventos", "pantalla azul", "bsod", "sonido", "wifi");
        Mod("Centro de reparación", "AI Repair Center", Route.Repair, "reparar", "solucionar");
        Mod("Hardware 360", "Mapa digital del equipo", Route.Hardware360, "componentes", "especificaciones", "temperatura");
        Mod("Monitoreo del sistema", "Performance Monitor", Route.SystemMonitor, "rendimiento", "cpu", "ram", "gpu", "disco");
        Mod("Gaming AI", "AI Gaming Performance Center", Route.Gaming, "juegos", "fps", "directx", "perfil");
        Mod("Seguridad", "Driver Security", Route.Security, "firma", "hash", "auditoria");
        Mod("Automatización", "AI Autopilot", Route.Automation, "programado", "mantenimiento");
        Mod("Modo offline", "IXDABEX Offline Recovery", Route.Offline, "sin internet", "usb", "inventario");
        Mod("Historial", "Escaneos, instalaciones y reparaciones", Route.History, "registro");
        Mod("Modo técnico", "Technician Mode", Route.Technician, "tecnico", "avanzado", "pnputil");
        Mod("Mis dispositivos", "Multi-PC Manager", Route.MyDevices, "equipos", "multi pc");
        Mod("Cuenta y licencia", "Account & License", Route.Account, "licencia", "plan", "activar");
        Mod("Notificaciones", "Notification Center", Route.Notifications, "alertas");
        Mod("Asistente IA", "IXDABEX AI Assistant", Route.Assistant, "chat", "ayuda", "pregunta");

        // Each repair in RepairCatalog.All becomes a Repair entry routed to the Repair page. Its
        // description and Id serve as keywords, and the Id is also passed as the entry's last
        // argument.
        foreach (var r in RepairCatalog.All)
            Index.Add(new SearchEntry(SearchKind.Repair, r.Title, "Reparación · " + r.Category,
                Route.Repair.ToString(), new[] { r.Description, r.Id }, r.Id));
        // Every settings entry carries the Settings route, whichever option it names.
        void Setting(string title, string sub, params string[] k) =>
            Index.Add(new SearchEntry(SearchKind.Setting, title, sub, Route.Settings.ToString(), k));
        Setting("Animaciones", "Activar o desactivar animaciones", "movimiento", "bajo consumo");
        Setting("Telemetría opcional", "Privacidad", "datos", "telemetria");
        Setting("Idioma", "Español / English", "language", "ingles");
        Setting("Alto contraste", "Accesibilidad", "accesibilidad");
        Setting("Servicio de IA", "Backend IXDABEX, modelo y consentimiento", "openai", "modelo", "nube");

        // Búsqueda de ayuda operativa.
        void Help(string title, string body) =>
            Index.Add(new SearchEntry(SearchKind.Help, title, "Ayuda", Route.Assistant.ToString(), new[] { body }));
        // Help entries route to the assistant, and the answer text is their only keyword.
        Help("¿Por qué no se actualiza automáticamente a la versión más reciente?",
            "Una versión más reciente no es automáticamente mejor; el Compatibility Guard decide.");
        Help("¿Qué es un punto de restauración?", "Instantánea de Windows; depende de Protección del sistema.");
        Help("¿Qué datos se envían a la nube?", "Solo con consentimiento, y tras eliminar datos personales (Privacy Shield).");
        Help("¿Qué significa un código de error PnP?", "Códigos CM_PROB del Administrador de dispositivos.");
    }

    /// <summary>Actualiza las entradas dependientes de un escaneo.</summary>
    public void IndexScan(ScanResult? scan)
    {
        // A null scan leaves the index exactly as it was; scan-derived entries are not cleared.
        if (scan is null) return;
        // Device keywords are the manufacturer, or an empty string when it is null, plus at most
        // the first two hardware IDs. The subtitle joins the category with a problem flag, and the
        // instance ID is passed last.
        Index.ReplaceKind(SearchKind.Device, scan.Items.Select(i => new SearchEntry(SearchKind.Device,
            i.Device.Name, $"{i.Device.Category} · {(i.Device.HasProblem ? "Con problemas" : "Correcto")}",
            Route.Hardware360.ToString(),
            [i.Device.Manufacturer ?? "", .. i.Device.HardwareIds.Take(2)], i.Device.InstanceId)));
        // Devices without a driver get no Driver entry. The title joins provider and version, and
        // the INF name, or an empty string, is the only keyword.
        Index.ReplaceKind(SearchKind.Driver, scan.Items.Where(i => i.Device.Driver is not null).Select(i =>
            new SearchEntry(SearchKind.Driver, $"{i.Device.Driver!.Provider} {i.Device.Driver.Version}",
                i.Device.Name, Route.DriverUpdater.ToString(), [i.Device.Driver!.InfName ?? ""],
                i.Device.InstanceId)));
        // The History kind is given a one-element array holding an entry for this scan alone,
        // titled with its start time in local time and the general short "g" format.
        Index.ReplaceKind(SearchKind.History, new[]
        {
            new SearchEntry(SearchKind.History, $"Análisis del {scan.StartedAt.LocalDateTime:g}",
                scan.Outcome.ToString(), Route.History.ToString(), ["escaneo"]),
        });
    }
}
