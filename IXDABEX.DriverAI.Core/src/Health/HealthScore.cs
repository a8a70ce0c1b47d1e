using System;
using System.Collections.Generic;
using System.Linq;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Health;

/// <summary>Un factor del score, visible: qué penalizó y por cuánto. Sin caja negra.</summary>
public sealed record HealthComponent(string Name, string Value, int Deduction, int MaxDeduction, bool Known, string Rule);

/// <summary>El resultado: el score de 0 a 100, su estado con nombre, y los factores.</summary>
public sealed record HealthReport(
    int? Score,
    HealthState State,
    bool Partial,
    IReadOnlyList<HealthComponent> Components)
{
    /// <summary>Nombre en español para mostrar el estado.</summary>
    public string StateLabel => State switch
    {
        HealthState.Excellent => "Excelente",
        HealthState.Good => "Bueno",
        HealthState.NeedsAttention => "Requiere atención",
        HealthState.HighRisk => "Riesgo elevado",
        _ => "No analizado",
    };
}

/// <summary>
/// Calcula el Health Score.
/// </summary>
public static class HealthScoreCalculator
{
    public const string FullVerificationName = "Verificación completa (PRO)";

    public static HealthReport Calculate(HealthInputs i, DateTimeOffset now)
    {
        // Sin ningún escaneo de hardware y sin historial: no hay nada que calificar y
        // no se inventa un número. Estado explícito, que la interfaz muestra como tal.
        if (!i.Analyzed)
            return new HealthReport(null, HealthState.NotAnalyzed, false, Array.Empty<HealthComponent>());

        var components = new List<HealthComponent>
        {
            Count("Drivers que faltan", i.MissingDrivers, 10, 50,
                "10 puntos por dispositivo sin driver instalado"),
            Count("Drivers con error", i.DevicesWithErrors, 8, 40,
                "8 puntos por dispositivo cuyo driver tiene un código de problema"),
            Count("Conflictos de drivers", i.Conflicts, 6, 18,
                "6 puntos por conflicto de recursos (códigos 12, 15, 16)"),
            Count("Drivers sin firma", i.UnsignedDrivers, 5, 15,
                "5 puntos por driver sin firma digital válida"),
            Count("Drivers por actualizar", i.OutdatedRecommended, 4, 20,
                "4 puntos por driver con una versión más nueva recomendada"),
            Backup(i, now),
        };

        // The caps add up to 50 + 40 + 18 + 15 + 20 + 5 = 148, so the sum can pass 100, and the clamp
        // keeps the score at 0 or above.
        var score = Math.Clamp(100 - components.Sum(c => c.Deduction), 0, 100);

        // The device ratio caps the score at the share of devices without issues, e.g. 3 of 20
        // devices with issues gives floor(100 * 17 / 20) = 85. Clamping the issue count to the
        // total keeps this from going below zero, and the cap only applies when both counts are
        // known and the total is positive.
        if (i.TotalDevices is > 0 && i.DevicesWithIssues is { } bad)
            score = Math.Min(score, (int)Math.Floor(100.0 * (i.TotalDevices.Value - Math.Min(bad, i.TotalDevices.Value)) / i.TotalDevices.Value));

        var partial = components.Any(c => !c.Known);

        // The bands are 90 to 100, 75 to 89, 50 to 74, and below 50.
        var state = score >= 90 ? HealthState.Excellent
                  : score >= 75 ? HealthState.Good
                  : score >= 50 ? HealthState.NeedsAttention
                  : HealthState.HighRisk;

        return new HealthReport(score, state, partial, components);
    }

    /// <summary>
    /// Plan gratuito: el score se calcula entero y se anuncia tope acotado.
    ///
    /// El componente de verificación pendiente siempre aparece, aunque el cálculo sea el mismo
    /// del PRO: la diferencia entre los dos planes tiene que poder verse.
    /// </summary>
    public static HealthReport LimitToBasic(HealthReport r, int cap)
    {
        // A report that was not analyzed passes through unchanged, without the verification
        // component.
        if (r.Score is not int score) return r;

        var shown = Math.Min(score, cap);
        // The component is appended even when the score is at or below the cap, with deduction 0.
        // For example, a score of 92 with a cap of 80 shows 80, with a deduction of 12 out of a
        // maximum of 20.
        var components = r.Components.Append(new HealthComponent(
            FullVerificationName, "Sin verificar",
            Deduction: score - shown,
            MaxDeduction: 100 - cap,
            Known: true,
            Rule: $"El plan gratuito comprueba lo básico y llega hasta {cap}. " +
                  $"Los últimos {100 - cap} puntos se ganan con la verificación completa de IXDABEX DRIVER PRO.")).ToList();

        // The state is recomputed from the shown score, so a cap below 90 can never show
        // Excellent.
        return new HealthReport(shown, StateFor(shown), r.Partial, components);
    }

