/*
 * Answers a chat message without a network connection by normalizing it, matching keyword
 * fragments in a fixed order, and handing it to the first handler that matches. Handlers cover a
 * topic diagnosis built from the data source and DiagnosticEngine, a summary of outdated drivers
 * from the last scan, a PC health summary, fixed guidance texts, and a diagnosis of devices with
 * errors. Each reply is marked as coming from the local engine and is tagged with an agent kind.
 * Format turns a DiagnosticReport into the plain text that the diagnosis branches return.
 */
using System.Text;

using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.Diagnostics.Repair;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Respuesta del asistente. La procedencia (que agente responde) es explícita para la trazabilidad.</summary>
public sealed record AssistantReply(string Text, AgentKind Agent, bool FromLocalEngine, IReadOnlyList<string> SuggestedRepairIds, DiagnosticReport? Report = null);

/// <summary>
/// Motor local determinista sin conexión. Orquesta el diagnóstico: recoge datos, clasifica
/// y propone reparaciones del catálogo.
/// </summary>
public sealed class LocalRulesEngine
{
    /// <summary>
    /// Shared by every branch for devices, diagnostic context and the last scan; LastScan can be
    /// null before any analysis has run.
    /// </summary>
    private readonly INeuralDataSource data;

    public LocalRulesEngine(INeuralDataSource data) => this.data = data;

