using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Settings;

/// <summary>
/// Preferencias de la aplicación.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Habilitado por defecto: la actualización inteligente recomendada es una función principal.</summary>
    public bool SmartAiUpdate { get; set; } = true;

    /// <summary>
    /// Instalación silenciosa en segundo plano. Requiere consentimiento explícito.
    /// </summary>
    public bool SilentBackgroundUpdate { get; set; }

    /// <summary>
    /// Null means no consent. SilentUpdateEffective stays false until this is set, even if
    /// SilentBackgroundUpdate and AutoUpdatesOptIn are true.
    /// </summary>
    public DateTimeOffset? SilentUpdateConsentAt { get; set; }

    public bool AutoRestorePoint { get; set; } = true;

    public bool GamingMode { get; set; }

    public bool LowPowerMode { get; set; }

    public bool HighContrast { get; set; }

    public bool AnimationsEnabled { get; set; } = true;

    public string Language { get; set; } = "es";

    public bool ShowIntro { get; set; } = true;

    /// <summary>Opt-in: por defecto no se envía nada fuera de este equipo.</summary>
    public bool TelemetryOptIn { get; set; }

    /// <summary>
    /// Consentimiento específico y separado de la telemetría para permitir que DriverAI envíe datos
    /// diagnósticos al backend del usuario o al proveedor de IA. Sin él, ningún análisis sale del equipo.
    /// </summary>
    public bool SendDiagnosticsToCloudConsent { get; set; }

    public AutopilotMode Autopilot { get; set; } = AutopilotMode.Manual;

    public bool ScheduledScanEnabled { get; set; }

    /// <summary>
    /// 168 hours is 7 days.
    /// </summary>
    public int ScheduledScanIntervalHours { get; set; } = 168;

    /// <summary>
    /// Ventana horaria local para tareas de Autopilot.
    /// </summary>
    public int MaintenanceWindowStartHour { get; set; } = 3;

    /// <summary>
    /// With the defaults, the window runs from 03:00 to 05:00 local time.
    /// </summary>
    public int MaintenanceWindowEndHour { get; set; } = 5;

    public bool AutoUpdatesOptIn { get; set; }

    public string BackendBaseUrl { get; set; } = "";

    public string AiModel { get; set; } = "";

    public string OpenAiBaseUrl { get; set; } = "https://api.openai.com/v1";

    public bool UseDirectOpenAiKey { get; set; }

    public bool WindowsUpdateDriversEnabled { get; set; } = true;

    public bool MicrosoftCatalogEnabled { get; set; } = true;

    public bool ScanOnStartup { get; set; } = true;

    public string FreeInstallDay { get; set; } = "";

    public int FreeInstallsToday { get; set; }

    public int MaxConcurrentDownloads { get; set; } = 2;

    /// <summary>Límite opcional de ancho de banda de descarga en bytes/segundo; null = máxima velocidad.</summary>
    public long? BandwidthLimitBytesPerSecond { get; set; }

    /// <summary>
    /// Device IDs match case-insensitively, so "PCI\VEN_1" and "pci\ven_1" count as the same entry.
    /// </summary>
    public HashSet<string> ExcludedDeviceIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las actualizaciones silenciosas requieren activarlas y aceptar el riesgo explícitamente.</summary>
    public bool SilentUpdateEffective => SilentBackgroundUpdate && SilentUpdateConsentAt is not null && AutoUpdatesOptIn;

    public AppSettings Clone()
    {
        // MemberwiseClone copies only references. The strings and value-type members are safe to
        // share because they are immutable.
        var copy = (AppSettings)MemberwiseClone();
        // The set is the only mutable reference member, so it is copied with the same comparer.
        // Without this, changing the copy's exclusions would also change the original's.
        copy.ExcludedDeviceIds = new HashSet<string>(ExcludedDeviceIds, StringComparer.OrdinalIgnoreCase);
        return copy;
    }
}
