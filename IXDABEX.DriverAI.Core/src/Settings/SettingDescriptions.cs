/*
 * Pairs each privileged or material option with a public description: the record holds the title,
 * scope, risks, permissions and whether consent is required, and a static class exposes a fixed
 * list of these descriptions. Each Key is taken with nameof on an AppSettings property, so
 * renaming that property changes the key at compile time.
 */
namespace IXDABEX.DriverAI.Core.Settings;

/// <summary>Descripción pública y localizable de una opción privilegiada o de cambio material.</summary>
public sealed record SettingDescription(
    string Key,
    string Title,
    string Scope,
    string Risks,
    string Permissions,
    bool RequiresConsent);

public static class SettingDescriptions
{
    /// <summary>
    /// The list is built once, when the type is initialized, from a collection expression. It holds
    /// four entries, and only the SilentBackgroundUpdate entry sets RequiresConsent to true, in
    /// line with the consent timestamp that SilentUpdateEffective checks.
    /// </summary>
    public static readonly IReadOnlyList<SettingDescription> All =
    [
        new(nameof(AppSettings.SmartAiUpdate), "Actualización inteligente con IA",
            "La IA prioriza candidatos y explica recomendaciones. No instala nada sin tu aprobación.",
            "Ninguno directo: el AI Compatibility Guard mantiene los bloqueos de seguridad y la IA no puede anularlos.",
            "Lectura del inventario local. Envío a la nube solo si autorizas el envío de diagnósticos.", false),
        new(nameof(AppSettings.SilentBackgroundUpdate), "Actualización silenciosa en segundo plano",
            "Instala en la ventana de mantenimiento solo candidatos 'Recomendado' con respaldo previo.",
            "Un controlador puede causar regresiones; se crea respaldo y se ofrece reversión. BIOS/firmware nunca se incluyen.",
            "Requiere el servicio IXDABEX en ejecución (privilegios de sistema) y consentimiento explícito.", true),
        new(nameof(AppSettings.GamingMode), "Modo Gaming",
            "Activa el plan de energía de alto rendimiento y guarda el plan anterior para restaurarlo.",
            "Mayor consumo y temperatura. No finaliza procesos de Windows.",
            "Cambio del plan de energía del usuario (powercfg).", false),
        new(nameof(AppSettings.AutoRestorePoint), "Punto de restauración automático",
            "Antes de instalar o reparar, solicita a Windows un punto de restauración.",
            "Depende de que Protección del sistema esté activada. Windows puede limitar la frecuencia (24 h por defecto).",
            "Requiere privilegios administrativos a través del servicio IXDABEX.", false),
    ];
}
