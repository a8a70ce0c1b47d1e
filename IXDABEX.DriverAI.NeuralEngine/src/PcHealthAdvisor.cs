/*
 * Turns a driver scan into a list of user-facing advice entries written in Spanish, then into a
 * summary line and a plain-text report. Analyze drops excluded items and adds per-device entries
 * for missing drivers and device problems. It then adds grouped warnings for outdated and unsigned
 * drivers, or a single Ok entry if none of these apply. Summary counts levels in that list, and
 * Format prints the summary followed by the entries. The methods keep no state between calls.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Hardware;

namespace IXDABEX.DriverAI.NeuralEngine;

public static class PcHealthAdvisor
{
    public static IReadOnlyList<PcAdvice> Analyze(ScanResult? scan)
    {
            // A null scan yields one Info entry; Summary then returns that entry's title instead
            // of a count.
            if (scan is null)
            {
                return new[] { new PcAdvice(AdviceLevel.Info, "Aún no se ha analizado el equipo",
                    "Ejecuta «Analiza con IA» para revisar todos los drivers.", "Analizar ahora") };
            }

            var advice = new List<PcAdvice>();
            // Excluded items are removed before every rule, so they are also left out of the
            // device count in the Ok message.
            var items = scan.Items.Where(i => !i.Excluded).ToList();

            // Missing drivers (Device Manager ghosts).
            foreach (var item in items.Where(i => i.Device.IsMissingDriver))
            {
                // A missing driver is always Critical, whether or not a candidate exists.
                // Per-device entries carry the device instance id as their last argument, while
                // grouped entries omit it.
                advice.Add(item.BestCandidate is not null
                    ? new PcAdvice(AdviceLevel.Critical,
                        $"Te falta el driver de «{item.Device.Name}»",
                        $"Windows no tiene controlador para este dispositivo, por eso no funciona. Hay uno oficial disponible en {item.BestCandidate.Source}{VersionText(item.BestCandidate)}.",
                        "Instálalo desde el Actualizador de drivers", item.Device.InstanceId)
                    : new PcAdvice(AdviceLevel.Critical,
                        $"Te falta el driver de «{item.Device.Name}»",
                        $"Windows no tiene controlador para este dispositivo y Windows Update no ofrece uno. Hardware ID: {item.Device.HardwareIds.FirstOrDefault() ?? "desconocido"}.",
                        "Pulsa «Buscar driver» para buscarlo en Microsoft Update Catalog o en la web del fabricante",
                        item.Device.InstanceId));
            }

            // Active problems (code 10, 28, 43, 31, …).
            foreach (var item in items.Where(i => i.Device.HasProblem && !i.Device.IsMissingDriver))
            {
                var problem = PnpProblemCodes.Describe(item.Device.ProblemCode);
                // Critical with a candidate, Warning without one. Missing-driver devices are
                // filtered out above, so a device is not reported by both loops.
                advice.Add(item.BestCandidate is not null
                    ? new PcAdvice(AdviceLevel.Critical,
                        $"«{item.Device.Name}» no funciona correctamente",
                        $"Windows informa: {problem} (código {item.Device.ProblemCode}). Es probable que se deba a su driver; hay uno nuevo disponible en {item.BestCandidate.Source}{VersionText(item.BestCandidate)}.",
                        "Instala el driver nuevo; si persiste, usa el Diagnóstico IA",
                        item.Device.InstanceId)
                    : new PcAdvice(AdviceLevel.Warning,
                        $"«{item.Device.Name}» presenta un problema",
                        $"Windows informa: {problem} (código {item.Device.ProblemCode}). No hay driver nuevo en Windows Update.",
                        "Reinicia el dispositivo o busca el driver en Microsoft Update Catalog",
                        item.Device.InstanceId));
            }

            // Outdated drivers.
            var outdated = items.Where(i => i.IsOutdated && !i.Device.HasProblem).ToList();
            if (outdated.Count > 0)
            {
                // Only the first four names are listed; for example, six outdated drivers give
                // four names plus " y 2 más". Devices with HasProblem set are left out of this
                // group.
                var names = string.Join(", ", outdated.Take(4).Select(i => i.Device.Name));
                advice.Add(new PcAdvice(AdviceLevel.Warning,
                    $"{outdated.Count} drivers con actualización disponible",
                    $"Hay versiones oficiales más recientes para: {names}{(outdated.Count > 4 ? $" y {outdated.Count - 4} más" : "")}.",
                    "Revísalas en el Actualizador de drivers"));
            }

            // Unsigned drivers.
            var unsigned = items.Where(i => i.Device.Driver?.IsSigned == false).ToList();
            if (unsigned.Count > 0)
            {
                // Only three names are shown and there is no "more" suffix. Items whose Driver is
                // null are not counted, because null == false is false.
                advice.Add(new PcAdvice(AdviceLevel.Warning,
                    $"{unsigned.Count} drivers sin firma digital",
                    $"Los drivers sin firma pueden causar inestabilidad: {string.Join(", ", unsigned.Take(3).Select(i => i.Device.Name))}.",
                    "Sustitúyelos por versiones firmadas (WHQL)"));
            }

            // The Ok entry appears only when no earlier rule added anything.
            if (advice.Count == 0)
            {
                advice.Add(new PcAdvice(AdviceLevel.Ok, "Todos los drivers están en orden",
                    $"{items.Count} dispositivos analizados sin drivers ausentes, errores ni actualizaciones pendientes.",
                    "No hace falta hacer nada"));
            }

            return advice;
    }

    public static string Summary(IReadOnlyList<PcAdvice> advice)
    {
            var critical = advice.Count(a => a.Level == AdviceLevel.Critical);
            var warnings = advice.Count(a => a.Level == AdviceLevel.Warning);
            // For example, 2 Critical and 1 Warning give "2 problema(s) importante(s) y 1
            // aviso(s)".
            if (critical > 0) return $"Tu PC necesita atención: {critical} problema(s) importante(s) y {warnings} aviso(s).";
            if (warnings > 0) return $"Tu PC funciona, pero hay {warnings} recomendación(es).";
            // Indexing advice[0] is reached only when FirstOrDefault returned a non-null entry
            // with Info level. An empty list or an Ok-only list gives "al día".
            return advice.FirstOrDefault()?.Level == AdviceLevel.Info ? advice[0].Title : "Tu PC está al día.";
    }

    public static string Format(IReadOnlyList<PcAdvice> advice)
    {
            // The summary is followed by a blank line before the entries.
            var sb = new System.Text.StringBuilder(Summary(advice)).AppendLine().AppendLine();
            // At most eight entries are printed, in the order Analyze produced them.
            foreach (var a in advice.Take(8))
            {
                // Info and any other level fall through to the bullet glyph.
                var glyph = a.Level switch { AdviceLevel.Critical => "⛔", AdviceLevel.Warning => "⚠", AdviceLevel.Ok => "✓", _ => "•" };
                sb.AppendLine($"{glyph} {a.Title}");
                sb.AppendLine($"   {a.Detail}");
                sb.AppendLine($"   → {a.Action}");
            }
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The version suffix is added only when the candidate version parses, so unparseable versions
    /// leave the sentence without it.
    /// </summary>
    private static string VersionText(DriverCandidate c) =>
            DriverVersion.TryParse(c.Version, out _) ? $" (versión {c.Version})" : "";
}
