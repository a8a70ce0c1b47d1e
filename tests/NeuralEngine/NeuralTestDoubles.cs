/*
 * Test doubles for the neural engine: an in-memory data source that records each diagnosed topic,
 * an approval gate that records requests and returns a fixed answer, and an HTTP handler that
 * replays scripted responses while keeping every request body as JSON. The tests feed these into
 * NeuralCore, NeuralToolDispatcher and the responses client, then assert on what was recorded.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Tests.NeuralEngine;

internal sealed class TestDataSource : INeuralDataSource
{
    public List<DeviceInfo> Devices { get; } = [];
    public List<DiagnosticTopic> Diagnosed { get; } = [];
    /// <summary>
    /// Set to null by the null-forgiving initializer. None of the shown tests assign it.
    /// </summary>
    public ScanResult LastScan { get; set; } = null!;

    public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<DeviceInfo>>(Devices);
    public Task<IReadOnlyList<SystemEvent>> GetEventsAsync(TimeSpan window, int max, CancellationToken ct) => Task.FromResult<IReadOnlyList<SystemEvent>>([]);
    public Task<IReadOnlyList<string>> GetHistoryAsync(int max, CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);
    public Task<bool> VerifyOperationAsync(string operationId, CancellationToken ct) => Task.FromResult(true);

    public Task<DiagnosticContext> BuildDiagnosticContextAsync(DiagnosticTopic topic, CancellationToken ct)
    {
        // Topics are recorded before returning, so tests can tell which topic the core or
        // dispatcher chose and whether a rejected call got this far.
        Diagnosed.Add(topic);
        // The context reuses the live Devices list, so devices added by a test before the call
        // appear in the diagnosis.
        return Task.FromResult(new DiagnosticContext { Devices = Devices });
    }
}

internal sealed class TestApprovalGate(bool answer) : IUserApprovalGate
{
    public List<ApprovalRequest> Requests { get; } = [];

    public Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken ct)
    {
        Requests.Add(request);
        // The same fixed answer is returned to every request, whatever it contains.
        return Task.FromResult(answer);
    }
}

/// <summary>Answers each request with the next scripted reply (the last one repeats) and keeps the bodies.</summary>
internal sealed class ScriptedHandler(params (HttpStatusCode Status, string Body)[] replies) : HttpMessageHandler
{
    public List<JsonObject> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is recorded before the reply is chosen. This makes the count include the
        // current request.
        Bodies.Add(JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject());
        // For example, with two replies the first request gets index min(1,2)-1 = 0, and the third
        // gets min(3,2)-1 = 1, the last reply again.
        var (status, body) = replies[Math.Min(Bodies.Count, replies.Length) - 1];
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Builds a response whose output holds only function_call items. The arguments stay a raw JSON
    /// string, as the client receives them.
    /// </summary>
    public static string Calls(string id, params (string CallId, string Name, string Arguments)[] calls) =>
        new JsonObject
        {
            ["id"] = id,
            ["output"] = new JsonArray(calls.Select(c => (JsonNode)new JsonObject
            {
                ["type"] = "function_call", ["call_id"] = c.CallId, ["name"] = c.Name, ["arguments"] = c.Arguments,
            }).ToArray()),
        }.ToJsonString();

    /// <summary>
    /// Builds a final response with a single message holding one output_text part.
    /// </summary>
    public static string Text(string id, string text) =>
        new JsonObject
        {
            ["id"] = id,
            ["output"] = new JsonArray(new JsonObject
            {
                ["type"] = "message",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text }),
            }),
        }.ToJsonString();
}
