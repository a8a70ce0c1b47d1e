/*
 * Drives the neural assistant core end to end against scripted HTTP replies, a recording data
 * source and an approval gate that always answers yes. The tests check five things: when the cloud
 * model is used and when local rules answer instead, how tool calls are checked against the routed
 * agent's allowed tools, how the response id is chained between requests, how HTTP failures map to
 * assistant status, and how the dispatcher validates arguments and tracks repair plans through
 * approval. Each test gets fresh doubles, because xUnit builds a new class instance per test.
 */
using System.Net;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Tests.NeuralEngine;

public sealed class NeuralCoreTests
{
    /// <summary>
    /// A direct endpoint with a non-blank model, so the client sends real request bodies; the
    /// gateway case later overrides these fields with a record 'with' expression.
    /// </summary>
    private static readonly AiEndpoint Endpoint = new(new Uri("http://responses.test/v1/responses"), "clave", "modelo-prueba", false);
    private readonly TestDataSource _data = new();
    private readonly TestApprovalGate _gate = new(true);

    /// <summary>
    /// The endpoint is passed through with a null-forgiving operator, so a null argument produces a
    /// configuration with no endpoint. The consent flag is evaluated on each configuration read,
    /// through the factory lambda.
    /// </summary>
    private NeuralCore Core(ScriptedHandler handler, AiEndpoint? endpoint, bool consent = true) =>
        new(new OpenAiResponsesClient(new HttpClient(handler)), new NeuralToolDispatcher(_data, _gate),
            new LocalRulesEngine(_data), () => new AiConfiguration(endpoint!, consent));

    [Theory]
    [InlineData(false, AssistantStatus.NotConfigured)]
    [InlineData(true, AssistantStatus.Available)]
    public async Task Without_a_consented_endpoint_the_local_rules_answer(bool withEndpoint, AssistantStatus status)
    {
        // A single OK reply is scripted so that any request would succeed. The assertion that no
        // body was recorded therefore proves the core never called the service.
        var handler = new ScriptedHandler((HttpStatusCode.OK, "{}"));
        // Consent is off in both cases. Without an endpoint the status is NotConfigured; with one
        // it stays Available, but the local rules still answer.
        var core = Core(handler, withEndpoint ? Endpoint : null, consent: false);

        var reply = await core.SendAsync("No tengo sonido en los altavoces", default);

        Assert.Empty(handler.Bodies);
        Assert.Equal(status, core.Status);
        Assert.True(reply.FromLocalEngine);
        Assert.Equal(AgentKind.NeuralDoctor, reply.Agent);
        // The audio symptom is routed to the Audio topic, and the local engine builds its
        // diagnosis through the data source, which records that topic.
        Assert.Equal([DiagnosticTopic.Audio], _data.Diagnosed);
        Assert.Equal(["pnp-scan-hardware", "drv-find-authorized"], reply.SuggestedRepairIds);
        Assert.Contains("Reparaciones disponibles: Buscar cambios de hardware, Buscar un controlador autorizado", reply.Text);
    }