    /// <summary>Banda de estado para un score ya calculado.</summary>
    public static HealthState StateFor(int score) => score >= 90 ? HealthState.Excellent
                                                   : score >= 75 ? HealthState.Good
                                                   : score >= 50 ? HealthState.NeedsAttention
                                                   : HealthState.HighRisk;

    private static HealthComponent Count(string name, int? value, int per, int max, string rule)
    {
        // An unknown count deducts nothing, but it marks the report as partial.
        if (value is null) return new HealthComponent(name, "Desconocido", 0, max, false, rule);
        // Negative counts are treated as zero, and the deduction stops at the cap, e.g. 7 missing
        // drivers gives 70, which is capped at 50.
        var deduction = Math.Min(Math.Max(0, value.Value) * per, max);
        return new HealthComponent(name, value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), deduction, max, true, rule);
    }

    /// <summary>
    /// Antigüedad máxima del respaldo, en días.
    /// </summary>
    public static readonly TimeSpan BackupMaxAge = TimeSpan.FromDays(30);

    private static HealthComponent Backup(HealthInputs i, DateTimeOffset now)
    {
        const int max = 5;
        var rule = $"5 puntos si no existe un respaldo de controladores verificado en los últimos {BackupMaxAge.Days} días";

        if (!i.BackupStatusKnown)
            return new HealthComponent("Estado de respaldo", "Desconocido", 0, max, false, rule);
        if (i.LastDriverBackup is null)
            return new HealthComponent("Estado de respaldo", "Sin respaldo", max, max, true, rule);

        var age = now - i.LastDriverBackup.Value;
        // A backup exactly 30 days old still counts as fresh.
        var fresh = age <= BackupMaxAge;
        return new HealthComponent(
            "Estado de respaldo", $"Hace {(int)age.TotalDays} días",
            Deduction: fresh ? 0 : max, MaxDeduction: max, Known: true, Rule: rule);
    }

    /// <summary>
    /// Arma los insumos desde un escaneo real más el historial de la máquina.
    /// </summary>
    public static HealthInputs FromScan(ScanResult scan, DateTimeOffset? lastBackup, bool backupKnown, int? criticalEvents)
    {
        bool Conflict(DriverScanItem h) => h.Device.ProblemCode is 12 or 15 or 16;
        // Missing drivers and conflicts are left out, so one problem code is never charged in both
        // components.
        bool Error(DriverScanItem r) => r.Device.HasProblem && !r.Device.IsMissingDriver && !Conflict(r);

        // Excluded items count nowhere, not even in the device total.
        var items = scan.Items.Where(x => !x.Excluded).ToList();

        return new HealthInputs
        {
            Analyzed = scan.Outcome is ScanOutcome.CompletedClean or ScanOutcome.CompletedWithWarnings or ScanOutcome.CompletedWithRisks,
            TotalDevices = items.Count,
            MissingDrivers = items.Count(x => x.Device.IsMissingDriver),
            DevicesWithErrors = items.Count(Error),
            Conflicts = items.Count(Conflict),
            UnsignedDrivers = items.Count(x => x.Device.Driver is { IsSigned: false }),
            OutdatedRecommended = items.Count(x => x.IsOutdated && x.Compatibility?.Classification == CompatibilityClass.Recommended),
            DevicesWithIssues = items.Count(x => x.Device.IsMissingDriver || x.Device.HasProblem || (x.Device.Driver is { IsSigned: false })
                                                  || (x.IsOutdated && x.Compatibility?.Classification == CompatibilityClass.Recommended)),
            StableDrivers = scan.StableCount,
            LastDriverBackup = lastBackup,
            BackupStatusKnown = backupKnown,
            CriticalDriverEvents7d = criticalEvents,
        };
    }
}
