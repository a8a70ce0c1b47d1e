/*
 * Turns one model function call into a JSON string. The tool name must be both in the catalog and
 * in the caller's allowed set, and the arguments must pass catalog validation, before the switch
 * routes to a handler. Handlers read from the injected data source, mostly its last scan, and
 * return anonymous objects that are serialized with the shared options. Planning tools store plans
 * by generated id. request_user_approval looks a plan up, asks the approval gate, and on consent
 * adds it to the approved list, which TakeApproved drains for the hosting service.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Text;
using IXDABEX.DriverAI.Diagnostics.Repair;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>
/// Motor determinista de herramientas. Es la pieza más crítica del proyecto: ejecuta
/// exclusivamente contra código C#, valida JSON Schema estricto por herramienta y
/// rechaza cualquier llamada que no pertenezca al agente activo. El modelo decide la
/// secuencia, pero nunca ejecuta nada por sí mismo.
/// </summary>
public sealed class NeuralToolDispatcher
{
    private INeuralDataSource _data;
    private IUserApprovalGate _approvals;
    /// <summary>
    /// Every plan proposed through this instance, keyed by plan id. No method of this class removes
    /// entries, so a stored plan can be sent for approval again.
    /// </summary>
    private readonly Dictionary<string, ProposedPlan> _plans;
    /// <summary>
    /// Plans the user consented to, in approval order. A plan approved twice appears twice.
    /// </summary>
    private readonly List<ProposedPlan> _approved;
    public NeuralToolDispatcher(INeuralDataSource data, IUserApprovalGate approvals) { _data = data; _approvals = approvals; _plans = new Dictionary<string, ProposedPlan>(); _approved = new List<ProposedPlan>(); }
    public IReadOnlyCollection<ProposedPlan> ApprovedPlans => _approved;

    /// <summary>Ejecuta una llamada del modelo y devuelve el JSON que se reinyecta como dato no confiable.</summary>
    public async Task<string> DispatchAsync(FunctionCall call, IReadOnlyCollection<string> allowedTools, CancellationToken ct)
    {
        var def = ToolCatalog.Find(call.Name);
        // A catalog tool that is not granted to the active agent gets the same rejection as an
        // unknown name, before its arguments are looked at.
        if (def is null || !allowedTools.Contains(call.Name)) return Error("Herramienta no permitida para este agente.");
        var validation = ToolCatalog.ValidateArguments(def, call.Arguments);
        if (validation is not null) return Error("Argumentos rechazados: " + validation);

        // Arguments are parsed only after validation passed. The fields read with ?. (category
        // here, instance_id in ProposeRepair) are the ones treated as optional.
        var args = JsonNode.Parse(call.Arguments)!.AsObject();
        // Each arm yields the payload for one tool. A catalog tool without an arm here returns an
        // error object instead of throwing.
        object? payload = call.Name switch
        {
            "get_hardware_inventory" => await Inventory(args["category"]?.GetValue<string>(), ct),
            "get_device_details" => await Device(args["instance_id"]!.GetValue<string>(), ct),
            "get_driver_status" => DriverStatus(args["filter"]!.GetValue<string>()),
            "get_recent_system_events" => (await _data.GetEventsAsync(TimeSpan.FromHours(args["hours"]!.GetValue<int>()), args["max_events"]!.GetValue<int>(), ct))
                .Select(e => new { at = e.At, provider = e.Provider, id = e.EventId, level = e.Level, message = PrivacyRedactor.Redact(e.Message) }),
            "get_update_history" => await _data.GetHistoryAsync(args["max_items"]!.GetValue<int>(), ct),
            "get_known_driver_issues" => KnownIssues(args["hardware_id"]!.GetValue<string>()),
            "diagnose_device_problem" => await Diagnose(args["topic"]!.GetValue<string>(), ct),
            "recommend_driver" => Recommend(args["instance_id"]!.GetValue<string>()),
            "validate_driver_candidate" => Validate(args["instance_id"]!.GetValue<string>(), args["candidate_id"]!.GetValue<string>()),
            "create_backup_plan" => Propose("backup", Array.Empty<string>(), null, args["operation"]!.GetValue<string>()),
            "propose_repair_plan" => ProposeRepair(args),
            "request_user_approval" => await Approve(args["plan_id"]!.GetValue<string>(), args["summary"]!.GetValue<string>(), ct),
            "verify_operation_result" => new { operation_id = args["operation_id"]!.GetValue<string>(), verified = await _data.VerifyOperationAsync(args["operation_id"]!.GetValue<string>(), ct) },
            _ => new { error = "no implementada" }
        };
        // Errors and results share one shape, serialized JSON text, so the caller can always hand
        // the string back to the model.
        return JsonSerializer.Serialize(payload, Json.Options);
    }

    /// <summary>
    /// Builds the same {error: m} object the handlers return, with the same serializer options.
    /// </summary>
    private static string Error(string m) => JsonSerializer.Serialize(new { error = m }, Json.Options);

    private async Task<object?> Inventory(string? category, CancellationToken ct)
    {
        // A null category keeps every device. Otherwise the device's enum name is compared with
        // the argument ignoring case.
        var devices = (await _data.GetDevicesAsync(ct)).Where(d => category is null || d.Category.ToString().Equals(category, StringComparison.OrdinalIgnoreCase));
        // The output is capped at 150 devices after filtering. The driver fields come out null for
        // a device with no driver.
        return devices.Take(150).Select(d => new { name = d.Name, cls = d.Category.ToString(), instance_id = d.InstanceId, problem = d.ProblemCode, version = d.Driver?.Version, provider = d.Driver?.Provider, signed = d.Driver?.IsSigned });
    }
    private async Task<object?> Device(string id, CancellationToken ct)
    {
        // Matches the instance id ignoring case. The whole device model is returned rather than a
        // projection.
        var d = (await _data.GetDevicesAsync(ct)).FirstOrDefault(x => x.InstanceId.Equals(id, StringComparison.OrdinalIgnoreCase));
        return d ?? (object?)new { error = "Dispositivo no encontrado" };
    }
    private object? DriverStatus(string filter)
    {
        // Without a prior scan there is nothing to filter, so a hint object is returned instead of
        // items.
        if (_data.LastScan is null) return new { status = "Sin analizar", hint = "Ejecuta 'Analiza con IA' para obtener datos." };
        var scan = _data.LastScan;
        // "recommended" requires both the Recommended class and an outdated driver. Any
        // unrecognised filter falls through to all items.
        IEnumerable<DriverScanItem> items = filter switch
        {
            "recommended" => scan.Items.Where(i => i.Compatibility?.Classification == CompatibilityClass.Recommended && i.IsOutdated),
            "outdated" => scan.Items.Where(i => i.IsOutdated),
            "problems" => scan.Items.Where(i => i.Device.HasProblem),
            "unsigned" => scan.Items.Where(i => i.Device.Driver?.IsSigned == false),
            _ => scan.Items
        };
        // The list is capped at 100 items. candidate_id is what validate_driver_candidate expects
        // later.
        return new { analyzed_at = scan.StartedAt, outcome = scan.Outcome, catalog = scan.CatalogStatus, items = items.Take(100).Select(i => new { device = i.Device.Name, instance_id = i.Device.InstanceId, current = i.Device.Driver?.Version, candidate = i.BestCandidate?.Version, candidate_id = i.BestCandidate?.Id, status = i.Compatibility?.Classification.ToString(), problem = i.Device.ProblemCode, excluded = i.Excluded }) };
    }
    private object? KnownIssues(string hwid)
    {
        var scan = _data.LastScan;
        // With a scan, this gathers the known issues of the best candidate of every item whose
        // hardware ids contain hwid, ignoring case. The list may be empty. Items with no candidate
        // add nothing. The note object appears only when no scan exists.
        return scan?.Items.Where(i => i.Device.HardwareIds.Contains(hwid, StringComparer.OrdinalIgnoreCase)).SelectMany(i => i.BestCandidate?.KnownIssues ?? Array.Empty<KnownIssue>()).ToList() ?? (object)new { note = "Sin datos del catálogo" };
    }
    private async Task<object?> Diagnose(string topic, CancellationToken ct)
    {
        // topic must match an enum member name exactly, case included. Otherwise Enum.Parse throws
        // and the exception propagates out of DispatchAsync.
        var t = Enum.Parse<IXDABEX.DriverAI.Diagnostics.Analysis.DiagnosticTopic>(topic);
        var ctx = await _data.BuildDiagnosticContextAsync(t, ct);
        var report = IXDABEX.DriverAI.Diagnostics.Analysis.DiagnosticEngine.Analyze(t, ctx);
        return new
        {
            topic = report.Topic, limits = report.Limitations,
            findings = report.Findings.Select(f => new { problem = f.Problem, kind = f.Kind.ToString(), probable_cause = f.ProbableCause, alternatives = f.AlternativeHypotheses, missing_data = f.MissingData, confidence = f.Confidence.ToString(), confidence_basis = f.ConfidenceRationale, recommendations = f.Recommendations, repairs = f.SuggestedRepairIds,
                evidence = f.Evidence.Select(e => new { source = e.Source, detail = PrivacyRedactor.Redact(e.Description), at = e.At }) })
        };
    }
    private object? Recommend(string id)
    {
        // Returns null both when no scan exists and when the device is absent, so one error
        // message covers both cases.
        var item = _data.LastScan?.Items.FirstOrDefault(i => i.Device.InstanceId.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (item is null) return new { error = "Sin analizar o dispositivo no encontrado" };
        if (item.BestCandidate is null) return new { error = "Sin candidatos en el catálogo autorizado" };
        return new { candidate_id = item.BestCandidate.Id, version = item.BestCandidate.Version, source = item.BestCandidate.Source, compatibility = item.Compatibility?.Classification.ToString(), expected_benefit = item.BestCandidate.ExpectedBenefit };
    }
    private object? Validate(string id, string candidateId)
    {
        // An item matches only if candidateId is its best candidate. Any other candidate for the
        // same device yields "not evaluated".
        var item = _data.LastScan?.Items.FirstOrDefault(i => i.Device.InstanceId.Equals(id, StringComparison.OrdinalIgnoreCase) && i.BestCandidate?.Id == candidateId);
        var c = item?.Compatibility;
        if (c is null) return new { error = "Candidato no evaluado" };
        return new { classification = c.Classification.ToString(), manual_only = c.ManualOnly, checks = c.Checks.Select(x => new { name = x.Name, outcome = x.Outcome.ToString(), detail = x.Detail }), note = "Clasificación determinista; la IA no puede anular un bloqueo." };
    }

    private object? ProposeRepair(JsonObject args)
    {
        // Ids keep the order the model sent, and that order becomes the plan's procedure order.
        var ids = args["procedure_ids"]!.AsArray().Select(x => x!.GetValue<string>()).ToList();
        var unknown = ids.Where(i => RepairCatalog.Find(i) is null).ToList();
        // A single unknown id rejects the whole request, and no plan is stored.
        if (unknown.Count > 0) return new { error = "Procedimientos inexistentes: " + string.Join(", ", unknown) };
        var plan = Propose("repair", ids, args["instance_id"]?.GetValue<string>(), args["rationale"]!.GetValue<string>());
        return new
        {
            plan_id = plan.PlanId,
            procedures = ids.Select(i => RepairCatalog.Find(i)!).Select(p => new { id = p.Id, title = p.Title, risk = p.Risk.ToString(), risks = p.Risks, verification = p.Verification, admin = p.RequiresAdmin, restart = p.RequiresRestart })
        };
    }
    private ProposedPlan Propose(string kind, IReadOnlyList<string> ids, string? instance, string rationale)
    {
        // The id is "plan-" plus the first 8 hex digits of a GUID, such as plan-3f2a9c1b. A
        // repeated id would replace the earlier dictionary entry.
        var plan = new ProposedPlan("plan-" + Guid.NewGuid().ToString("N")[..8], kind, ids, instance, rationale);
        _plans[plan.PlanId] = plan;
        return plan;
    }

    private async Task<object?> Approve(string planId, string summary, CancellationToken ct)
    {
        if (!_plans.TryGetValue(planId, out var plan)) return new { approved = false, reason = "Plan desconocido" };
        // Takes the highest risk among the procedures the catalog knows. A backup plan has no
        // procedure ids, so DefaultIfEmpty yields Low.
        var risk = plan.ProcedureIds.Select(RepairCatalog.Find).Where(p => p is not null).Select(p => p!.Risk).DefaultIfEmpty(RiskLevel.Low).Max();
        // Unknown ids show as their raw id in the list. Admin is requested if any procedure
        // requires it.
        var ok = await _approvals.RequestApprovalAsync(new ApprovalRequest(
            "Autorizar plan de IXDABEX AI", summary, risk, plan.ProcedureIds.Select(i => RepairCatalog.Find(i)?.Title ?? i).ToList(),
            plan.ProcedureIds.Any(i => RepairCatalog.Find(i)?.RequiresAdmin == true)), ct);
        // Only a consenting answer records the plan. A refusal leaves it in _plans, where it can
        // be proposed for approval again.
        if (ok) _approved.Add(plan);
        return new { approved = ok, reason = ok ? "Aprobado. La ejecución la realiza el servicio IXDABEX con el ejecutor determinista." : "El usuario no aprobó el plan." };
    }

    /// <summary>Obtiene y retira un plan aprobado para que el servicio lo ejecute con confirmación propia.</summary>
    public ProposedPlan? TakeApproved(string planId)
    {
        // Removes just the first match, so each approval hands the plan out once and a second call
        // returns null.
        var plan = _approved.FirstOrDefault(x => x.PlanId == planId);
        if (plan is not null) _approved.Remove(plan);
        return plan;
    }
}
