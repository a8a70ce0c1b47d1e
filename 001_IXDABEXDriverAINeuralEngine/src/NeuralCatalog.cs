namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Nivel de gravedad de un consejo.</summary>
public enum AdviceLevel
{
    /// <summary>
    /// Ordered from least to most severe, so declaration order gives underlying values 0 to 3.
    /// </summary>
    Ok,
    Info,
    Warning,
    Critical
}

/// <summary>Agente activo de NeuralDriver AI.</summary>
public enum AgentKind
{
    NeuralScout,
    NeuralDoctor,
    NeuralGuardian,
    NeuralUpdate,
    NeuralRepair,
    NeuralRecovery,
    NeuralGaming,
    NeuralPilot
}
