using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Text;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>
/// Inference core: tool use limited to each agent's allowed tools, OpenAI-compatible endpoint,
/// per-agent tool catalog, deterministic local fallback.
/// </summary>
public sealed class NeuralCore
{
    /// <summary>
    /// Caps follow-up requests per message: one initial call plus at most 8 tool rounds, so at most
    /// 9 requests.
    /// </summary>
    public const int MaxToolSteps = 8;

    private readonly OpenAiResponsesClient _client;
    private readonly NeuralToolDispatcher _tools;
    private readonly LocalRulesEngine _local;
    private readonly Func<AiConfiguration> _config;

    private string? _previousResponseId;

    public NeuralCore(OpenAiResponsesClient client, NeuralToolDispatcher tools, LocalRulesEngine local,
        Func<AiConfiguration> config)
    {
        _client = client; _tools = tools; _local = local; _config = config;
    }

    public AssistantStatus Status { get; private set; }
    public event EventHandler<AssistantStatus>? StatusChanged;
    public NeuralToolDispatcher Tools => _tools;

    public void ResetConversation() => _previousResponseId = null;

    public AssistantStatus EvaluateConfiguredStatus() => _config().Endpoint == null
        ? AssistantStatus.NotConfigured
        : AssistantStatus.Available;

    public async Task<AssistantReply> SendAsync(string userMessage, CancellationToken ct)
    {
        var agent = AgentRegistry.Get(AgentRegistry.Route(userMessage));
        var cfg = _config();

        // Consent is required even with an endpoint set; in that case the status shows Available.
        if (cfg.Endpoint is null || !cfg.CloudConsent)
        {
            // No configured, consented endpoint: deterministic local rules.
            SetStatus(cfg.Endpoint is null ? AssistantStatus.NotConfigured : AssistantStatus.Available);
            return await _local.AnswerAsync(userMessage, ct).ConfigureAwait(false);
        }

        SetStatus(AssistantStatus.Processing);

        try
        {
            var tools = ToolCatalog.ToOpenAiTools(agent.AllowedTools);
            var items = new JsonArray { new JsonObject
            {
                ["role"] = "user",
                ["content"] = PrivacyRedactor.Redact(userMessage),
            }};

            var turn = await _client.CreateAsync(cfg.Endpoint, agent.Instructions, items, tools,
                _previousResponseId, ct).ConfigureAwait(false);

            var step = 0;
            // When the cap is hit with calls still pending, the loop stops and the reply uses
            // whatever text that turn carries.
            while (step < MaxToolSteps && turn.Calls.Count > 0)
            {
                var outputs = new JsonArray();
                foreach (var call in turn.Calls)
                {
                    // Each call is checked against the routed agent's allowed tools.
                    var output = await _tools.DispatchAsync(call, agent.AllowedTools, ct).ConfigureAwait(false);
                    outputs.Add(new JsonObject
                    {
                        ["type"] = "function_call_output",
                        ["call_id"] = call.CallId,
                        ["output"] = PrivacyRedactor.Redact(output),
                    });
                }
                // Only the tool outputs are sent; the earlier context is linked through the
                // previous turn's response id.
                turn = await _client.CreateAsync(cfg.Endpoint, agent.Instructions, outputs, tools,
                    turn.ResponseId, ct).ConfigureAwait(false);
                step++;
            }

            // Saved only on success, so a failed exchange leaves the earlier conversation link
            // unchanged. A turn still waiting for tool outputs (the cap was hit) is not saved
            // either, since the next request could not continue from it.
            if (turn.Calls.Count == 0) _previousResponseId = turn.ResponseId;
            SetStatus(AssistantStatus.Available);
            // The plans that the user approved are taken here and their procedures handed on, so
            // the panel offers them and runs them through the service.
            var approved = _tools.ApprovedPlans.ToList().SelectMany(p => _tools.TakeApproved(p.PlanId)!.ProcedureIds).ToList();
            return new AssistantReply(turn.Text ?? "No se obtuvo respuesta del modelo.", agent.Kind, false, approved);
        }
        catch (AiServiceException ex)
        {
            // The exception's Processing status becomes Available, so a failed request never leaves
            // the indicator stuck at Processing while the local answer is shown.
            SetStatus(ex.Status == AssistantStatus.Processing ? AssistantStatus.Available : ex.Status);
            var fallback = await _local.AnswerAsync(userMessage, ct).ConfigureAwait(false);
            return fallback with
            {
                Text = $"({ex.Message} Respondo con el motor local.)\n\n{fallback.Text}",
            };
        }
        catch (OperationCanceledException) { SetStatus(AssistantStatus.Available); throw; }
    }

    private void SetStatus(AssistantStatus s)
    {
        // StatusChanged fires only on an actual change.
        if (Status == s) return;
        Status = s;
        StatusChanged?.Invoke(this, s);
    }
}