    public async Task<AssistantReply> AnswerAsync(string message, CancellationToken ct)
    {
        // The message is normalized once, so every keyword check below compares against the same
        // form.
        var m = IXDABEX.DriverAI.Core.Search.SearchIndex.Normalize(message);

        // Local function over the normalized message; it is true when any of the given fragments
        // occurs as an ordinal substring.
        bool Has(params string[] k) => k.Any(x => m.Contains(x, StringComparison.Ordinal));

        // The first match wins, so order decides ties: "audio del microfono" is Audio, and
        // "adaptador usb bluetooth" is Bluetooth. Keywords are stems or fragments matched as
        // ordinal substrings, so "inalambric" covers both endings; with "bluetooth" beside it, as in
        // "raton inalambrico bluetooth", it is Bluetooth. They must be in the same form
        // Normalize gives the message.
        DiagnosticTopic? topic =
            Has("sonido", "audio", "altavoz", "auricular") ? DiagnosticTopic.Audio :
            Has("microfono") ? DiagnosticTopic.Microphone :
            Has("wifi", "wi fi") || (Has("inalambric") && !Has("bluetooth")) ? DiagnosticTopic.WiFi :
            Has("ethernet", "cable de red") ? DiagnosticTopic.Ethernet :
            Has("pantalla azul", "bsod", "bugcheck", "se reinicia solo") ? DiagnosticTopic.BlueScreen :
            Has("bluetooth") ? DiagnosticTopic.Bluetooth :
            Has("usb") ? DiagnosticTopic.Usb :
            Has("grafic", "gpu", "pantalla negra", "parpadea") ? DiagnosticTopic.Graphics :
            Has("disco", "ssd", "almacenamiento") ? DiagnosticTopic.Storage :
            Has("bateria") ? DiagnosticTopic.Battery :
            Has("suspension", "hibern") ? DiagnosticTopic.Sleep : null;

        // Topic matching runs before every other intent, so "actualizar driver de audio" is
        // diagnosed as Audio rather than answered with the update summary.
        if (topic is not null)
        {
            var ctx = await data.BuildDiagnosticContextAsync(topic.Value, ct).ConfigureAwait(false);
            var report = DiagnosticEngine.Analyze(topic.Value, ctx);
            // Findings can suggest the same repair, so the ids are merged and duplicates are
            // dropped before they go into the reply.
            var ids = report.Findings.SelectMany(f => f.SuggestedRepairIds).Distinct().ToList();
            return new AssistantReply(Format(report), AgentKind.NeuralDoctor, true, ids, report);
        }

        // Checked before the driver-status branch, because "que drivers" also contains "driver"
        // and would otherwise be caught there.
        if (Has("que drivers", "actualizar", "actualizo", "desactualiz"))
        {
            var scan = data.LastScan;
            // Without a scan there is nothing to rank, so the reply only asks the user to run the
            // analysis.
            if (scan is null)
                return new AssistantReply(
                    "Todavía no hay un análisis. Pulsa «Analiza con IA» y te diré qué controladores conviene actualizar según el Compatibility Guard.",
                    AgentKind.NeuralUpdate, true, Array.Empty<string>());

            // Only outdated, non-excluded items classed Recommended are listed by name; Optional
            // and Caution items are just counted, and any other class appears in neither group.
            var recommended = scan.Items.Where(i => i.IsOutdated && !i.Excluded && i.Compatibility.Classification == CompatibilityClass.Recommended).ToList();
            var optional = scan.Items.Count(i => i.IsOutdated && !i.Excluded
                && i.Compatibility.Classification is CompatibilityClass.Optional or CompatibilityClass.Caution);

            // The scan start time is converted to local time and printed with the culture's short
            // "g" pattern.
            var sb = new StringBuilder($"Según el análisis del {scan.StartedAt.LocalDateTime:g}: ");
            if (recommended.Count == 0)
            {
                sb.Append("no hay actualizaciones con clasificación «Recomendado». ");
            }
            else
            {
                sb.AppendLine($"{recommended.Count} recomendadas:");
                // The header gives the full count, but at most eight items are listed; with 11
                // recommended, the text reads "11 recomendadas:" followed by 8 lines.
                foreach (var i in recommended.Take(8))
                    sb.AppendLine($"• {i.Device.Name}: {i.Device.Driver?.Version ?? "—"} → {i.BestCandidate!.Version} ({i.BestCandidate.Source})");
            }
            if (optional > 0) sb.AppendLine($"Además hay {optional} opcionales o con precaución; revísalas en Actualizador de drivers.");
            // This closing sentence and the catalog status are appended whether or not anything
            // was recommended.
            sb.Append("Una versión más reciente no es automáticamente mejor: si tu equipo funciona bien, no es obligatorio actualizar. Estado del catálogo: " + scan.CatalogStatus);
            return new AssistantReply(sb.ToString(), AgentKind.NeuralUpdate, true, Array.Empty<string>());
        }

        // The broad keywords here take precedence over the error branch, so "error del driver"
        // lands here because it contains "driver".
        if (Has("falta", "faltan", "driver", "controlador", "estado", "revisa", "mi pc", "mi computadora", "que le pasa", "analiza"))
        {
            // Estado de los drivers del PC, con los datos del último análisis si existe.
            var advices = PcHealthAdvisor.Analyze(data.LastScan);
            // The origin note is added only when a scan exists; PcHealthAdvisor still receives
            // LastScan when it is null.
            var origen = data.LastScan is not null
                ? $"\n\nDatos del análisis del {data.LastScan.StartedAt.LocalDateTime:g}. Fuente de drivers: {data.LastScan.CatalogStatus}."
                : "";
            return new AssistantReply(PcHealthAdvisor.Format(advices) + origen,
                AgentKind.NeuralUpdate, true, Array.Empty<string>());
        }

        // This fixed reply carries one suggested repair id, unlike the other fixed texts.
        if (Has("rendimiento", "lento", "acelera", "mejora"))
            return new AssistantReply(
                "Puedo ayudarte con datos medidos: en Gaming AI verás CPU, RAM y GPU en tiempo real y podrás aplicar un perfil de energía (Gaming, Equilibrado, Ahorro) guardando el anterior para restaurarlo. No finalizo procesos de Windows ni prometo aumentos de FPS sin medición. ¿Quieres que compare el rendimiento antes y después de aplicar el perfil Gaming?",
                AgentKind.NeuralGaming, true, new[] { "power-balanced-plan" });

        if (Has("compatible", "compatibilidad"))
            return new AssistantReply(
                "La compatibilidad la decide el AI Compatibility Guard de forma determinista: Hardware ID, arquitectura, compilación de Windows, clase, firma, integridad, restricciones OEM, problemas conocidos y disponibilidad de recuperación. Indícame el dispositivo (o ábrelo en Hardware 360) y te muestro cada comprobación.",
                AgentKind.NeuralGuardian, true, Array.Empty<string>());

        // Reached only when nothing above matched, for example "no funciona la camara".
        if (Has("error", "soluciona", "no funciona", "falla"))
        {
            var devices = await data.GetDevicesAsync(ct).ConfigureAwait(false);
            // Only devices that are both present and flagged with a problem count; if there are
            // none, the engine is not run at all.
            var withError = devices.Where(d => d.HasProblem && d.Present).ToList();
            if (withError.Count == 0)
                return new AssistantReply("No encuentro dispositivos con códigos de error en el inventario actual. Descríbeme el síntoma (por ejemplo «no tengo sonido») para iniciar un diagnóstico específico.", AgentKind.NeuralDoctor, true, Array.Empty<string>());
            // The General analysis gets the full device list, not just the faulty devices, and the
            // context has only Devices set.
            var report = DiagnosticEngine.Analyze(DiagnosticTopic.General,
                new DiagnosticContext { Devices = devices });
            // Only Critical advice from the last scan is appended, so a report with no critical
            // advice adds nothing.
            var advices = PcHealthAdvisor.Analyze(data.LastScan).Where(a => a.Level == AdviceLevel.Critical).ToList();
            var extra = advices.Count == 0 ? "" :
                "\n\nSOLUCIONES CON DRIVERS\n" + string.Join("\n", advices.Select(a => $"• {a.Title}: {a.Action}."));
            return new AssistantReply(Format(report) + extra, AgentKind.NeuralDoctor, true,
                report.Findings.SelectMany(f => f.SuggestedRepairIds).Distinct().ToList(), report);
        }

        // Fallback when no keyword group matched; it lists what the local engine can handle.
        return new AssistantReply(
            "Estoy funcionando con el motor local (sin conexión a la IA en la nube). Puedo revisar el estado de tus drivers («¿me falta algún driver?»), diagnosticar audio, Wi-Fi, Ethernet, Bluetooth, USB, gráficos, almacenamiento, pantallas azules y errores de dispositivos, y decirte qué controladores actualizar tras un análisis. ¿Qué ocurre?",
            AgentKind.NeuralPilot, true, Array.Empty<string>());
    }

