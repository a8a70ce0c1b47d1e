/*
 * Holds a lookup table from Device Manager problem codes to a symbolic name, a Spanish explanation
 * and a Spanish suggested action, and formats a one-line Spanish description for a code. Describe
 * treats 0 as working correctly without consulting the table. A code found in the table becomes
 * "Código N:" followed by that entry's explanation. Any other code gets a generic not-documented
 * message. Describe uses only the Explanation field; Name and Hint can be reached only through the
 * public Codes dictionary.
 */
namespace IXDABEX.DriverAI.Hardware;

/// <summary>Friendly meaning of Device Manager ConfigManagerErrorCode values.</summary>
public static class PnpProblemCodes
{
    /// <summary>
    /// Curated local explanation for a Device Manager problem code, for display.
    /// Returns a generic fallback for codes not in the table.
    /// </summary>
    public static string Describe(int code) =>
        code == 0 ? "Funciona correctamente"
        : Codes.TryGetValue(code, out var i)
            ? $"Código {code}: {i.Explanation}"
            : $"Código {code}: problema no documentado en la tabla local.";

    /// <summary>
    /// Keyed by the numeric problem code. The table is sparse: codes such as 2, 4 to 8, 11, 13, 15,
    /// 17, 20, 23, 25 to 27 and 30 have no entry and fall through to Describe's generic message.
    /// For example, Describe(10) returns "Código 10: El dispositivo no puede iniciarse.", while
    /// Describe(2) returns the not-documented text. Each value is a named tuple: Name is the
    /// CM_PROB constant, Explanation is text shown to the user, and Hint is a suggested action.
    /// Code 0 is absent because Describe handles it before the lookup.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (string Name, string Explanation, string Hint)> Codes = new Dictionary<int, (string, string, string)>
    {
        // Entries are listed in ascending code order with no repeated keys. The initializer
        // assigns through the indexer, so adding a key that already exists would silently replace
        // the earlier entry instead of throwing. New entries need all three strings in the same
        // order, name, explanation and hint, because Describe reads only the second.
        [1] = ("CM_PROB_NOT_CONFIGURED", "El dispositivo no está configurado correctamente.", "Actualizar o reinstalar el controlador."),
        [3] = ("CM_PROB_OUT_OF_MEMORY", "El controlador puede estar dañado o el sistema tiene poca memoria.", "Cerrar aplicaciones y reinstalar el controlador."),
        [9] = ("CM_PROB_INVALID_DATA", "Windows no puede identificar este hardware (identificadores no válidos).", "Contactar con el fabricante; revisar BIOS/firmware manualmente."),
        [10] = ("CM_PROB_FAILED_START", "El dispositivo no puede iniciarse.", "Revisar eventos del sistema, actualizar o revertir el controlador."),
        [12] = ("CM_PROB_NORMAL_CONFLICT", "No hay recursos libres suficientes (conflicto de recursos).", "Deshabilitar dispositivos en conflicto o revisar configuración de BIOS."),
        [14] = ("CM_PROB_NEED_RESTART", "El dispositivo requiere reiniciar el equipo.", "Reiniciar Windows."),
        [16] = ("CM_PROB_PARTIAL_LOG_CONF", "Windows no puede identificar todos los recursos del dispositivo.", "Revisar recursos asignados."),
        [18] = ("CM_PROB_REINSTALL", "Es necesario reinstalar los controladores.", "Reinstalar el controlador desde una fuente autorizada."),
        [19] = ("CM_PROB_REGISTRY", "Información de configuración incompleta o dañada en el registro.", "Desinstalar el dispositivo y buscar cambios de hardware."),
        [21] = ("CM_PROB_WILL_BE_REMOVED", "Windows está quitando el dispositivo.", "Esperar y reiniciar si persiste."),
        [22] = ("CM_PROB_DISABLED", "El dispositivo está deshabilitado.", "Habilitar el dispositivo si corresponde."),
        [24] = ("CM_PROB_DEVICE_NOT_THERE", "El dispositivo no está presente o no funciona correctamente.", "Comprobar conexión física."),
        [28] = ("CM_PROB_FAILED_INSTALL", "Los controladores no están instalados.", "Buscar un controlador compatible y autorizado."),
        [29] = ("CM_PROB_HARDWARE_DISABLED", "El firmware no proporcionó recursos (deshabilitado en BIOS).", "Revisar configuración de BIOS/UEFI manualmente."),
        [31] = ("CM_PROB_FAILED_ADD", "Windows no puede cargar los controladores requeridos.", "Actualizar o reinstalar el controlador."),
        [32] = ("CM_PROB_DISABLED_SERVICE", "El servicio del controlador está deshabilitado.", "Revisar el tipo de inicio del servicio del controlador."),
        [33] = ("CM_PROB_TRANSLATION_FAILED", "No se pueden determinar los recursos necesarios.", "Comprobar hardware o contactar con el fabricante."),
        [34] = ("CM_PROB_NO_SOFTCONFIG", "El dispositivo requiere configuración manual.", "Consultar la documentación del fabricante."),
        [35] = ("CM_PROB_BIOS_TABLE", "El firmware no incluye información suficiente.", "Revisar actualizaciones de BIOS del fabricante (manual)."),
        [36] = ("CM_PROB_IRQ_TRANSLATION_FAILED", "Solicitud de IRQ no válida.", "Revisar reservas de IRQ en BIOS."),
        [37] = ("CM_PROB_FAILED_DRIVER_ENTRY", "El controlador devolvió un error al iniciarse.", "Reinstalar o revertir el controlador."),
        [38] = ("CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD", "Una instancia previa del controlador sigue en memoria.", "Reiniciar el equipo."),
        [39] = ("CM_PROB_DRIVER_FAILED_LOAD", "El controlador puede estar dañado o faltar.", "Reinstalar el controlador."),
        [40] = ("CM_PROB_DRIVER_SERVICE_KEY_INVALID", "La clave de servicio del registro no es válida.", "Reinstalar el controlador."),
        [41] = ("CM_PROB_LEGACY_SERVICE_NO_DEVICES", "El controlador se cargó pero no encuentra el dispositivo.", "Comprobar hardware y reinstalar."),
        [42] = ("CM_PROB_DUPLICATE_DEVICE", "Dispositivo duplicado detectado.", "Reiniciar el equipo."),
        [43] = ("CM_PROB_FAILED_POST_START", "Windows detuvo el dispositivo porque informó de problemas.", "Revisar eventos, actualizar o revertir el controlador."),
        [44] = ("CM_PROB_HALTED", "Una aplicación o servicio apagó el dispositivo.", "Reiniciar el equipo."),
        [45] = ("CM_PROB_PHANTOM", "El dispositivo no está conectado actualmente.", "Conectar el dispositivo."),
        [46] = ("CM_PROB_SYSTEM_SHUTDOWN", "Windows se está apagando.", "Reiniciar."),
        [47] = ("CM_PROB_HELD_FOR_EJECT", "Preparado para extracción segura.", "Volver a conectar el dispositivo."),
        [48] = ("CM_PROB_DRIVER_BLOCKED", "El software del dispositivo fue bloqueado por problemas conocidos.", "Buscar una versión actualizada y compatible."),
        [49] = ("CM_PROB_REGISTRY_TOO_LARGE", "El subárbol del sistema del registro es demasiado grande.", "Eliminar dispositivos antiguos no presentes (manual, con respaldo)."),
        [50] = ("CM_PROB_SETPROPERTIES_FAILED", "No se pudieron aplicar todas las propiedades.", "Reinstalar el controlador."),
        [51] = ("CM_PROB_WAITING_ON_DEPENDENCY", "El dispositivo espera a otro dispositivo.", "Resolver el dispositivo del que depende."),
        [52] = ("CM_PROB_UNSIGNED_DRIVER", "Windows no puede verificar la firma digital del controlador.", "Instalar un controlador firmado de una fuente autorizada. Nunca desactivar la comprobación de firmas."),
        [53] = ("CM_PROB_USED_BY_DEBUGGER", "Reservado por el depurador del kernel.", "Deshabilitar la depuración de kernel si no se usa."),
        [54] = ("CM_PROB_DEVICE_RESET", "El dispositivo falló y se está restableciendo.", "Esperar; si persiste, revisar el controlador."),
        [55] = ("CM_PROB_CONSOLE_LOCKED", "Consola bloqueada.", "Desbloquear la sesión."),
        [56] = ("CM_PROB_NEED_CLASS_CONFIG", "Falta configuración de clase de red.", "Completar la instalación del componente de red."),
        [57] = ("CM_PROB_GUEST_ASSIGNMENT_FAILED", "Fallo de asignación a máquina virtual.", "Revisar configuración del hipervisor."),
    };
}
