using System.Linq;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Security;

/// <summary>
/// Evaluador DETERMINISTA de compatibilidad. La tabla del alcance se implementa de forma explícita:
/// hardware, arquitectura, SO, fabricante/OEM, versión y rango de build, firma, hash, dependencias,
/// problemas conocidos y recuperación. La IA solo puede RESTRINGIR, nunca autorizar una instalación.
/// </summary>
public sealed class CompatibilityGuard
{
    private readonly TrustedSourceRegistry _sources;
    public CompatibilityGuard(TrustedSourceRegistry sources) => _sources = sources;

    /// <summary>
    /// Builds one check per rule and derives the verdict from the strictest outcome.
    /// backupAvailable only affects the recovery check.
    /// </summary>
    public CompatibilityResult Evaluate(
        DeviceInfo device,
        DriverCandidate c,
        SystemProfile system,
        bool backupAvailable)
    {
        var checks = new List<CompatibilityCheck>();
        void Add(string n, CompatibilityClass o, string d) => checks.Add(new CompatibilityCheck(n, o, d));

        // Coincidencia de Hardware ID / Compatible ID.
        int rank = MatchRank(device, c);
        // Ranks below 1000 are hardware ID matches and 1000 or more are compatible ID matches (see
        // MatchRank). A catalog package matched only by a compatible ID is still rated compatible.
        if (rank == int.MaxValue)
            Add("Hardware ID", CompatibilityClass.Blocked, "Ningún Hardware ID ni Compatible ID del paquete coincide con el dispositivo.");
        else if (rank < 1000)
            Add("Hardware ID", CompatibilityClass.Recommended, $"Coincidencia exacta de Hardware ID (rango {rank}).");
        else if (IsMicrosoftCatalog(c))
            Add("Hardware ID", CompatibilityClass.Recommended,
                "Coincide el chip del dispositivo (fabricante y modelo). Al instalar, Windows comprueba el modelo exacto en el paquete y no instala nada si no corresponde.");
        else
            Add("Compatible IDs", CompatibilityClass.Caution, "Solo coincide un Compatible ID (controlador genérico).");

        // Matching ignores case. A package with an empty architecture list is always incompatible.
        if (c.Architectures.Any(a => string.Equals(a, system.Architecture, StringComparison.OrdinalIgnoreCase)))
            Add("Arquitectura", CompatibilityClass.Recommended, $"Compatible con {system.Architecture}.");
        else Add("Arquitectura", CompatibilityClass.Blocked, $"El paquete no admite {system.Architecture}.");

        // Ventana de build: los límites mínimo y máximo solo se aplican si el paquete los declara.
        if (((c.MinOsBuild is not { } minB) || system.OsBuild >= minB) && ((c.MaxOsBuild is not { } maxB) || system.OsBuild <= maxB))
            Add("Compilación de Windows", CompatibilityClass.Recommended, $"Compilación {system.OsBuild} dentro del rango admitido.");
        else Add("Compilación de Windows", CompatibilityClass.Blocked, $"Compilación {system.OsBuild} fuera del rango {c.MinOsBuild}-{c.MaxOsBuild}.");

        // A missing class on either side counts as unrestricted.
        if (c.DriverClass is null || device.ClassName is null || string.Equals(c.DriverClass, device.ClassName, StringComparison.OrdinalIgnoreCase))
            Add("Clase de dispositivo", CompatibilityClass.Recommended, "La clase coincide o no está restringida.");
        else Add("Clase de dispositivo", CompatibilityClass.Blocked, $"Clase {c.DriverClass} distinta de {device.ClassName}.");

        if (_sources.IsTrusted(c.Source, c.DownloadUrl))
            Add("Fuente autorizada", CompatibilityClass.Recommended, $"Fuente '{c.Source}' autorizada y URL HTTPS en dominio permitido.");
        else Add("Fuente autorizada", CompatibilityClass.Blocked, $"Fuente '{c.Source}' o URL no autorizada.");

        // Firma: un paquete firmado por Windows Hardware Compatibility Publisher (WHQL) es compatible;
        // otros firmantes se aceptan con reservas y la firma real se verifica antes de instalar.
        if (string.IsNullOrWhiteSpace(c.Signer))
            Add("Firma digital", CompatibilityClass.Blocked, "El paquete no declara firma digital.");
        else if (c.WhqlSigned || string.Equals(c.Signer, WhqlSigner, StringComparison.OrdinalIgnoreCase))
            Add("Firma digital", CompatibilityClass.Recommended, "Firmado por Windows Hardware Compatibility Publisher (WHQL).");
        else
            Add("Firma digital", CompatibilityClass.Caution, $"Firmado por '{c.Signer}' (no WHQL). Se verificará la firma real antes de instalar.");

        // Integridad: Windows Update y el Catálogo de Microsoft la verifican de forma nativa; el resto
        // necesita un hash SHA-256 publicado.
        bool isWindowsUpdate = IsWindowsUpdate(c);
        // A package that is neither from Windows Update nor from the catalog, and has no
        // well-formed 64-digit hash, goes to administrative review rather than being rejected.
        if (isWindowsUpdate)
            Add("Integridad", CompatibilityClass.Recommended, "Windows Update descarga el paquete y verifica su integridad y firma antes de instalarlo.");
        else if (IsMicrosoftCatalog(c))
            Add("Integridad", CompatibilityClass.Recommended, "El paquete se descarga de los servidores de Microsoft y Windows (pnputil) verifica su firma WHQL antes de instalarlo.");
        else if (HashGuard.IsValidSha256Hex(c.Sha256)) Add("Integridad", CompatibilityClass.Recommended, "Hash SHA-256 publicado; se verificará tras la descarga.");
        else Add("Integridad", CompatibilityClass.Unverified, "Sin hash SHA-256 verificable.");

        // Restricciones del paquete: OemOnly:<fabricante> exige que el fabricante del equipo lo contenga.
        // ManualOnly excluye el paquete de actualizaciones automáticas.
        foreach (var r in c.Restrictions)
        {
            // Only OemOnly entries are handled in this loop. Each one adds its own check.
            if (r.StartsWith("OemOnly:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix is matched as a substring, ignoring case, so
                // "OemOnly:Dell" accepts a manufacturer of "Dell Inc.".
                var oem = r["OemOnly:".Length..];
                if (system.SystemManufacturer is null || !system.SystemManufacturer.Contains(oem, StringComparison.OrdinalIgnoreCase))
                    Add("Restricción OEM", CompatibilityClass.Blocked, $"Paquete exclusivo de {oem}.");
                else Add("Restricción OEM", CompatibilityClass.Recommended, $"Equipo {oem} confirmado.");
            }
        }
        // A device running an OEM driver is flagged only when the candidate does not come from
        // that same OEM.
        if (IsOemCustomized(device, system) && !IsFromOem(c, system))
            Add("Protección OEM", CompatibilityClass.Caution,
                "El controlador instalado es una versión personalizada del fabricante del equipo; no se sustituye automáticamente.");

        // Any one of these three conditions marks the result as manual-only.
        bool manualOnly = device.Category == DeviceCategory.Firmware
            || string.Equals(device.ClassName, "Firmware", StringComparison.OrdinalIgnoreCase)
            || c.Restrictions.Any(r => r.Equals("ManualOnly", StringComparison.OrdinalIgnoreCase));
        if (manualOnly)
            Add("Firmware Lock", CompatibilityClass.Caution,
                "BIOS/firmware o paquete de instalación manual: excluido de actualizaciones automáticas.");

        if (c.Dependencies.Count > 0)
            Add("Dependencias", CompatibilityClass.Caution, $"Requiere: {string.Join(", ", c.Dependencies)}.");

        foreach (var k in c.KnownIssues)
        {
            // Se evalúan SOLO los problemas que afectan al hardware del dispositivo.
            if (k.AffectedHardwareIds.Count > 0 && !k.AffectedHardwareIds.Any(h => device.HardwareIds.Contains(h, StringComparer.OrdinalIgnoreCase)))
                continue;
            // High severity rejects only when confirmed. An unconfirmed High issue falls to
            // Caution, the same as Medium.
            var cls = k.Severity >= ProblemSeverity.High && k.Confirmed ? CompatibilityClass.Blocked
                  : k.Severity >= ProblemSeverity.Medium ? CompatibilityClass.Caution
                  : CompatibilityClass.Optional;
            Add("Problema conocido", cls, $"{k.Id}: {k.Title} ({(k.Confirmed ? "confirmado" : "no confirmado")}).");
        }

        switch (c.Validation)
        {
            case ValidationStatus.Validated:
                if (isWindowsUpdate || IsMicrosoftCatalog(c))
                    Add("Validación", CompatibilityClass.Recommended, "Driver WHQL distribuido por Microsoft para este equipo concreto.");
                else Add("Validación IXDABEX", CompatibilityClass.Recommended, "Paquete validado en el catálogo.");
                break;
            case ValidationStatus.Pending: Add("Validación IXDABEX", CompatibilityClass.Unverified, "Validación pendiente."); break;
            // Any status other than Validated or Pending rejects the package.
            default: Add("Validación IXDABEX", CompatibilityClass.Blocked, $"Paquete {c.Validation}."); break;
        }

        // Without a backup, Microsoft-sourced packages still rate Compatible here, because
        // recovery relies on a restore point and on Windows keeping the previous driver.
        if (IsMicrosoftLibrary(c) && !backupAvailable)
            Add("Recuperación", CompatibilityClass.Recommended,
                "Antes de instalar se crea un punto de restauración, y Windows guarda el driver anterior para poder revertirlo.");
        else
            Add("Recuperación", backupAvailable ? CompatibilityClass.Recommended : CompatibilityClass.Caution,
                backupAvailable ? "Se puede respaldar el controlador actual antes de instalar." : "No se puede garantizar un respaldo previo.");

        // newer feeds the final verdict: when false, a clean result is capped at
        // Optional.
        bool newer = false;
        if (DriverVersion.TryParse(c.Version, out var v))
        {
            // No installed driver, or an installed version that fails to parse, counts as newer.
            if (DriverVersion.TryParse(device.Driver?.Version, out var cur)) { newer = v > cur; Add("Versión", newer ? CompatibilityClass.Recommended : CompatibilityClass.Optional, newer ? $"{v} es posterior a la instalada {cur}." : $"{v} no es posterior a la instalada {cur}."); }
            else { newer = true; Add("Versión", CompatibilityClass.Recommended, "No hay controlador instalado o su versión es desconocida."); }
        }
        else if (isWindowsUpdate)
        {
            // Para Windows Update la "versión del paquete" es el número interno de revisión, que no tiene relación
            // con la versión del fabricante y no sirve para comparar. Se comparan las fechas cuando ambas se conocen.
            newer = c.Date is not { } candidateDate || device.Driver?.Date is not { } installedDate || candidateDate >= installedDate;
            // A missing date on either side, or equal dates, counts as newer.
            Add("Versión", newer ? CompatibilityClass.Recommended : CompatibilityClass.Optional, newer
                ? "Windows Update lo ofrece como mejora para este dispositivo."
                : "Windows Update lo ofrece, pero su fecha no es posterior a la del instalado.");
        }
        else Add("Versión", CompatibilityClass.Unverified, "Versión del paquete no válida.");

        // This relies on CompatibilityClass values rising with strictness, the same ordering
        // ApplyAiAdvice uses. The list is never empty, because architecture, build, class, source,
        // signature, integrity, validation, recovery and version checks are always added.
        var worst = checks.Max(x => x.Outcome);
        // Only a worst outcome of Recommended or Optional reaches the last two arms. An
        // Optional Windows classification or a non-newer version lowers it to Optional.
        var final = worst switch
        {
            CompatibilityClass.Blocked => CompatibilityClass.Blocked,
            CompatibilityClass.Unverified => CompatibilityClass.Unverified,
            CompatibilityClass.Caution => CompatibilityClass.Caution,
            _ when string.Equals(c.WindowsClassification, "Optional", StringComparison.OrdinalIgnoreCase)
                || !newer || worst == CompatibilityClass.Optional
                => CompatibilityClass.Optional,
            _ => CompatibilityClass.Recommended
        };

        return new CompatibilityResult
        {
            CandidateId = c.Id,
            DeviceInstanceId = device.InstanceId,
            Classification = final,
            Checks = checks,
            IsNewerThanInstalled = newer,
            ManualOnly = manualOnly,
            MatchRank = rank
        };
    }

    /// <summary>Fabricantes cuyo controlador personalizado OEM no debe sustituirse automáticamente.</summary>
    private static readonly string[] OemNames = ["Dell", "HP", "Hewlett", "Lenovo", "ASUS", "Acer", "MSI", "Microsoft Surface", "Samsung", "Toshiba", "Dynabook", "Fujitsu"];

    /// <summary>
    /// The same OEM name must appear in both the installed driver's provider and the system
    /// manufacturer, for example provider "Lenovo" on a "LENOVO" system.
    /// </summary>
    private static bool IsOemCustomized(DeviceInfo d, SystemProfile s)
        => d.Driver?.Provider is { } p && s.SystemManufacturer is { } m && OemNames.Any(o => p.Contains(o, StringComparison.OrdinalIgnoreCase) && m.Contains(o, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Either the candidate's manufacturer appears in the system manufacturer, or the source
    /// contains the manufacturer's first word; for "Dell Inc." the source is checked for "Dell".
    /// </summary>
    private static bool IsFromOem(DriverCandidate c, SystemProfile s)
        => s.SystemManufacturer is { } m && ((c.Manufacturer?.Length > 0 && m.Contains(c.Manufacturer, StringComparison.OrdinalIgnoreCase))
           || c.Source.Contains(m.Split(' ')[0], StringComparison.OrdinalIgnoreCase));

    /// <summary>Firmante de los drivers distribuidos por Microsoft (Windows Hardware Compatibility Publisher).</summary>
    public const string WhqlSigner = "Microsoft Windows Hardware Compatibility Publisher";

    /// <summary>Rango de coincidencia Plug and Play (menor = más específico). <c>int.MaxValue</c> si no casa nada.</summary>
    public static int MatchRank(DeviceInfo device, DriverCandidate c)
    {
        // Device IDs are scanned in their own order. The index of the first hardware ID the
        // package lists becomes the rank, so 0 is the most specific.
        for (var i = 0; i < device.HardwareIds.Count; i++)
            if (c.HardwareIds.Contains(device.HardwareIds[i], StringComparer.OrdinalIgnoreCase)) return i;
        // Compatible IDs are matched against both package lists and offset by 1000, so a match on
        // the third compatible ID gives 1002.
        for (var i = 0; i < device.CompatibleIds.Count; i++)
            if (c.CompatibleIds.Contains(device.CompatibleIds[i], StringComparer.OrdinalIgnoreCase)
                || c.HardwareIds.Contains(device.CompatibleIds[i], StringComparer.OrdinalIgnoreCase))
                return 1000 + i;
        return int.MaxValue;
    }

    /// <summary>
    /// ¿Es un driver del Catálogo de Microsoft Update? Fuente del catálogo e identificador con prefijo <c>cat:</c>.
    /// </summary>
    public static bool IsMicrosoftCatalog(DriverCandidate c)
        => string.Equals(c.Source, "Microsoft Update Catalog", StringComparison.OrdinalIgnoreCase) && c.Id.StartsWith("cat:", StringComparison.Ordinal);

    /// <summary>Driver procedente de Microsoft en cualquiera de sus dos caminos (Windows Update o Catálogo): aplican los mismos guardarraíles.</summary>
    public static bool IsMicrosoftLibrary(DriverCandidate c) => IsWindowsUpdate(c) || IsMicrosoftCatalog(c);

    /// <summary>
    /// ¿Es un driver candidato <em>de Windows Update</em>? Fuente Windows Update y sin URL de descarga propia:
    /// la descarga y la verificación de integridad y firma las hace el propio Windows Update.
    /// </summary>
    public static bool IsWindowsUpdate(DriverCandidate c)
        => string.Equals(c.Source, "Windows Update", StringComparison.OrdinalIgnoreCase) && c.DownloadUrl is null;

    /// <summary>Aplica la sugerencia del Asesor de IA como restricción no auto-autorizante. Nunca sube el resultado.</summary>
    public static CompatibilityResult ApplyAiAdvice(CompatibilityResult deterministic, CompatibilityClass aiSuggestion, string rationale)
    {
        // A suggestion that is equal or less strict returns the original instance unchanged. A
        // stricter one replaces the verdict, appends the rationale as an extra check and keeps
        // every other field.
        if (aiSuggestion <= deterministic.Classification) return deterministic;
        return deterministic with
        {
            Classification = aiSuggestion,
            Checks = [.. deterministic.Checks, new CompatibilityCheck("Revisión IA", aiSuggestion, rationale)]
        };
    }
}
