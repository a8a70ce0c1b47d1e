using System.Text.Json.Serialization;

namespace IXDABEX.DriverAI.Licensing;

/// <summary>What the license token asserts.</summary>
public sealed record LicensePayload
{
    /// <summary>
    /// JSON names are the token's wire format; renaming one breaks already issued tokens.
    /// </summary>
    [JsonPropertyName("lid")] public required string LicenseId { get; init; }
    [JsonPropertyName("plan")] public required PlanCode Plan { get; init; }

    /// <summary>Hash identifying the device the license is bound to.</summary>
    [JsonPropertyName("dev")] public required string DeviceHash { get; init; }

    /// <summary>
    /// Required members: a token missing one fails deserialization and is reported as invalid
    /// content.
    /// </summary>
    [JsonPropertyName("iat")] public required DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("exp")] public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Days the app keeps working with no token refresh before it locks.</summary>
    [JsonPropertyName("off")] public int OfflineGraceDays { get; init; } = 14;

    /// <summary>Monthly AI message allowance.</summary>
    [JsonPropertyName("aiq")] public int AiMessagesPerMonth { get; init; }
}
