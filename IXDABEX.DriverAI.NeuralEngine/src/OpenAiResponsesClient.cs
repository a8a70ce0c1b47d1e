/*
 * Sends one turn to an OpenAI-compatible /v1/responses endpoint and turns the reply into an AiTurn
 * with the response id, the joined output text and any function calls the model requested.
 * CreateAsync builds the JSON body from cloned input and tools and adds bearer auth when a token
 * exists. It maps transport failures and HTTP status codes to AiServiceException with an
 * AssistantStatus, and sends successful bodies through the static Parse. The client keeps no
 * conversation state, so to chain turns the caller must pass back the previous response id.
 * ListModelsAsync separately fetches a provider's model catalogue as sorted ids.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Endpoint de IA resuelto: URL (directa o del gateway), credencial y modelo.</summary>
public sealed record AiEndpoint(Uri ResponsesUrl, string? BearerToken, string Model, bool ViaIxdabexGateway);

/// <summary>Una llamada a función solicitada por el modelo.</summary>
public sealed record FunctionCall(string CallId, string Name, string Arguments);

/// <summary>Resultado de un turno: respuesta y/o llamadas a función.</summary>
public sealed record AiTurn(string? ResponseId, string? Text, IReadOnlyList<FunctionCall> Calls);

/// <summary>Error clasificado del servicio de IA.</summary>
public sealed class AiServiceException : Exception
{
    /// <summary>
    /// Classification the caller can branch on, separate from the user-facing message.
    /// </summary>
    public AssistantStatus Status { get; }
    public AiServiceException(AssistantStatus status, string message) : base(message) => Status = status;
}

/// <summary>Cliente HTTP stateless del endpoint /v1/responses (compatible con OpenAI).</summary>
public sealed class OpenAiResponsesClient
{
    private readonly HttpClient http;
    public OpenAiResponsesClient(HttpClient http) => this.http = http;

    public async Task<AiTurn> CreateAsync(AiEndpoint ep, string instructions, JsonArray input,
        JsonArray tools, string? previousResponseId, CancellationToken ct)
    {
        // Un modelo vacío nunca se envía en la llamada directa (la API lo rechaza).
        if (!ep.ViaIxdabexGateway && string.IsNullOrWhiteSpace(ep.Model))
            throw new AiServiceException(AssistantStatus.ModelUnavailable,
                "No hay un modelo configurado. Selecciona uno compatible en Ajustes > IA.");

        // The caller's arrays are deep-cloned because a JsonNode can belong to only one parent, so
        // attaching them directly would tie them to this body.
        var body = new JsonObject
        {
            ["instructions"] = instructions,
            ["input"] = input.DeepClone(),
            ["tools"] = tools.DeepClone(),
            ["store"] = false,
        };
        // Through the gateway a blank model passes the check above and is simply left out of the
        // body.
        if (!string.IsNullOrWhiteSpace(ep.Model)) body["model"] = ep.Model;
        // Links this turn to an earlier response.
        if (previousResponseId is not null) body["previous_response_id"] = previousResponseId;

        using var req = new HttpRequestMessage(HttpMethod.Post, ep.ResponsesUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (ep.BearerToken is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ep.BearerToken);

        HttpResponseMessage resp;
        // A cancellation from the caller's own token propagates unchanged. A TaskCanceledException
        // while the token is not cancelled is treated as an HttpClient timeout and reported as
        // Offline.
        try { resp = await http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new AiServiceException(AssistantStatus.Offline, "Sin conexión con el servicio de IA: " + ex.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new AiServiceException(AssistantStatus.Offline, "Tiempo de espera agotado."); }

        using (resp)
        {
            // The body is read before the status checks so a 429 can be inspected for quota
            // markers.
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 429 whose body contains "insufficient_quota" or "quota_exhausted"
            // (ordinal substring match) becomes QuotaExhausted. A 429 without either marker
            // becomes RateLimited.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new AiServiceException(
                    text.Contains("insufficient_quota", StringComparison.Ordinal) || text.Contains("quota_exhausted", StringComparison.Ordinal)
                        ? AssistantStatus.QuotaExhausted : AssistantStatus.RateLimited, "Límite de uso alcanzado.");
            // Both 401 and 403 are reported as ModelUnavailable.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new AiServiceException(AssistantStatus.ModelUnavailable, "Credenciales de IA no válidas o licencia sin acceso a IA.");
            // Any other non-2xx status, such as 500, becomes Offline, with the numeric code in the
            // message.
            if (!resp.IsSuccessStatusCode)
                throw new AiServiceException(AssistantStatus.Offline, $"Error del servicio de IA ({(int)resp.StatusCode}).");
            return Parse(text);
        }
    }

    /// <summary>Extrae respuesta y llamadas a función de un objeto Responses.</summary>
    public static AiTurn Parse(string json)
    {
        // A valid JSON root that is not an object, such as an array or null, is reported as
        // Offline.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new AiServiceException(AssistantStatus.Offline, "Respuesta no válida.");
        var id = root["id"]?.GetValue<string>();
        var text = new StringBuilder();
        var calls = new List<FunctionCall>();
        // If "output" is absent, the turn has no text and an empty call list.
        var output = root["output"] as JsonArray;
        if (output is not null)
        {
            foreach (var node in output.OfType<JsonObject>())
            {
                var type = node["type"]?.GetValue<string>();
                if (type == "message")
                {
                    var content = node["content"] as JsonArray;
                    if (content is null) continue;
                    // Only output_text parts are appended, in order and with no separator, so the
                    // parts "Hola" and " mundo" give "Hola mundo". Item types other than message
                    // and function_call are ignored.
                    foreach (var part in content.OfType<JsonObject>().Where(c => c["type"]?.GetValue<string>() == "output_text"))
                        text.Append(part["text"]?.GetValue<string>());
                }
                else if (type == "function_call")
                {
                    // If "arguments" is absent, it defaults to an empty JSON object string.
                    calls.Add(new FunctionCall(node["call_id"]!.GetValue<string>(), node["name"]!.GetValue<string>(),
                        node["arguments"]?.GetValue<string>() ?? "{}"));
                }
            }
        }
        // Text is null rather than empty when no output_text part was found.
        return new AiTurn(id, text.Length > 0 ? text.ToString() : null, calls);
    }

    /// <summary>Lista los modelos del catálogo del proveedor (GET a la URL indicada).</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(Uri modelsUrl, string bearer, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-success status surfaces as HttpRequestException, not as AiServiceException.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Reads each "id" under the "data" array and sorts the ids ordinally, so the order is
        // case-sensitive and independent of culture.
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(e => e.GetProperty("id").GetString()!)
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
    }
}
