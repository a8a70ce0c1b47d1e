/*
 * Turns a DiagnosticContext (device inventory, service states and system event log entries) into a
 * DiagnosticReport for one DiagnosticTopic. Analyze records what could not be read, sends the
 * topic to one handler, and each handler appends DiagnosticFinding objects to a shared list. Every
 * finding is graded with a kind, a confidence level and a risk, and points to repair identifiers
 * by string. DeviceProblem turns a device's PnP problem code into a finding and is reused by most
 * handlers. Ev shortens event log entries into Evidence. When no handler finds anything, Analyze
 * adds a low-confidence warning, so a report is never empty.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Hardware;

namespace IXDABEX.DriverAI.Diagnostics.Analysis;

/// <summary>
/// "Cerebro" del diagnóstico: convierte evidencia técnica en hallazgos
/// clasificados. Misma regla que el resto: sin evidencia directa ni
/// causa alternativa, confianza baja y nada de "causa" asegurada.
/// </summary>
public static class DiagnosticEngine
{
    /// <summary>
    /// Entry point, and the only public member. It gets its result in three steps: collect read
    /// limitations, fill the findings list through the handler for the topic, then add a fallback
    /// finding if nothing was found. The handlers only append to the lists they receive and return
    /// nothing.
    /// </summary>
    public static DiagnosticReport Analyze(DiagnosticTopic topic, DiagnosticContext ctx)
    {
        var findings = new List<DiagnosticFinding>();
        // The limitation notes are kept apart from the findings so the report can say which data
        // was unreadable without calling that a fault. BlueScreen is the only handler that also
        // adds to this list.
        var limits = new List<string>();
        // Claridad ante permisos insuficientes: si no hay inventario ni
        // eventos, el informe lo dice explícitamente.
        if (!ctx.DevicesKnown) limits.Add("No se pudo leer el inventario de dispositivos.");
        if (!ctx.EventsKnown) limits.Add("No se pudieron leer los registros de eventos (permisos o plataforma).");
        // Each topic maps to exactly one handler. Bluetooth and USB share Simple, and only their
        // labels, service names and repair ids differ. USB passes no services, so it never
        // produces a service finding.
        switch (topic)
        {
            case DiagnosticTopic.Audio: Audio(ctx, findings, false); break;
            case DiagnosticTopic.Microphone: Audio(ctx, findings, true); break;
            case DiagnosticTopic.WiFi: Network(ctx, findings, DeviceCategory.WiFi); break;
            case DiagnosticTopic.Ethernet: Network(ctx, findings, DeviceCategory.Ethernet); break;
            case DiagnosticTopic.Bluetooth: Simple(ctx, findings, DeviceCategory.Bluetooth, "Bluetooth", new[] { "bthserv" }, new[] { "bt-restart-service", "bt-restart-adapter" }); break;
            case DiagnosticTopic.Usb: Simple(ctx, findings, DeviceCategory.Usb, "USB", Array.Empty<string>(), new[] { "usb-scan-hardware", "usb-restart-controller" }); break;
            case DiagnosticTopic.Graphics: Graphics(ctx, findings); break;
            case DiagnosticTopic.BlueScreen: BlueScreen(ctx, findings, limits); break;
            case DiagnosticTopic.Storage: Storage(ctx, findings); break;
            case DiagnosticTopic.Battery:
            // Battery and Sleep fall through to the same Power handler and produce the same
            // findings.
            case DiagnosticTopic.Sleep: Power(ctx, findings); break;
            case DiagnosticTopic.Services: Services(ctx, findings); break;
            // Any topic without its own case, including any value added to the enum later, gets
            // the General scan of problem devices and WHEA events.
            default: General(ctx, findings); break;
        }
        // This check runs after the handler. The placeholder is added only when that handler added
        // nothing. Its kind is Warning with Low confidence, so an empty result is never shown as a
        // clean bill of health.
        if (findings.Count == 0)
            findings.Add(new DiagnosticFinding
            {
                Problem = "No se encontraron evidencias de fallo en los datos disponibles.",
                Kind = FindingKind.Warning, Confidence = ConfidenceLevel.Low,
                ConfidenceRationale = "La ausencia de evidencia no demuestra que no exista un problema.",
                MissingData = new[] { "Descripción detallada del síntoma", "Momento exacto en que comenzó" },
                Recommendations = new[] { "Reproduce el problema y vuelve a ejecutar el diagnóstico para capturar eventos recientes." },
            });
        // ctx.Now becomes the report time, the same clock the Audio handler uses for its 14-day
        // window.
        return new DiagnosticReport(topic, ctx.Now, findings, limits);
    }

    // ---------------------------------------------------------- comunes ---
    private static void General(DiagnosticContext ctx, List<DiagnosticFinding> f)
    {
        // Only devices that are present and report a problem count here. Each one becomes its own
        // finding through DeviceProblem, so three faulty devices give three findings.
        foreach (var d in ctx.Devices.Where(d => d.HasProblem && d.Present))
            f.Add(DeviceProblem(d));
        // The provider match is a case-insensitive substring test, so any provider whose name
        // contains WHEA is counted, whatever its event id.
        var whea = ctx.Events.Where(e => e.Provider.Contains("WHEA", StringComparison.OrdinalIgnoreCase)).ToList();
        // All WHEA events are merged into a single finding. The count in the text covers every
        // match, but at most the first five become evidence.
        if (whea.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Se registraron {whea.Count} eventos WHEA (errores de hardware notificados por el firmware/CPU).",
                Kind = FindingKind.Confirmed,
                Evidence = whea.Take(5).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.High, ConfidenceRationale = "Eventos registrados por Windows.",
                Risk = RiskLevel.High,
                ProbableCause = "Error de hardware (memoria, CPU, PCIe) o inestabilidad por overclock/temperatura.",
                AlternativeHypotheses = new[] { "Controlador de chipset/PCIe desactualizado", "Fuente de alimentación inestable" },
                Recommendations = new[] { "Revisar overclock/XMP", "Ejecutar el Diagnóstico de memoria de Windows", "Consultar al fabricante si persiste" },
                PostCheck = "Comprobar que no aparecen nuevos eventos WHEA durante 7 días.",
            });
    }

    /// <summary>
    /// Builds one finding from a device's PnP problem code. It looks up the code's name,
    /// explanation and hint, and picks the suggested repairs and the risk from the code number
    /// itself. Every caller decides beforehand which devices to pass. This method does not check
    /// HasProblem or Present.
    /// </summary>
    private static DiagnosticFinding DeviceProblem(DeviceInfo d)
    {
        // The return value of TryGetValue is ignored. The ?? fallbacks below supply a generic
        // label and a generic hint when the looked-up Name or Hint is null.
        PnpProblemCodes.Codes.TryGetValue(d.ProblemCode, out var info);
        // Chooses the repair ids by code. For example, 22 suggests only enabling the device, 43
        // suggests restarting it or restoring a driver backup, and a code not listed, such as 48,
        // gets the default pair of restart device and rescan hardware.
        var ids = d.ProblemCode switch
        {
            22 => new[] { "pnp-enable-device" },
            18 or 28 or 31 or 39 => new[] { "pnp-scan-hardware", "drv-find-authorized" },
            10 or 43 => new[] { "pnp-restart-device", "drv-restore-backup" },
            14 or 38 or 42 or 44 => new[] { "sys-restart-required" },
            52 => new[] { "drv-find-authorized" },
            _ => new[] { "pnp-restart-device", "pnp-scan-hardware" },
        };
        // Risk is Medium only for codes 48 and 52 and Low for all others. So code 52 gives
        // drv-find-authorized with Medium risk, and code 10 gives restart-or-restore with Low
        // risk.
        return new DiagnosticFinding
        {
            Problem = $"{d.Name}: {PnpProblemCodes.Describe(d.ProblemCode)}",
            Kind = FindingKind.Confirmed,
            Evidence = new[] { new Evidence("Administrador de configuración (CM_PROB)", $"{info.Name ?? "Código"} {d.ProblemCode} en {d.InstanceId}") },
            ProbableCause = info.Explanation,
            Confidence = ConfidenceLevel.High,
            ConfidenceRationale = "Código de problema informado directamente por Windows para este dispositivo.",
            Recommendations = new[] { info.Hint ?? "Revisar el controlador del dispositivo." },
            Risk = d.ProblemCode is 48 or 52 ? RiskLevel.Medium : RiskLevel.Low,
            SuggestedRepairIds = ids,
            PostCheck = "Volver a escanear y confirmar que el código de problema es 0.",
        };
    }

    // ------------------------------------------------------------ audio ---
    private static void Audio(DiagnosticContext ctx, List<DiagnosticFinding> f, bool mic)
    {
        // Only present Audio or Microphone devices count; disconnected or removed ones are left out.
        var present = ctx.Devices.Where(d => d.Category is DeviceCategory.Audio or DeviceCategory.Microphone && d.Present).ToList();
        // The missing-device finding needs DevicesKnown. Without it, an empty list may only mean
        // the inventory could not be read, and Analyze has already listed that as a limitation.
        if (ctx.DevicesKnown && present.Count == 0)
            f.Add(new DiagnosticFinding
            {
                Problem = "Windows no muestra dispositivos de audio presentes.",
                Kind = FindingKind.Confirmed, Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Inventario PnP sin dispositivos de las clases MEDIA/AudioEndpoint.",
                ProbableCause = "Controlador de audio ausente o dispositivo deshabilitado en BIOS.",
                AlternativeHypotheses = new[] { "Dispositivo USB/Bluetooth desconectado", "Controlador eliminado por una actualización" },
                Recommendations = new[] { "Buscar cambios de hardware", "Instalar el controlador de audio autorizado del fabricante" },
                SuggestedRepairIds = new[] { "pnp-scan-hardware", "drv-find-authorized" }, Risk = RiskLevel.Low,
                PostCheck = "Confirmar que aparece un dispositivo de salida en Configuración > Sonido.",
            });
        // Problem devices are taken from the filtered present list, so a removed audio device with
        // a stored problem code adds no finding.
        foreach (var d in present.Where(d => d.HasProblem)) f.Add(DeviceProblem(d));
        // Two services are checked by exact name. A service missing from the map, or with a null
        // state, gives no finding. The state must equal "Running" exactly, so any other string,
        // including a different casing, counts as not running.
        foreach (var svc in new[] { "Audiosrv", "AudioEndpointBuilder" })
            if (ctx.Services.TryGetValue(svc, out var st) && st != null && st != "Running")
                f.Add(new DiagnosticFinding
                {
                    Problem = $"El servicio {svc} no está en ejecución ({st}).",
                    Kind = FindingKind.Confirmed, Confidence = ConfidenceLevel.High,
                    ConfidenceRationale = "Estado leído del Administrador de control de servicios.",
                    Evidence = new[] { new Evidence("Servicios", $"{svc} = {st}") },
                    ProbableCause = "Sin este servicio Windows no reproduce audio.",
                    Recommendations = new[] { "Reiniciar los servicios de audio" },
                    SuggestedRepairIds = new[] { "audio-restart-services" }, Risk = RiskLevel.Low,
                    PostCheck = $"{svc} en estado Running y sonido de prueba audible.",
                });
        // An event counts only when all three tests pass: the provider matches one of two names,
        // the message contains one of four audio keywords (any case), and the event is less than
        // 14 days older than ctx.Now. For example, an event 13 days old is included, while one
        // exactly 14 days old is not.
        var changed = ctx.Events.Where(e =>
            (e.Provider.Contains("UserPnp", StringComparison.OrdinalIgnoreCase)
             || e.Provider.Contains("WindowsUpdateClient", StringComparison.OrdinalIgnoreCase))
            && (e.Message.Contains("audio", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("sound", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("Realtek", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("HDAUDIO", StringComparison.OrdinalIgnoreCase))
            && ctx.Now - e.At < TimeSpan.FromDays(14)).ToList();
        // This is graded only as a Hypothesis with Medium confidence, because matching events show
        // that something changed, not that the change caused the symptom.
        if (changed.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = "Hubo cambios recientes en controladores o actualizaciones relacionados con audio.",
                Kind = FindingKind.Hypothesis,
                Evidence = changed.Take(5).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.Medium,
                ConfidenceRationale = "Coincidencia temporal entre el cambio y el síntoma: es una correlación, no prueba causalidad.",
                ProbableCause = "Posible regresión del controlador de audio tras la actualización.",
                AlternativeHypotheses = new[] { "Cambio del dispositivo de salida predeterminado", "Mejoras de audio incompatibles", "Silencio por aplicación" },
                MissingData = new[] { "Dispositivo de salida predeterminado actual", "Fecha exacta en que dejó de sonar" },
                Recommendations = new[] { "Comprobar el dispositivo de salida predeterminado", "Si el problema empezó con el cambio, restaurar el controlador anterior desde un respaldo" },
                SuggestedRepairIds = new[] { "audio-open-sound-settings", "drv-restore-backup" }, Risk = RiskLevel.Medium,
                PostCheck = "Reproducir un sonido de prueba en el dispositivo de salida.",
            });
    }

    // ---------------------------------------------------------- red ------
    private static void Network(DiagnosticContext ctx, List<DiagnosticFinding> f, DeviceCategory cat)
    {
        // Every category other than WiFi is labelled Ethernet.
        var name = cat == DeviceCategory.WiFi ? "Wi-Fi" : "Ethernet";
        // As with audio, adapters that are not present are left out of both the missing-adapter
        // check and the problem-code findings.
        var devices = ctx.Devices.Where(d => d.Category == cat && d.Present).ToList();
        if (ctx.DevicesKnown && devices.Count == 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"No se detecta ningún adaptador {name} presente.",
                Kind = FindingKind.Confirmed, Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Inventario PnP sin adaptadores físicos de esta clase.",
                Recommendations = new[] { "Comprobar interruptor físico/modo avión", "Buscar cambios de hardware" },
                SuggestedRepairIds = new[] { "pnp-scan-hardware", "net-open-status" }, Risk = RiskLevel.Low,
            });
        foreach (var d in devices.Where(d => d.HasProblem)) f.Add(DeviceProblem(d));
        // Each network topic checks a single service: WlanSvc for Wi-Fi and Dhcp otherwise. The
        // same "exists, non-null, not exactly Running" test applies.
        var svcName = cat == DeviceCategory.WiFi ? "WlanSvc" : "Dhcp";
        if (ctx.Services.TryGetValue(svcName, out var st) && st != null && st != "Running")
            f.Add(new DiagnosticFinding
            {
                Problem = $"El servicio {svcName} no está en ejecución ({st}).",
                Kind = FindingKind.Confirmed, Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Estado leído del Administrador de control de servicios.",
                SuggestedRepairIds = new[] { cat == DeviceCategory.WiFi ? "wifi-restart-service" : "dhcp-restart-service" },
                Recommendations = new[] { "Reiniciar el servicio" }, Risk = RiskLevel.Low,
            });
        // For Wi-Fi, an event counts when it comes from a WLAN-AutoConfig provider with one of
        // three ids, or from any provider starting with Netwtw, whatever its id. For Ethernet, the
        // provider must be one of two exact names and the id 27 or 32. Any other category matches
        // nothing.
        var drops = ctx.Events.Where(e => cat == DeviceCategory.WiFi
            ? (e.Provider.Contains("WLAN-AutoConfig", StringComparison.OrdinalIgnoreCase) && e.EventId is 8003 or 11004 or 11005)
              || e.Provider.StartsWith("Netwtw", StringComparison.OrdinalIgnoreCase)
            : cat == DeviceCategory.Ethernet
              && e.Provider is "e1dexpress" or "rt640x64" && e.EventId is 27 or 32).ToList();
        // Isolated drops are ignored. It takes three matching events to raise the warning, so two
        // disconnects give no finding and three give one finding with up to six events as
        // evidence.
        if (drops.Count >= 3)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Se registraron {drops.Count} desconexiones o reinicios del adaptador {name} en el periodo analizado.",
                Kind = FindingKind.Warning,
                Evidence = drops.Take(6).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.Medium,
                ConfidenceRationale = "Eventos repetitivos registrados por el controlador/servicio.",
                ProbableCause = "Inestabilidad del enlace: puede deberse al controlador, a la gestión de energía o a la red.",
                AlternativeHypotheses = new[] { "Señal débil o interferencias del router", "Ahorro de energía del adaptador", "Regresión del controlador" },
                MissingData = new[] { "Intensidad de señal", "Si ocurre en otras redes" },
                Recommendations = new[] { "Renovar configuración IP y DNS", "Revisar opciones de energía del adaptador", "Comparar con otra red" },
                SuggestedRepairIds = new[] { "net-flush-dns", "net-renew-ip",
                    cat == DeviceCategory.WiFi ? "wifi-restart-adapter" : "eth-restart-adapter" },
                Risk = RiskLevel.Low, PostCheck = "Supervisar 24 h sin nuevos eventos de desconexión.",
            });
    }

    // ------------------------------------------------------- genérico ----
    private static void Simple(DiagnosticContext ctx, List<DiagnosticFinding> f, DeviceCategory cat,
        string label, string[] services, string[] repairs)
    {
        // Unlike Audio and Network, this does not filter on Present, so a device of the category
        // that is no longer connected still gives a problem finding.
        foreach (var d in ctx.Devices.Where(d => d.Category == cat && d.HasProblem)) f.Add(DeviceProblem(d));
        // Every service finding from this loop carries the full repairs array passed in by the
        // caller, not a repair specific to that service.
        foreach (var svc in services)
            if (ctx.Services.TryGetValue(svc, out var st) && st != null && st != "Running")
                f.Add(new DiagnosticFinding
                {
                    Problem = $"El servicio {svc} ({label}) no está en ejecución ({st}).",
                    Kind = FindingKind.Confirmed, Confidence = ConfidenceLevel.High,
                    ConfidenceRationale = "Estado leído del Administrador de control de servicios.",
                    SuggestedRepairIds = repairs, Risk = RiskLevel.Low,
                });
        // Events are matched by provider name only: the label as a case-insensitive substring,
        // plus USBHUB for USB and a BTH prefix for Bluetooth. There is no filter on event id,
        // level or age, so any entry from these providers is counted.
        var related = ctx.Events.Where(e =>
            e.Provider.Contains(label, StringComparison.OrdinalIgnoreCase)
            || (cat == DeviceCategory.Usb && e.Provider.Contains("USBHUB", StringComparison.OrdinalIgnoreCase))
            || (cat == DeviceCategory.Bluetooth && e.Provider.StartsWith("BTH", StringComparison.OrdinalIgnoreCase))).ToList();
        // All matching events go into one warning, with their total count and up to five as
        // evidence.
        if (related.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Eventos de error de {label} registrados recientemente ({related.Count}).",
                Kind = FindingKind.Warning, Evidence = related.Take(5).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.Medium, ConfidenceRationale = "Eventos del sistema asociados al subsistema.",
                SuggestedRepairIds = repairs, Risk = RiskLevel.Low,
                AlternativeHypotheses = new[] { "Dispositivo/cable defectuoso", "Gestión de energía del puerto" },
            });
    }

    // ---------------------------------------------------------- gpu -----
    private static void Graphics(DiagnosticContext ctx, List<DiagnosticFinding> f)
    {
        foreach (var d in ctx.Devices.Where(d => d.Category == DeviceCategory.Gpu && d.HasProblem))
            f.Add(DeviceProblem(d));
        // Provider names are compared exactly and with case here, unlike the Contains checks used
        // elsewhere. A Display event needs id 4101, and the two vendor driver providers need id
        // 13, 14 or 153.
        var tdr = ctx.Events.Where(e =>
            (e.Provider == "Display" && e.EventId == 4101)
            || (e.Provider is "nvlddmkm" or "amdkmdag" && e.EventId is 13 or 14 or 153)).ToList();
        // A single TDR event is enough for a finding. It is graded Confirmed with High confidence
        // because Windows logs the recovery itself.
        if (tdr.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"El controlador gráfico dejó de responder y se recuperó {tdr.Count} veces (TDR).",
                Kind = FindingKind.Confirmed, Evidence = tdr.Take(6).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Eventos de recuperación del controlador registrados por Windows.",
                ProbableCause = "Inestabilidad del controlador gráfico o de la GPU.",
                AlternativeHypotheses = new[] { "Overclock de GPU", "Temperatura elevada", "Aplicación concreta que provoca el bloqueo", "Fuente de alimentación" },
                MissingData = new[] { "Temperatura de GPU (sin sensor compatible)", "Aplicación en uso durante el fallo" },
                Recommendations = new[] { "Instalar el controlador gráfico recomendado y autorizado", "Si comenzó tras una actualización, restaurar la versión anterior", "Retirar overclock" },
                SuggestedRepairIds = new[] { "gpu-restart-driver-guidance", "drv-restore-backup" },
                Risk = RiskLevel.Medium, PostCheck = "Sin nuevos eventos 4101 durante el uso habitual.",
            });
    }

    // ------------------------------------------------- pantalla azul ----
    private static void BlueScreen(DiagnosticContext ctx, List<DiagnosticFinding> f, List<string> lim)
    {
        // A bug check is either any event from the BugCheck provider or a WER-SystemErrorReporting
        // event with id 1001. Both kinds add to the same count.
        var bug = ctx.Events.Where(e => e.Provider == "BugCheck"
            || (e.Provider == "Microsoft-Windows-WER-SystemErrorReporting" && e.EventId == 1001)).ToList();
        // Unexpected restarts are collected separately, so a machine can get both a bug-check
        // finding and a Kernel-Power finding in the same report.
        var power = ctx.Events.Where(e => e.Provider == "Microsoft-Windows-Kernel-Power" && e.EventId == 41).ToList();
        // ProbableCause stays null because the logged event does not name the failing module.
        // Finding that module is listed as missing data instead.
        if (bug.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Windows registró {bug.Count} comprobaciones de errores (pantallas azules).",
                Kind = FindingKind.Confirmed, Evidence = bug.Take(5).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Eventos BugCheck registrados por Windows.",
                ProbableCause = null, // depende del volcado
                AlternativeHypotheses = new[] { "Controlador defectuoso", "Memoria RAM", "Almacenamiento", "Sobrecalentamiento" },
                MissingData = new[] { "Análisis del minivolcado con WinDbg (!analyze -v) para identificar el módulo" },
                Recommendations = new[] { "Analizar el minivolcado con WinDbg (herramienta oficial de Microsoft)",
                    "Ejecutar el Diagnóstico de memoria de Windows", "Revisar controladores actualizados recientemente" },
                SuggestedRepairIds = new[] { "sys-sfc", "sys-dism-restorehealth", "drv-restore-backup" }, Risk = RiskLevel.High,
                PostCheck = "Sin nuevos eventos BugCheck durante 7 días.",
            });
        if (power.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"El sistema se reinició sin apagarse correctamente {power.Count} veces (Kernel-Power 41).",
                Kind = FindingKind.Warning, Evidence = power.Take(5).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.Medium,
                ConfidenceRationale = "Kernel-Power 41 indica apagado inesperado pero no su causa.",
                AlternativeHypotheses = new[] { "Corte de energía", "Pantalla azul sin volcado", "Fuente de alimentación", "Apagado forzado por el usuario" },
                Recommendations = new[] { "Correlacionar con eventos BugCheck y WHEA del mismo momento" }, Risk = RiskLevel.Medium,
            });
        // MinidumpCount has three outcomes. Null adds a note that the folder could not be read, a
        // positive count adds a note that dumps can be analysed, and zero adds nothing.
        if (ctx.MinidumpCount is null) lim.Add("No se pudo acceder a C:\\Windows\\Minidump (requiere privilegios del servicio IXDABEX).");
        else if (ctx.MinidumpCount > 0) lim.Add($"Hay {ctx.MinidumpCount} minivolcados disponibles para análisis con WinDbg.");
    }

    // --------------------------------------------------- almacenamiento -
    private static void Storage(DiagnosticContext ctx, List<DiagnosticFinding> f)
    {
        // Disk and Ntfs events need specific ids. Any event from the stornvme or storahci
        // providers counts, whatever its id.
        var errs = ctx.Events.Where(e =>
            (e.Provider == "disk" && e.EventId is 7 or 11 or 51 or 153)
            || (e.Provider == "Ntfs" && e.EventId is 55 or 98)
            || e.Provider is "stornvme" or "storahci").ToList();
        // Storage errors get High risk and the first advice is an immediate backup. This finding
        // comes before any device findings in the list, because device codes are checked
        // afterwards.
        if (errs.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Errores de almacenamiento registrados ({errs.Count}).",
                Kind = FindingKind.Confirmed, Evidence = errs.Take(6).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.High,
                ConfidenceRationale = "Eventos de disco/sistema de archivos registrados por Windows.",
                ProbableCause = "Errores de E/S en el dispositivo de almacenamiento.",
                AlternativeHypotheses = new[] { "Cable SATA defectuoso", "Firmware del SSD", "Controlador de almacenamiento" },
                Recommendations = new[] { "Hacer copia de seguridad de los datos personales inmediatamente", "Revisar el estado SMART con la herramienta del fabricante" },
                SuggestedRepairIds = new[] { "storage-open-settings" }, Risk = RiskLevel.High,
            });
        // Both Storage and Nvme devices count, whether or not they are present.
        foreach (var d in ctx.Devices.Where(d => d.Category is DeviceCategory.Storage or DeviceCategory.Nvme && d.HasProblem))
            f.Add(DeviceProblem(d));
    }

    // ---------------------------------------------------- energía -------
    private static void Power(DiagnosticContext ctx, List<DiagnosticFinding> f)
    {
        // Only battery devices are checked for problem codes, and presence is not required.
        foreach (var d in ctx.Devices.Where(d => d.Category == DeviceCategory.Battery && d.HasProblem))
            f.Add(DeviceProblem(d));
        // Kernel-Power id 41 is also counted by BlueScreen. Here it is grouped with ids 506, 507
        // and 137 into one Low-risk warning with up to six events as evidence.
        var ev = ctx.Events.Where(e =>
            e.Provider == "Microsoft-Windows-Kernel-Power" && e.EventId is 41 or 506 or 507 or 137).ToList();
        if (ev.Count > 0)
            f.Add(new DiagnosticFinding
            {
                Problem = $"Eventos de energía/suspensión registrados ({ev.Count}).",
                Kind = FindingKind.Warning, Evidence = ev.Take(6).Select(Ev).ToList(),
                Confidence = ConfidenceLevel.Medium,
                ConfidenceRationale = "Eventos del kernel de energía.",
                AlternativeHypotheses = new[] { "Dispositivo que impide la suspensión", "Controlador de chipset/ACPI", "Configuración del plan de energía" },
                Recommendations = new[] { "Revisar el plan de energía", "Restaurar el plan equilibrado" },
                SuggestedRepairIds = new[] { "power-balanced-plan", "power-open-settings" }, Risk = RiskLevel.Low,
            });
    }

    // --------------------------------------------------- servicios ------
    private static void Services(DiagnosticContext ctx, List<DiagnosticFinding> f)
    {
        // Every service in the map with a non-null state other than exactly "Running" gets its own
        // finding, so the number of findings grows with the size of the map. Confidence stays
        // Medium because a stopped service may just be one that starts on demand. The repair ids
        // come from RepairCatalogIds.ForService for each service name.
        foreach (var (svc, st) in ctx.Services.Where(s => s.Value is not null and not "Running"))
            f.Add(new DiagnosticFinding
            {
                Problem = $"Servicio {svc} en estado {st}.",
                Kind = FindingKind.Warning,
                Confidence = ConfidenceLevel.Medium,
                ConfidenceRationale = "Algunos servicios se inician bajo demanda; detenido no siempre es un error.",
                Risk = RiskLevel.Low, SuggestedRepairIds = RepairCatalogIds.ForService(svc),
            });
    }

    /// <summary>
    /// Builds evidence with a source of the form log/provider #id and the event time. A message
    /// longer than 200 characters is cut to its first 200 and given an ellipsis. For example, a
    /// 250-character message becomes 201 characters, and one of exactly 200 is kept unchanged.
    /// </summary>
    private static Evidence Ev(SystemEvent e) =>
        new($"{e.Log}/{e.Provider} #{e.EventId}", e.Message.Length > 200 ? e.Message[..200] + "…" : e.Message, e.At);
}
