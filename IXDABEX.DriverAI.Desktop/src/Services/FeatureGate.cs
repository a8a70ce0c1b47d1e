using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Puerta de funciones del escritorio: qué necesita cada zona y si la licencia local lo cubre.</summary>
public sealed class FeatureGate
{
    /// <summary>
    /// The licence is read from AppState on each access and never stored here, so a change in state
    /// applies at the next check.
    /// </summary>
    private readonly AppState _state;

    public FeatureGate(AppState state) => _state = state;

    /// <summary>Función que exige cada zona. null = pública para todos.</summary>
    public static Feature? RequiredFor(Route r) => r switch
    {
        Route.AiOptimization => Feature.FullAi,    // IA avanzada analiza resultados: solo planes de pago
        Route.Gaming => Feature.GamingAi,
        Route.Automation => Feature.SupervisedAutomation,
        Route.Diagnostics => Feature.AdvancedDiagnostics,
        Route.Repair => Feature.AdvancedDiagnostics,   // reparación: app completa, no FREE
        Route.Offline => Feature.OfflinePackages,
        Route.DownloadCenter => Feature.OfflinePackages,       // descarga verificada, no FREE
        Route.Security => Feature.AdvancedDiagnostics,
        Route.Technician => Feature.TechnicianTools,
        Route.MyDevices => Feature.MultiPc,
        _ => null,
    };

    /// <summary>Licencia que manda la app. Sin paquete local y sin licencia firmada: FREE.</summary>
    public LicenseStatus License => _state.License
        ?? new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null, "Sin licencia: plan IXDABEX DRIVER FREE.");

    /// <summary>
    /// Paid means an Active state on a non-Free plan. An active FREE licence, or a paid plan that
    /// is not Active, is not paid.
    /// </summary>
    public bool IsPaid => License.State == LicenseState.Active && License.Plan.Code != PlanCode.Free;

    /// <summary>
    /// When AppState has no licence, a new FREE status is built on each read, so unlicensed users
    /// get exactly the FREE plan's features. Route checks go through here, and routes sharing a
    /// feature unlock together. For example, PreventiveMaintenance opens Diagnostics, Repair and
    /// Security at once. A route with no required feature always opens.
    /// </summary>
    public bool Has(Feature f) => License.Has(f);

    /// <summary>¿Puede abrirse la zona sin más? Las funciones no registradas son públicas.</summary>
    public bool CanOpen(Route r) => RequiredFor(r) is not { } f || Has(f);

    /// <summary>Insignia de la zona: el plan más barato que la cubre.</summary>
    public static string BadgeFor(Feature f) => Plans.CheapestWith(f).Name.Replace("IXDABEX DRIVER ", "", StringComparison.Ordinal);

    /// <summary>Beneficios a mostrar en el cuadro de upgrade de una función.</summary>
    public static IReadOnlyList<string> Benefits(Feature f) => f switch
    {
        Feature.MultiUpdate => new[]
        {
            "Lleva el estado de tus drivers al 100 % (IXDABEX DRIVER FREE arregla hasta el 70 %)",
            "Análisis e instalaciones a máxima velocidad (IXDABEX DRIVER FREE trabaja en modo estándar)",
            "Instala todos los drivers que quieras, sin el límite de 3 al día de IXDABEX DRIVER FREE",
            "Actualiza todos los drivers recomendados con un solo clic",
            "Respaldo previo automático de cada controlador",
            "Cola de instalación con verificación de cada dispositivo",
        },
        Feature.SupervisedAutomation => new[]
        {
            "Actualización inteligente con IA: la IA prioriza qué instalar y cuándo",
            "Autopilot con análisis programados y ventana de mantenimiento",
            "Actualización silenciosa en segundo plano (con tu consentimiento)",
        },
        Feature.AdvancedDiagnostics => new[]
        {
            "Diagnóstico IA de audio, Wi-Fi, Bluetooth, USB, gráficos, discos y pantallas azules",
            "Lectura de eventos de Windows y volcados de memoria (minidumps)",
            "Arreglar errores de dispositivos y limpiar dispositivos fantasma con un clic",
            "Reparación profunda de red y de archivos de Windows",
            "Centro de reparación con 65 reparaciones seguras",
            "Firmas de drivers: auditoría de drivers sin firma",
        },
        Feature.FullAi => new[]
        {
            "IA predictiva: detecta regresiones tras cambios de drivers",
            "Correlación de errores repetitivos",
            "Asistente IA completo con 500 mensajes al mes en la nube",
        },
        Feature.GamingAi => new[]
        {
            "Drivers de gráficos NVIDIA, AMD e Intel al día para jugar",
            "Modo Gaming reversible desde el panel de control",
            "Comprueba qué driver de gráficos te da problemas en juegos",
        },
        Feature.OfflinePackages => new[]
        {
            "Prepara paquetes de drivers verificados para equipos sin Internet",
            "Inventario exportable por USB",
            "Validación SHA-256 de cada paquete",
        },
        Feature.Reports => new[] { "Exporta informes del estado de tus drivers y dispositivos" },
        Feature.TechnicianTools => new[]
        {
            "Datos técnicos completos de cada dispositivo",
            "Herramientas PnPUtil y exportación CSV",
            "Hasta 25 equipos (plan IXDABEX DRIVER TECHNICIAN)",
        },
        Feature.MultiPc => new[]
        {
            "Gestiona varios equipos desde tu cuenta IXDABEX",
            "IXDABEX DRIVER FAMILY: hasta 5 equipos · IXDABEX DRIVER TECHNICIAN: hasta 25",
        },
        _ => new[] { Plans.DisplayName(f) },
    };
}
