using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.NeuralEngine;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Builds the <see cref="AiConfiguration"/> from non-secret settings plus
/// tokens held in the protected secret store — the single place where
/// <see cref="AppState.Settings"/> and <see cref="SecretStore"/> are joined.
/// Nothing here ever logs a key or token.
/// </summary>
public sealed class AssistantConfigProvider
{
    private readonly AppState _state;
    private readonly SecretStore _secrets;

    public const string OpenAiKeyName = "openai-api-key";
    public const string BackendTokenName = "ixdabex-backend-token";

    public AssistantConfigProvider(AppState state, SecretStore secrets)
    {
        _state = state;
        _secrets = secrets;
    }

    /// <summary>Validates the configured posture; headless mode (no endpoint) otherwise.</summary>
    public AiConfiguration Get()
    {
        var settings = _state.Settings;
        AiEndpoint? endpoint = null;

        // Any failed check leaves endpoint null, which Get returns as headless mode.
        if (settings.UseDirectOpenAiKey)
        {
            // Personal key mode: direct to OpenAI; no backend.
            var key = _secrets.Get(OpenAiKeyName);
            if (key is not null
                && !string.IsNullOrWhiteSpace(settings.AiModel)
                && Uri.TryCreate(
                    settings.OpenAiBaseUrl.TrimEnd('/') + "/responses",
                    UriKind.Absolute,
                    out var directUri)
                && directUri.Scheme == Uri.UriSchemeHttps)
            {
                endpoint = new AiEndpoint(directUri, key, settings.AiModel, ViaIxdabexGateway: false);
            }
        }
        else
        {
            // Backend posture: the product backend admits the request with
            // the backend bearer token.
            if (Uri.TryCreate(settings.BackendBaseUrl, UriKind.Absolute, out var backendInput)
                && backendInput.Scheme == Uri.UriSchemeHttps)
            {
                var backendUri = new Uri(backendInput.AbsoluteUri.TrimEnd('/') + "/api/v1/assistant/message");
                // Neither the token nor the model is checked in this posture, so either may be
                // null or blank here.
                endpoint = new AiEndpoint(
                    backendUri,
                    _secrets.Get(BackendTokenName),
                    settings.AiModel,
                    ViaIxdabexGateway: true);
            }
        }

        return new AiConfiguration(endpoint, settings.SendDiagnosticsToCloudConsent);
    }

    /// <summary>
    /// NotConfigured also covers a bad or non-https URL, not only a missing key.
    /// </summary>
    public AssistantStatus ConfiguredStatus()
        => Get().Endpoint is null ? AssistantStatus.NotConfigured : AssistantStatus.Available;
}
