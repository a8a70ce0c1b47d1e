namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Consejo accionable para el técnico.</summary>
public sealed record PcAdvice(
    AdviceLevel Level,
    string Title,
    string Detail,
    string Action,
    string? DeviceInstanceId = null);