    [Fact]
    public async Task With_an_endpoint_the_model_calls_the_routed_agents_tools_and_then_answers()
    {
        // The first scripted reply asks for two tool calls; the second reply is final text. This
        // forces exactly one tool round before the answer.
        var handler = new ScriptedHandler(
            (HttpStatusCode.OK, ScriptedHandler.Calls("resp_1",
                ("c1", "diagnose_device_problem", """{"topic":"WiFi","symptom":"se desconecta"}"""),
                ("c2", "request_user_approval", """{"plan_id":"plan-1","summary":"reiniciar"}"""))),
            (HttpStatusCode.OK, ScriptedHandler.Text("resp_2", "Reinicia el adaptador Wi-Fi.")));
        var core = Core(handler, Endpoint);
        var doctor = AgentRegistry.Get(AgentKind.NeuralDoctor);

        var reply = await core.SendAsync("Mi Wi-Fi se desconecta cada rato", default);

        Assert.Equal("Reinicia el adaptador Wi-Fi.", reply.Text);
        Assert.Equal(AgentKind.NeuralDoctor, reply.Agent);
        Assert.False(reply.FromLocalEngine);
        Assert.Equal(AssistantStatus.Available, core.Status);
        Assert.Equal(2, handler.Bodies.Count);

        var first = handler.Bodies[0];
        // The routed agent's instructions and tool list are checked on the first request. Tool
        // names are compared after sorting, so their order in the body does not matter.
        Assert.Equal(doctor.Instructions, first["instructions"]!.GetValue<string>());
        Assert.Equal(doctor.AllowedTools.Order(), first["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).Order());
        // The first request of a conversation carries no previous_response_id.
        Assert.Null(first["previous_response_id"]);

        var second = handler.Bodies[1];
        // The follow-up request chains on the id of the reply that asked for the tools and carries
        // only the tool outputs as input.
        Assert.Equal("resp_1", second["previous_response_id"]!.GetValue<string>());
        var outputs = second["input"]!.AsArray().Select(o => (Id: o!["call_id"]!.GetValue<string>(), Output: o["output"]!.GetValue<string>())).ToList();
        // Outputs come back in the same order as the calls, each keyed by its call_id.
        Assert.Equal(["c1", "c2"], outputs.Select(o => o.Id));
        Assert.Contains("net-open-status", outputs[0].Output);
        // request_user_approval is not among the doctor agent's tools. It gets a refusal as its
        // output instead of reaching the gate, so no approval request is recorded.
        Assert.Contains("Herramienta no permitida para este agente.", outputs[1].Output);
        Assert.Equal([DiagnosticTopic.WiFi], _data.Diagnosed);
        Assert.Empty(_gate.Requests);

        // The next message continues the conversation from the last response.
        await core.SendAsync("¿y ahora?", default);
        // A third request is made because the script repeats its last reply. It chains on resp_2,
        // the id of the final answer.
        Assert.Equal("resp_2", handler.Bodies[2]["previous_response_id"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_plan_approved_in_the_cloud_conversation_is_handed_on_in_the_reply_once()
    {
        // This dispatcher is shared with the core, so the plan proposed here is the one the model
        // later asks to approve.
        var dispatcher = new NeuralToolDispatcher(_data, _gate);
        var proposal = await dispatcher.DispatchAsync(new FunctionCall("c0", "propose_repair_plan",
            """{"procedure_ids":["net-flush-dns","eth-reset-tcpip"],"instance_id":null,"rationale":"Sin DNS"}"""), AgentRegistry.Get(AgentKind.NeuralRepair).AllowedTools, default);
        var planId = JsonNode.Parse(proposal)!["plan_id"]!.GetValue<string>();
        var handler = new ScriptedHandler(
            (HttpStatusCode.OK, ScriptedHandler.Calls("resp_1", ("c1", "request_user_approval", $$"""{"plan_id":"{{planId}}","summary":"Restablece la red"}"""))),
            (HttpStatusCode.OK, ScriptedHandler.Text("resp_2", "Plan aprobado.")));
        var core = new NeuralCore(new OpenAiResponsesClient(new HttpClient(handler)), dispatcher, new LocalRulesEngine(_data), () => new AiConfiguration(Endpoint, true));

        var reply = await core.SendAsync("Repara mi conexión a Internet", default);

        // Once approved, the plan's procedure ids travel with the reply, and the dispatcher's
        // approved set is emptied.
        Assert.Equal(["net-flush-dns", "eth-reset-tcpip"], reply.SuggestedRepairIds);
        Assert.Empty(dispatcher.ApprovedPlans);
        // The second send receives the repeated final-text reply with no approval. It suggests
        // nothing, which shows the plan is handed out only once.
        Assert.Empty((await core.SendAsync("Repara mi conexión a Internet", default)).SuggestedRepairIds);
    }

    [Fact]
    public async Task Service_errors_fall_back_to_local_rules_and_tool_rounds_are_capped()
    {
        // A 429 whose body has no error code maps to RateLimited. The core then answers from the
        // local engine and prefixes the text with a notice.
        var limited = Core(new ScriptedHandler((HttpStatusCode.TooManyRequests, "{}")), Endpoint);
        var fallback = await limited.SendAsync("hola", default);
        Assert.Equal(AssistantStatus.RateLimited, limited.Status);
        Assert.True(fallback.FromLocalEngine);
        Assert.StartsWith("(Límite de uso alcanzado. Respondo con el motor local.)", fallback.Text);

        // Every reply asks for the same tool again, so the model never gives a final answer and
        // the core must stop by itself.
        var looping = new ScriptedHandler((HttpStatusCode.OK, ScriptedHandler.Calls("r", ("c", "get_driver_status", """{"filter":"all"}"""))));
        var reply = await Core(looping, Endpoint).SendAsync("¿Qué drivers debo actualizar?", default);
        // The core makes one initial request plus one per tool round. If the cap were N rounds,
        // N+1 bodies would be recorded before the fixed no-answer text is returned.
        Assert.Equal(NeuralCore.MaxToolSteps + 1, looping.Bodies.Count);
        Assert.Equal("No se obtuvo respuesta del modelo.", reply.Text);
        // The tool output sent in the second request says 'Sin analizar'; the test data source
        // never sets a scan result.
        Assert.Contains("Sin analizar", looping.Bodies[1]["input"]![0]!["output"]!.GetValue<string>());
    }

    /// <summary>
    /// A 429 is told apart by the error code in the body: insufficient_quota maps to QuotaExhausted
    /// and rate_limit_exceeded to RateLimited. A 401 maps to ModelUnavailable and a 500 to Offline.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":{"code":"insufficient_quota"}}""", AssistantStatus.QuotaExhausted)]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":{"code":"rate_limit_exceeded"}}""", AssistantStatus.RateLimited)]
    [InlineData(HttpStatusCode.Unauthorized, "", AssistantStatus.ModelUnavailable)]
    [InlineData(HttpStatusCode.InternalServerError, "", AssistantStatus.Offline)]
    public async Task Client_maps_http_failures_to_assistant_status(HttpStatusCode code, string body, AssistantStatus expected)
    {
        var client = new OpenAiResponsesClient(new HttpClient(new ScriptedHandler((code, body))));

        // CreateAsync takes the endpoint, the instructions, the input items, the tools and a
        // previous response id. Here the lists are empty and no previous id is given.
        var ex = await Assert.ThrowsAsync<AiServiceException>(() => client.CreateAsync(Endpoint, "i", [], [], null, default));

        Assert.Equal(expected, ex.Status);
    }

    [Fact]
    public async Task Client_needs_a_model_for_direct_calls_and_omits_a_blank_one_for_the_gateway()
    {
        var handler = new ScriptedHandler((HttpStatusCode.OK, ScriptedHandler.Text("r1", "ok")));
        var client = new OpenAiResponsesClient(new HttpClient(handler));

        // A whitespace-only model on a direct endpoint is rejected before any request is sent, as
        // the empty body list confirms.
        var direct = await Assert.ThrowsAsync<AiServiceException>(() =>
            client.CreateAsync(Endpoint with { Model = " " }, "i", [], [], null, default));
        Assert.Equal(AssistantStatus.ModelUnavailable, direct.Status);
        Assert.Empty(handler.Bodies);

        // Through the gateway, a blank model is omitted from the body instead of being rejected.
        // The body also asks the service not to store the response, through store set to false.
        var turn = await client.CreateAsync(Endpoint with { Model = "", ViaIxdabexGateway = true }, "i", [], [], "r0", default);
        Assert.Equal("ok", turn.Text);
        Assert.Empty(turn.Calls);
        Assert.False(handler.Bodies[0].ContainsKey("model"));
        Assert.False(handler.Bodies[0]["store"]!.GetValue<bool>());
    }

    /// <summary>
    /// Each case breaks one schema rule: an enum value, a required property, an integer range, an
    /// integer type, an extra property, or JSON that does not parse. The last case names a tool
    /// outside the catalog.
    /// </summary>
    [Theory]
    [InlineData("diagnose_device_problem", """{"topic":"Impresoras","symptom":"x"}""", "Argumentos rechazados: topic fuera de los valores permitidos.")]
    [InlineData("diagnose_device_problem", """{"topic":"WiFi"}""", "Argumentos rechazados: Falta la propiedad requerida: symptom")]
    [InlineData("get_recent_system_events", """{"hours":0,"max_events":5}""", "Argumentos rechazados: hours fuera de rango.")]
    [InlineData("get_recent_system_events", """{"hours":1.5,"max_events":5}""", "Argumentos rechazados: hours debe ser entero.")]
    [InlineData("get_device_details", """{"instance_id":"PCI\\X","extra":1}""", "Argumentos rechazados: Propiedad no permitida: extra")]
    [InlineData("get_device_details", "no es json", "Argumentos rechazados: JSON no válido.")]
    [InlineData("format_disk", "{}", "Herramienta no permitida para este agente.")]
    public async Task Dispatcher_rejects_unknown_tools_and_arguments_outside_the_schema(string tool, string args, string error)
    {
        var dispatcher = new NeuralToolDispatcher(_data, _gate);

        // Every catalog tool is allowed here, so the rejections come from schema checks, except
        // for the tool that is missing from the catalog.
        var output = await dispatcher.DispatchAsync(new FunctionCall("c", tool, args), ToolCatalog.All.Select(t => t.Name).ToList(), default);

        Assert.Equal(error, JsonNode.Parse(output)!["error"]!.GetValue<string>());
        // Rejected calls never reach the data source, so no diagnosis is recorded.
        Assert.Empty(_data.Diagnosed);
    }

    [Fact]
    public async Task The_inventory_tool_filters_by_the_category_names_that_its_description_offers()
    {
        _data.Devices.Add(new DeviceInfo { InstanceId = "HDAUDIO\\1", Name = "Realtek Audio", Category = DeviceCategory.Audio });
        _data.Devices.Add(new DeviceInfo { InstanceId = "PCI\\WIFI", Name = "Intel Wi-Fi 6E", Category = DeviceCategory.WiFi });
        var dispatcher = new NeuralToolDispatcher(_data, _gate);

        // The filter value 'Audio' is the enum name. The matching device comes back with its
        // category in the 'cls' field.
        var output = await dispatcher.DispatchAsync(new FunctionCall("c", "get_hardware_inventory", """{"category":"Audio"}"""), ["get_hardware_inventory"], default);

        var device = Assert.Single(JsonNode.Parse(output)!.AsArray());
        Assert.Equal(("Realtek Audio", "Audio"), (device!["name"]!.GetValue<string>(), device["cls"]!.GetValue<string>()));
        // The enum name is pinned, because the tool's description offers these names as filter
        // values.
        Assert.Equal("WiFi", DeviceCategory.WiFi.ToString());
    }

    [Fact]
    public async Task A_proposed_repair_plan_needs_known_procedures_and_approval_before_it_is_handed_out()
    {
        var dispatcher = new NeuralToolDispatcher(_data, _gate);
        var tools = AgentRegistry.Get(AgentKind.NeuralRepair).AllowedTools;
        // A local helper that dispatches with the repair agent's tools and parses the JSON output.
        async Task<JsonNode> Call(string name, string args) =>
            JsonNode.Parse(await dispatcher.DispatchAsync(new FunctionCall("c", name, args), tools, default))!;

        var unknown = await Call("propose_repair_plan", """{"procedure_ids":["pnp-restart-device","borrar-registro"],"instance_id":null,"rationale":"r"}""");
        // The proposal is refused as a whole when any id is unknown. The error lists only the
        // unknown ids.
        Assert.Equal("Procedimientos inexistentes: borrar-registro", unknown["error"]!.GetValue<string>());

        var plan = await Call("propose_repair_plan", """{"procedure_ids":["net-flush-dns","eth-reset-tcpip"],"instance_id":null,"rationale":"Sin DNS"}""");
        var planId = plan["plan_id"]!.GetValue<string>();
        Assert.Equal(["Vaciar la caché DNS", "Restablecer TCP/IP"], plan["procedures"]!.AsArray().Select(p => p!["title"]!.GetValue<string>()));

        // Approving an id that the dispatcher never issued returns approved false without asking
        // the user.
        var foreign = await Call("request_user_approval", """{"plan_id":"plan-otro","summary":"s"}""");
        Assert.False(foreign["approved"]!.GetValue<bool>());
        Assert.Empty(_gate.Requests);

        var approved = await Call("request_user_approval", $$"""{"plan_id":"{{planId}}","summary":"Restablece la red"}""");
        Assert.True(approved["approved"]!.GetValue<bool>());
        // Exactly one gate request is made, for the issued plan. Its risk level, admin flag and
        // effects come from the plan's procedures, and the effects are the procedure titles.
        var request = Assert.Single(_gate.Requests);
        Assert.Equal(RiskLevel.Medium, request.Risk);
        Assert.True(request.RequiresAdmin);
        Assert.Equal(["Vaciar la caché DNS", "Restablecer TCP/IP"], request.Effects);

        // TakeApproved returns the plan once and null afterwards, so a plan cannot be applied
        // twice.
        Assert.Equal(["net-flush-dns", "eth-reset-tcpip"], dispatcher.TakeApproved(planId)!.ProcedureIds);
        Assert.Null(dispatcher.TakeApproved(planId));
    }
}