    // ===== Formato honesto del informe =====

    public static string Format(DiagnosticReport r)
    {
        // Each finding becomes a block of lines followed by one blank line, and limitations come
        // after all findings; a report with neither yields an empty string.
        var sb = new StringBuilder();
        foreach (var f in r.Findings)
        {
            // Any kind that is not Confirmed or Warning is shown as a hypothesis.
            var label = f.Kind switch { FindingKind.Confirmed => "PROBLEMA CONFIRMADO", FindingKind.Warning => "ADVERTENCIA", _ => "HIPÓTESIS" };
            sb.AppendLine($"[{label}] {f.Problem}");
            if (f.ProbableCause is not null) sb.AppendLine($"  Causa probable: {f.ProbableCause}");
            // At most the first three pieces of evidence are shown per finding.
            foreach (var e in f.Evidence.Take(3)) sb.AppendLine($"  Evidencia: {e.Source} — {e.Description}");
            if (f.AlternativeHypotheses.Count > 0) sb.AppendLine($"  Otras hipótesis: {string.Join("; ", f.AlternativeHypotheses)}");
            if (f.MissingData.Count > 0) sb.AppendLine($"  Datos faltantes: {string.Join("; ", f.MissingData)}");
            // Any confidence value other than High, Medium or Low is shown as "desconocida".
            var conf = f.Confidence switch { ConfidenceLevel.High => "alta", ConfidenceLevel.Medium => "media", ConfidenceLevel.Low => "baja", _ => "desconocida" };
            sb.AppendLine($"  Confianza: {conf} — {f.ConfidenceRationale}");
            foreach (var s in f.Recommendations) sb.AppendLine($"  → {s}");
            if (f.SuggestedRepairIds.Count > 0)
                sb.AppendLine($"  Reparaciones disponibles: {string.Join(", ", f.SuggestedRepairIds.Select(id => RepairCatalog.Find(id)?.Title ?? id))}");
            sb.AppendLine();
        }
        foreach (var lim in r.Limitations) sb.AppendLine("Limitación: " + lim);
        // TrimEnd removes the blank line after the last finding and the trailing newline.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>Configuración de la IA en la nube.</summary>
public sealed record AiConfiguration(AiEndpoint Endpoint, bool CloudConsent);
